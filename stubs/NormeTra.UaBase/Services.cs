// Stand-in for the OPC UA SDK service data types (application/endpoint descriptions, identity tokens, monitoring settings,
// the session service requests and responses) used by 032's files and 014, plus the service interface a server implements.
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }

    public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

    public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2, IssuedToken = 3 }

    public static class DefaultPorts
    {
        public const int UaTcp = 4840;
    }

    public static class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string Basic128Rsa15 = "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15";
        public const string Basic256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256";
        public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
    }

    public static class SecurityProfiles
    {
        // the last part of a security policy uri.
        public static string GetDisplayName(string profileUri)
        {
            if (String.IsNullOrEmpty(profileUri)) return String.Empty;
            int index = profileUri.LastIndexOf('#');
            return (index >= 0) ? profileUri.Substring(index + 1) : profileUri;
        }
    }

    public class ApplicationDescription
    {
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public LocalizedText ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string GatewayServerUri { get; set; }
        public string DiscoveryProfileUri { get; set; }
        public StringCollection DiscoveryUrls { get; set; }
    }

    public class UserTokenPolicy : ICloneable
    {
        public string PolicyId { get; set; }
        public UserTokenType TokenType { get; set; }
        public string IssuedTokenType { get; set; }
        public string IssuerEndpointUrl { get; set; }
        public string SecurityPolicyUri { get; set; }
        public object Clone() { return MemberwiseClone(); }
    }

    public class UserTokenPolicyCollection : List<UserTokenPolicy> { }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; }
        public byte[] ServerCertificate { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public UserTokenPolicyCollection UserIdentityTokens { get; set; }
        public string TransportProfileUri { get; set; }
        public byte SecurityLevel { get; set; }
        // the endpoint configuration it was built from (not sent to clients).
        public object UserData { get; set; }
        public override string ToString() { return EndpointUrl + " [" + SecurityMode + ", " + SecurityProfiles.GetDisplayName(SecurityPolicyUri) + "]"; }
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    // identity tokens a client presents when it activates a session.
    public class IdentityToken { }

    public class UserIdentityToken : IdentityToken
    {
        public string PolicyId { get; set; }
    }

    public class AnonymousIdentityToken : UserIdentityToken { }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }
        public string DecryptedPassword { get; set; }
    }

    public class X509IdentityToken : UserIdentityToken
    {
        public byte[] CertificateData { get; set; }
    }

    // the identity a session runs under.
    public class UserIdentity
    {
        public UserIdentity(UserIdentityToken token)
        {
            UserNameIdentityToken userName = token as UserNameIdentityToken;
            if (userName != null) { TokenType = UserTokenType.UserName; UserName = userName.UserName; }
            else if (token is X509IdentityToken) TokenType = UserTokenType.Certificate;
            else TokenType = UserTokenType.Anonymous;
        }

        public UserTokenType TokenType { get; private set; }
        public string UserName { get; private set; }
    }

    public enum MonitoringMode { Disabled = 0, Sampling = 1, Reporting = 2 }

    public enum DataChangeTrigger { Status = 0, StatusValue = 1, StatusValueTimestamp = 2 }

    public enum DeadbandType { None = 0, Absolute = 1, Percent = 2 }

    public class DataChangeFilter
    {
        public DataChangeTrigger Trigger { get; set; }
        public uint DeadbandType { get; set; }
        public double DeadbandValue { get; set; }
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public string IndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
    }

    public class MonitoringParameters
    {
        public uint ClientHandle { get; set; }
        public double SamplingInterval { get; set; }
        public ExtensionObject Filter { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
    }

    public class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
    }

    public class MonitoredItemModifyRequest
    {
        public uint MonitoredItemId { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
    }

    public class ReferenceDescription
    {
        public NodeId ReferenceTypeId { get; set; }
        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
    }

    public class RequestHeader
    {
        public NodeId AuthenticationToken { get; set; }
        public DateTime Timestamp { get; set; }
        public uint RequestHandle { get; set; }
    }

    public class ResponseHeader
    {
        public DateTime Timestamp { get; set; }
        public uint RequestHandle { get; set; }
        public StatusCode ServiceResult { get; set; }
    }

    // the session service requests the transport passes to the server, and their responses.
    public abstract class ServiceRequest
    {
        public RequestHeader RequestHeader { get; set; } = new RequestHeader();
    }

    public class ServiceResponse
    {
        public ResponseHeader ResponseHeader { get; set; }
    }

    public class CreateSessionRequest : ServiceRequest
    {
        public string SessionName { get; set; }
        public uint RequestedSessionTimeout { get; set; }
        public byte[] ClientCertificate { get; set; }
    }

    public class CreateSessionResponse : ServiceResponse
    {
        public NodeId SessionId { get; set; }
        public NodeId AuthenticationToken { get; set; }
    }

    public class ActivateSessionRequest : ServiceRequest
    {
        public UserIdentityToken UserIdentityToken { get; set; }
    }

    public class CloseSessionRequest : ServiceRequest
    {
        public bool DeleteSubscriptions { get; set; } = true;
    }

    public class BrowseRequest : ServiceRequest
    {
        public NodeId NodeToBrowse { get; set; }
    }

    public class BrowseResponse : ServiceResponse
    {
        public List<ReferenceDescription> References { get; set; }
    }

    /// <summary>
    /// The OPC UA Read, Write, Browse and monitored-item services take arrays of operations and
    /// return one result per operation. These requests carry a single operation each, and a failure
    /// fails the whole call.
    /// </summary>
    public class ReadRequest : ServiceRequest
    {
        public ReadValueId NodeToRead { get; set; }
    }

    public class ReadResponse : ServiceResponse
    {
        public DataValue Result { get; set; }
    }

    public class WriteRequest : ServiceRequest
    {
        public NodeId NodeId { get; set; }
        public string IndexRange { get; set; }
        // the value as text; the server converts it to the variable's data type.
        public string ValueText { get; set; }
    }

    public class CreateMonitoredItemsRequest : ServiceRequest
    {
        public MonitoredItemCreateRequest ItemToCreate { get; set; }
    }

    public class CreateMonitoredItemsResponse : ServiceResponse
    {
        public uint MonitoredItemId { get; set; }
    }

    public class DeleteMonitoredItemsRequest : ServiceRequest
    {
        public uint MonitoredItemId { get; set; }
    }

    // the services a session endpoint dispatches to; implemented by the server.
    public interface ISessionServer
    {
        CreateSessionResponse CreateSession(SecureChannelContext context, CreateSessionRequest request);
        ServiceResponse ActivateSession(SecureChannelContext context, ActivateSessionRequest request);
        ServiceResponse CloseSession(SecureChannelContext context, CloseSessionRequest request);
        BrowseResponse Browse(SecureChannelContext context, BrowseRequest request);
        ReadResponse Read(SecureChannelContext context, ReadRequest request);
        ServiceResponse Write(SecureChannelContext context, WriteRequest request);
        CreateMonitoredItemsResponse CreateMonitoredItems(SecureChannelContext context, CreateMonitoredItemsRequest request);
        ServiceResponse DeleteMonitoredItems(SecureChannelContext context, DeleteMonitoredItemsRequest request);
    }
}
