/*
 * String constants for the browse names of the model's object types, objects and variables, each
 * spelled exactly as its identifier. Node ids in Variables follow the pattern type, then folder,
 * then browse name. One browse name here can therefore name several nodes, and it tells them apart
 * only together with its parent.
 */
namespace Galdabex.Lansario.Application.Cooperate.Namespaces.STFOpcModel
{
	public static class BrowseNames
	{
		/// <summary>
		/// Shared by the Failed variable under the IP type and the one in the PL equipment's
		/// Connection folder.
		/// </summary>
		public const string Failed = "Failed";
		public const string Established = "Established";
		/// <summary>
		/// Browse name of the Connection folder found under the generic, DL and PL equipment types.
		/// </summary>
		public const string Connection = "Connection";
		public const string FailedPrimary = "FailedPrimary";
		public const string FailedSecondary = "FailedSecondary";
		public const string AskedPrimary = "AskedPrimary";
		public const string AskedSecondary = "AskedSecondary";
		public const string MaxConnection = "MaxConnection";
		public const string SerialNumber = "SerialNumber";
		/// <summary>
		/// Only the generic equipment type has a General folder, which holds Address, SerialNumber
		/// and Type.
		/// </summary>
		public const string General = "General";
		public const string GaldabexGlobal = "GaldabexGlobal";
		public const string Type = "Type";
		public const string Address = "Address";
		public const string ConfigurationDate = "ConfigurationDate";
		public const string ExpiryDate = "ExpiryDate";
		public const string GaldabexControlKey = "GaldabexControlKey";
		public const string Exist = "Exist";
		public const string MaxNumberOfDataLogger = "MaxNumberOfDataLogger";
		public const string MaxNumberOfTelecontrolRTU = "MaxNumberOfTelecontrolRTU";
		public const string MaxVersionNumber = "MaxVersionNumber";
		public const string UploadDLConfiguration = "UploadDLConfiguration";
		public const string NumberOfDataLogger = "NumberOfDataLogger";
		public const string NumberOfTelecontrolRTU = "NumberOfTelecontrolRTU";
		public const string GaldabexEquipmentValue = "GaldabexEquipmentValue";
		public const string LI = "LI";
		public const string LO = "LO";
		public const string NI = "NI";
		public const string NO = "NO";
		public const string NumericValue = "NumericValue";
		public const string LogicalValue = "LogicalValue";
		public const string GaldabexDLEquipment = "GaldabexDLEquipment";
		public const string GaldabexGenericEquipment = "GaldabexGenericEquipment";
		public const string GaldabexIP = "GaldabexIP";
		public const string GaldabexPLEquipment = "GaldabexPLEquipment";
		public const string TimePeriodsValue = "TimePeriodsValue";
		public const string UniversalPeriodsValue = "UniversalPeriodsValue";
		/// <summary>
		/// Used by the LI, LO, NI and NO types, next to Value.
		/// </summary>
		public const string HValue = "HValue";
		public const string CfgError = "CfgError";
		public const string OperatingParametersRead = "OperatingParametersRead";
		public const string ConfigurationRead = "ConfigurationRead";
		public const string CfgReceived = "CfgReceived";
		/// <summary>
		/// Connection date variable of both the DL and the PL equipment.
		/// </summary>
		public const string Date = "Date";
		/// <summary>
		/// Present only on the LO and NO types.
		/// </summary>
		public const string Locked = "Locked";
		/// <summary>
		/// Shared by LI, LO, NI, NO and both period value types.
		/// </summary>
		public const string Value = "Value";
	}
}
