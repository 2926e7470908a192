using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    [Serializable]
    public class ArchivedLogicalInformation : ArchivedInformation
    {
        /// <summary>
        /// The archived value, kept apart from the live value of Information.
        /// </summary>
        public bool Value { get; set; }

        public LogicalInformation Information { get; set; }
    }
}
