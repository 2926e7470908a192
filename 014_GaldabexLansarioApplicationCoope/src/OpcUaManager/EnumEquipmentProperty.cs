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
		General_Address
	}
}
