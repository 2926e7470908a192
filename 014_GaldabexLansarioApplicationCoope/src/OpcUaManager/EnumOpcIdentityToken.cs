/*
 * Kinds of user identity token a client session may present.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
	public enum EnumOpcIdentityToken
	{
		Anonymous,
		UserName,
		X509
	}
}
