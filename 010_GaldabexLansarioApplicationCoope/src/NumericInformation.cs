using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Defines a numeric (double) information.
    /// </summary>
    [Serializable]
    public class NumericInformation : Information
    {
        private double m_Value;
        private double m_Min;
        private double m_Max;
        private string m_Unit;
        private int m_Precision;
        /// <summary>
        /// -2 marks a new information; there is no setter.
        /// </summary>
        private int m_Id = -2;
        /// <summary>
        /// Links to stations go both ways, as for LogicalInformation.
        /// </summary>
        private List<Station> m_Stations = new List<Station>();
        /// <summary>
        /// Built on first read. It is a live read-only view over m_Stations, not a copy, so later
        /// adds and removes show through it.
        /// </summary>
        private ReadOnlyCollection<Station> m_Rostations;

        #region Communication stations items collection operations

        public ReadOnlyCollection<Station> Stations
        {
            get
            {
                if (m_Rostations == null)
                {
                    m_Rostations = new ReadOnlyCollection<Station>(m_Stations);
                }
                return m_Rostations;
            }
        }

        public void AddStations(Station newStation)
        {
            if (newStation == null)
                return;

            // The list is checked before the station is told. If the station calls back into
            // AddStations for the same information, that call finds it already present and
            // returns.
            if (!m_Stations.Contains(newStation))
            {
                m_Stations.Add(newStation);
                newStation.AddNumericInformations(this);
            }
        }

        public void RemoveStations(Station oldStation)
        {
            if (oldStation == null)
                return;

            if (m_Stations.Contains(oldStation))
            {
                m_Stations.Remove(oldStation);
                // The link is dropped on both sides, so neither side keeps a one-way reference.
                oldStation.RemoveNumericInformations(this);
            }
        }
        #endregion

        #region Getters/Setters

        /// <summary>
        /// Gets and sets the value; every write stamps the local time.
        /// </summary>
        public double Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                // Every write moves TimeStamp to local time, even when the value is unchanged.
                this.TimeStamp = System.DateTime.Now;
            }
        }

        public double Min
        {
            get { return m_Min; }
            set { m_Min = value; }
        }

        public double Max
        {
            get { return m_Max; }
            set { m_Max = value; }
        }

        public string Unit
        {
            get { return m_Unit; }
            set { m_Unit = value; }
        }

        public int Precision
        {
            get { return m_Precision; }
            set { m_Precision = value; }
        }

        public override int Id
        {
            get { return m_Id; }
        }

        #endregion

        public override Station GetMainStation()
        {
            return GetMainStation(Stations);
        }

        public override string ToString()
        {
            // Value is formatted with the current culture.
            return string.Format("Type={0}, Value={1}, Label={2}", GetType(), Value, Label);
        }
    }
}
