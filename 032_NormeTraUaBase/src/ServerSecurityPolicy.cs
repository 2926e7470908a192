namespace NormeTra.UaBase
{
    #region Using Directives

    using System.Runtime.Serialization;

    #endregion

    /// <summary>
    /// Specifies a security policy which is supported by a server.
    /// </summary>
    public class ServerSecurityPolicy
    {
        #region Constructors

        /// <summary>
        /// Create a new instance.
        /// </summary>
        public ServerSecurityPolicy()
        {
            Initialize();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the object during deserialization.
        /// </summary>
        [OnDeserializing()]
        public void Initialize(StreamingContext context)
        {
            // Serializers that honour OnDeserializing create the object without running the
            // constructor, so this callback applies the same defaults before stored values are
            // read. Members missing from the data keep these defaults.
            Initialize();
        }

        /// <summary>
        /// Sets private members to default values.
        /// </summary>
        private void Initialize()
        {
            // The defaults describe an unsecured endpoint: mode None, the matching None policy URI
            // and security level 0.
            m_securityMode      = MessageSecurityMode.None;
            m_securityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None";
            m_securityLevel     = 0;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A SecurityMode which is supported by the server.
        /// </summary>
        public MessageSecurityMode SecurityMode
        {
            get { return m_securityMode; }
            set { m_securityMode = value; }
        }

        /// <summary>
        /// The URI of a security policy which is supported by the server.
        /// </summary>
        public string SecurityPolicyUri
        {
            get { return m_securityPolicyUri; }
            set { m_securityPolicyUri = value; }
        }

        /// <summary>
        /// A value indicating how secure the SecurityPolicy is.
        /// </summary>
        public byte SecurityLevel
        {
            get { return m_securityLevel; }
            set { m_securityLevel = value; }
        }

        #endregion

        #region Private Members

        private MessageSecurityMode m_securityMode;
        private string m_securityPolicyUri;
        private byte m_securityLevel;

        #endregion
    }
}
