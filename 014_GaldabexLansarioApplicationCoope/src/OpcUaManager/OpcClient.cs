namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Client OPC : entrée de la liste des clients autorisés (Name, UserName, Password, Redundancy,
    /// UserIdentityToken) ou client connu d'une session ouverte (SessionId, SessionName, certificat).
    /// </summary>
    public class OpcClient
    {
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public EnumOpcIdentityToken UserIdentityToken { get; set; }
        public bool Redundancy { get; set; }
        public string SessionId { get; set; }
        public string SessionName { get; set; }
        public string CertificateSerialNumber { get; set; }
        public bool IsConnected { get; set; }
        public bool SessionOpened { get; set; }
    }
}
