/*
 * Namespace URIs: the OPC UA base namespace and schema, then this model's own namespace and schema
 * for its nodes.
 */
namespace Galdabex.Lansario.Application.Cooperate.Namespaces.STFOpcModel
{
	public static class Namespaces
	{
		public const string OpcUaXsd = "http://opcfoundation.org/UA/2008/02/Types.xsd";
		public const string OpcUa = "http://opcfoundation.org/UA/";
		public const string STFOpcModelXsd = "http://galdabex/Lansario/STFOpcModel/Types.xsd";
		public const string STFOpcModel = "http://galdabex/Lansario/STFOpcModel/";
	}
}
