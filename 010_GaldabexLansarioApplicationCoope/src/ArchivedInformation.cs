using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines the ArchivedInformation of FT4A configuration
    /// </summary>
    [Serializable]
    public abstract class ArchivedInformation : Archived
    {
        #region Constructors
        /// <summary>
        /// Constructor by default.
        /// </summary>
        protected ArchivedInformation() : base()
        { }
        #endregion
    }
}
