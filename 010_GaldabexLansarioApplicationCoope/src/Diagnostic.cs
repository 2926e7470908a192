using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Diagnostic extension of an information; Function tells which diagnostic it carries.
    /// </summary>
    [Serializable]
    public class Diagnostic : ExtendedInformation
    {
        private int m_Id = -2;

        public DiagnosticFunction Function { get; set; }

        public override int Id
        {
            get { return m_Id; }
        }
    }
}
