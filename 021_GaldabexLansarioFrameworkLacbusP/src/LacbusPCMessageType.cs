namespace Galdabex.Lansario.Framework.LacbusPcMessage
{   
    /// <summary>
    /// Each value is a character code, so the underlying int is that letter's code; for example,
    /// 'A' is 65. A received letter cast to this enum gives the message kind, so changing a letter
    /// changes the mapping.
    /// </summary>
    public enum LacbusPCMessageType
    {
        ConfigurationReading = 'A',		// Message de lecture de configuration
        Setting = 'C',			// Message de paramétrage
        SpontaneousEmission = 'E',		// Message d'émission spotanée		
        EndCommunication = 'F',			// Message de fin de communication
        Querying = 'G',			// Message d'interrogation
        InternalStates = 'I',		// Message d'état interne de l'unité
        ModbusSetting = 'M',		// Message de paramétrage Modbus	
        Driving = 'P',			// Message de pilotage		
        Sms = 'S',			// Message de SMS
        SmsText = 'T',			// Message de SMS texte
        InformationUnit = 'U',		// Message supervision Unitée

        // Noms employés par les appelants (même lettre)
        MEASURE = SpontaneousEmission,
        UI = InformationUnit,
        SYSTEM = InternalStates,
        SMSREAD = Sms,
        SMSWRITE = SmsText,
    }
}
