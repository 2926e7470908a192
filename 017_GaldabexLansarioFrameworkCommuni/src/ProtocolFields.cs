namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Position (octet) des champs de l'entête LacbusPC.
    /// </summary>
    internal static class UiFields
    {
        public const int ProtocolType = 2;
        public const int UiType = 3;
        public const int StationSiteNumer = 4;
        public const int PhoneNumber = 6;
    }

    /// <summary>
    /// Position (octet) des champs d'une information LacbusPC : numéro, format, valeur.
    /// </summary>
    internal static class InformationDataFields
    {
        public const int Number = 0;
        public const int FormatType = 2;
        public const int Value = 3;
    }

    /// <summary>
    /// Code du type de donnée d'une information sur le fil.
    /// </summary>
    internal enum ManagedDataType
    {
        Boolean = 1,
        Double = 2,
        Float = 3,
    }

    /// <summary>
    /// Lettre des UI de commande.
    /// </summary>
    internal enum ManagedUiType
    {
        Commande = 0x43,       // 'C'
        CommandeAcquit = 0x46, // 'F'
    }

    /// <summary>
    /// Constructeur du protocole SMS.
    /// </summary>
    internal enum SMSConstructor
    {
        Fondu = 0,
    }
}
