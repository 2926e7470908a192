namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
	/// <summary>
	/// The explicit values keep the numeric and logic types stable when they are stored or
	/// converted as integers.
	/// </summary>
	public enum EnumChannelType
	{
		Numeric = 0,
		Logic = 1,
		// names the core gives the channels it reads from a station file: telesignal (logic), meter (numeric)
		TS = Logic,
		METER = Numeric
	};
}
