using System.Collections.Generic;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
	/// <summary>
	/// Station properties, named as connection or general object, then variable, to follow the node
	/// names of the model.
	/// </summary>
	public enum EnumEquipmentProperty
	{
		Connection_Date,
		Connection_Established,
		Connection_Failed,
		Connection_ConfigurationDate,
		Connection_ConfigurationRead,
		Connection_FailedPrimary,
		Connection_FailedSecondary,
		Connection_AskedPrimary,
		Connection_AskedSecondary,
		Connection_MaxConnection,
		General_SerialNumber,
		General_Address,
		// Names the core gives to the station informations; those listed in
		// EquipmentPropertyNodes reach the node of the same meaning, the others have no node.
		CONFIGURATIONDATE,
		CONFIGURATIONINPROGRESS,
		ADDRESS,
		SERIALNUMBER,
		EQUIPMENTFAULT,
		COMMUNICATIONSTATE,
		CALLFAILED,
		CALLTIMEOUT,
		CALLRETRYCOUNT,
		PRIMARYLINKFAULT,
		SECONDARYLINKFAULT,
		LASTCOMMUNICATIONDATE,
		ConnexionAllowed,
		RequestConnection,
		ConnexionRefused,
		ConfigurationRead,
		IsInterogationPLNetworkAuto,
		IsInterogationPLNetworkSynchronized,
		NbHistoToRead,
		IPFault,
		TimeLockTime,
		CommunicationState
	}

	/// <summary>
	/// Node (Connection_*/General_* datasource) reached by a property name of the core; a name
	/// not listed is already a node name or has no node.
	/// </summary>
	public static class EquipmentPropertyNodes
	{
		private static readonly Dictionary<string, string> m_NodeNames = new Dictionary<string, string>
		{
			{ "CONFIGURATIONDATE", "Connection_ConfigurationDate" },
			{ "CONFIGURATIONINPROGRESS", "Connection_ConfigurationRead" },
			{ "ConfigurationRead", "Connection_ConfigurationRead" },
			{ "ADDRESS", "General_Address" },
			{ "SERIALNUMBER", "General_SerialNumber" },
			{ "LASTCOMMUNICATIONDATE", "Connection_Date" },
			{ "PRIMARYLINKFAULT", "Connection_FailedPrimary" },
			{ "SECONDARYLINKFAULT", "Connection_FailedSecondary" },
			{ "CALLFAILED", "Connection_Failed" },
			{ "COMMUNICATIONSTATE", "Connection_Established" }
		};

		public static string NodeName(string propertyName)
		{
			string nodeName;
			return m_NodeNames.TryGetValue(propertyName, out nodeName) ? nodeName : propertyName;
		}
	}
}
