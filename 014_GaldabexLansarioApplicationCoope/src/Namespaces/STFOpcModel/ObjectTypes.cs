namespace Galdabex.Lansario.Application.Cooperate.Namespaces.STFOpcModel
{
	[System.CodeDom.Compiler.GeneratedCode("UaModeler", "1.6.5")]
	public static class ObjectTypes
	{
		public const uint GaldabexControlKey = 1009;
		public const uint GaldabexEquipmentValue = 1005;
		public const uint LogicalValue = 1002;
		public const uint LI = 1003;
		public const uint LO = 1004;
		public const uint NumericValue = 1006;
		public const uint NI = 1008;
		public const uint NO = 1014;
		public const uint TimePeriodsValue = 1015;
		public const uint UniversalPeriodsValue = 1016;
		public const uint GaldabexGenericEquipment = 1012;
		public const uint GaldabexDLEquipment = 1007;
		public const uint GaldabexPLEquipment = 1013;
		public const uint GaldabexGlobal = 1010;
		public const uint GaldabexIP = 1011;
	}
}
