#pragma warning disable 1591

namespace Galdabex.Lansario.Application.Cooperate.Namespaces.STFOpcModel
{
	[System.CodeDom.Compiler.GeneratedCode("UaModeler", "1.6.5")]
	public static class Objects
	{
		public const uint GaldabexGenericEquipment_Connection = 5004;
		public const uint GaldabexGenericEquipment_General = 5003;
		public const uint GaldabexDLEquipment_Connection = 5006;
		public const uint GaldabexPLEquipment_Connection = 5002;
	}
}

#pragma warning restore 1591
