/*
 * Value type tags and OPC UA security policies; inside this namespace, ValueType hides
 * System.ValueType.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
	public enum ValueType
	{
		opcint,
		opcdouble,
		opcbool,
		opcdatetime
	};

	public enum EnumOpcSecurityPolicy
	{
		None,
		Basic128Rsa15,
		Basic256,
		Basic256Sha256
	};
}
