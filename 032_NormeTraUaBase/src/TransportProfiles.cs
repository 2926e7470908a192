/*
 * Holds transport profile URIs and maps between them without shared state: NormalizeUri rewrites
 * three alternate spellings to their public counterparts, ChooseProfile picks a profile from a
 * URL's scheme, and GetDisplayName turns a profile URI back into the name of the public constant
 * that holds it. The methods are independent and can be called in any order.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Defines the transport profiles supported by OPC UA servers.
    /// </summary>
    public static class TransportProfiles
    {
        #region Public Fields

        /// <summary>
        /// Not public, so GetDisplayName never reports this name; NormalizeUri maps this value to
        /// UaTcpTransport.
        /// </summary>
        const string DoesNotMatchSpec_UaTcpTransport = "http://opcfoundation.org/UA/profiles/transport/uatcp";

        public const string UaTcpTransport = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";

        const string DoesNotMatchSpec_WsHttpXmlTransport = "http://opcfoundation.org/UA/profiles/transport/wsxml";
        public const string WsHttpXmlTransport = "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml";

        const string DoesNotMatchSpec_WsHttpXmlOrBinaryTransport = "http://opcfoundation.org/UA/profiles/transport/wsxmlorbinary";
        public const string WsHttpXmlOrBinaryTransport = "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml-uabinary";

        /// <summary>
        /// Internal, so the reflection in GetDisplayName skips it and returns null for this value.
        /// </summary>
        internal const string Internal_HttpsXmlOrBinaryTransport = "http://opcfoundation.org/UA-Profile/Transport/https-uasoapxml-uabinary";

        public const string HttpsXmlTransport = "http://opcfoundation.org/UA-Profile/Transport/https-uasoapxml";

        const string DoesNotMatchSpec_WsHttpBinaryTransport = "http://opcfoundation.org/UA/profiles/transport/wsbinary";
        public const string HttpsBinaryTransport = "http://opcfoundation.org/UA-Profile/Transport/https-uabinary";

        #endregion

        /// <summary>
        /// Returns the input unchanged unless it exactly equals one of the three mapped
        /// DoesNotMatchSpec_ values (the switch compares case-sensitively), in which case the
        /// matching public URI is returned.
        /// </summary>
        public static string NormalizeUri(string profileUri)
        {
            // Null and empty input pass straight through, so a null argument yields null.
            if (String.IsNullOrEmpty(profileUri))
            {
                return profileUri;
            }

            switch (profileUri)
            {
                case DoesNotMatchSpec_UaTcpTransport:
                    {
                        // The conversion is logged only when data-level tracing is enabled.
                        if (TraceBase<TraceStackModuleInfo>.IncludeData)
                        {
                            TraceBase<TraceStackModuleInfo>.Data("TransportProfiles.NormalizeUri: Convert {0} to {1}", profileUri, UaTcpTransport);
                        }

                        return UaTcpTransport;
                    }
                case DoesNotMatchSpec_WsHttpXmlOrBinaryTransport:
                    {
                        if (TraceBase<TraceStackModuleInfo>.IncludeData)
                        {
                            TraceBase<TraceStackModuleInfo>.Data("TransportProfiles.NormalizeUri: Convert {0} to {1}", profileUri, WsHttpXmlOrBinaryTransport);
                        }

                        return WsHttpXmlOrBinaryTransport;
                    }
                case DoesNotMatchSpec_WsHttpXmlTransport:
                    {
                        if (TraceBase<TraceStackModuleInfo>.IncludeData)
                        {
                            TraceBase<TraceStackModuleInfo>.Data("TransportProfiles.NormalizeUri: Convert {0} to {1}", profileUri, WsHttpXmlTransport);
                        }

                        return WsHttpXmlTransport;
                    }
            }

            return profileUri;
        }

        /// <summary>
        /// Chooses the transport profile based on the URL.
        /// </summary>
        public static string ChooseProfile(string url)
        {
            // The Uri constructor throws for null or for a string that is not an absolute URI,
            // before any scheme check runs.
            return ChooseProfile(new Uri(url));
        }

        /// <summary>
        /// Chooses the transport profile based on the URL.
        /// </summary>
        public static string ChooseProfile(Uri url)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url", "URL cannot be null.");
            }

            switch (url.Scheme)
            {
                case "https":
                {
                    return HttpsBinaryTransport;
                }
                case "nosecurityhttp":
                {
                    return HttpsBinaryTransport;
                }
                case "opc.tcp":
                {
                    return UaTcpTransport;
                }
            }

            return WsHttpXmlOrBinaryTransport;
        }

        /// <summary>
        /// Scans the public static fields one by one. For example, the HttpsBinaryTransport URI
        /// returns "HttpsBinaryTransport", while a null, unknown or non-public URI returns null.
        /// </summary>
        public static string GetDisplayName(string policyUri)
        {
            foreach (FieldInfo field in typeof(TransportProfiles).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Every public static field in this class is a string constant, so the cast holds;
                // the argument is ignored for static fields.
                string value = (string)field.GetValue(typeof(TransportProfiles));

                if (policyUri == value)
                {
                    return field.Name;
                }
            }

            return null;
        }
    }
}
