/*
 * Message security modes: none, signed only, or signed and encrypted.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
	public enum EnumOpcSecurityMode
	{
		None,
		Sign,
		SignAndEncrypt
	};
}
