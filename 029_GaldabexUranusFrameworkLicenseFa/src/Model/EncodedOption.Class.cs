namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    using System;
    using System.ComponentModel;
	using System.CodeDom.Compiler;
	using System.Text;
	using System.Globalization;
	
    [GeneratedCode("T4", "1.0.0.0")]
    public class EncodedOption : IDataErrorInfo, INotifyPropertyChanged, IEquatable<EncodedOption>
    {
    
        #region Fields
        public const String VERSION = "Version";
        public const String DEADLINE = "Deadline";
        public const String INFORMATIONMAXCOUNT = "InformationMaxCount";
        public const String PLIMAXCOUNT = "PliMaxCount";
        public const String PLNIMAXCOUNT = "PlniMaxCount";
        public const String OPERATINGREPORT = "OperatingReport";
        public const String ALARMREPORT = "AlarmReport";
        public const String MIMICDIAGRAM = "MimicDiagram";
        public const String ARCHIVESINDEX = "ArchivesIndex";
        public const String OCCUPANCYBUILDINGS = "OCCUPANCYBUILDINGS";
        public const String EXPLOITHTML5 = "EXPLOITHTML5";
        public const String UPDATEDLCONFIG = "UpdateDlConfig";
        #endregion

        #region Properties
        private string m_Key;
        private int m_Size;
        private int m_Value;
        private int m_MaxValue;
        private int m_MinValue;
        private string m_Caption;
        private Encoding m_Encoding;
        #endregion

        public void ForceValue(int value)
        {
            m_Value = value;
        }

        /// <summary>
        /// Provides a string representation of the EncodedOption.
        /// </summary>
        public override string ToString()
        {
            return ConvertToString();
        }
        
        public string Error 
		{
            get { return null; }
        }

        public string this[string columnName]
        {
            get 
			{
				string result = null;

				if (columnName == "Value")
                {
                    if (Value > MaxValue)
                        result = String.Format(CultureInfo.InvariantCulture, "La valeur doit être inférieure ou égale à {0}", MaxValue);

                    if (Value < MinValue)
                        result = String.Format(CultureInfo.InvariantCulture, "La valeur doit être supérieure ou égale à {0}", MinValue);
                }

				return result;
            }
        }

        #region Factory Methods
        /// <summary>
        /// Create a new EncodedOption object.
        /// </summary>
        public static EncodedOption CreateEncodedOption(String key, Int32 size, Int32 value, Int32 maxValue, Int32 minValue, String caption)
        {
            return new EncodedOption()
            {
                Key = key,
                Size = size,
                Value = value,
                MaxValue = maxValue,
                MinValue = minValue,
                Caption = caption,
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
        /// <summary>
        /// There are no comments for Value in the schema.
        /// </summary>
        public int Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                if (value != m_Value)
                {
                    m_Value = value;
                    OnPropertyChanged("Value");
                }
            }
        }
        /// <summary>
        /// There are no comments for MaxValue in the schema.
        /// </summary>
        public int MaxValue
        {
            get
            {
                return m_MaxValue;
            }
            set
            {
                if (value != m_MaxValue)
                {
                    m_MaxValue = value;
                    OnPropertyChanged("MaxValue");
                }
            }
        }
        /// <summary>
        /// There are no comments for MinValue in the schema.
        /// </summary>
        public int MinValue
        {
            get
            {
                return m_MinValue;
            }
            set
            {
                if (value != m_MinValue)
                {
                    m_MinValue = value;
                    OnPropertyChanged("MinValue");
                }
            }
        }
        /// <summary>
        /// There are no comments for Caption in the schema.
        /// </summary>
        public string Caption
        {
            get
            {
                return m_Caption;
            }
            set
            {
                if (value != m_Caption)
                {
                    m_Caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }
        #endregion
        #region Navigation Properties
        /// <summary>
        /// There are no comments for Encoding in the schema.
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                return m_Encoding;
            }
            set
            {
                m_Encoding = value;
            }
        }
        #endregion
    
        public EncodedOption Clone()
        {
            return new EncodedOption()
            {
                Key = this.Key,
                Size = this.Size,
                Value = this.Value,
                MaxValue = this.MaxValue,
                MinValue = this.MinValue,
                Caption = this.Caption,
            };
        }
        #region Equals Members
		
        public bool Equals(EncodedOption other)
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
            return String.Format("EncodedOption : Key={0}, Size={1}, Value={2}, MaxValue={3}, MinValue={4}, Caption={5}", Key, Size, Value, MaxValue, MinValue, Caption);
        }
    
    }
}
