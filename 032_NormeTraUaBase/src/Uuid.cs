namespace NormeTra.UaBase
{
    #region Using Directives

    using System;
    using System.Runtime.Serialization;
    using System.Text;

    #endregion

    /// <summary>
    /// A wrapper for a unique identifier.
    /// </summary>
    [DataContract(Name = "Guid", Namespace = "http://opcfoundation.org/UA/2008/02/Types.xsd")]
    public struct Uuid : IComparable, IFormattable
    {
        /// <summary>
        /// An representing an empty or null identifier.
        /// </summary>
        public static readonly Uuid Empty = Guid.Empty;

        /// <summary>
        /// Creates a new Uuid using the specified text representation.
        /// </summary>
        /// <param name="text">The text.</param>
        public Uuid(string text)
        {
            // Throws on null text or text that System.Guid cannot parse. It accepts the same text
            // formats as System.Guid.
            m_guid = new Guid(text);
        }

        /// <summary>
        /// Creates a new Uuid using the specified array of bytes.
        /// </summary>
        /// <param name="bytes">The array to create the Uuid from.</param>
        public Uuid(byte[] bytes)
        {
            // bytes must hold exactly 16 entries, or the Guid constructor throws.
            m_guid = new Guid(bytes);
        }

        /// <summary>
        /// Converts a Guid into a Uuid.
        /// </summary>
        /// <param name="guid">The Guid.</param>
        public Uuid(Guid guid)
        {
            m_guid = guid;
        }

        /// <summary>
        /// Gets the Guid contained in the Uuid.
        /// </summary>
        public Guid Guid
        {
            get { return m_guid; }
        }

        /// <summary>
        /// Gets and sets the System.Guid.
        /// </summary>
        [DataMember(Name = "String", IsRequired = false, Order = 1)]
        internal string GuidText
        {
            // This is serialized under the name "String" as the Guid's default text. When read,
            // text that Guid cannot parse throws and stops deserialization.
            get { return m_guid.ToString(); }
            set { m_guid = new Guid(value); }
        }

        /// <summary>
        /// Generates and returns a new Uuid object.
        /// </summary>
        /// <returns>An unique identifier.</returns>
        public static Uuid NewUuid()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// Parses a Uuid from a text representation.
        /// </summary>
        /// <param name="text">The text.</param>
        public static Uuid Parse(string text)
        {
            // This behaves the same as the string constructor and throws on the same input.
            return new Guid(text);
        }

        #region Public Methods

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

            // check for equivalent object references.
            if (Object.ReferenceEquals(obj, this))
            {
                return true;
            }

            // Both a boxed Guid and a boxed Uuid count as equal when they hold the same value. Any
            // other type is unequal.
            System.Guid? guid = obj as Guid?;

            if (guid == null)
            {
                Uuid? uid = obj as Uuid?;

                if (uid == null)
                {
                    return false;
                }

                guid = uid.Value.Guid;
            }
            
            return Guid.Equals(guid.Value);
        }

        /// <summary>
        /// Returns a hash code for the object is appropriate for use in a hashed data structure.
        /// </summary>
        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }

        /// <summary>
        /// Compares two instances of the Uuid.
        /// </summary>
        public int CompareTo(object obj)
        {
            // check for null.
            if (obj == null)
            {
                // Any instance sorts after null.
                return 1;
            }

            // check for equivalent object references.
            if (Object.ReferenceEquals(obj, this))
            {
                return 0;
            }
         
            System.Guid? guid = obj as System.Guid?;

            if (guid == null)
            {
                Uuid? uid = obj as Uuid?;

                if (uid == null)
                {
                    // Only a Guid or a Uuid can be compared. Any other type throws rather than
                    // returning an order.
                    throw new ArgumentException("obj is not the same type as this instance.");
                }

                guid = uid.Value.Guid;
            }

            // guid is still a nullable here, but it holds a value at this point, so it is passed
            // boxed to Guid.CompareTo(object).
            return Guid.CompareTo(guid);
        }

        /// <summary>
        /// Converts the value of a Uuid to its equivalent string representation.
        /// </summary>
        /// <returns>A string containing the value of the Uuid in the specified format.</returns>
        public override string ToString()
        {
            return ToString(null, null);
        }
        #endregion

        #region IFormattable Members

        /// <summary>
        /// Converts the value of a Uuid to its equivalent string representation.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (!String.IsNullOrEmpty(format))
            {
                // Any non-empty format throws FormatException, even a standard Guid one such as
                // "N". Only the default layout is offered.
                throw new FormatException();
            }

            return Format();
        }

        #endregion

        #region Static Members

        /// <summary>
        /// Formats the value of a Uuid the current culture.
        /// </summary>
        /// <returns>A string containing the value of the Uuid in the specified format.</returns>
        public string Format()
        {
            StringBuilder buffer = new StringBuilder();

            Format(buffer);

            return buffer.ToString();
        }

        /// <summary>
        /// Formats the value of a Uuid the current culture.
        /// </summary>
        /// <param name="buffer">The buffer to write output formatted data to.</param>
        public void Format(StringBuilder buffer)
        {
            // Appending the boxed Guid writes its default text: 32 hex digits in hyphen-separated
            // groups.
            buffer.Append(Guid);
        }

        /// <summary>
        /// The implicit operator which convers from a Guid to a Uuid.
        /// </summary>
        public static implicit operator Uuid(Guid guid)
        {
            // The conversions run both ways without loss, so a Guid and a Uuid can each be used
            // where the other is expected.
            return new Uuid(guid);
        }

        /// <summary>
        /// The implicit operator which convers from a Uuid to a Guid.
        /// </summary>
        public static implicit operator Guid(Uuid uuid)
        {
            return uuid.Guid;
        }

        /// <summary>
        /// Determines whether the specified Uuids is equal.
        /// </summary>
        public static bool operator  ==(Uuid guid1, Uuid guid2)
        {
            // Equality depends only on the wrapped Guid value.
            return guid1.Guid == guid2.Guid;
        }
        
        /// <summary>
        /// Determines whether the specified Uuids is not equal.
        /// </summary>
        public static bool operator !=(Uuid guid1, Uuid guid2)
        {
            return guid1.Guid != guid2.Guid;
        }

        /// <summary>
        /// Determines whether the specified Uuid and a Guid are equal.
        /// </summary>
        public static bool operator ==(Uuid guid1, Guid guid2)
        {
            return guid1.Guid == guid2;
        }

        /// <summary>
        /// Determines whether the specified Uuid and a Guid are not equal.
        /// </summary>
        public static bool operator !=(Uuid guid1, Guid guid2)
        {
            return guid1.Guid != guid2;
        }

        #endregion

        /// <summary>
        /// The Guid contained in the Uuid.
        /// </summary>
        private Guid m_guid;
    }
}
