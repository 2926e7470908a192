#pragma warning disable 1591

namespace NormeTra.UaBase
{
	#region AxisScaleEnumeration Enumeration
	#if (!OPCUA_EXCLUDE_AxisScaleEnumeration)
	/// <summary>
	/// <para>The scale used for an axis.</para>
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Namespace="http://opcfoundation.org/UA/2008/02/Types.xsd")]
	public enum AxisScaleEnumeration
	{
		[System.Runtime.Serialization.EnumMember(Value = "Linear_0")]
		Linear = 0,
		[System.Runtime.Serialization.EnumMember(Value = "Log_1")]
		Log = 1,
		[System.Runtime.Serialization.EnumMember(Value = "Ln_2")]
		Ln = 2,
	}
	#endif
	#endregion

	#region BinaryEncodingSupport Enumeration
	#if (!OPCUA_EXCLUDE_BinaryEncodingSupport)
	/// <summary>
	/// <para>Defines the support for a data type binary encoding in a server.</para>
	/// </summary>
	public enum BinaryEncodingSupport
	{
		Optional = 0,
		Required = 1,
		None = 2,
	}
	#endif
	#endregion

	#region BrokerTransportQualityOfService Enumeration
	#if (!OPCUA_EXCLUDE_BrokerTransportQualityOfService)
	/// <summary>
	/// <para>The quality of service requested for a message delivered through a broker.</para>
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Namespace="http://opcfoundation.org/UA/2008/02/Types.xsd")]
	public enum BrokerTransportQualityOfService
	{
		[System.Runtime.Serialization.EnumMember(Value = "NotSpecified_0")]
		NotSpecified = 0,
		[System.Runtime.Serialization.EnumMember(Value = "BestEffort_1")]
		BestEffort = 1,
		[System.Runtime.Serialization.EnumMember(Value = "AtLeastOnce_2")]
		AtLeastOnce = 2,
		[System.Runtime.Serialization.EnumMember(Value = "AtMostOnce_3")]
		AtMostOnce = 3,
		[System.Runtime.Serialization.EnumMember(Value = "ExactlyOnce_4")]
		ExactlyOnce = 4,
	}
	#endif
	#endregion

	#region BrowseDirection Enumeration
	#if (!OPCUA_EXCLUDE_BrowseDirection)
	/// <summary>
	/// <para>The direction to follow a reference type during a browse operation.</para>
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Namespace="http://opcfoundation.org/UA/2008/02/Types.xsd")]
	public enum BrowseDirection
	{
		[System.Runtime.Serialization.EnumMember(Value = "Forward_0")]
		Forward = 0,
		[System.Runtime.Serialization.EnumMember(Value = "Inverse_1")]
		Inverse = 1,
		[System.Runtime.Serialization.EnumMember(Value = "Both_2")]
		Both = 2,
		[System.Runtime.Serialization.EnumMember(Value = "Invalid_3")]
		Invalid = 3,
	}
	#endif
	#endregion
}
#pragma warning restore 1591
