namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    using System;
    using System.ComponentModel;
	using System.CodeDom.Compiler;
	
    [GeneratedCode("T4", "1.0.0.0")]
    public partial class SoftwareOptions : INotifyPropertyChanged, IEquatable<SoftwareOptions>
    {

        #region Properties
        private int m_Revision;
        #endregion

        #region Factory Methods
        /// <summary>
        /// Create a new SoftwareOptions object.
        /// </summary>
        public static SoftwareOptions CreateSoftwareOptions(int revision)
        {
            SoftwareOptions softwareOptions = new SoftwareOptions()
            {
                Revision = revision,
            };
            return softwareOptions;
        }
        #endregion
        #region Primitive Properties
        /// <summary>
        /// There are no comments for Revision in the schema.
        /// </summary>
        public int Revision
        {
            get
            {
                return m_Revision;
            }
            set
            {
                if (value != m_Revision)
                {
                    m_Revision = value;
                    OnPropertyChanged("Revision");
                }
            }
        }
        #endregion
        #region Navigation Properties
        private OperatingMode m_OperatingMode;
        /// <summary>
        /// There are no comments for OperatingMode in the schema.
        /// </summary>
        public OperatingMode OperatingMode
        {
            get
            {
                return m_OperatingMode;
            }
            set
            {
                m_OperatingMode = value;
            }
        }
        private EncodingCollection m_Encodings;
        /// <summary>
        /// There are no comments for Encodings in the schema.
        /// </summary>
        public EncodingCollection Encodings
		{ 
			get
            {
                return m_Encodings;
            }
            set
            {
                if (value != null)
				{
                    m_Encodings = value;
				}
            }
        }
        #endregion
    
        public SoftwareOptions Clone()
        {
            return new SoftwareOptions()
            {
                Revision = this.Revision,
            };
        }
        #region Equals Members
		
        public bool Equals(SoftwareOptions other)
        {
            if (other == null)
                return false;
			
            return Revision == other.Revision;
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
            return String.Format("SoftwareOptions : Revision={0}", Revision);
        }
    
    }
}
