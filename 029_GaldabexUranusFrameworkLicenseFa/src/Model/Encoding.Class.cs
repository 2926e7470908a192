namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    using System;
    using System.ComponentModel;
	using System.CodeDom.Compiler;
	using System.Text;
	
    [GeneratedCode("T4", "1.0.0.0")]
    public class Encoding : INotifyPropertyChanged, IEquatable<Encoding>
    {

        #region Fields
        public const String SPECIFIC = "Specific";
        public const String NUMERIC = "Numeric";
        public const String BOOLEAN = "Boolean";
        #endregion

        #region Properties
        private string m_Key;
        private int m_Size;
        #endregion

        #region Factory Methods
        /// <summary>
        /// Create a new Encoding object.
        /// </summary>
        public static Encoding CreateEncoding(String key, Int32 size)
        {
            return new Encoding()
            {
                Key = key,
                Size = size,
            };
        }
        #endregion
        #region Primitive Properties
        /// <summary>
        /// There are no comments for Key in the schema.
        /// </summary>
        public string Key
        {
            get
            {
                return m_Key;
            }
            set
            {
                if (value != m_Key)
                {
                    m_Key = value;
                    OnPropertyChanged("Key");
                }
            }
        }
        /// <summary>
        /// There are no comments for Size in the schema.
        /// </summary>
        public int Size
        {
            get
            {
                return m_Size;
            }
            set
            {
                if (value != m_Size)
                {
                    m_Size = value;
                    OnPropertyChanged("Size");
                }
            }
        }
        #endregion
        #region Navigation Properties
        private SoftwareOptions m_SoftwareOption;
        /// <summary>
        /// There are no comments for SoftwareOption in the schema.
        /// </summary>
        public SoftwareOptions SoftwareOption
        {
            get
            {
                return m_SoftwareOption;
            }
            set
            {
                m_SoftwareOption = value;
            }
        }
        private EncodedOptionCollection m_Options;
        /// <summary>
        /// There are no comments for EncodedOptions in the schema.
        /// </summary>
        public EncodedOptionCollection EncodedOptions
		{ 
			get
            {
                return m_Options;
            }
            set
            {
                if (value != null)
				{
                    m_Options = value;
				}
            }
        }
        #endregion
    
        public Encoding Clone()
        {
            return new Encoding()
            {
                Key = this.Key,
                Size = this.Size,
            };
        }
        #region Equals Members
		
        public bool Equals(Encoding other)
        {
            if (other == null)
                return false;
			
            return Key == other.Key;
        }
        #endregion

		/// <summary>
        /// Allows derived partial classes to hook into the PropertyChanged event without creating their own handler override.
        /// </summary>
        /// <param name="propertyName">The property on this object that has changed.</param>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }
    
        public event PropertyChangedEventHandler PropertyChanged;
    
        /// <summary>
        /// Allows derived partial classes to change the string representation of the object as needed.
        /// </summary>
        protected virtual string ConvertToString()
        {
            return String.Format("Encoding : Key={0}, Size={1}", Key, Size);
        }
    
    }
}
