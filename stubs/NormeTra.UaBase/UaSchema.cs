// Stand-in for the OPC UA SDK configuration schema (NormeTra.UaSchema): the data contracts that 032's ApplicationInstance
// reads from the UaApplicationConfiguration section of <exe>.config. Members keep the order of the file (ConfigureApplication
// in 014 edits SecurityProfiles, UserIdentity and Endpoint children by position).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using NormeTra.UaBase;

namespace NormeTra.UaSchema
{
    internal static class Namespaces
    {
        public const string Configuration = "http://opcfoundation.org/UA/SDK/Configuration.xsd";
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public enum ApplicationType
    {
        [EnumMember] Server = 0,
        [EnumMember] Client = 1,
        [EnumMember] ClientAndServer = 2,
        [EnumMember] DiscoveryServer = 3
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class SecuredApplication
    {
        [DataMember(Order = 1)] public string ApplicationName { get; set; }
        [DataMember(Order = 2)] public string ApplicationUri { get; set; }
        [DataMember(Order = 3)] public ApplicationType ApplicationType { get; set; }
        [DataMember(Order = 4)] public string ProductName { get; set; }
        [DataMember(Order = 5)] public string ExecutableFile { get; set; }
        [DataMember(Order = 6)] public CertificateIdentifier ApplicationCertificate { get; set; }
        [DataMember(Order = 7)] public CertificateStoreIdentifier TrustedCertificateStore { get; set; }
        [DataMember(Order = 8)] public CertificateStoreIdentifier IssuerCertificateStore { get; set; }
        [DataMember(Order = 9)] public CertificateStoreIdentifier RejectedCertificatesStore { get; set; }
        [DataMember(Order = 10)] public ListOfBaseAddresses BaseAddresses { get; set; }
        [DataMember(Order = 11)] public ListOfSecurityProfiles SecurityProfiles { get; set; }
        [DataMember(Order = 12)] public ListOfExtensions Extensions { get; set; }

        // the extension of the given type, or null.
        public T Get<T>() where T : class
        {
            return Utils.ParseExtension<T>(Extensions, null);
        }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class CertificateStoreIdentifier
    {
        [DataMember(Order = 1)] public string StoreType { get; set; }
        [DataMember(Order = 2)] public string StorePath { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class CertificateIdentifier
    {
        [DataMember(Order = 1)] public string StoreType { get; set; }
        [DataMember(Order = 2)] public string StorePath { get; set; }
        [DataMember(Order = 3)] public string SubjectName { get; set; }
        [DataMember(Order = 4)] public string Thumbprint { get; set; }
    }

    [CollectionDataContract(Namespace = Namespaces.Configuration, ItemName = "BaseAddress")]
    public class ListOfBaseAddresses : List<string> { }

    [CollectionDataContract(Namespace = Namespaces.Configuration, ItemName = "SecurityProfile")]
    public class ListOfSecurityProfiles : List<SecurityProfile> { }

    [CollectionDataContract(Namespace = Namespaces.Configuration, ItemName = "Extension")]
    public class ListOfExtensions : List<XmlElement> { }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class SecurityProfile
    {
        [DataMember(Order = 1)] public string ProfileUri { get; set; }
        [DataMember(Order = 2)] public bool Enabled { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class ClientSettings
    {
        [DataMember(Order = 1)] public string ProductUri { get; set; }
        [DataMember(Order = 2)] public bool DisableIncludeChains { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class ServerSettings
    {
        [DataMember(Order = 1)] public string ProductUri { get; set; }
        [DataMember(Order = 2)] public UserIdentitySettings UserIdentity { get; set; }
        [DataMember(Order = 3)] public bool AllowDepreciatedPolicies { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class UserIdentitySettings
    {
        [DataMember(Order = 1)] public bool EnableAnonymous { get; set; }
        [DataMember(Order = 2)] public bool EnableUserName { get; set; }
        [DataMember(Order = 3)] public bool EnableCertificate { get; set; }
        [DataMember(Order = 4)] public IssuedTokenSettings[] IssuedToken { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class IssuedTokenSettings
    {
        [DataMember(Order = 1)] public string PolicyId { get; set; }
        [DataMember(Order = 2)] public string TokenType { get; set; }
        [DataMember(Order = 3)] public string EndpointUrl { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class EndpointSettings
    {
        [DataMember(Name = "Endpoints", Order = 1)] public ListOfEndpointConfiguration Endpoint { get; set; }
    }

    [CollectionDataContract(Namespace = Namespaces.Configuration, ItemName = "Endpoint")]
    public class ListOfEndpointConfiguration : List<EndpointConfiguration> { }

    // the settings of one endpoint; the last four members are filled at start, not read from the file.
    [DataContract(Namespace = Namespaces.Configuration)]
    public class EndpointConfiguration
    {
        [DataMember(Order = 1)] public bool DisableNoSecurity { get; set; }
        [DataMember(Order = 2)] public bool EnableSignOnly { get; set; }
        [DataMember(Order = 3)] public bool DisableSignAndEncrypt { get; set; }
        [DataMember(Order = 4)] public string EndpointUrl { get; set; }
        [DataMember(Order = 5)] public bool EnableXmlEncoding { get; set; }
        [DataMember(Order = 6)] public string NetworkInterface { get; set; }
        [DataMember(Order = 7)] public uint MaxSecureChannelCount { get; set; }
        [DataMember(Order = 8)] public bool DisableIncludeChains { get; set; }
        [DataMember(Order = 9)] public string ApplicationCertificateStore { get; set; }
        [DataMember(Order = 10)] public string ApplicationCertificateSubjectName { get; set; }
        [DataMember(Order = 11)] public string ApplicationCertificateThumbprint { get; set; }
        [DataMember(Order = 12)] public string TrustedCertificateStore { get; set; }
        [DataMember(Order = 13)] public string IssuerCertificateStore { get; set; }
        [DataMember(Order = 14)] public CertificateSettings CertificateConfiguration { get; set; }

        public ICertificate Certificate { get; set; }
        public CertificateValidator CertificateValidator { get; set; }
        public ICertificateStore TrustedStore { get; set; }
        public ICertificateStore IssuerStore { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class CertificateSettings
    {
        [DataMember(Order = 1)] public ushort KeySize { get; set; }
        [DataMember(Order = 2)] public ushort HashSize { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class TransportSettings
    {
        [DataMember(Order = 1)] public int MaxChannelCount { get; set; }
        [DataMember(Order = 2)] public int OperationTimeout { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class ThreadPoolSettings
    {
        [DataMember(Order = 1)] public uint MinThreadCount { get; set; }
        [DataMember(Order = 2)] public uint MaxRequestCount { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public enum TraceLevel
    {
        [EnumMember] None = 0,
        [EnumMember] Error = 1,
        [EnumMember] Warning = 2,
        [EnumMember] System = 3,
        [EnumMember] Info = 4,
        [EnumMember] InterfaceCall = 5,
        [EnumMember] Constructor = 6,
        [EnumMember] ProgramFlow = 7,
        [EnumMember] Data = 8
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class TraceSettings
    {
        [DataMember(Order = 1)] public bool MasterTraceEnabled { get; set; }
        [DataMember(Order = 2)] public TraceLevel DefaultTraceLevel { get; set; }
        [DataMember(Order = 3)] public string TraceFile { get; set; }
        [DataMember(Order = 4)] public byte MaxLogFileBackups { get; set; }
        [DataMember(Order = 5)] public ModuleTraceSettings[] ModuleSettings { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class ModuleTraceSettings
    {
        [DataMember(Order = 1)] public string ModuleName { get; set; }
        [DataMember(Order = 2)] public TraceLevel TraceLevel { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public enum ServiceStartMode
    {
        [EnumMember] Manual = 0,
        [EnumMember] Auto = 1,
        [EnumMember] Disabled = 2
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class InstallationSettings
    {
        [DataMember(Order = 1)] public bool GenerateCertificateIfNone { get; set; }
        [DataMember(Order = 2)] public ushort CertificateKeyLength { get; set; }
        [DataMember(Order = 3)] public string CertificateHashAlgorithm { get; set; }
        [DataMember(Order = 4)] public bool DeleteCertificateOnUninstall { get; set; }
        [DataMember(Order = 5)] public bool ConfigureFirewall { get; set; }
        [DataMember(Order = 6)] public bool ConfigureHttpAccess { get; set; }
        [DataMember(Order = 7)] public bool DisableSetFilePermissions { get; set; }
        [DataMember(Order = 8)] public bool DisableLdsCertificateExchange { get; set; }
        [DataMember(Order = 9)] public string LdsTrustedCertificateStore { get; set; }
        [DataMember(Order = 10)] public string LdsApplicationCertificateFile { get; set; }
        [DataMember(Order = 11)] public bool InstallAsService { get; set; }
        [DataMember(Order = 12)] public string ServiceName { get; set; }
        [DataMember(Order = 13)] public string ServiceDescription { get; set; }
        [DataMember(Order = 14)] public ServiceStartMode ServiceStartMode { get; set; }
        [DataMember(Order = 15)] public string UsersGroup { get; set; }
        [DataMember(Order = 16)] public string AdministratorsGroup { get; set; }
    }

    [DataContract(Namespace = Namespaces.Configuration)]
    public class SingleCertificateCheckSettings
    {
        [DataMember(Order = 1)] public string Thumbprint { get; set; }
        [DataMember(Order = 2)] public bool DisableApplicationUriCheck { get; set; }
        [DataMember(Order = 3)] public bool DisableDomainCheck { get; set; }
        [DataMember(Order = 4)] public bool DisableCertificateTimeInvalid { get; set; }
        [DataMember(Order = 5)] public bool DisableCertificateIssuerTimeInvalid { get; set; }
        [DataMember(Order = 6)] public bool DisableCertificateRevocationUnknown { get; set; }
        [DataMember(Order = 7)] public bool DisableCertificateIssuerRevocationUnknown { get; set; }
    }

    // per-certificate check exceptions, looked up by thumbprint.
    [DataContract(Namespace = Namespaces.Configuration)]
    public class CertificateCheckSettings
    {
        [DataMember(Order = 1)] public SingleCertificateCheckSettings[] Certificates { get; set; }

        public void BuildIndex()
        {
            m_index = new Dictionary<string, SingleCertificateCheckSettings>(StringComparer.OrdinalIgnoreCase);
            if (Certificates == null) return;
            foreach (SingleCertificateCheckSettings settings in Certificates)
            {
                if (!String.IsNullOrEmpty(settings.Thumbprint)) m_index[settings.Thumbprint] = settings;
            }
        }

        public SingleCertificateCheckSettings Find(string thumbprint)
        {
            if (m_index == null) BuildIndex();
            SingleCertificateCheckSettings settings;
            return (thumbprint != null && m_index.TryGetValue(thumbprint, out settings)) ? settings : null;
        }

        private Dictionary<string, SingleCertificateCheckSettings> m_index;
    }
}
