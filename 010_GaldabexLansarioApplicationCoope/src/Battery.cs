using System;
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines the Battery of FT4A configuration
    /// </summary>
    [Serializable]
    public class Battery
    {
        #region Field
        /// <summary>
        /// The m_ Label.
        /// </summary>
        private String m_label;
        /// <summary>
        /// The m_ kind.
        /// </summary>
        private BatteryKind m_Kind;
        /// <summary>
        /// The m_ threshold.
        /// </summary>
        private double m_Threshold;
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor by default.
        /// </summary>
        public Battery()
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
            // Nothing in this class writes m_Id, so it always stays -2.
            get { return m_Id; }
        }

        #region BatteryManagement

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>The label.</value>
        public String Label
        {
            get { return m_label; }
            set { m_label = value; }
        }

        /// <summary>
        /// Gets or sets the kind.
        /// </summary>
        /// <value>The kind.</value>
        public BatteryKind Kind
        {
            get { return m_Kind; }
            set { m_Kind = value; }
        }

        /// <summary>
        /// Gets or sets the threshold.
        /// </summary>
        /// <value>The threshold.</value>
        public double Threshold
        {
            // Stored as given; this class enforces no range on the threshold.
            get { return m_Threshold; }
            set { m_Threshold = value; }
        }

        #endregion
        #endregion
        #region validator

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>ValidateField</returns>
        public ValidateField<Battery> Validate()
        {
            // Runs the validators registered for Battery and returns the outcome as a
            // ValidateField.
            return ExtensionsValidator.IsValid<Battery>(ValidatorHandler.Check<Battery>(this));
        }

        #endregion
    }
}
