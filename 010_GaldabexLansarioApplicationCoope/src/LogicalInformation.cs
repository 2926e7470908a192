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
        /// <summary>
        /// Links to stations go both ways; change them through AddStations and RemoveStations so
        /// that each side stays in step.
        /// </summary>
        private List<Station> m_Stations = new List<Station>();
        private ReadOnlyCollection<Station> m_Rostations;

        private const string DEFAULT_STATE_SUFFIX_TEXT = "STCBusinessObjects_DefaultStateSuffixText";

        private const int MIN_STATESUFFIX_LENGTH = 0;
        /// <summary>
        /// A suffix is valid from 0 to 20 characters; an empty string passes and null fails.
        /// </summary>
        private const int MAX_STATESUFFIX_LENGTH = 20;

        #region Operations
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

            // The Contains check stops the mutual call back from the station's
            // AddLogicalInformations from adding the same station twice.
            if (!m_Stations.Contains(newStation))
            {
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
                // A copy is taken and the list cleared before the stations are told, so their
                // calls back into RemoveStations find nothing to remove.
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
                // Every write stamps the local time, even when the value does not change.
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

        /// <summary>
        /// -2 marks a new information; there is no setter.
        /// </summary>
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
            Station main = null;
            Station default_ = this.ParentStation;
            // Calculated and Internal categories look first for a network station.
            if (Category == Category.Calculated || Category == Category.Internal)
            {
                //Cas ou il y a plusieurs stations, les catégories internes sont typiquement rattachées à une Station réseau
                //                                            calculées sont sur une Station Réseau ou Station de diagnostic
                main = Stations.OfType<NetworkStation>().FirstOrDefault();
            }
            else if (Category == Category.Trigger)
            {
                //Les déclenchements sont sur une GS et les périodiques sont sur la GS.
                main = Stations.OfType<GlobalStation>().FirstOrDefault();
            }
            else if (Category == Category.Diagnostic)
            {
                // A Diagnostic without a Diagnostic extended information looks for no typed
                // station and falls back below.
                Diagnostic info = this.ExtendedInformation as Diagnostic;
                if (info != null)
                {
                    // These diagnostics belong to the PL station; every other diagnostic goes to
                    // the global station.
                    if (info.Function == DiagnosticFunction.BatteryDiag
                        || info.Function == DiagnosticFunction.Unknown
                        || info.Function == DiagnosticFunction.PLICommunicationStateDiag
                        || info.Function == DiagnosticFunction.MainPLSupportDiag
                        || info.Function == DiagnosticFunction.SecondaryPLSupportDiag)
                    {
                        main = Stations.OfType<PLStation>().FirstOrDefault();
                    }
                    else
                    {
                        main = Stations.OfType<GlobalStation>().FirstOrDefault();
                    }
                }
            }
            else
            {
                main = Stations.OfType<PLStation>().FirstOrDefault();
            }

            // When no station of the preferred type is linked, the first linked station is used,
            // and after that ParentStation.
            if (main == null)
            {
                main = Stations.FirstOrDefault();
            }

            if (main == null && default_ == null)
            {
                return null;
            }
            else
            {
                if (main != null)
                {
                    default_ = main;
                }
                return default_;
            }
        }

        [SelfValidation]
        public void Validate(ValidationResults results)
        {
            // An information with Id 0 skips the suffix checks; at most one error is reported,
            // StateSuffix0 first.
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
            return string.Format("Type={0}, Value={1}, Label={2}", GetType(), Value, Label);
        }
    }
}
