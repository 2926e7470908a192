/*
 * TransmissionInformation is an ExtendedInformation that stores how a value is transferred:
 * direction, transfer number, routing state, transmission type, a conversion choice with affine
 * and gain coefficients, and an optional CopyOut information. The two formatter methods map
 * RoutingState and TransmissionType to display strings. Every other member is a plain accessor
 * that neither checks nor converts values. Validate hands the whole object to the validator
 * framework and returns its verdict.
 */
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    [System.Serializable]
    public class TransmissionInformation : ExtendedInformation
    {
        #region Fields

        /// <summary>
        /// Set by the second constructor or by the property. With the parameterless constructor it
        /// keeps the enum's zero value.
        /// </summary>
        private TransferDirection m_TransferDirection;
        /// <summary>
        /// Any int is accepted, including zero and negative values.
        /// </summary>
        private int m_TransferNumber;
        private RoutingState m_RoutingState;
        /// <summary>
        /// The conversion choice, the two affine coefficients and the gain are stored
        /// independently. This class neither applies them nor checks that they fit the chosen
        /// conversion.
        /// </summary>
        private ConversionType m_Conversion;
        private double m_AffineCoefA;
        private double m_AffineCoefB;
        private double m_MultiplicationGain;
        private TransmissionType m_TransmissionType;
        /// <summary>
        /// Reference to another Information. The setter only stores it, with no link back and no
        /// null check.
        /// </summary>
        private Information m_CopyOut;
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TransmissionInformation"/> class.
        /// </summary>
        public TransmissionInformation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransmissionInformation"/> class.
        /// </summary>
        /// <param name="transferDirection">The transfer direction.</param>
        public TransmissionInformation(TransferDirection transferDirection)
        {
            // Assigns through the property setter, which just stores the value. Every other field
            // keeps its default: zero, null or the enum's zero value.
            TransferDirection = transferDirection;
        }

        #endregion

        #region

        /// <summary>
        /// Returns "Routed", "Waiting" or "Routing" for those three states. Any other RoutingState
        /// value, including one outside the named members, gives "Undef".
        /// </summary>
        public string RoutingStateFormater()
        {
            string str = "Undef";
            switch (RoutingState)
            {
                case RoutingState.Routed:
                    str = "Routed";
                    break;
                case RoutingState.Waiting:
                    str = "Waiting";
                    break;
                case RoutingState.Routing:
                    str = "Routing";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Maps each TransmissionType to a display label. Undef and any value without a case both
        /// give "None", so the result cannot tell the two apart.
        /// </summary>
        public string TransmissionTypeFormater()
        {
            string str = "None";
            switch (TransmissionType)
            {
                // The balance labels move the kind to the end. For example, BalanceAverageTM
                // becomes "BalanceAverage TM" and BalanceTLSlice1 becomes "Balance Slice1 TL".
                case TransmissionType.BalanceAverageTM:
                    str = "BalanceAverage TM";
                    break;
                case TransmissionType.BalanceIndexTL:
                    str = "BalanceIndex TL";
                    break;
                case TransmissionType.BalanceMaxTM:
                    str = "BalanceMax TM";
                    break;
                case TransmissionType.BalanceMinTM:
                    str = "BalanceMin TM";
                    break;
                case TransmissionType.BalanceTLSlice1:
                    str = "Balance Slice1 TL";
                    break;
                case TransmissionType.BalanceTLSlice2:
                    str = "Balance Slice2 TL";
                    break;
                case TransmissionType.BalanceTLSlice3:
                    str = "Balance Slice3 TL";
                    break;
                case TransmissionType.BalanceTS:
                    str = "Balance TS";
                    break;
                case TransmissionType.BalanceTSDurationOnHigh:
                    str = "BalanceDurationOnHigh TS";
                    break;
                case TransmissionType.TC:
                    str = "TC";
                    break;
                case TransmissionType.TL:
                    str = "TL";
                    break;
                case TransmissionType.TM:
                    str = "TM";
                    break;
                case TransmissionType.TR:
                    str = "TR";
                    break;
                case TransmissionType.TS:
                    str = "TS";
                    break;
                case TransmissionType.Undef:
                    str = "None";
                    break;
                // Reached for a value that no case names, so str still holds "None".
                default:
                    break;
            }
            return str;
        }
        #endregion

        #region Properties

        public Information CopyOut
        {
            get
            {
                return m_CopyOut;
            }
            set
            {
                m_CopyOut = value;
            }
        }

        /// <summary>
        /// Read-only override of the base Id: it has no setter and returns m_Id, which starts at
        /// -2.
        /// </summary>
        public override int Id
        {
            get { return m_Id; }
        }

        /// <summary>
        /// Gets or sets the TransferDirection.
        /// </summary>
        /// <value>The TransferDirection.</value>
        public TransferDirection TransferDirection 
        {
            get { return m_TransferDirection; }
            set { m_TransferDirection = value; }
        }

        /// <summary>
        /// Gets or sets the TransferNumber.
        /// </summary>
        /// <value>The TransferNumber.</value>
        public int TransferNumber
        {
            get { return m_TransferNumber; }
            set { m_TransferNumber = value; }
        }

        /// <summary>
        /// Gets or sets the RoutingState.
        /// </summary>
        /// <value>The RoutingState.</value>
        public RoutingState RoutingState
        {
            get { return m_RoutingState; }
            set { m_RoutingState = value; }
        }

        /// <summary>
        /// Gets or sets the Conversion.
        /// </summary>
        /// <value>The Conversion.</value>
        public ConversionType Conversion
        {
            get { return m_Conversion; }
            set { m_Conversion = value; }
        }

        #region ConversionAffine

        /// <summary>
        /// Gets or sets the AffineCoefA.
        /// </summary>
        /// <value>The AffineCoefA.</value>
        public double AffineCoefA
        {
            get { return m_AffineCoefA; }
            set { m_AffineCoefA = value; }
        }

        /// <summary>
        /// Gets or sets the AffineCoefB.
        /// </summary>
        /// <value>The AffineCoefB.</value>
        public double AffineCoefB
        {
            get { return m_AffineCoefB; }
            set { m_AffineCoefB = value; }
        }
        #endregion

        #region MultiplicationGain

        /// <summary>
        /// Gets or sets the GainCoef.
        /// </summary>
        /// <value>The GainCoef.</value>
        public double MultiplicationGain
        {
            get { return m_MultiplicationGain; }
            set { m_MultiplicationGain = value; }
        }
        #endregion

        /// <summary>
        /// Gets or sets the TransmissionType.
        /// </summary>
        /// <value>The TransmissionType.</value>
        public TransmissionType TransmissionType
        {
            get { return m_TransmissionType; }
            set { m_TransmissionType = value; }
        }


        #endregion

        #region Validators

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>ValidateField</returns>
        public ValidateField<TransmissionInformation> Validate()
        {
            // ValidatorHandler.Check runs the TransmissionInformation rules on this instance, and
            // ExtensionsValidator.IsValid turns that result into the returned ValidateField.
            return ExtensionsValidator.IsValid<TransmissionInformation>(ValidatorHandler.Check<TransmissionInformation>(this));
        }

        #endregion
    }
}
