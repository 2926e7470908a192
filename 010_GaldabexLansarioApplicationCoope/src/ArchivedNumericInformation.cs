using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    [Serializable]
    public class ArchivedNumericInformation : ArchivedInformation
    {
        /// <summary>
        /// The archived value, kept apart from the live value of Information.
        /// </summary>
        public double Value { get; set; }

        public NumericInformation Information { get; set; }
    }
}
