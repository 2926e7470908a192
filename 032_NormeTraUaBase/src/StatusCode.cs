namespace NormeTra.UaBase
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Globalization;
    using System.Runtime.Serialization;
    using System.Text;

    #endregion

    #region StatusCode Class
    /// <summary>
    /// Represents a status code returned by a service or operation.
    /// </summary>
    [DataContract(Namespace = "http://opcfoundation.org/UA/2008/02/Types.xsd")]
    public struct StatusCode : IComparable, IFormattable
    {
        #region Private Class

        /// <summary>
        /// This is a reference type, so copies of a StatusCode share one nested list rather than
        /// each holding its own.
        /// </summary>
        private class StatusCodeConatiner
        {
            internal IList<StatusCode> StatusCodes { get; set; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes the object with a details.
        /// </summary>
        public StatusCode(
            uint       code,
            string     symbolicId,
            string     namespaceUri,
            LocalizedText localizedText,
            string     additionalInfo,
            StatusCode innerStatus)
        {
            m_code = code;
            m_diagnostics = new Diagnostics(symbolicId, namespaceUri, localizedText, additionalInfo, innerStatus);
            m_nested = null;
        }

        /// <summary>
        /// Initializes the object with a status code.
        /// </summary>
        public StatusCode(uint code)
        {
            m_code = code;
            m_diagnostics = null;
            m_nested = null;
        }

        /// <summary>
        /// Initializes the object from an exception.
        /// </summary>
        public StatusCode(Exception e)
        {
            // A StatusException keeps its own code and details. Any other exception becomes
            // 0x80000000, which IsBad reports as bad, with its message and stack trace as
            // diagnostics. e must not be null, because the fallback branch reads e.Message.
            StatusException statusException = e as StatusException;

            if (statusException != null)
            {
                m_code = statusException.StatusCode.Code;

                m_diagnostics = new Diagnostics(
                                                statusException.SymbolicId,
                                                statusException.NamespaceUri, 
                                                statusException.LocalizedText,
                                                statusException.AdditionalInfo,
                                                statusException.InnerStatus);
            }
            else
            {
                m_code = 0x80000000;

                m_diagnostics = new Diagnostics(
                                                null,
                                                null, 
                                                e.Message,
                                                e.StackTrace,
                                                StatusCodes.Good);
            }           

            m_nested = null;
        }

        /// <summary>
        /// Initializes the object from an exception.
        /// </summary>
        public StatusCode(Exception e, uint defaultCode, string message, params object[] args)
        {
            // Unlike the one-argument form, a non-status exception takes defaultCode instead of
            // 0x80000000.
            StatusException statusException = e as StatusException;

            if (statusException != null)
            {
                m_code = statusException.StatusCode.Code;

                m_diagnostics = new Diagnostics(
                                                statusException.SymbolicId,
                                                statusException.NamespaceUri, 
                                                statusException.LocalizedText,
                                                statusException.AdditionalInfo,
                                                statusException.InnerStatus);
            }
            else
            {
                m_code = defaultCode;

                m_diagnostics = new Diagnostics(
                                                null,
                                                null, 
                                                e.Message,
                                                e.StackTrace,
                                                StatusCodes.Good);
            }

            // apply a localized text.
            if (!String.IsNullOrEmpty(message))
            {
                // String.Format runs only when args are given, so braces in a message without
                // arguments are kept as written.
                if (args != null && args.Length > 0)
                {
                    message = String.Format(CultureInfo.CurrentCulture, message, args);
                }

                // The diagnostics built above move into an inner status that carries the same
                // code, and the caller's message becomes the outer text.
                m_diagnostics = new Diagnostics(
                    null,
                    null, 
                    message,
                    null,
                    new StatusCode()
                    {
                        m_diagnostics = m_diagnostics, 
                        m_code = m_code
                    });
            }

            // The exception chain is written outermost first. Each entry is "[TypeName] message"
            // followed by its stack trace, and entries are separated by a blank line.
            StringBuilder buffer = new StringBuilder();

            while (e != null)
            {
                if (buffer.Length > 0)
                {
                    buffer.Append("\r\n\r\n");
                }

                buffer.Append("[");
                buffer.Append(e.GetType().Name);
                buffer.Append("] ");
                buffer.Append(e.Message);
                buffer.Append("\r\n");
                buffer.Append(e.StackTrace);
                
                e = e.InnerException;
            }

            // This replaces any AdditionalInfo set above, including a StatusException's own. When
            // a message was given, it lands on the outer diagnostics while the inner status keeps
            // the original.
            m_diagnostics.AdditionalInfo = buffer.ToString();
            
            m_nested = null;
        }

        /// <summary>
        /// Initializes the object from and error code and message.
        /// </summary>
        public StatusCode(uint code, string message, params object[] args)
        {
            m_code = code;
            m_diagnostics = new Diagnostics();

            // Without args, the text is stored as is, so braces in it need no escaping.
            if (args != null && args.Length > 0)
            {
                message = String.Format(CultureInfo.CurrentCulture, message, args);
            }

            m_diagnostics.LocalizedText = message;         
            m_nested = null;
        }

        #endregion
        
        #region Public Members
        /// <summary>
        /// Adds a new status code to this status code, migrating the code of this status code to the resulting status code.
        /// </summary>
        /// <param name="status">The nested status code parent.</param>
        /// <param name="innerStatus">The nested status code.</param>
        public StatusCode(StatusCode status, StatusCode innerStatus)
        {
            // The container is taken from status by reference, so innerStatus is also appended to
            // the list seen by status and all its copies. A new list is made only when status has
            // none.
            m_nested = status.m_nested;

            if (m_nested == null)
            {
                m_nested = new StatusCodeConatiner()
                {
                    StatusCodes = new List<StatusCode>() { innerStatus }
                };
            }
            else
            {
                m_nested.StatusCodes.Add(innerStatus);
            }

            // The resulting code and diagnostics stay those of status. innerStatus reaches callers
            // only through Flattened.
            m_code = status.Code;
            m_diagnostics = status.Diagnostics;
        }

        /// <summary>
        /// Builds a code from another code by replacing the diagnostics.
        /// </summary>
        public StatusCode(
            StatusCode          code, 
            int                 index,
            IList<DiagnosticInfo> diagnosticInfos, 
            IList<String>         strings)
        {
            // Only the numeric code is kept from code; its diagnostics and nested codes are
            // dropped.
            m_code        = code.Code;
            m_diagnostics = new Diagnostics(index, diagnosticInfos, strings);
            m_nested      = null;
        }

        /// <summary>
        /// Builds a code from another code by replacing the diagnostics.
        /// </summary>
        public StatusCode(StatusCode code, DiagnosticInfo diagnosticInfo, IList<string> strings)
        {
            m_code        = code.Code;
            m_diagnostics = new Diagnostics(diagnosticInfo, strings);
            m_nested      = null;
        }
        
        /// <summary>
        /// Builds a code from another code by replacing the diagnostics.
        /// </summary>
        public StatusCode(uint code, Diagnostics diagnostics)
        {
            m_code        = code;
            m_diagnostics = diagnostics;
            m_nested      = null;
        }
        #endregion
        
        #region Public Members
        /// <summary>
        /// Gets the status code as an unsigned integer.
        /// </summary>
        [DataMember(Name = "Code", IsRequired = false, Order = 1)]
        public uint Code
        {
            get { return m_code; }
            internal set { m_code = value; }
        }

        /// <summary>
        /// Gets the diagnostics associated with the status code.
        /// </summary>
        public Diagnostics Diagnostics
        {
            get { return m_diagnostics; }
        }

        /// <summary>
        /// Gets the human-readable message associated with the status code.
        /// </summary>
        public String Message
        {
            get
            {
                StringBuilder buffer = new StringBuilder();

                if (m_diagnostics != null)
                {
                    // The order of priority is localized text, then symbolic id, then the
                    // bracketed code name from Format. For example, an unnamed 0x80AB0000 gives
                    // "[0x80AB]".
                    if (!LocalizedText.IsNullOrEmpty(m_diagnostics.LocalizedText))
                    {
                        buffer.Append(m_diagnostics.LocalizedText);
                    }
                    else if (!String.IsNullOrEmpty(m_diagnostics.SymbolicId))
                    {
                        buffer.Append(m_diagnostics.SymbolicId);
                    }
                }

                // return standard text if diagnostics were not provided.
                if (buffer.Length == 0)
                {
                    buffer.Append("[");
                    buffer.Append(this);
                    buffer.Append("]");
                }
                
                return buffer.ToString();
            }
        }

        /// <summary>
        /// Returns this StatusCode and if it is nested returns all other StatusCodes, which are included in this one
        /// </summary>
        public List<StatusCode> Flattened
        {
            get
            {
                // The list starts with this code, followed by each nested code and then that
                // code's own nested codes, depth first.
                List<StatusCode> flattened = new List<StatusCode>() { this };
                if (m_nested != null)
                {
                    Flatten(flattened, this);
                }
                return flattened;
            }
        }

        /// <summary>
        /// Flattens given current StatusCode and adds it to the ret list.
        /// </summary>
        /// <param name="ret">Flat list, with StatusCodes inside</param>
        /// <param name="current">Current StatusCode</param>
        private void Flatten(IList<StatusCode> ret, StatusCode current)
        {
            // Both the caller and the recursion check m_nested before calling, so current always
            // has a container here.
            foreach (StatusCode code in current.m_nested.StatusCodes)
            {
                ret.Add(code);
                if (code.m_nested != null)
                {
                    Flatten(ret, code);
                }
            }
        }

        /// <summary>
        /// Gets the code bits associated with the status code.
        /// </summary>
        public uint CodeBits
        {
            // The top 16 bits hold severity and sub-code. For example, 0x80AB0012 gives
            // 0x80AB0000, and InfoBits gives 0x0012.
            get { return Code & 0xFFFF0000; }
        }

        /// <summary>
        /// Applies a set of code bits to the status code.
        /// </summary>
        public StatusCode SetCodeBits(uint bits)
        {
            // Only the top 16 bits are replaced, and the info bits are kept. For example, bits
            // 0x80AB1234 applied to 0x00000005 give 0x80AB0005. The value returned is a copy of
            // the struct after the change.
            m_code &= ~(uint)0xFFFF0000;
            m_code |= bits & 0xFFFF0000;
            return this;
        }

        /// <summary>
        /// Gets the info bits associated with the status code.
        /// </summary>
        public uint InfoBits
        {
            get { return Code & 0x0000FFFF; }
        }

        /// <summary>
        /// Whether the structure of the item being monitored has changed since the 
        /// last time it was read (inverse of the SemanticsChanged bit).
        /// </summary>
        public bool StructureChanged
        {
            get { return (Code & s_StructureChangedBit) > 0; } 

            private set 
            { 
                if (value)
                {
                    m_code |= s_StructureChangedBit;
                }
                else
                {
                    m_code &= ~s_StructureChangedBit;
                }
            }
        }

        /// <summary>
        /// Marks the status code as having a structure chnaged.
        /// </summary>
        public StatusCode SetStructureChanged(bool structureChanged)
        {
            StructureChanged = structureChanged;
            return this;
        }

        /// <summary>
        /// Whether the semantics of the item being monitored has changed since the last time it was read.
        /// </summary>
        public bool SemanticsChanged
        {
            get { return (Code & s_SemanticsChangedBit) > 0; } 
                        
            private set 
            { 
                if (value)
                {
                    m_code |= s_SemanticsChangedBit;
                }
                else
                {
                    m_code &= ~s_SemanticsChangedBit;
                }
            }
        }

        /// <summary>
        /// Marks the status code as having a semantics chnaged.
        /// </summary>
        public StatusCode SetSemanticsChanged(bool semanticsChanged)
        {
            SemanticsChanged = semanticsChanged;
            return this;
        }

        /// <summary>
        /// Whether the info bits are formatted as a DataValue.
        /// </summary>
        public bool HasDataValueInfo
        {
            get { return (Code & s_DataValueInfoType) > 0; }

            private set
            {
                if (value)
                {
                    m_code |= s_DataValueInfoType;
                }
                else
                {
                    // Clearing the DataValue flag also clears the limit, overflow and aggregate
                    // fields (0x300 | 0x80 | 0x1F = 0x3FF), so no DataValue info is left behind.
                    m_code &= ~s_DataValueInfoType;
                    m_code &= ~(uint)0x000003FF;
                }
            }
        }

        /// <summary>
        /// Marks the status as having DataValue information.
        /// </summary>
        public StatusCode SetHasDataValueInfo(bool hasDataValueInfo)
        {
            HasDataValueInfo = hasDataValueInfo;
            return this;
        }

        /// <summary>
        /// The limits that were exceeded by the associated data value.
        /// </summary>
        public LimitBits LimitBits
        {
            // This reads the raw 0x300 field without checking the DataValue flag.
            get { return (LimitBits)(int)(Code & s_LimitBits); }

            private set
            {
                // Setting limits always sets the DataValue flag, even when the new value is zero.
                m_code |= s_DataValueInfoType;

                m_code &= ~s_LimitBits;
                // Bits of value outside 0x300 are discarded.
                m_code |= (uint)value & s_LimitBits;
            }
        }

        /// <summary>
        /// Sets the LimitBits and returns this instance.
        /// </summary>
        public StatusCode SetLimitBits(LimitBits bits)
        {
            LimitBits = bits;
            return this;
        }

        /// <summary>
        /// Indicates whether the server has an Overflow.
        /// The inverse BadOutOfService is defined for non-historical items with a status code info bit set to 1 to indicate Overflow.
        /// </summary>
        public bool Overflow
        {
            // This reads false unless the DataValue flag is also set.
            get { return (Code & s_DataValueInfoType) > 0 && (Code & s_OverflowBit) > 0; }

            private set
            {
                // Setting either value sets the DataValue flag, and clearing overflow leaves that
                // flag set.
                m_code |= s_DataValueInfoType;

                if (value)
                {
                    m_code |= s_OverflowBit;
                }
                else
                {
                    m_code &= ~s_OverflowBit;
                }
            }
        }

        /// <summary>
        /// Set the Overflow bit in the StatusCode.
        /// </summary>
        public StatusCode SetOverflow(bool overflow)
        {
            Overflow = overflow;
            return this;
        }

        /// <summary>
        /// Any aggregate conditions associated the values.
        /// The inverse BadNonAggregateItem is defined for non-historical items with a status code info bit set to 1 to indicate that 
        /// the item is an Aggregate.
        /// </summary>
        public AggregateBits AggregateBits
        {
            get { return (AggregateBits)(int)(Code & s_AggregateBits); }

            private set
            {
                m_code |= s_DataValueInfoType;

                m_code &= ~s_AggregateBits;
                // value is masked to 0x1F, and the other info bits are kept.
                m_code |= (uint)value & s_AggregateBits;
            }
        }

        /// <summary>
        /// Sets the AggregateBits and returns this instance.
        /// </summary>
        public StatusCode SetAggregateBits(AggregateBits bits)
        {
            AggregateBits = bits;
            
            return this;
        }

        /// <summary>
        /// Whether the associated operation (or value) failed.
        /// </summary>
        public bool IsBad()
        {
            return IsBad(m_code);
        }

        /// <summary>
        /// Whether the associated operation (or value) succeeded.
        /// </summary>
        public bool IsGood()
        {
            return IsGood(m_code);
        }

        /// <summary>
        /// Whether the associated operation (or value) failed to complete DataAccess specific verification and/or limit checking.
        /// </summary>
        public bool IsUncertain()
        {
            return IsUncertain(m_code);
        }
        #endregion

        #region Base Class Overrides
        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        public override bool Equals(object obj)
        {
            // check for null.
            if (obj == null)
            {
                return false;
            }

            // check for equivalent reference.
            if (Object.ReferenceEquals(obj, this))
            {
                return true;
            }

            // Equality looks at Code only. Diagnostics and nested codes are ignored, which matches
            // GetHashCode and the == operators. A boxed uint is also accepted.
            if (obj is UInt32)
            {
                return Code == (uint)obj;
            }

            if (obj is StatusCode)
            {
                return Code == ((StatusCode)obj).Code;
            }

            return false;
        }

        /// <summary>
        /// Returns hash code for this object.
        /// </summary>
        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }

        /// <summary>
        /// Compares two instances of the StatusCode class.
        /// </summary>
        public int CompareTo(object obj)
        {
            // check for null.
            if (obj == null)
            {
                // Any instance sorts after null.
                return 1;
            }

            // check for equivalent reference.
            if (Object.ReferenceEquals(obj, this))
            {
                return 0;
            }

            if (obj is UInt32)
            {
                return Code.CompareTo(obj);
            }

            if (obj is StatusCode)
            {
                return Code.CompareTo(((StatusCode)obj).Code);
            }

            // Only a uint or a StatusCode can be compared; any other type throws.
            throw new ArgumentException("obj is not the same type as this instance.");
        }

        /// <summary>
        /// Returns a text representation of the status code and its diagnostics.
        /// </summary>
        public string ToString(bool includeDiagnostics)
        {
            if (includeDiagnostics && m_diagnostics != null)
            {
                string text = m_diagnostics.ToString();

                // Inner statuses are appended recursively as long as they are not Good. The
                // comparison is by code only.
                if (m_diagnostics.InnerStatus != StatusCodes.Good)
                {
                    text += " ";
                    text += m_diagnostics.InnerStatus.ToString(true);
                }

                // When the diagnostics produce no text, this falls back to the plain code name.
                if (!String.IsNullOrEmpty(text))
                {
                    return text;
                }
            }

            return ToString();
        }

        /// <summary>
        /// Returns a text representation of the status code.
        /// </summary>
        public override string ToString()
        {
            return ToString(null, null);
        }
        
        /// <summary>
        /// Returns a text representation of the value.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Any non-empty format throws; only the default layout exists.
            if (!String.IsNullOrEmpty(format))
            {
                throw new FormatException();
            }

            return Format();
        }

        /// <summary>
        /// Formats the value using the current formatting culture.
        /// </summary>
        public string Format()
        {
            StringBuilder buffer = new StringBuilder();

            Format(buffer);

            return buffer.ToString();
        }

        /// <summary>
        /// Formats the value using the current formatting culture.
        /// </summary>
        public void Format(StringBuilder buffer)
        {
            // The name table is shared static state. Lookups and the one-time load use this lock,
            // which LoadStringsIfRequired takes again reentrantly.
            lock (s_DefaultStrings)
            {
                LoadStringsIfRequired();

                string text;

                if (s_DefaultStrings.TryGetValue(CodeBits, out text))
                {
                    buffer.Append(text);
                }
                else
                {
                    // Unnamed codes print the top 16 bits as four hex digits. For example,
                    // 0x80AB0000 prints as "0x80AB", and 0x80AB0012 prints as "0x80AB:0012".
                    buffer.AppendFormat(CultureInfo.InvariantCulture, "0x{0:X4}", CodeBits >> 16);
                }

                if (InfoBits != 0)
                {
                    buffer.AppendFormat(CultureInfo.InvariantCulture, ":{0:X4}", InfoBits);
                }
            }
        }

        /// <summary>
        /// Returns the name of the status code.
        /// </summary>
        public string GetCodeName()
        {
            lock (s_DefaultStrings)
            {
                LoadStringsIfRequired();

                string text;

                if (s_DefaultStrings.TryGetValue(CodeBits, out text))
                {
                    return text;
                }

                // Unlike Format, this shows all eight hex digits with the info bits masked, for
                // example "0x80AB0000".
                return String.Format(CultureInfo.InvariantCulture, "0x{0:X8}", CodeBits);
            }
        }

        /// <summary>
        /// Loads the default strings from the StatusCodes class.
        /// </summary>
        private void LoadStringsIfRequired()
        {
            lock (s_DefaultStrings)
            {
                // A non-empty table means the load has already run, because the table is filled
                // only here.
                if (s_DefaultStrings.Count > 0)
                {
                    return;
                }

                // get the names defined in the StatusCodes class. 
                FieldInfo[] fields = typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static);

                foreach (FieldInfo field in fields)
                {
                    s_DefaultStrings[(uint)field.GetValue(typeof(StatusCodes))] = field.Name;
                }
            }
        }
        #endregion
        
        #region Static Members
        /// <summary>
        /// Returns true if the status code is for a general failure.
        /// </summary>
        public static bool IsBad(StatusCode statusCode)
        {
            return IsBad(statusCode.Code);
        }

        /// <summary>
        /// Returns true if the status code is for a general failure.
        /// </summary>
        public static bool IsBad(uint code)
        {
            // Severity is the top two bits: 00 is good, 01 is uncertain and 10 is bad. A value
            // with 11, such as 0xC0000000, is neither good, uncertain nor bad, yet IsNotGood,
            // IsNotBad and IsNotUncertain are all true for it.
            return (code & 0xC0000000) == 0x80000000;
        }

        /// <summary>
        /// Returns true if the status code is not for a general failure.
        /// </summary>
        public static bool IsNotBad(StatusCode statusCode)
        {
            return IsNotBad(statusCode.Code);
        }

        /// <summary>
        /// Returns true if the status code is not for a general failure.
        /// </summary>
        public static bool IsNotBad(uint code)
        {
            return !IsBad(code);
        }

        /// <summary>
        /// Returns true if the status code is uncertain.
        /// </summary>
        public static bool IsUncertain(StatusCode statusCode)
        {
            return IsUncertain(statusCode.Code);
        }

        /// <summary>
        /// Returns true if the status code is uncertain.
        /// </summary>
        public static bool IsUncertain(uint code)
        {
            return (code & 0xC0000000) == 0x40000000;
        }

        /// <summary>
        /// Returns true if the status code is not uncertain.
        /// </summary>
        public static bool IsNotUncertain(StatusCode statusCode)
        {
            return IsNotUncertain(statusCode.Code);
        }

        /// <summary>
        /// Returns true if the status code is not uncertain.
        /// </summary>
        public static bool IsNotUncertain(uint code)
        {
            return !IsUncertain(code);
        }

        /// <summary>
        /// Returns true if the status code is good.
        /// </summary>
        public static bool IsGood(StatusCode statusCode)
        {
            return IsGood(statusCode.Code);
        }

        /// <summary>
        /// Returns true if the status code is good.
        /// </summary>
        public static bool IsGood(uint code)
        {
            return (code & 0xC0000000) == 0x00000000;
        }

        /// <summary>
        /// Returns true if the status code is not good.
        /// </summary>
        public static bool IsNotGood(StatusCode statusCode)
        {
            return IsNotGood(statusCode.Code);
        }

        /// <summary>
        /// Returns true if the status code is not good.
        /// </summary>
        public static bool IsNotGood(uint code)
        {
            return (code & 0xC0000000) != 0x00000000;
        }
        #endregion

        #region Conversion Operators
        /// <summary>
        /// Converts an uint to a status code.
        /// </summary>
        public static implicit operator StatusCode(uint code)
        {
            // Each field is assigned before the local is returned, as a struct local requires. The
            // result has no diagnostics and no nested codes.
            StatusCode status;
            status.m_diagnostics = null;
            status.m_nested = null;
            status.m_code = code;
            return status;
        }
        #endregion

        #region Comparison Operators
        /// <summary>
        /// Determines whether the specified StatusCodes is equal.
        /// </summary>
        public static bool operator ==(StatusCode code1, StatusCode code2)
        {
            return code1.Code == code2.Code;
        }

        /// <summary>
        /// Determines whether the specified StatusCodes is not equal.
        /// </summary>
        public static bool operator !=(StatusCode code1, StatusCode code2)
        {
            return code1.Code != code2.Code;
        }

        /// <summary>
        /// Determines whether the specified StatusCode and a 32-bit code are equal.
        /// </summary>
        public static bool operator ==(StatusCode code1, uint code2)
        {
            return code1.Code == code2;
        }

        /// <summary>
        /// Determines whether the specified StatusCode and a 32-bit code are not equal.
        /// </summary>
        public static bool operator !=(StatusCode code1, uint code2)
        {
            return code1.Code != code2;
        }
        #endregion

        #region Private Members
        private static Dictionary<UInt32, string> s_DefaultStrings = new Dictionary<UInt32,string>();
        #endregion

        #region Private Fields
        private uint m_code;
        private Diagnostics m_diagnostics;
        private StatusCodeConatiner m_nested;

        /// <summary>
        /// The info-bit layout is: aggregate 0x1F, overflow 0x80, limits 0x300, DataValue flag
        /// 0x400, semantics changed 0x4000 and structure changed 0x8000.
        /// </summary>
        private const UInt32 s_AggregateBits = 0x0000001F;
        private const UInt32 s_OverflowBit = 0x00000080;
        private const UInt32 s_LimitBits = 0x00000300;
        private const UInt32 s_DataValueInfoType = 0x00000400;
        private const UInt32 s_SemanticsChangedBit = 0x00004000;
        private const UInt32 s_StructureChangedBit = 0x00008000;
        #endregion
    }
    #endregion
}
