/*
 * Configuration of one information point: label, number, update date, SMS conversion settings,
 * archiving and I/O flags, logical state suffixes, output limits, unit, transmission type and the
 * configuration it belongs to. Every field is a plain stored value, with no conversion or range
 * checking. The only rule is IsValid, which UiConfigurationMsg.AddInformationMsg uses to accept or
 * refuse the item. The constructor marks Date and Number unset, so Date must be assigned before
 * the item can be added.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class UiConfigurationInformationMsg : DataMsg
    {
        #region Private Attributs
        // Date de la mise a jour
        private DateTime m_Date;
        // Libelle de l'information
        private String m_Label;
        // Numero de l'information
        private Int32 m_Number;
        // Valeur max de l'information apres conversion pour SMS si l'information est entiere
        private Double m_SMSConversionMax;
        // Valeur max de l'information apres conversion pour SMS si l'information est reelle
        private Double m_SMSConversionReelMax;
        // Coffecient de l'information apres conversion pour SMS si l'information est reelle
        private Double m_SMSConversionRealCoef;
        // Numero de l'information destination du resultat
        private Int32 m_SMSInformationRef;
        // Code de la conversion
        private Int32 m_SMSTypeConversion;
        // Performance maximum du RTU
        private Int32 m_RtuExploitationParameter;
        // RTU archive l'information
        private Boolean m_IsRtuArchivingByPL;
        // SMS archive l'information
        private Boolean m_IsSMSArchivingByPC;
        // RTU entree tor
        private Boolean m_IsInput;
        // RTU sortie tor
        private Boolean m_IsOutput;
        // RTU entree de type logique
        private Boolean m_IsLogical;
        // RTU entree de type numerique
        private Boolean m_IsNumerical;
        // Information modifiable par l'outil PC-AG/ZE
        private Boolean m_IsPCModify;
        // Suffixe pour l'état 0 logique
        private String m_LogicalSuffixeStateZero;
        // Suffixe pour l'état 1 logique
        private String m_LogicalSuffixeStateOne;
        // Valeur minimum de sortie RTU
        private Double m_RtuMinOutputNumericalValue;
        // Valeur maximum de sortie RTU
        private Double m_RtuMaxOutputNumericalValue;
        /// <summary>
        /// Identifies the configuration this item belongs to; the constructor leaves it at 0 rather
        /// than the Int32.MinValue that IsValid tests for.
        /// </summary>
        private Int32 m_CurrentConfigurationUi;
        // Numeric unit
        private String m_NumericUnit;
        #endregion

        #region Public Attributs
        public DateTime Date
        {
            get
            {
                return m_Date;
            }
            set
            {
                m_Date = value;
            }
        }

        /// <summary>
        /// Any string, null included, is accepted; no length limit is enforced.
        /// </summary>
        public String Label
        {
            get
            {
                return m_Label;
            }
            set
            {
                m_Label = value;
            }
        }

        /// <summary>
        /// Stored as given; Int32.MinValue, the constructor value, stands for unset.
        /// </summary>
        public Int32 Number
        {
            get
            {
                return m_Number;
            }
            set
            {
                m_Number = value;
            }
        }

        /// <summary>
        /// Neither maximum is compared with the other or with SMSConversionRealCoef; all three
        /// start at 0.
        /// </summary>
        public Double SMSConversionMax
        {
            get
            {
                return m_SMSConversionMax;
            }
            set
            {
                m_SMSConversionMax = value;
            }
        }

        public Double SMSConversionReelMax
        {
            get
            {
                return m_SMSConversionReelMax;
            }
            set
            {
                m_SMSConversionReelMax = value;
            }
        }

        /// <summary>
        /// A plain integer referring to another information number; starts at 0 and is not checked
        /// against Number.
        /// </summary>
        public Int32 SMSInformationRef
        {
            get
            {
                return m_SMSInformationRef;
            }
            set
            {
                m_SMSInformationRef = value;
            }
        }

        public Double SMSConversionRealCoef
        {
            get
            {
                return m_SMSConversionRealCoef;
            }
            set
            {
                m_SMSConversionRealCoef = value;
            }
        }

        /// <summary>
        /// A bare integer code with no enum behind it; starts at 0.
        /// </summary>
        public Int32 SMSTypeConversion
        {
            get
            {
                return m_SMSTypeConversion;
            }
            set
            {
                m_SMSTypeConversion = value;
            }
        }

        public Int32 RtuExploitationParameter
        {
            get
            {
                return m_RtuExploitationParameter;
            }
            set
            {
                m_RtuExploitationParameter = value;
            }
        }

        /// <summary>
        /// The archiving and PC-modify flags start false and are not related to IsInput or
        /// IsOutput.
        /// </summary>
        public Boolean IsRtuArchivingByPL
        {
            get
            {
                return m_IsRtuArchivingByPL;
            }
            set
            {
                m_IsRtuArchivingByPL = value;
            }
        }

        public Boolean IsSMSArchivingByPC
        {
            get
            {
                return m_IsSMSArchivingByPC;
            }
            set
            {
                m_IsSMSArchivingByPC = value;
            }
        }

        /// <summary>
        /// IsInput and IsOutput are independent flags, so both or neither may be true; both start
        /// false.
        /// </summary>
        public Boolean IsInput
        {
            get
            {
                return m_IsInput;
            }
            set
            {
                m_IsInput = value;
            }
        }

        public Boolean IsOutput
        {
            get
            {
                return m_IsOutput;
            }
            set
            {
                m_IsOutput = value;
            }
        }

        /// <summary>
        /// Likewise independent of IsNumerical; nothing keeps the pair mutually exclusive.
        /// </summary>
        public Boolean IsLogical
        {
            get
            {
                return m_IsLogical;
            }
            set
            {
                m_IsLogical = value;
            }
        }

        public Boolean IsNumerical
        {
            get
            {
                return m_IsNumerical;
            }
            set
            {
                m_IsNumerical = value;
            }
        }

        public Boolean IsPCModify
        {
            get
            {
                return m_IsPCModify;
            }
            set
            {
                m_IsPCModify = value;
            }
        }

        /// <summary>
        /// The constructor gives no default, so both suffixes and NumericUnit start null rather
        /// than String.Empty.
        /// </summary>
        public String LogicalSuffixeStateZero
        {
            get
            {
                return m_LogicalSuffixeStateZero;
            }
            set
            {
                m_LogicalSuffixeStateZero = value;
            }
        }

        public String LogicalSuffixeStateOne
        {
            get
            {
                return m_LogicalSuffixeStateOne;
            }
            set
            {
                m_LogicalSuffixeStateOne = value;
            }
        }

        /// <summary>
        /// Minimum and maximum are stored as given, with no check that the minimum does not exceed
        /// the maximum; both start at 0.
        /// </summary>
        public Double RtuMinOutputNumericalValue
        {
            get
            {
                return m_RtuMinOutputNumericalValue;
            }
            set
            {
                m_RtuMinOutputNumericalValue = value;
            }
        }

        public Double RtuMaxOutputNumericalValue
        {
            get
            {
                return m_RtuMaxOutputNumericalValue;
            }
            set
            {
                m_RtuMaxOutputNumericalValue = value;
            }
        }

        public Int32 CurrentConfigurationUi
        {
            get
            {
                return m_CurrentConfigurationUi;
            }
            set
            {
                m_CurrentConfigurationUi = value;
            }
        }

        public String NumericUnit
        {
            get
            {
                return m_NumericUnit;
            }
            set
            {
                m_NumericUnit = value;
            }
        }

        // Pour les informations TOR c'est le type de TOR (cyclique ou combined)
        // Pour les informations reelles c'est comment est calculee l'information (calculcyclique ou calculcombined) obsolete
        public TransmissionTypeMsg TransmissionType
        { get; set; }
        #endregion

        #region Property
        public override Boolean IsValid
        {
            get
            {
                // For a fresh object Date alone decides: CurrentConfigurationUi is 0, not
                // Int32.MinValue. So setting Date to anything other than DateTime.MinValue makes
                // the item valid even while Number is still Int32.MinValue and Label is empty.
                return ((m_CurrentConfigurationUi != Int32.MinValue) &&
                    (m_Date != DateTime.MinValue));
            }
        }
        #endregion

        #region Constructor
        // Constructeur
        public UiConfigurationInformationMsg()
        {
            //Init des membres 
            Date = DateTime.MinValue;
            // Label is the only string given a non-null start value.
            Label = String.Empty;
            // Number is marked unset with Int32.MinValue, but IsValid does not look at it, so
            // callers must check it themselves where it matters.
            Number = Int32.MinValue;
            //End init
        }
        #endregion
    }
}
