namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    using System;
    using System.ComponentModel;
	using System.CodeDom.Compiler;
	using System.Text;
	using System.Linq;
	
    [GeneratedCode("T4", "1.0.0.0")]
    public class OperatingMode : INotifyPropertyChanged, IEquatable<OperatingMode>
    {

        #region Properties
        private bool m_IsAuthorizedToOperate;
        private bool m_IsDonglePresent;
        private string m_ProtectionMode;
        private bool m_RestrictedContinuousUse;
        private bool m_RestrictedCommunication;
        private bool m_ManualStartup;
        private string m_Key;
        private string m_Caption;
        #endregion

        /// <summary>
        /// Provides a string representation of the OperatingMode.
        /// </summary>
        public override String ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(ConvertToString());

            foreach (var eo in this.SoftwareOptions.Encodings.SelectMany(x => x.EncodedOptions))
                builder.AppendLine(eo.ToString());

            return builder.ToString();
        }

        #region Factory Methods
        /// <summary>
        /// Create a new OperatingMode object.
        /// </summary>
        public static OperatingMode CreateOperatingMode(bool isAuthorizedToOperate, bool isDonglePresent, string protectionMode, bool restrictedContinuousUse, bool restrictedCommunication, bool manualStartup, string key, string caption)
        {
            OperatingMode operatingMode = new OperatingMode()
            {
                IsAuthorizedToOperate = isAuthorizedToOperate,
                IsDonglePresent = isDonglePresent,
                ProtectionMode = protectionMode,
                RestrictedContinuousUse = restrictedContinuousUse,
                RestrictedCommunication = restrictedCommunication,
                ManualStartup = manualStartup,
                Key = key,
                Caption = caption,
            };
            return operatingMode;
        }
        #endregion
        #region Primitive Properties
        /// <summary>
        /// There are no comments for IsAuthorizedToOperate in the schema.
        /// </summary>
        public bool IsAuthorizedToOperate
        {
            get
            {
                return m_IsAuthorizedToOperate;
            }
            set
            {
                if (value != m_IsAuthorizedToOperate)
                {
                    m_IsAuthorizedToOperate = value;
                    OnPropertyChanged("IsAuthorizedToOperate");
                }
            }
        }
        /// <summary>
        /// There are no comments for IsDonglePresent in the schema.
        /// </summary>
        public bool IsDonglePresent
        {
            get
            {
                return m_IsDonglePresent;
            }
            set
            {
                if (value != m_IsDonglePresent)
                {
                    m_IsDonglePresent = value;
                    OnPropertyChanged("IsDonglePresent");
                }
            }
        }
        /// <summary>
        /// There are no comments for ProtectionMode in the schema.
        /// </summary>
        public string ProtectionMode
        {
            get
            {
                return m_ProtectionMode;
            }
            set
            {
                if (value != m_ProtectionMode)
                {
                    m_ProtectionMode = value;
                    OnPropertyChanged("ProtectionMode");
                }
            }
        }
        /// <summary>
        /// There are no comments for RestrictedContinuousUse in the schema.
        /// </summary>
        public bool RestrictedContinuousUse
        {
            get
            {
                return m_RestrictedContinuousUse;
            }
            set
            {
                if (value != m_RestrictedContinuousUse)
                {
                    m_RestrictedContinuousUse = value;
                    OnPropertyChanged("RestrictedContinuousUse");
                }
            }
        }
        /// <summary>
        /// There are no comments for RestrictedCommunication in the schema.
        /// </summary>
        public bool RestrictedCommunication
        {
            get
            {
                return m_RestrictedCommunication;
            }
            set
            {
                if (value != m_RestrictedCommunication)
                {
                    m_RestrictedCommunication = value;
                    OnPropertyChanged("RestrictedCommunication");
                }
            }
        }
        /// <summary>
        /// There are no comments for ManualStartup in the schema.
        /// </summary>
        public bool ManualStartup
        {
            get
            {
                return m_ManualStartup;
            }
            set
            {
                if (value != m_ManualStartup)
                {
                    m_ManualStartup = value;
                    OnPropertyChanged("ManualStartup");
                }
            }
        }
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
        private SoftwareOptions m_SoftwareOption;
        /// <summary>
        /// There are no comments for SoftwareOption in the schema.
        /// </summary>
        public SoftwareOptions SoftwareOptions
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
        #endregion
    
        public OperatingMode Clone()
        {
            return new OperatingMode()
            {
                IsAuthorizedToOperate = this.IsAuthorizedToOperate,
                IsDonglePresent = this.IsDonglePresent,
                ProtectionMode = this.ProtectionMode,
                RestrictedContinuousUse = this.RestrictedContinuousUse,
                RestrictedCommunication = this.RestrictedCommunication,
                ManualStartup = this.ManualStartup,
                Key = this.Key,
                Caption = this.Caption,
            };
        }
        #region Equals Members
		
        public bool Equals(OperatingMode other)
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
            return String.Format("OperatingMode : IsAuthorizedToOperate={0}, IsDonglePresent={1}, ProtectionMode={2}, RestrictedContinuousUse={3}, RestrictedCommunication={4}, ManualStartup={5}, Key={6}, Caption={7}", IsAuthorizedToOperate, IsDonglePresent, ProtectionMode, RestrictedContinuousUse, RestrictedCommunication, ManualStartup, Key, Caption);
        }
    
    }
}
