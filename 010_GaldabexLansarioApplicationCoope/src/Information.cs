using System;
using System.Collections.Generic;
using System.Linq;
using Galdabex.Lansario.Framework.Common.Interfaces;
using PLLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Represents an information stored in a station.
    /// </summary>
    [Serializable]
    public abstract class Information : IMessage, IStationElement
    {

        #region Attributes 
        private string m_Label;
        private int m_NumberInStation;
        private bool m_IsLocked;
        private DateTime m_TimeStamp;
        private bool m_Archiving;
        private Category m_Category;
        private PLLockState m_IsPLLocked;
        private bool m_IsPLLockedIHM;
        private ExtendedInformation m_ExtendedInformation;
        private int m_NbSetextendedInformation;
        /// <summary>
        /// This field is public and can be changed without going through the ParentStation setter.
        /// </summary>
        public Station m_ParentStation;
        public const string NEWCONFIGINFORMATIONLABEL = "SystemConfigurationPresence";
        public const string LASTCORRECTCOMMUNICATIONTIMEINFORMATIONLABEL = "SystemLastCorrectlyCommunicationDate";
        #endregion

        #region Operations

        #region Getters/Setters
        public ExtendedInformation ExtendedInformation
        {
            get { return m_ExtendedInformation; }
            set
            {
                // An extended information can be attached when none is set, or removed with null;
                // attaching it sets its back link to this object.
                if ((value == null) || (m_ExtendedInformation == null))
                {
                    m_ExtendedInformation = value;
                    if (m_ExtendedInformation != null)
                    {
                        m_ExtendedInformation.Information = this;
                    }
                }
                else if (value != m_ExtendedInformation)
                {
                    m_NbSetextendedInformation++;
                    if (m_NbSetextendedInformation > 1)
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Gets and sets the information label.
        /// </summary>
        public string Label
        {
            get { return m_Label; }
            set { m_Label = value; }
        }

        /// <summary>
        /// Gets and sets the information number in station.
        /// </summary>
        public int NumberInStation
        {
            get { return m_NumberInStation; }
            set { m_NumberInStation = value; }
        }

        /// <summary>
        /// Gets and sets a state which specifies whether this information is locked or not.
        /// </summary>
        public bool IsLocked
        {
            get { return m_IsLocked; }
            set { m_IsLocked = value; }
        }

        /// <summary>
        /// Gets and sets the timestamp of the information. The timestamp is the date when information has been created or updated.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return m_TimeStamp; }
            set { m_TimeStamp = value; }
        }

        /// <summary>
        /// Gets and sets a state which specifies whether this information should be archived or not.
        /// </summary>
        public bool Archiving
        {
            get { return m_Archiving; }
            set { m_Archiving = value; }
        }

        /// <summary>
        /// Gets and sets the category to which this information belongs.
        /// </summary>
        public Category Category
        {
            get { return m_Category; }
            set { m_Category = value; }
        }

        /// <summary>
        /// Is this information editable from an IHM (eg frontend or ISAMWeb)
        /// </summary>
        public bool IsUIEditable
        {
            get
            {
                // These categories are never editable, whatever their transfer direction.
                if (Category == Category.Calculated
                    || Category == Category.Diagnostic
                    || Category == Category.Trigger
                    || Category == Category.Unknown
                    || Category == Category.System)
                {
                    return false;
                }
                if (Category == Category.Internal)
                {
                    return true;
                }
                else
                {
                    // For any other category the answer depends on the transfer direction, and it
                    // is editable only for Output.
                    TransmissionInformation inf = ExtendedInformation as TransmissionInformation;
                    if (null != inf)
                    {
                        return inf.TransferDirection == TransferDirection.Output;
                    }
                    else
                    {
                        // Throws when the extended information is missing or is not a
                        // TransmissionInformation, so reading this property can fail.
                        throw new InvalidCastException();
                    }
                }
            }
        }

        /// <summary>
        /// Gets and sets a state which specifies whether the information is locked by the PL or not.
        /// </summary>
        public PLLockState IsPLLocked
        {
            get { return m_IsPLLocked; }
            set { m_IsPLLocked = value; }
        }

        ///<summary>
        ///Gets and sets a state which specifies whether the information is update by the IHM or not.
        ///</summary>
        public bool IsPLLockedIHM
        {
            get { return m_IsPLLockedIHM; }
            set { m_IsPLLockedIHM = value; }
        }

        public Station ParentStation
        {
            get
            {
                return m_ParentStation;
            }
            set
            {
                m_ParentStation = value;
            }
        }

        #endregion

        /// <summary>
        /// Abstract method, must be overriden in concrete class
        /// </summary>
        /// <returns></returns>
        public abstract Station GetMainStation();

        /// <summary>
        /// The station of the type the category calls for among the linked stations, else the
        /// first linked station, else ParentStation.
        /// </summary>
        protected Station GetMainStation(IEnumerable<Station> Stations)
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

        #endregion

        #region Overrides
        /// <summary>
        /// string representation.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("Information : Label={0}", this.Label);
        }

        /// <summary>
        /// timestamp in ITF normalize universal time
        /// </summary>
        public DateTime UtcTimeStamp
        {
            // ToUniversalTime treats an Unspecified kind as local time, so such values are shifted
            // by the machine's offset.
            get { return this.m_TimeStamp.ToUniversalTime(); }
        }

        /// <summary>
        /// Copied as given from the compared object by UpdateWithDiff.
        /// </summary>
        public string NodeName { get; set; }

        public string NodeValue { get; set; }
        #endregion

        public abstract int Id { get; }

        /// <summary>
        /// Both accessors always throw; use Id instead.
        /// </summary>
        public int Identifier
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Update the received information with theE/S exploitation data which does not come from the ITF format.
        /// </summary>
        /// <param name="compared">The IMessage informaiton before the update</param>
        /// <param name="updated">The IMessage with the update values</param>
        /// <returns>True if a value has changed</returns>
        public bool UpdateWithDiff(IMessage compared, IMessage updated)
        {
            // Both arguments must be Information; otherwise the method returns false and changes
            // nothing.
            Information informationCompared = compared as Information;
            Information informationUpdated = updated as Information;
            bool bReturnValue = false;

            if (informationCompared == null || informationUpdated == null)
                return false;


            // Each differing field on the compared object is copied onto the updated one and
            // counted as a change; this object serves only as the baseline.
            if (this.IsLocked != informationCompared.IsLocked)
            {
                bReturnValue = true;
                informationUpdated.IsLocked = informationCompared.IsLocked;
            }
            if (this.IsPLLocked != informationCompared.IsPLLocked)
            {
                bReturnValue = true;
                informationUpdated.IsPLLocked = informationCompared.IsPLLocked;
            }
            if (this.IsPLLockedIHM != informationCompared.IsPLLockedIHM)
            {
                bReturnValue = true;
                informationUpdated.IsPLLockedIHM = informationCompared.IsPLLockedIHM;
            }
            if (this.TimeStamp != informationCompared.TimeStamp)
            {
                informationUpdated.TimeStamp = informationCompared.TimeStamp;
                // A timestamp is always copied but counts as a change only when this object had
                // none yet, which is when its TimeStamp is DateTime.MinValue.
                if (this.TimeStamp == DateTime.MinValue)
                {
                    bReturnValue = true;
                }
            }

            if (this.ExtendedInformation != null && informationCompared.ExtendedInformation != null && informationUpdated.ExtendedInformation != null)
            {
                TransmissionInformation tamD = this.ExtendedInformation as TransmissionInformation;
                TransmissionInformation tamC = informationCompared.ExtendedInformation as TransmissionInformation;
                TransmissionInformation tamU = informationUpdated.ExtendedInformation as TransmissionInformation;
                // The routing state is compared only when all three objects carry a
                // TransmissionInformation.
                if (tamD != null && tamC != null && tamU != null && tamD.RoutingState != tamC.RoutingState)
                {
                    bReturnValue = true;
                    tamU.RoutingState = tamC.RoutingState;
                }
            }

            // NodeName and NodeValue are always copied and never counted as a change.
            informationUpdated.NodeName = informationCompared.NodeName;
            informationUpdated.NodeValue = informationCompared.NodeValue;
            return bReturnValue;
        }

        public object CloneExploitation()
        {
            // Always throws; clones of this kind are not supported here.
            throw new NotSupportedException();
        }

    }
}
