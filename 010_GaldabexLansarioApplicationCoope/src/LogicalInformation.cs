/*
 * Holds a true/false value linked to any number of stations. Each link is kept on both sides:
 * whenever this side changes, it calls the station's AddLogicalInformations or
 * RemoveLogicalInformations. The Stations view is what the inherited GetMainStation search runs
 * over to pick the main station. Setting Value stamps the inherited TimeStamp. Self-validation,
 * run by the Enterprise Library validation block through the HasSelfValidation and SelfValidation
 * attributes, limits both state suffixes to 20 characters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Defines a Boolean (True/False) logical information.
    /// </summary>
    [Serializable]
    [HasSelfValidation]
    public class LogicalInformation : Information
    {
        private string m_StateSuffix0;
        private string m_StateSuffix1;
        private bool m_Value;
        private List<Station> m_Stations = new List<Station>();
        private ReadOnlyCollection<Station> m_Rostations;

        private const string DEFAULT_STATE_SUFFIX_TEXT = "STCBusinessObjects_DefaultStateSuffixText";

        private const int MIN_STATESUFFIX_LENGTH = 0;
        private const int MAX_STATESUFFIX_LENGTH = 20;

        #region Operations
        #region Communication stations items collection operations

        /// <summary>
        /// Created once and cached; it wraps m_Stations itself, so later adds and removes show
        /// through it without building a new view.
        /// </summary>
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

            if (!m_Stations.Contains(newStation))
            {
                // The station is listed before it is told, so if that call leads back into
                // AddStations with the same station, the Contains check stops it there.
                m_Stations.Add(newStation);
                newStation.AddLogicalInformations(this);
            }
        }

        public void RemoveStations(Station oldStation)
        {
            if (oldStation == null)
                return;

            if (m_Stations != null && m_Stations.Contains(oldStation))
            {
                m_Stations.Remove(oldStation);
                oldStation.RemoveLogicalInformations(this);
            }
        }

        public void RemoveAllStations()
        {
            if (m_Stations != null)
            {
                // The stations are copied and the list is cleared before any station is told. A
                // callback into RemoveStations then finds nothing to remove, and nothing changes
                // m_Stations while it is being walked.
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                foreach (Station station in m_Stations)
                {
                    list.Add(station);
                }
                m_Stations.Clear();
                foreach (Station station in list)
                {
                    station.RemoveLogicalInformations(this);
                }
            }
        }
        #endregion
        #endregion

        #region Getters/Setters

        /// <summary>
        /// Gets and sets the text suffix which must be displayed for state 0
        /// </summary>
        public string StateSuffix0
        {
            get { return m_StateSuffix0; }
            set { m_StateSuffix0 = value; }
        }

        /// <summary>
        /// Gets and sets the text suffix which must be displayed for state 1
        /// </summary>
        public string StateSuffix1
        {
            get { return m_StateSuffix1; }
            set { m_StateSuffix1 = value; }
        }

        /// <summary>
        /// Gets and sets the value.
        /// </summary>
        public bool Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                // Every set stamps local time, even when the value is unchanged. The constructor
                // writes m_Value directly, so a new instance keeps TimeStamp at DateTime.MinValue
                // until Value is first set.
                this.TimeStamp = System.DateTime.Now;
            }
        }

        public override int Id
        {
            get { return this.m_Id; }
        }

        public ValidateField<LogicalInformation> Validate()
        {
            return ValidatorHandler.Check(this).IsValid();
        }

        #endregion

        #region C'tors

        private int m_Id = -2;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogicalInformation"/> class.
        /// </summary>
        public LogicalInformation()
        {
            this.m_Value = false;
        }

        #endregion

        public override Station GetMainStation()
        {
            return GetMainStation(Stations);
        }

        [SelfValidation]
        public void Validate(ValidationResults results)
        {
            // Checks stop at the first failure, so at most one result is added and StateSuffix0 is
            // reported before StateSuffix1; neither is reported when Id is 0.
            if (!VerifStateSuffix(this.StateSuffix0) && Id != 0)
            {
                results.AddResult(new ValidationResult("StateSuffix0_Range", this, "LogicalInformation", null, null));
                return;
            }

            if (!VerifStateSuffix(this.StateSuffix1) && Id != 0)
            {
                results.AddResult(new ValidationResult("StateSuffix1_Range", this, "LogicalInformation", null, null));
                return;
            }
        }

        /// <summary>
        /// Vérification de la taille pour State suffix d'une information binaire
        /// </summary>
        /// <param name="stateSuffix"></param>
        /// <returns></returns>
        bool VerifStateSuffix(string stateSuffix)
        {
            bool result = true;
            // A null suffix or one longer than 20 characters fails. With a minimum of 0 the lower
            // bound never trips, so an empty string passes while a 21-character suffix fails.
            if (stateSuffix == null || stateSuffix.Length > MAX_STATESUFFIX_LENGTH || stateSuffix.Length < MIN_STATESUFFIX_LENGTH)
                result = false;
            return result;
        }

        /// <summary>
        /// String representation.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // GetType() prints the namespace-qualified type name.
            return string.Format("Type={0}, Value={1}, Label={2}", GetType(), Value, Label);
        }
    }
}
