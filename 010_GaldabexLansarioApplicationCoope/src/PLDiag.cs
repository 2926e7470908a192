using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines the PLDiag of the FT4A configuration
    /// </summary>
    [System.Serializable]
    public class PLDiag : Diagnostic
    {
        #region Field
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor by default.
        /// </summary>
        public PLDiag()
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        public int Id
        {
            // Nothing in this class writes m_Id, so the value read here always stays at its
            // initial -2.
            get { return m_Id; }
        }
        #endregion

        #region validator

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>ValidateField</returns>
        public ValidateField<PLDiag> Validate()
        {
            // Runs the validators registered for PLDiag on this instance and returns the outcome
            // as a ValidateField.
            return ExtensionsValidator.IsValid<PLDiag>(ValidatorHandler.Check<PLDiag>(this));
        }

        #endregion
    }
}
