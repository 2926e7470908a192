/*
 * Transport profiles: UA binary, SOAP with XML or binary encoding, HTTPS binary.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
	public enum EnumTransportProfil
	{
		UABinary,
		SOAPXML,
		SOAPBinary,
		SOAPXMLBinary,
		HTTPSBinary
	};
}
