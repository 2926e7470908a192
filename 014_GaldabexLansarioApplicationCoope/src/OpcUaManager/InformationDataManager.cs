using System;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Limites de la licence lues par le core (date maximale, nombres de DL et de PL, version,
    /// upload de configuration DL), relues par le worker et le service d'interaction.
    /// </summary>
    public class InformationDataManager
    {
        private DateTime m_MaxDate;
        private int m_MaxDL;
        private int m_MaxPL;
        private int m_MaxVersion;
        private bool m_UploadDLConfiguration;

        public void SetMaxDate(DateTime maxDate) { m_MaxDate = maxDate; }
        public DateTime GetMaxDate() { return m_MaxDate; }
        public string GetMaxDateString() { return m_MaxDate.ToString(); }
        public void SetMaxDL(int maxDL) { m_MaxDL = maxDL; }
        public string GetMaxDL() { return m_MaxDL.ToString(); }
        public void SetMaxPL(int maxPL) { m_MaxPL = maxPL; }
        public string GetMaxPL() { return m_MaxPL.ToString(); }
        public void SetMaxVersion(int maxVersion) { m_MaxVersion = maxVersion; }
        public string GetMaxVersion() { return m_MaxVersion.ToString(); }
        public void SetUploadDLConfiguration(bool upload) { m_UploadDLConfiguration = upload; }
        public bool GetUploadDLConfiguration() { return m_UploadDLConfiguration; }
    }
}
