// Stand-in for the OPC UA SDK built-in types (NodeId, Variant, DataValue, status codes...) that the 032 NormeTra.UaBase
// files and 014 use but the 032 copy lacks. Written from the callers; compiled into the NormeTra.UaBase assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

namespace NormeTra.UaBase
{
    // identifies a node: a numeric or string identifier in a namespace; text form "ns=2;s=Name" or "i=85".
    public class NodeId
    {
        public NodeId(uint value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }
        public NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }

        public object Identifier { get; private set; }
        public ushort NamespaceIndex { get; private set; }

        /// <summary>
        /// Reads only i= and s= identifiers. The OPC UA g= (Guid) and b= (opaque) forms, which the
        /// SDK parses, end in BadNodeIdInvalid here.
        /// </summary>
        public static NodeId Parse(string text)
        {
            ushort ns = 0;
            if (text.StartsWith("ns=", StringComparison.Ordinal))
            {
                int index = text.IndexOf(';');
                ns = UInt16.Parse(text.Substring(3, index - 3), CultureInfo.InvariantCulture);
                text = text.Substring(index + 1);
            }
            if (text.StartsWith("i=", StringComparison.Ordinal)) return new NodeId(UInt32.Parse(text.Substring(2), CultureInfo.InvariantCulture), ns);
            if (text.StartsWith("s=", StringComparison.Ordinal)) return new NodeId(text.Substring(2), ns);
            throw new StatusException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: {0}", text);
        }

        public static bool IsNull(NodeId nodeId) { return nodeId == null || nodeId.Identifier == null; }

        public override string ToString()
        {
            string prefix = (NamespaceIndex != 0) ? "ns=" + NamespaceIndex + ";" : String.Empty;
            return prefix + ((Identifier is uint) ? "i=" + Identifier : "s=" + Identifier);
        }

        public override bool Equals(object obj)
        {
            NodeId other = obj as NodeId;
            if (other == null && obj is ExpandedNodeId) other = ((ExpandedNodeId)obj).InnerNodeId;
            return other != null && other.NamespaceIndex == NamespaceIndex && Object.Equals(other.Identifier, Identifier);
        }

        public override int GetHashCode() { return NamespaceIndex ^ (Identifier != null ? Identifier.GetHashCode() : 0); }

        public static bool operator ==(NodeId a, NodeId b) { return Object.ReferenceEquals(a, null) ? Object.ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(NodeId a, NodeId b) { return !(a == b); }
        public static implicit operator NodeId(uint value) { return new NodeId(value, 0); }
        public static explicit operator NodeId(ExpandedNodeId value) { return (value != null) ? value.InnerNodeId : null; }
    }

    // a node id that may refer to another server; only local ids are used here.
    public class ExpandedNodeId
    {
        public ExpandedNodeId(NodeId nodeId) { InnerNodeId = nodeId; }
        public NodeId InnerNodeId { get; private set; }
        public override string ToString() { return Convert.ToString(InnerNodeId); }
        public override bool Equals(object obj)
        {
            ExpandedNodeId other = obj as ExpandedNodeId;
            return Object.Equals(InnerNodeId, (other != null) ? other.InnerNodeId : obj as NodeId);
        }
        public override int GetHashCode() { return (InnerNodeId != null) ? InnerNodeId.GetHashCode() : 0; }
        public static implicit operator ExpandedNodeId(NodeId value) { return (value != null) ? new ExpandedNodeId(value) : null; }
    }

    public class QualifiedName
    {
        public QualifiedName(string name) : this(name, 0) { }
        public QualifiedName(string name, ushort namespaceIndex) { Name = name; NamespaceIndex = namespaceIndex; }
        public string Name { get; private set; }
        public ushort NamespaceIndex { get; private set; }
        public static bool IsNull(QualifiedName value) { return value == null || String.IsNullOrEmpty(value.Name); }
        public override string ToString() { return Name; }
        public override bool Equals(object obj) { QualifiedName other = obj as QualifiedName; return other != null && other.Name == Name && other.NamespaceIndex == NamespaceIndex; }
        public override int GetHashCode() { return (Name ?? String.Empty).GetHashCode(); }
        public static implicit operator QualifiedName(string value) { return new QualifiedName(value); }
    }

    [DataContract(Namespace = "http://opcfoundation.org/UA/2008/02/Types.xsd")]
    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public LocalizedText(string locale, string text) { Locale = locale; Text = text; }
        [DataMember] public string Locale { get; set; }
        [DataMember] public string Text { get; set; }
        public static bool IsNullOrEmpty(LocalizedText value) { return Object.ReferenceEquals(value, null) || String.IsNullOrEmpty(value.Text); }
        public override string ToString() { return Text; }
        public override bool Equals(object obj) { LocalizedText other = obj as LocalizedText; return !Object.ReferenceEquals(other, null) && other.Text == Text && other.Locale == Locale; }
        public override int GetHashCode() { return (Text ?? String.Empty).GetHashCode(); }
        public static bool operator ==(LocalizedText a, LocalizedText b) { return Object.ReferenceEquals(a, null) ? Object.ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(LocalizedText a, LocalizedText b) { return !(a == b); }
        public static implicit operator LocalizedText(string value) { return new LocalizedText(value); }
    }

    public enum BuiltInType
    {
        Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9,
        /// <summary>
        /// Lacks the spec's ids 16 to 23 and 25 (NodeId, StatusCode, QualifiedName, LocalizedText,
        /// DataValue, DiagnosticInfo and others). So GetBuiltInType maps those classes to Variant,
        /// where the SDK gives each its own type.
        /// </summary>
        Float = 10, Double = 11, String = 12, DateTime = 13, Guid = 14, ByteString = 15, Variant = 24
    }

    public static class ValueRanks
    {
        public const int Scalar = -1;
    }

    // the built-in type and rank of a value.
    public class TypeInfo
    {
        public TypeInfo(BuiltInType builtInType, int valueRank) { BuiltInType = builtInType; ValueRank = valueRank; }

        // the built-in data types have the numeric ids of their BuiltInType in namespace 0.
        public TypeInfo(NodeId dataType, int valueRank, TypeManager typeManager)
        {
            // typeManager is ignored. The SDK resolves a subtype such as Duration (i=290) to
            // Double, but here any numeric namespace-0 id is cast as is, giving the undefined
            // value 290.
            BuiltInType = (dataType != null && dataType.NamespaceIndex == 0 && dataType.Identifier is uint) ? (BuiltInType)(uint)dataType.Identifier : BuiltInType.Variant;
            ValueRank = valueRank;
        }

        public BuiltInType BuiltInType { get; private set; }
        public int ValueRank { get; private set; }

        public static TypeInfo Construct(object value)
        {
            if (value == null) return new TypeInfo(BuiltInType.Null, ValueRanks.Scalar);
            Type type = value.GetType();
            int rank = ValueRanks.Scalar;
            if (type.IsArray && type != typeof(byte[])) { rank = 1; type = type.GetElementType(); }
            return new TypeInfo(GetBuiltInType(type), rank);
        }

        public static BuiltInType GetBuiltInType(Type type)
        {
            if (type == typeof(byte[])) return BuiltInType.ByteString;
            if (type == typeof(Guid)) return BuiltInType.Guid;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return BuiltInType.Boolean;
                case TypeCode.SByte: return BuiltInType.SByte;
                case TypeCode.Byte: return BuiltInType.Byte;
                case TypeCode.Int16: return BuiltInType.Int16;
                case TypeCode.UInt16: return BuiltInType.UInt16;
                case TypeCode.Int32: return BuiltInType.Int32;
                case TypeCode.UInt32: return BuiltInType.UInt32;
                case TypeCode.Int64: return BuiltInType.Int64;
                case TypeCode.UInt64: return BuiltInType.UInt64;
                case TypeCode.Single: return BuiltInType.Float;
                case TypeCode.Double: return BuiltInType.Double;
                case TypeCode.String: return BuiltInType.String;
                case TypeCode.DateTime: return BuiltInType.DateTime;
            }
            return BuiltInType.Variant;
        }

        // the CLR type that holds a scalar of a built-in type.
        public static Type GetSystemType(BuiltInType builtInType)
        {
            switch (builtInType)
            {
                case BuiltInType.Boolean: return typeof(bool);
                case BuiltInType.SByte: return typeof(sbyte);
                case BuiltInType.Byte: return typeof(byte);
                case BuiltInType.Int16: return typeof(short);
                case BuiltInType.UInt16: return typeof(ushort);
                case BuiltInType.Int32: return typeof(int);
                case BuiltInType.UInt32: return typeof(uint);
                case BuiltInType.Int64: return typeof(long);
                case BuiltInType.UInt64: return typeof(ulong);
                case BuiltInType.Float: return typeof(float);
                case BuiltInType.Double: return typeof(double);
                case BuiltInType.String: return typeof(string);
                case BuiltInType.DateTime: return typeof(DateTime);
                case BuiltInType.ByteString: return typeof(byte[]);
            }
            return typeof(object);
        }
    }

    public struct Variant
    {
        public Variant(object value) { m_value = value; m_typeInfo = TypeInfo.Construct(value); }
        public Variant(object value, TypeInfo typeInfo) { m_value = value; m_typeInfo = typeInfo; }

        public object Value { get { return m_value; } set { m_value = value; m_typeInfo = TypeInfo.Construct(value); } }
        public TypeInfo TypeInfo { get { return m_typeInfo ?? TypeInfo.Construct(m_value); } }

        public bool ToBoolean() { return Convert.ToBoolean(m_value, CultureInfo.InvariantCulture); }
        public short ToInt16() { return Convert.ToInt16(m_value, CultureInfo.InvariantCulture); }
        public int ToInt32() { return Convert.ToInt32(m_value, CultureInfo.InvariantCulture); }
        public ushort ToUInt16() { return Convert.ToUInt16(m_value, CultureInfo.InvariantCulture); }
        public ulong ToUInt64() { return Convert.ToUInt64(m_value, CultureInfo.InvariantCulture); }
        public double ToDouble() { return Convert.ToDouble(m_value, CultureInfo.InvariantCulture); }
        public DateTime ToDateTime() { return Convert.ToDateTime(m_value, CultureInfo.InvariantCulture); }
        public override string ToString() { return Convert.ToString(m_value, CultureInfo.InvariantCulture); }

        private object m_value;
        private TypeInfo m_typeInfo;
    }

    // a value with its status and timestamps.
    public class DataValue
    {
        public DataValue() { }
        public DataValue(StatusCode statusCode) { StatusCode = statusCode; }
        public DataValue(Variant value) { m_value = value; }

        // assigning a Variant stores it unwrapped.
        public object Value
        {
            get { return m_value.Value; }
            set { m_value = (value is Variant) ? (Variant)value : new Variant(value); }
        }

        public Variant WrappedValue { get { return m_value; } set { m_value = value; } }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }

        private Variant m_value;
    }

    // an index range "n" or "n:m" applied to an array or string.
    public class NumericRange
    {
        public NumericRange(int begin, int end) { Begin = begin; End = end; }
        public int Begin { get; private set; }
        public int End { get; private set; }

        /// <summary>
        /// Handles one dimension only: the OPC UA form "0:1,2:3" fails with a FormatException from
        /// Int32.Parse instead of being read.
        /// </summary>
        public static NumericRange Parse(string text)
        {
            if (String.IsNullOrEmpty(text)) return null;
            string[] parts = text.Split(':');
            int begin = Int32.Parse(parts[0], CultureInfo.InvariantCulture);
            int end = (parts.Length > 1) ? Int32.Parse(parts[1], CultureInfo.InvariantCulture) : -1;
            if (begin < 0 || (end >= 0 && end <= begin)) throw new StatusException(StatusCodes.BadIndexRangeInvalid, "Invalid index range: {0}", text);
            return new NumericRange(begin, end);
        }

        // replaces the elements of the range in dst by the elements of src.
        public StatusCode UpdateRange(ref object dst, object src)
        {
            Array target = dst as Array;
            Array source = src as Array;
            if (target == null || source == null) return StatusCodes.BadTypeMismatch;
            int count = (End < 0) ? 1 : End - Begin + 1;
            if (source.Length != count) return StatusCodes.BadIndexRangeInvalid;
            if (Begin + count > target.Length) return StatusCodes.BadIndexRangeNoData;
            Array copy = (Array)target.Clone();
            Array.Copy(source, 0, copy, Begin, count);
            dst = copy;
            return StatusCodes.Good;
        }

        // returns the elements of the range of an array or string.
        public StatusCode ApplyRange(ref object value)
        {
            string text = value as string;
            Array array = (text != null) ? text.ToCharArray() : value as Array;
            if (array == null) return StatusCodes.BadIndexRangeNoData;
            if (Begin >= array.Length) return StatusCodes.BadIndexRangeNoData;
            int count = Math.Min((End < 0) ? 1 : End - Begin + 1, array.Length - Begin);
            Array result = Array.CreateInstance(array.GetType().GetElementType(), count);
            Array.Copy(array, Begin, result, 0, count);
            value = (text != null) ? (object)new string((char[])result) : result;
            return StatusCodes.Good;
        }
    }

    // the numeric status codes the SDK and its callers use.
    public static partial class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint GoodMoreData = 0x00A60000;
        public const uint Uncertain = 0x40000000;
        public const uint Bad = 0x80000000;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadOutOfMemory = 0x80030000;
        public const uint BadTimeout = 0x800A0000;
        public const uint BadServiceUnsupported = 0x800B0000;
        public const uint BadServerHalted = 0x800E0000;
        public const uint BadCertificateInvalid = 0x80120000;
        public const uint BadSecurityChecksFailed = 0x80130000;
        public const uint BadCertificateTimeInvalid = 0x80140000;
        public const uint BadCertificateIssuerTimeInvalid = 0x80150000;
        public const uint BadCertificateHostNameInvalid = 0x80160000;
        public const uint BadCertificateUriInvalid = 0x80170000;
        public const uint BadCertificateUseNotAllowed = 0x80180000;
        public const uint BadCertificateIssuerUseNotAllowed = 0x80190000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadCertificateRevocationUnknown = 0x801B0000;
        public const uint BadCertificateIssuerRevocationUnknown = 0x801C0000;
        public const uint BadCertificateRevoked = 0x801D0000;
        public const uint BadCertificateIssuerRevoked = 0x801E0000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenInvalid = 0x80200000;
        public const uint BadSessionIdInvalid = 0x80250000;
        public const uint BadRequestHeaderInvalid = 0x802A0000;
        public const uint BadNodeIdInvalid = 0x80330000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadIndexRangeInvalid = 0x80360000;
        public const uint BadIndexRangeNoData = 0x80370000;
        public const uint BadNotReadable = 0x803A0000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadNotSupported = 0x803D0000;
        public const uint BadMonitoredItemIdInvalid = 0x80420000;
        public const uint BadNoData = 0x809B0000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadWriteNotSupported = 0x80730000;
        public const uint BadTooManySessions = 0x80560000;
        public const uint BadInvalidArgument = 0x80AB0000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadNoDataAvailable = 0x80B10000;
        public const uint BadMaxConnectionsReached = 0x80B70000;
        public const uint BadCertificateChainIncomplete = 0x810D0000;
        public const uint BadSecurityPolicyRejected = 0x80550000;

        // the symbolic name of a code, or its hexadecimal value.
        public static string GetBrowseName(uint code)
        {
            foreach (System.Reflection.FieldInfo field in typeof(StatusCodes).GetFields())
            {
                if (field.IsLiteral && (uint)field.GetValue(null) == (code & 0xFFFF0000)) return field.Name;
            }
            return "0x" + code.ToString("X8");
        }
    }

    // the limit bits of a status code (bits 8-9).
    public enum LimitBits { None = 0x000, Low = 0x100, High = 0x200, Constant = 0x300 }

    // the aggregate bits of a status code (bits 0-4).
    [Flags]
    public enum AggregateBits { Raw = 0x00, Calculated = 0x01, Interpolated = 0x02, DataSourceMask = 0x03, Partial = 0x04, ExtraData = 0x08, MultipleValues = 0x10 }

    public class DiagnosticInfo
    {
        public int SymbolicId = -1;
        public int NamespaceUri = -1;
        public int LocalizedText = -1;
        public string AdditionalInfo;
        public StatusCode InnerStatusCode;
        public DiagnosticInfo InnerDiagnosticInfo;
    }

    // the details that come with a status code.
    public class Diagnostics
    {
        public Diagnostics() { }

        public Diagnostics(string symbolicId, string namespaceUri, LocalizedText localizedText, string additionalInfo, StatusCode innerStatus)
        {
            SymbolicId = symbolicId;
            NamespaceUri = namespaceUri;
            LocalizedText = localizedText;
            AdditionalInfo = additionalInfo;
            InnerStatus = innerStatus;
        }

        public Diagnostics(int index, IList<DiagnosticInfo> diagnosticInfos, IList<string> strings)
            : this((diagnosticInfos != null && index >= 0 && index < diagnosticInfos.Count) ? diagnosticInfos[index] : null, strings) { }

        public Diagnostics(DiagnosticInfo diagnosticInfo, IList<string> strings)
        {
            if (diagnosticInfo == null) return;
            SymbolicId = Lookup(strings, diagnosticInfo.SymbolicId);
            NamespaceUri = Lookup(strings, diagnosticInfo.NamespaceUri);
            LocalizedText = Lookup(strings, diagnosticInfo.LocalizedText);
            AdditionalInfo = diagnosticInfo.AdditionalInfo;
            InnerStatus = diagnosticInfo.InnerStatusCode;
        }

        private static string Lookup(IList<string> strings, int index) { return (strings != null && index >= 0 && index < strings.Count) ? strings[index] : null; }

        public string SymbolicId { get; set; }
        public string NamespaceUri { get; set; }
        public LocalizedText LocalizedText { get; set; }
        public string AdditionalInfo { get; set; }
        public StatusCode InnerStatus { get; set; }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            if (!String.IsNullOrEmpty(SymbolicId)) buffer.Append(SymbolicId);
            if (!LocalizedText.IsNullOrEmpty(LocalizedText)) { if (buffer.Length > 0) buffer.Append(" "); buffer.Append(LocalizedText.Text); }
            if (!String.IsNullOrEmpty(AdditionalInfo)) { if (buffer.Length > 0) buffer.Append("\r\n"); buffer.Append(AdditionalInfo); }
            return buffer.ToString();
        }
    }

    // an exception that carries a status code.
    public class StatusException : Exception
    {
        public StatusException(StatusCode status) : base(status.Message) { m_status = status; }
        public StatusException(uint code, string message, params object[] args) : this(new StatusCode(code, message, args)) { }
        public StatusException(Exception e, uint code, string message, params object[] args) : base(Format(message, args), e) { m_status = new StatusCode(e, code, message, args); }

        private static string Format(string message, object[] args) { return (args != null && args.Length > 0) ? String.Format(CultureInfo.CurrentCulture, message, args) : message; }

        public StatusCode StatusCode { get { return m_status; } }
        public string SymbolicId { get { return (m_status.Diagnostics != null) ? m_status.Diagnostics.SymbolicId : null; } }
        public string NamespaceUri { get { return (m_status.Diagnostics != null) ? m_status.Diagnostics.NamespaceUri : null; } }
        public LocalizedText LocalizedText { get { return (m_status.Diagnostics != null) ? m_status.Diagnostics.LocalizedText : null; } }
        public string AdditionalInfo { get { return (m_status.Diagnostics != null) ? m_status.Diagnostics.AdditionalInfo : null; } }
        public StatusCode InnerStatus { get { return (m_status.Diagnostics != null) ? m_status.Diagnostics.InnerStatus : new StatusCode(StatusCodes.Good); } }

        private StatusCode m_status;
    }

    public class ExtensionObject
    {
        public ExtensionObject(object body) { Body = body; }
        public object Body { get; private set; }
    }

    // a byte string written as hexadecimal text.
    public class ByteString
    {
        public ByteString(byte[] value) { m_value = value; }
        public static bool IsNull(byte[] value) { return value == null || value.Length == 0; }
        public static ByteString Parse(string text)
        {
            byte[] value = new byte[text.Length / 2];
            for (int ii = 0; ii < value.Length; ii++) value[ii] = Convert.ToByte(text.Substring(ii * 2, 2), 16);
            return new ByteString(value);
        }
        public override string ToString() { return (m_value != null) ? BitConverter.ToString(m_value).Replace("-", "") : String.Empty; }
        public static explicit operator byte[](ByteString value) { return value.m_value; }
        private byte[] m_value;
    }

    public class StringCollection : List<string>
    {
        public StringCollection() { }
        public StringCollection(IEnumerable<string> values) : base(values) { }
    }

    public static class ObjectIds
    {
        public static readonly NodeId RootFolder = new NodeId(84u, 0);
        public static readonly NodeId ObjectsFolder = new NodeId(85u, 0);
        public static readonly NodeId TypesFolder = new NodeId(86u, 0);
    }

    public static class ObjectTypeIds
    {
        public static readonly NodeId FolderType = new NodeId(61u, 0);
        public static readonly NodeId RsaMinApplicationCertificateType = new NodeId(12557u, 0);
        public static readonly NodeId RsaSha256ApplicationCertificateType = new NodeId(12558u, 0);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId References = new NodeId(31u, 0);
        public static readonly NodeId HierarchicalReferences = new NodeId(33u, 0);
        public static readonly NodeId HasChild = new NodeId(34u, 0);
        public static readonly NodeId Organizes = new NodeId(35u, 0);
        public static readonly NodeId HasTypeDefinition = new NodeId(40u, 0);
        public static readonly NodeId Aggregates = new NodeId(44u, 0);
        public static readonly NodeId HasSubtype = new NodeId(45u, 0);
        public static readonly NodeId HasProperty = new NodeId(46u, 0);
        public static readonly NodeId HasComponent = new NodeId(47u, 0);
    }

    public static class Attributes
    {
        public const uint NodeId = 1;
        public const uint NodeClass = 2;
        public const uint BrowseName = 3;
        public const uint DisplayName = 4;
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
        public const uint AccessLevel = 17;
    }

    public static class TypeUtils
    {
        public static readonly Encoding UTF8 = new UTF8Encoding(false);

        public static bool IsEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int ii = 0; ii < a.Length; ii++) if (a[ii] != b[ii]) return false;
            return true;
        }

        public static bool IsEqual(object a, object b)
        {
            if (a is byte[] && b is byte[]) return IsEqual((byte[])a, (byte[])b);
            return Object.Equals(a, b);
        }

        public static string Format(IFormatProvider provider, object value)
        {
            System.Collections.IEnumerable list = value as System.Collections.IEnumerable;
            if (list == null || value is string) return Convert.ToString(value, provider);
            List<string> items = new List<string>();
            foreach (object item in list) items.Add(Convert.ToString(item, provider));
            return "{" + String.Join(" | ", items) + "}";
        }
    }

    public static class Utils
    {
        public static bool IsEqual(object a, object b) { return TypeUtils.IsEqual(a, b); }

        // reads an extension element of the configuration, by its data contract name or the one given.
        public static T ParseExtension<T>(IList<XmlElement> extensions, XmlQualifiedName elementName) where T : class
        {
            if (extensions == null) return null;
            if (elementName == null) elementName = GetContractName(typeof(T));
            foreach (XmlElement element in extensions)
            {
                if (element.LocalName != elementName.Name || element.NamespaceURI != elementName.Namespace) continue;
                using (XmlNodeReader reader = new XmlNodeReader(element))
                {
                    return new DataContractSerializer(typeof(T)).ReadObject(reader) as T;
                }
            }
            return null;
        }

        // replaces (or adds) the extension element of a data contract.
        public static void UpdateExtension<T>(IList<XmlElement> extensions, XmlQualifiedName elementName, object value)
        {
            if (elementName == null) elementName = GetContractName(typeof(T));
            XmlDocument document = new XmlDocument();
            using (XmlWriter writer = document.CreateNavigator().AppendChild())
            {
                new DataContractSerializer(typeof(T), elementName.Name, elementName.Namespace).WriteObject(writer, value);
            }
            for (int ii = 0; ii < extensions.Count; ii++)
            {
                if (extensions[ii].LocalName == elementName.Name && extensions[ii].NamespaceURI == elementName.Namespace)
                {
                    if (value == null) extensions.RemoveAt(ii); else extensions[ii] = document.DocumentElement;
                    return;
                }
            }
            if (value != null) extensions.Add(document.DocumentElement);
        }

        private static XmlQualifiedName GetContractName(Type type)
        {
            DataContractAttribute contract = (DataContractAttribute)Attribute.GetCustomAttribute(type, typeof(DataContractAttribute));
            string name = (contract != null && contract.Name != null) ? contract.Name : type.Name;
            string ns = (contract != null && contract.Namespace != null) ? contract.Namespace : "http://schemas.datacontract.org/2004/07/" + type.Namespace;
            return new XmlQualifiedName(name, ns);
        }
    }
}

namespace NormeTra.UaBase
{
    public static partial class StatusCodes
    {
        public const uint BadLicenseExpired = 0x810E0000;
    }
}

namespace NormeTra.UaBase
{
    public static partial class StatusCodes
    {
        public const uint BadNodeIdExists = 0x805E0000;
        public const uint BadSessionNotActivated = 0x80270000;
    }
}

namespace NormeTra.UaBase
{
    public static partial class StatusCodes
    {
        public const uint BadParentNodeIdInvalid = 0x805B0000;
        public const uint BadDataEncodingUnsupported = 0x80390000;
    }
}
