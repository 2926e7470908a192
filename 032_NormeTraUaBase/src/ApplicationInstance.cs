/*
 * Loads and checks the settings of a UA application secured with X.509 certificates, and carries
 * it through install, uninstall and start. Settings come from a configuration file, an embedded
 * resource, an app.config section or generated defaults. CheckConfiguration then completes names
 * and URIs, reopens the certificate stores, loads or creates the application certificate, and
 * builds the validator and, for non-client applications, the endpoint descriptions. Start parses
 * the command line into CommandLine and lets ProcessCommand run /service, /install or /uninstall;
 * otherwise the application runs in-process or under the nested WindowsService.
 * ApplicationSettings, CommandLine and the certificate properties are the state all these steps
 * share.
 */
#region Using Directives 

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using static NormeTra.UaBase.TraceBase<NormeTra.UaBase.TraceStackModuleInfo>;

#endregion

namespace NormeTra.UaBase
{
    /// <summary>
    /// Provides access to the configuration for an 
    /// application that is secured with x509 certficates.
    /// </summary>
    public class ApplicationInstance
    {
        #region Private Fields

        /// <summary>
        /// Guards m_endpointStatus; both endpoint status methods take it before reading or filling
        /// the list.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Status per endpoint, kept in the same order as Endpoints so that index ii belongs to
        /// Endpoints[ii]. It stays null until the first SetEndpointStatus, which fills it with
        /// Uncertain for every endpoint; until then GetEndpointStatus answers BadNoData. Example:
        /// with three endpoints, setting Good on the second leaves the list as Uncertain, Good,
        /// Uncertain.
        /// </summary>
        private List<StatusCode> m_endpointStatus;
        /// <summary>
        /// Set when a certificate is created or when a MissingApplicationCertificate handler asks
        /// for the configuration to be updated, and cleared at the start of Start.
        /// CallConfigurationChangedEventHandler raises ConfigurationChanged from it on both the
        /// start path and the install path.
        /// </summary>
        private bool m_applicationConfigurationChanged;
        /// <summary>
        /// Set only when the /opctcpport argument actually changes the port of the first opc.tcp
        /// base address. It raises ConfigurationChanged only during Install(bool), because
        /// CallConfigurationChangedEventHandler looks at it only when onInstall is true.
        /// </summary>
        private bool m_installationConfigurationChanged;
        /// <summary>
        /// Set by Start once CheckConfiguration has passed; after that SetApplicationSettings
        /// throws. It differs from IsStarted, which is set only when the application runs
        /// in-process.
        /// </summary>
        private bool m_started;
        /// <summary>
        /// Backing field of CommandLine. ParseCommandLine stores every key lower-cased, which is
        /// why every BuiltInCommands constant is lower case.
        /// </summary>
        private Dictionary<string, string> m_commandLine;

        /// <summary>
        /// Thumbprints of HTTPS server certificates that a handler has accepted, shared by the
        /// whole process. HttpsCertificateValidationCallback adds a thumbprint only when the host
        /// name matched, and nothing in this class removes one.
        /// </summary>
        private static List<string> s_AcceptedHttpsCertificates = new List<string>();

        /// <summary>
        /// Default table for GetCommandDescriptions. Each entry passes the name, whether a value is
        /// required, whether a value is allowed, and the help text. Example: /configfile given
        /// without a value yields a 'requires a value' error, and /silent:yes yields 'does not
        /// allow a value'. /help is not listed because ValidateArguments handles it before it looks
        /// up commands.
        /// </summary>
        private static CommandDescription[] s_SupportedCommands = new CommandDescription[]
        {
            new CommandDescription(BuiltInCommands.Service, false, false, "Starts the application as a service (/service [/silent] [/configFile:<filepath>])."),
            new CommandDescription(BuiltInCommands.Install, false, false, "Installs the application (/install [/silent] [/configFile:<filepath>])."),
            new CommandDescription(BuiltInCommands.Uninstall, false, false, "Uninstalls the application (/uninstall [/silent] [/configFile:<filepath>])."),
            new CommandDescription(BuiltInCommands.Silent, false, false, "Performs operations without prompting user to confirm or displaying errors."),
            new CommandDescription(BuiltInCommands.ConfigFile, true, true, "Specifies the installation configuration file."),
            new CommandDescription(BuiltInCommands.OpcTcpPort, true, true, "Overrides the port used for the first opc.tcp endpoint."),
            new CommandDescription(BuiltInCommands.ApplicationCertificateStore, true, true, "Specifies the path to the certificate store containing the application certificate.")
        };

        /// <summary>
        /// Created when the type is initialized. HttpsCertificateValidationCallback is static and
        /// has no instance of its own, so it reports this instance as the sender and in its event
        /// arguments.
        /// </summary>
        private static ApplicationInstance s_Default = new ApplicationInstance();

        #endregion

        #region WindowsService Class

        /// <summary>
        /// A class that implements a Windows Service.
        /// </summary>
        protected class WindowsService : ServiceBase
        {
            #region Private Fields 

            /// <summary>
            /// May be null, as for a client. OnStart then only writes the start entry and runs the
            /// callback, and OnStop does nothing.
            /// </summary>
            private ServerBase m_server;
            private ApplicationInstance m_application;
            private WaitCallback m_callback;
            private object m_userData;

            #endregion 

            #region Constructors

            /// <summary>
            /// Initializes the service for the specified server and application.
            /// </summary>
            /// <param name="server">The server.</param>
            /// <param name="application">The application.</param>
            /// <param name="callback">The callback invoked after the service started.</param>
            /// <param name="userData">The data passed to the callback.</param>
            public WindowsService(ServerBase server, ApplicationInstance application, WaitCallback callback, object userData)
            {
                // The application is required because its ApplicationName names the event log
                // source and the start message. Server and callback may be null.
                if (application == null) throw new ArgumentNullException("application");

                m_application = application;
                m_server = server;
                m_callback = callback;
                m_userData = userData;

                // EventLog.Source is set here, before ServiceBase.Run starts dispatching, so the
                // success and failure entries of OnBackgroundStart both go to the source named
                // after the application.
                EventLog.Source = "OPC UA [" + FilePathUtils.MakeValidFileName(m_application.ApplicationName) + "]";
            }

            #endregion

            #region Protected Members

            /// <summary>
            /// Starts the service.
            /// </summary>
            /// <param name="args">The arguments.</param>
            protected override void OnStart(string[] args)
            {
                // OnStart returns at once and leaves server start-up to a background thread, so a
                // slow server start does not hold up the service control manager. Being a
                // background thread, it does not keep the process alive on its own.
                Thread thread = new Thread(OnBackgroundStart);
                thread.IsBackground = true;
                thread.Start(null);
            }

            /// <summary>
            /// Stops the service.
            /// </summary>
            protected override void OnStop()
            {
                // Only the server is stopped; a callback started by OnBackgroundStart is not told
                // about the stop.
                if (m_server != null)
                {
                    m_server.Stop();
                }
            }
            #endregion

            #region Private Methods

            /// <summary>
            /// Runs the start sequence in order: start the server, log success, then call the
            /// callback with the user data. The callback therefore runs only after Start returned
            /// without an exception. Any exception from the server or the callback is caught,
            /// written to the event log and the trace, and not rethrown.
            /// </summary>
            private void OnBackgroundStart(object state)
            {
                try
                {
                    if (m_server != null)
                    {
                        m_server.Start(m_application);
                    }

                    EventLog.WriteEntry("Started Service: " + FilePathUtils.MakeValidFileName(m_application.ApplicationName), EventLogEntryType.Information);

                    if (m_callback != null)
                    {
                        m_callback(m_userData);
                    }
                }
                catch (Exception e)
                {
                    // The exception becomes a BadConfigurationError StatusCode, whose message goes
                    // both to the Windows event log and, through Error, to the trace.
                    StatusCode error = new StatusCode(e, StatusCodes.BadConfigurationError, "Could not start UA Service.");
                    EventLog.WriteEntry(error.Message, EventLogEntryType.Error);
                    Error(error);
                }
            }

            #endregion
        }
        #endregion

        #region Public Interface

        /// <summary>
        /// The default application instance.
        /// </summary>
        public static ApplicationInstance Default
        {
            // The property has no setter, so it returns the same instance for the life of the
            // process.
            get { return s_Default; }
        }

        /// <summary>
        /// The name of the application.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// The URI of the application.
        /// </summary>
        public string ApplicationUri { get; set; }

        /// <summary>
        /// The type of the application.
        /// </summary>
        public ApplicationType ApplicationType { get; set; }

        /// <summary>
        /// The URI of the product.
        /// </summary>
        public string ProductUri { get; set; }

        /// <summary>
        /// The version of the product.
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// The application certificate.
        /// </summary>
        public ICertificate ApplicationCertificate { get; set; }

        /// <summary>
        /// The store with the trusted certificates.
        /// </summary>
        public ICertificateStore TrustedStore { get; set; }

        /// <summary>
        /// The store with the issuer certificates.
        /// </summary>
        public ICertificateStore IssuerStore { get; set; }

        /// <summary>
        /// The store with the rejected certificates.
        /// </summary>
        public ICertificateStore RejectedStore { get; set; }

        /// <summary>
        /// The factory for the known encodeable types.
        /// </summary>
        public EncodeableFactory KnownTypeFactory { get; set; }

        /// <summary>
        /// The default endpoint configuration.
        /// </summary>
        public EndpointConfiguration DefaultEndpointConfiguration { get; set; }

        /// <summary>
        /// The default certificate validator.
        /// </summary>
        public CertificateValidator CertificateValidator { get; set; }

        /// <summary>
        /// The thread pool used by the application.
        /// </summary>
        public ApplicationThreadPool ThreadPool { get; set; }

        /// <summary>
        /// The certificate groups of the application.
        /// </summary>
        public IList<CertificateGroup> CertificateGroups { get; private set; }

        /// <summary>
        /// The endpoints of the application.
        /// </summary>
        public IList<EndpointDescription> Endpoints { get; set; }

        /// <summary>
        /// Whether the application has been started.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Whether a certificate is created if none exists.
        /// </summary>
        public bool AutoCreateCertificate { get; set; }

        /// <summary>
        /// Whether the application is not run as a service when not interactive.
        /// </summary>
        public bool NoAutoStartService { get; set; }

        /// <summary>
        /// Whether the command line is ignored.
        /// </summary>
        public bool DisableCommandLineProcessing { get; set; }

        /// <summary>
        /// The path of the configuration file.
        /// </summary>
        public string ConfigurationFilePath { get; set; }

        /// <summary>
        /// The name of the assembly holding an embedded configuration.
        /// </summary>
        public string EmbeddedConfigurationAssemblyName { get; set; }

        /// <summary>
        /// The application settings.
        /// </summary>
        public NormeTra.UaSchema.SecuredApplication ApplicationSettings { get; private set; }

        /// <summary>
        /// Called when the application certificate is missing.
        /// </summary>
        public event CreateCertificateEventHandler MissingApplicationCertificate;

        /// <summary>
        /// Called when a HTTPS certificate is missing.
        /// </summary>
        public event CreateHttpsCertificateEventHandler MissingHttpsCertificate;

        /// <summary>
        /// Called when an untrusted certificate is found.
        /// </summary>
        public event UntrustedCertificateEventHandler UntrustedCertificate;

        /// <summary>
        /// Called when an untrusted HTTPS server certificate is found.
        /// </summary>
        public static event UntrustedCertificateEventHandler UntrustedHttpsCertificate
        {
            // Each subscription registers HttpsCertificateValidationCallback on
            // ServicePointManager once more, so with two subscribers the callback runs twice per
            // HTTPS handshake. The registration affects every HTTPS request made through
            // ServicePointManager in the process, not only this application's.
            add
            {
                s_UntrustedHttpsCertificate += value;
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(HttpsCertificateValidationCallback);
            }

            remove
            {
                // Removing a subscriber unregisters one copy of the callback. A new delegate for
                // the same static method compares equal to a registered one, so the number of
                // subscribers and the number of registered callbacks stay in step.
                s_UntrustedHttpsCertificate -= value;
                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(HttpsCertificateValidationCallback);
            }
        }

        /// <summary>
        /// Called when the configuration for an application changes.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        private static event UntrustedCertificateEventHandler s_UntrustedHttpsCertificate;

        /// <summary>
        /// Wraps the chain that .NET built in ICertificate objects, maps the chain status and SSL
        /// policy errors to one UA status code, and lets the s_UntrustedHttpsCertificate
        /// subscribers decide. The return value tells ServicePointManager whether to accept the
        /// server certificate. At least one chain element is expected, since the thumbprint lookup
        /// reads serverCertificate.
        /// </summary>
        private static bool HttpsCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            ICertificate serverCertificate = null;
            List<ICertificate> issuers = new List<ICertificate>();

            // Element 0 is the server certificate and the rest are its issuers in chain order.
            // Example: a chain of server, intermediate and root gives one server certificate and
            // an issuer array of two.
            for (int ii = 0; ii < chain.ChainElements.Count; ii++)
            {
                X509ChainElement element = chain.ChainElements[ii];

                if (ii == 0)
                {
                    serverCertificate = new Certificate(element.Certificate);
                }
                else
                {
                    issuers.Add(new Certificate(element.Certificate));
                }
            }

            // A name mismatch is tested on its own because it affects both the cache lookup and
            // the final status code.
            bool nameMismatch = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0;

            // Thumbprints accepted once are cached for the process lifetime, so the handler is not
            // asked again for the same server certificate when its host name matches.
            if (!nameMismatch && s_AcceptedHttpsCertificates.Contains(serverCertificate.Thumbprint))
            {
                return true;
            }

            // Starts at Good and is lowered only by the checks below; the result becomes the Error
            // in the event arguments the handler sees.
            StatusCode error = (StatusCode)StatusCodes.Good;

            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                // Each status entry is compared for exact equality with UntrustedRoot or
                // PartialChain, and any one match sets BadCertificateUntrusted.
                X509ChainStatusFlags flags = status.Status;

                // Only an untrusted root or a partial chain is reported as untrusted. Other chain
                // or policy errors are reported as invalid below, and the certificate is still
                // refused unless a handler accepts it.
                if (flags == X509ChainStatusFlags.UntrustedRoot || flags == X509ChainStatusFlags.PartialChain)
                {
                    error = (StatusCode)StatusCodes.BadCertificateUntrusted;
                }
            }

            // Precedence: a name mismatch always wins, then an untrusted chain, then any other
            // policy error as BadCertificateInvalid. Example: chain errors with an UntrustedRoot
            // status give BadCertificateUntrusted, chain errors with only NotTimeValid give
            // BadCertificateInvalid, and a name mismatch on top of either gives
            // BadCertificateHostNameInvalid. With no errors at all the status stays Good, yet the
            // handler is still asked, and the certificate is refused unless it accepts.
            if (nameMismatch)
            {
                error = (StatusCode)StatusCodes.BadCertificateHostNameInvalid;
            }
            else if (sslPolicyErrors != SslPolicyErrors.None && error == StatusCodes.Good)
            {
                error = (StatusCode)StatusCodes.BadCertificateInvalid;
            }

            // The null arguments leave the store and validator fields of the event arguments
            // empty; only the status, the server certificate and its issuers are filled in.
            CertificateValidationEventArgs validationArgs = new CertificateValidationEventArgs(null, null, null, error, serverCertificate, issuers.ToArray());
            UntrustedCertificateEventArgs args = new UntrustedCertificateEventArgs(Default, validationArgs);

            // With no subscriber, or when the subscriber leaves Accept false, the method returns
            // false and the handshake is refused.
            if (s_UntrustedHttpsCertificate != null)
            {
                s_UntrustedHttpsCertificate(Default, args);

                if (args.Accept)
                {
                    // Only acceptances with a matching host name are cached, so a certificate
                    // accepted despite a name mismatch goes back to the handler on every
                    // connection.
                    if (!nameMismatch)
                    {
                        s_AcceptedHttpsCertificates.Add(serverCertificate.Thumbprint);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The parsed command line arguments.
        /// </summary>
        protected Dictionary<string, string> CommandLine
        {
            get
            {
                // Created on first read, so the getter never returns null. ParseCommandLine and
                // the parameterless Install and Uninstall replace it through the private setter to
                // drop earlier arguments.
                if (m_commandLine == null)
                {
                    m_commandLine = new Dictionary<string, string>();
                }

                return m_commandLine;
            }

            private set
            {
                m_commandLine = value;
            }
        }

        //--- Command and its description
        protected class CommandDescription
        {
            /// <summary>
            /// ValidateArguments matches this name against parsed argument keys case-insensitively,
            /// so a derived command table may use any casing.
            /// </summary>
            public string Name { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// When true, ValidateArguments reports the argument if its value is null or empty, and
            /// GetHelpString shows the name followed by :&lt;value&gt;.
            /// </summary>
            public bool ValueRequired { get; set; }
            /// <summary>
            /// When false, a non-empty value is an error. A command that allows a value but does
            /// not require one is shown as name[:&lt;value&gt;] in the help text.
            /// </summary>
            public bool ValueAllowed { get; set; }

            public CommandDescription(string name, bool valueRequired, bool valueAllowed, string description)
            {
                // Arguments arrive as name, valueRequired, valueAllowed, description, which is the
                // order s_SupportedCommands uses.
                Name = name;
                ValueRequired = valueRequired;
                ValueAllowed = valueAllowed;
                Description = description;
            }
        }

        /// <summary>
        /// All names are lower case because ParseCommandLine lower-cases every key and the
        /// CommandLine dictionary compares keys case-sensitively; a constant in mixed case would
        /// never be found.
        /// </summary>
        protected static class BuiltInCommands
        {
            public const string Service = "/service";
            public const string Install = "/install";
            public const string Uninstall = "/uninstall";
            public const string Silent = "/silent";
            public const string ConfigFile = "/configfile";
            public const string OpcTcpPort = "/opctcpport";
            /// <summary>
            /// The argument for the application certificate store is spelled /ownstorepath.
            /// LoadApplicationCertificate reads it to override the configured store.
            /// </summary>
            public const string ApplicationCertificateStore = "/ownstorepath";
            /// <summary>
            /// Not part of s_SupportedCommands. ValidateArguments returns the help text as its
            /// error string, so ParseCommandLine logs it and throws BadInvalidArgument carrying
            /// that text unless silent.
            /// </summary>
            public const string Help = "/help";
        }

        /// <summary>
        /// Finds the certificate validator for an endpoint.
        /// </summary>
        public CertificateValidator FindCertificateValidator(string endpointUrl)
        {
            // Matching uses the EndpointUrl of the endpoint configuration stored in each
            // endpoint's UserData, not EndpointDescription.EndpointUrl. A configured localhost URL
            // must therefore be passed as configured, not with the host name that
            // GetEndpointDescription put in its place. The first match wins and endpoints without
            // a configuration are skipped; without a match the application-wide validator is
            // returned.
            if (Endpoints != null)
            {
                foreach (EndpointDescription endpoint in Endpoints)
                {
                    NormeTra.UaSchema.EndpointConfiguration configuration = endpoint.UserData as NormeTra.UaSchema.EndpointConfiguration;

                    if (configuration != null && String.Compare(configuration.EndpointUrl, endpointUrl, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return configuration.CertificateValidator;
                    }
                }
            }

            return CertificateValidator;
        }

        /// <summary>
        /// Replaces the certificate validator for an endpoint or the default validator.
        /// </summary>
        public void UpdateCertificateValidator(string endpointUrl, CertificateValidator validator)
        {
            // A null validator is refused before anything changes.
            if (validator == null) throw new ArgumentNullException("validator");

            // An empty URL replaces only the application-wide validator; endpoint configurations
            // that were given that validator keep the old object.
            if (String.IsNullOrEmpty(endpointUrl))
            {
                CertificateValidator = validator;
                return;
            }

            if (Endpoints != null)
            {
                foreach (EndpointDescription endpoint in Endpoints)
                {
                    NormeTra.UaSchema.EndpointConfiguration configuration = endpoint.UserData as NormeTra.UaSchema.EndpointConfiguration;

                    // All endpoint descriptions of one base address share the same configuration
                    // object in UserData, so replacing its validator affects all of them at once.
                    if (configuration != null && String.Compare(configuration.EndpointUrl, endpointUrl, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        configuration.CertificateValidator = validator;
                        return;
                    }
                }
            }

            // Reached when no configured endpoint matches, which includes the case where Endpoints
            // is null.
            throw new ArgumentException("No validator has been configured for the specified endpoint.", "endpointUrl");
        }

        /// <summary>
        /// Replaces a certificate used by the application or its endpoints.
        /// </summary>
        public void ChangeCertificate(ICertificate oldCertificate, ICertificate newCertificate)
        {
            // Only newCertificate is checked for null. Whenever an application certificate is
            // loaded, the comparison below also reads oldCertificate's thumbprint.
            if (newCertificate == null) throw new ArgumentNullException("newCertificate");

            // The application certificate is replaced when none is loaded or when its thumbprint
            // equals the old one. ApplicationSettings.ApplicationCertificate and
            // CertificateValidator must already exist, which holds after CheckConfiguration.
            if (ApplicationCertificate == null || ApplicationCertificate.Thumbprint == oldCertificate.Thumbprint)
            {
                ApplicationSettings.ApplicationCertificate.SubjectName = newCertificate.SubjectName;
                ApplicationSettings.ApplicationCertificate.Thumbprint = newCertificate.Thumbprint;
                ApplicationCertificate = newCertificate;
                CertificateValidator.ChangeApplicationCertificate(newCertificate);
            }

            bool endpointSettingsChanged = false;
            // Read non-silently, so a missing ApplicationSettings throws here instead of returning
            // null.
            NormeTra.UaSchema.EndpointSettings endpointSettings = GetConfigurationExtension<NormeTra.UaSchema.EndpointSettings>(false);

            if (Endpoints != null)
            {
                // Endpoints with their own certificate are updated only if that certificate is the
                // old one; endpoints without one use the application certificate and always get
                // the new chain. Example: endpoint A has no override, B overrides with the old
                // certificate and C with another one. A and B get the new ServerCertificate, and C
                // is left as it was.
                foreach (EndpointDescription endpoint in Endpoints)
                {
                    NormeTra.UaSchema.EndpointConfiguration configuration = endpoint.UserData as NormeTra.UaSchema.EndpointConfiguration;
                    bool updateServerCertificate = true;

                    if (configuration != null && configuration.Certificate != null)
                    {
                        updateServerCertificate = false;

                        if (oldCertificate != null && configuration.Certificate.Thumbprint == oldCertificate.Thumbprint)
                        {
                            configuration.Certificate = newCertificate;

                            if (configuration.CertificateValidator != null)
                            {
                                configuration.CertificateValidator.ChangeApplicationCertificate(newCertificate);
                            }

                            configuration.ApplicationCertificateSubjectName = newCertificate.SubjectName;
                            configuration.ApplicationCertificateThumbprint = newCertificate.Thumbprint;

                            // The first persisted endpoint entry with the same URL also gets the
                            // new subject and thumbprint, so the change is kept in the settings
                            // that are saved.
                            foreach (NormeTra.UaSchema.EndpointConfiguration setting in endpointSettings.Endpoint)
                            {
                                if (setting.EndpointUrl == configuration.EndpointUrl)
                                {
                                    setting.ApplicationCertificateSubjectName = newCertificate.SubjectName;
                                    setting.ApplicationCertificateThumbprint = newCertificate.Thumbprint;
                                    endpointSettingsChanged = true;
                                    break;
                                }
                            }

                            updateServerCertificate = true;
                        }
                    }

                    if (updateServerCertificate)
                    {
                        // The chain sent to clients is the new certificate first, followed by the
                        // issuers the validator knows for it, all joined into one byte array.
                        // DisableIncludeChains leaves only the leaf certificate.
                        List<byte[]> chain = new List<byte[]>();
                        chain.Add(newCertificate.GetRawData());

                        if (configuration == null || !configuration.DisableIncludeChains)
                        {
                            // An endpoint's own validator is preferred, because it may use that
                            // endpoint's own issuer store; otherwise the application-wide
                            // validator finds the issuers.
                            CertificateValidator validator = CertificateValidator;

                            if (configuration != null && configuration.CertificateValidator != null)
                            {
                                validator = configuration.CertificateValidator;
                            }

                            foreach (ICertificate issuer in validator.GetIssuers(newCertificate))
                            {
                                chain.Add(issuer.GetRawData());
                            }
                        }

                        endpoint.ServerCertificate = SecurityUtils.Concat(chain.ToArray());
                    }
                }
            }

            if (endpointSettingsChanged)
            {
                // Written back only when a persisted endpoint entry changed, so the extension list
                // is not rewritten needlessly.
                SetConfigurationExtension<NormeTra.UaSchema.EndpointSettings>(endpointSettings);
            }

            // The groups hold thumbprints taken from the loaded certificates, so they are rebuilt
            // after every replacement.
            CreateCertificateGroups();
        }

        /// <summary>
        /// Returns the issuer chain of the application certificate.
        /// </summary>
        internal X509Certificate2[] GetDefaultCertificateChain()
        {
            // Read silently: a missing or unreadable ClientSettings extension gives null, and the
            // chain is still built.
            NormeTra.UaSchema.ClientSettings settings = GetConfigurationExtension<NormeTra.UaSchema.ClientSettings>(true);

            if (settings != null && settings.DisableIncludeChains)
            {
                // Null here means chains are switched off. Callers can tell it apart from the
                // empty array returned when there are no issuers or no application certificate.
                return null;
            }

            List<X509Certificate2> chain = new List<X509Certificate2>();

            if (ApplicationCertificate != null)
            {
                // Only the issuers are returned, not the application certificate itself.
                // CertificateValidator must exist whenever an application certificate is set,
                // which CheckConfiguration ensures.
                List<ICertificate> issuers = CertificateValidator.GetIssuers(ApplicationCertificate);

                if (issuers != null)
                {
                    foreach (ICertificate issuer in issuers)
                    {
                        chain.Add(issuer.InternalCertificate);
                    }
                }
            }

            return chain.ToArray();
        }

        /// <summary>
        /// Returns the message context used by the server.
        /// </summary>
        public MessageContext GetServerMessageContext()
        {
            // Builds a new context on every call. Its encodeable factory is KnownTypeFactory, and
            // ApplicationUri is added to both the namespace table and the server URI table; both
            // values are set during CheckConfiguration.
            MessageContext context = new MessageContext(DefaultEndpointConfiguration);
            context.Factory = KnownTypeFactory;
            context.NamespaceUris.Add(ApplicationUri);
            context.ServerUris.Add(ApplicationUri);
            return context;
        }

        /// <summary>
        /// Returns the status of an endpoint.
        /// </summary>
        public StatusCode GetEndpointStatus(EndpointDescription endpoint)
        {
            // Endpoints are found by reference, so only the EndpointDescription objects held in
            // Endpoints match. An equal copy, an unknown endpoint, or a status list that
            // SetEndpointStatus never created all give BadNoData.
            lock (m_lock)
            {
                if (m_endpointStatus != null)
                {
                    for (int ii = 0; ii < Endpoints.Count; ii++)
                    {
                        if (Object.ReferenceEquals(endpoint, Endpoints[ii]))
                        {
                            return m_endpointStatus[ii];
                        }
                    }
                }
            }

            return (StatusCode)StatusCodes.BadNoData;
        }

        /// <summary>
        /// Sets the status of an endpoint.
        /// </summary>
        public void SetEndpointStatus(EndpointDescription endpoint, StatusCode status)
        {
            // The list is sized from Endpoints on the first call, so Endpoints must be set by
            // then. An endpoint not found by reference is ignored without error.
            lock (m_lock)
            {
                if (m_endpointStatus == null)
                {
                    m_endpointStatus = new List<StatusCode>(Endpoints.Count);

                    for (int ii = 0; ii < Endpoints.Count; ii++)
                    {
                        m_endpointStatus.Add((StatusCode)StatusCodes.Uncertain);
                    }
                }

                for (int ii = 0; ii < Endpoints.Count; ii++)
                {
                    if (Object.ReferenceEquals(endpoint, Endpoints[ii]))
                    {
                        m_endpointStatus[ii] = status;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the application settings before the application is started.
        /// </summary>
        public virtual void SetApplicationSettings(NormeTra.UaSchema.SecuredApplication settings)
        {
            // Once Start has set m_started, the call throws and the loaded settings stay in place.
            if (m_started)
            {
                throw new InvalidOperationException("This method cannot be called after Start() has been called.");
            }

            ApplicationSettings = settings;
            // Trace settings from the new object take effect at once. The /silent flag in
            // CommandLine decides whether a bad TraceSettings extension throws.
            ApplyTraceSettings();
        }

        /// <summary>
        /// Returns a configuration extension.
        /// </summary>
        public T GetConfigurationExtension<T>(bool silent) where T : class
        {
            // In silent mode any failure, including a null ApplicationSettings, is caught, logged
            // and turned into null, so callers must accept null. In non-silent mode a null
            // ApplicationSettings throws BadConfigurationError, and parse errors from
            // Utils.ParseExtension propagate.
            T extension = default(T);

            if (silent)
            {
                try
                {
                    extension = Utils.ParseExtension<T>(ApplicationSettings.Extensions, null);
                }
                catch (Exception e)
                {
                    Error(e, "Could not parse extension: " + typeof(T).FullName);
                    return default(T);
                }
            }
            else
            {
                if (ApplicationSettings == null)
                {
                    throw new StatusException(StatusCodes.BadConfigurationError, "Could not parse extension: {0}", typeof(T).FullName);
                }

                extension = Utils.ParseExtension<T>(ApplicationSettings.Extensions, null);
            }

            return extension;
        }

        /// <summary>
        /// Returns a configuration extension with the specified element name.
        /// </summary>
        public T GetConfigurationExtension<T>(bool silent, XmlQualifiedName elementName) where T : class
        {
            // Works like the overload above, except that elementName selects the element and the
            // non-silent branch has no separate null check on ApplicationSettings.
            T extension = default(T);

            if (silent)
            {
                try
                {
                    extension = Utils.ParseExtension<T>(ApplicationSettings.Extensions, elementName);
                }
                catch (Exception e)
                {
                    Error(e, "Could not parse extension: " + typeof(T).FullName);
                    return default(T);
                }
            }
            else
            {
                extension = Utils.ParseExtension<T>(ApplicationSettings.Extensions, elementName);
            }

            return extension;
        }

        /// <summary>
        /// Updates a configuration extension.
        /// </summary>
        public void SetConfigurationExtension<T>(T extension) where T : class
        {
            // The extension list is created on first use, but ApplicationSettings itself must
            // already be loaded. Utils.UpdateExtension then writes the extension into that list.
            if (ApplicationSettings.Extensions == null)
            {
                ApplicationSettings.Extensions = new NormeTra.UaSchema.ListOfExtensions();
            }

            Utils.UpdateExtension<T>(ApplicationSettings.Extensions, null, extension);
        }

		/// <summary>
		/// Checks if a certificate is valid for current application
		/// </summary>
		public virtual void ValidateCertificate(ICertificate certificate)
		{
			// Delegates to the three-argument overload with no application URI and no endpoint
			// URL; that overload also creates the validator if CheckConfiguration has not run yet.
			ValidateCertificate(certificate, null, null);
		}

		/// <summary>
		/// Checks if a certificate is valid for current application
		/// </summary>
		public virtual void ValidateCertificate(ICertificate certificate, string applicationUri, string endpointUrl)
		{
            //Always try to add certificate validator if null
            if (CertificateValidator == null)
            {
                // The lazily built validator gets the same CertificateCheckSettings and the same
                // forwarding to UntrustedCertificate as the one CheckConfiguration creates, so
                // validation before Start behaves like validation after it.
                NormeTra.UaSchema.CertificateCheckSettings certificateCheckSettings = GetConfigurationExtension<NormeTra.UaSchema.CertificateCheckSettings>(true);
                if (certificateCheckSettings != null)
                {
                    certificateCheckSettings.BuildIndex();
                }
                CertificateValidator = new CertificateValidator(this, null, certificateCheckSettings);
                CertificateValidator.CertificateValidation += new CertificateValidationEventHandler(CertificateValidator_CertificateValidation);                
            }

            CertificateValidator.Validate(certificate, applicationUri, endpointUrl);
		}

        /// <summary>
        /// Adds a certificate to the certificate store.
        /// </summary>
        public virtual void AddCertificateToTrustList(ICertificate certificate)
        {
            // check the certificate.
            try
            {
                ValidateCertificate(certificate);  
            }

            // check for cert that is rejected because it is not yet valid or it is expired
            catch (StatusException e)
            {
                // Only BadCertificateUntrusted is swallowed, since an untrusted certificate is
                // what adding it to the trust list addresses. Any other status, and any other
                // exception type, leaves the method before the store is touched.
                if (e.StatusCode != StatusCodes.BadCertificateUntrusted)
                {
                    throw;
                }
            }

            // check for trusted store.
            if (TrustedStore == null)
            {
                // Checked after validation, so an invalid certificate is reported before a missing
                // trust list is.
                throw new StatusException(StatusCodes.BadConfigurationError, "The application does not have a trust list defined.");
            }

            // add to store.
            TrustedStore.Add(certificate, true, false);
        }

        /// <summary>
        /// Install the server as a Windows Service, registers certificate, 
        /// firewall and http url endpont access and configures data access with
        /// user account passed for the server to run under with default settings.
        /// </summary>
        public void Install()
        {
            // Parameterless entry point: it loads the settings, feeds a synthetic /install
            // argument through the normal command parsing, and lets ProcessCommand call
            // Install(false).
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.Install");
            }

            try
            {
                // A fresh dictionary drops arguments from an earlier parse, so only the synthetic
                // /install below is seen.
                CommandLine = new Dictionary<string, string>();

                // load the default settings if not yet loaded.
                if (ApplicationSettings == null)
                { 
                    // Loaded silently first, so a bad or absent configuration does not throw
                    // before parsing.
                    LoadConfiguration(true, false);
                }
                // The argument array mimics a process command line: String.Empty takes the
                // executable slot that ParseCommandLine skips, which leaves CommandLine holding
                // /install with an empty value. The parse also adds /silent when the process is
                // not interactive and validates the arguments. It cannot clear
                // ApplicationSettings, because no /configfile is passed.
                ParseCommandLine(true, String.Empty, BuiltInCommands.Install);
               
                // reload the configuration if the command line selected another configuration file.
                if (ApplicationSettings == null)
                {
                    // ApplicationSettings can still be null here when the silent load could not
                    // read the configuration; the second, non-silent load then reports that
                    // failure as an exception.
                    LoadConfiguration(false, false);
                }

                if (IncludeInterfaceCall)
                {
                    InterfaceCall("=> ApplicationInstance.Install");
                }

                // Passes silent as false, so any install failure throws, even when
                // ParseCommandLine added /silent for a non-interactive process.
                ProcessCommand(false, CommandLine);
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.Install");
                }
            }
        }

        /// <summary>
        /// Uninstalls the server as a Windows Service and removes certificate, firewall and http url endpont access.
        /// </summary>
        public void Uninstall()
        {
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.Uninstall");
            }

            try
            {
                CommandLine = new Dictionary<string, string>();

                // load the default settings if not yet loaded.
                if (ApplicationSettings == null) { LoadConfiguration(true, false); }

                // The same synthetic parse as in Install, here with /uninstall, so ProcessCommand
                // routes to Uninstall(false).
                ParseCommandLine(true, String.Empty, BuiltInCommands.Uninstall);
                
                // reload the configuration if the command line selected another configuration file.
                if (ApplicationSettings == null)
                { 
                    // As in Install, this non-silent second load runs only when the silent load
                    // left no settings, and it then throws with the load error.
                    LoadConfiguration(false, false);
                }

                if (IncludeInterfaceCall)
                {
                    InterfaceCall("=> ApplicationInstance.Uninstall");
                }

                ProcessCommand(false, CommandLine);
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.Uninstall");
                }
            }
        }

        /// <summary>
        /// Install the server as a Windows Service and registers certificate, 
        /// creates firewall and http url endpont access groups.
        /// </summary>
        /// <param name="silent"></param>
        public void Install(bool silent)
        {
            // The steps run in a fixed order: read settings, run the pre-install hook, enable
            // automatic certificate creation, run CheckConfiguration, then do the LDS exchange,
            // firewall, HTTPS bindings, service and file permissions, raise ConfigurationChanged
            // and run the post-install hook. Later steps rely on CheckConfiguration having loaded
            // the certificate, opened the stores and built Endpoints. ApplicationSettings must be
            // loaded before the call.
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.Install");
            }

            try
            {
                // get the installation settings.
                NormeTra.UaSchema.InstallationSettings settings = GetConfigurationExtension<NormeTra.UaSchema.InstallationSettings>(silent);
                                
                // use defaults.
                if (settings == null)
                {
                    settings = new NormeTra.UaSchema.InstallationSettings();
                }

                // do any pre-install tasks.       
                PreInstallProcessing(silent, settings);
                // Set before CheckConfiguration, so a missing application or endpoint certificate
                // is created during this install.
                AutoCreateCertificate = settings.GenerateCertificateIfNone;

                // load any certificates.
                CheckConfiguration(silent);

                // add any endpoint certificates to the LDS certificate stores.
                if (!settings.DisableLdsCertificateExchange)
                {
                    // Needs the certificate and Endpoints built by CheckConfiguration, and does
                    // nothing for applications without endpoints.
                    ExchangeLdsCertificates();
                }

                // configure firewall.
                if (settings.ConfigureFirewall)
                {
                    OpenFirewallPorts(settings);
                }

                // configure http/https.
                if (settings.ConfigureHttpAccess)
                {
                    CreateHttpsBindings(settings);
                }

                // create service.
                if (settings.InstallAsService)
                {
                    InstallService(silent, settings);
                }

                // set file system permissions.
                if (!settings.DisableSetFilePermissions)
                {
                    // Runs after certificate creation, so the private key file of a newly made
                    // certificate is included.
                    SetFilePermissions(silent, settings);
                }

                // onInstall is true, so a port changed by /opctcpport raises ConfigurationChanged
                // here, just as a created or replaced certificate does.
                CallConfigurationChangedEventHandler(true);
 
                // do any post-install tasks.
                PostInstallProcessing(silent, settings);
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.Install");
                }
            }
        }

        private void CallConfigurationChangedEventHandler(bool onInstall
)
        {
            // A certificate change raises the event on both paths, a port change only on install.
            // Example: /opctcpport changed the port and no certificate was created; Start raises
            // nothing, while Install(bool) raises the event. The handler is copied to a local
            // first, so an unsubscribe between the null check and the call cannot cause a
            // NullReferenceException.
            if (m_applicationConfigurationChanged || (onInstall && m_installationConfigurationChanged))
            {
                EventHandler configurationChangedHandler = ConfigurationChanged;

                if (configurationChangedHandler != null)
                {
                    configurationChangedHandler(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Exchanges the certificates with LDS.
        ///</summary>                
        protected virtual void ExchangeLdsCertificates()
        {
            // Copies certificates both ways between this application and the local discovery
            // server: the application certificate into the LDS trust list, and the LDS certificate
            // into this application's trusted store. Each half runs on its own, so a missing store
            // on one side does not stop the other; exceptions are not caught here.
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.ExchangeLdsCertificates");
            }

            try
            {
                // check if any endpoints configured.
                if (Endpoints != null && Endpoints.Count() > 0)
                {
                    // add application certificate to LDS's trust list.
                    if (ApplicationCertificate != null)
                    {
                        // The store comes from FindTrustedStoreForLDS and is disposed after the
                        // add. A null store means no path could be found.
                        using (ICertificateStore ldsTrustedStore = FindTrustedStoreForLDS())
                        {
                            if (ldsTrustedStore != null)
                            {
                                ldsTrustedStore.Add(ApplicationCertificate, true, false);
                            }
                        }
                    }

                    // add LDS certificate to applicaiton's trusted store.
                    if (TrustedStore != null)
                    {                        
                        // FindCertificateForLDS logs its own failures and returns null, so a
                        // missing LDS certificate simply skips the add.
                        ICertificate ldsCertificate = FindCertificateForLDS();
                        if (ldsCertificate != null)
                        {
                            TrustedStore.Add(ldsCertificate, true, false);
                        }
                    }
                }
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.ExchangeLdsCertificates");
                }
            }
        }

        /// <summary>
        /// Override to do additional checks or tasks prior to the installation completing.
        /// </summary>
        /// <param name="silent">If set to <c>true</c> the method cannot display any UI or raise any exceptions.</param>
        /// <param name="settings">The installation configuration.</param>
        protected virtual void PreInstallProcessing(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
        }

        /// <summary>
        /// Override to do additional checks or tasks prior to the installation completing.
        /// </summary>
        /// <param name="silent">If set to <c>true</c> the method cannot display any UI or raise any exceptions.</param>
        /// <param name="settings">The installation configuration.</param>
        protected virtual void PostInstallProcessing(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
        }

        /// <summary>
        /// Gets a value from the ini file of the local discovery server (ualds.ini) in the common application data directory.
        /// Returns null if the file or the key does not exist.
        /// </summary>
        private string GetIniSetting(string section, string key)
        {
            // Reads the LDS ini file line by line: lines starting with # are skipped, [name]
            // starts a section, and key=value lines are matched only inside the requested section.
            // Lines before the first header belong to section General. Section and key are
            // compared case-sensitively, and the first match wins. Example: under [PKI], the line
            // 'TrustListPath = D:\store' returns D:\store, trimmed. Returns null when the path
            // cannot be resolved or nothing matches.
            string filePath = null;
            string value = null;
            string appDataLdsIniPath = FilePathUtils.GetAbsoluteFilePath("%CommonApplicationData%\\OPC Foundation\\UA\\Discovery\\ualds.ini", new FilePathSettings() { SuppressExceptions = true });
            if (appDataLdsIniPath != null)
            {
                filePath = appDataLdsIniPath;
            }
            if (filePath != null)
            {
                // The reader is disposed when the scan ends, including after the early break.
                using (System.IO.TextReader tr = new StreamReader(filePath))
                {
                    String line = tr.ReadLine();
                    String currSection = "General";

                    while (line != null)
                    {
                        // Trimming first lets indented headers, comments and key lines be
                        // recognized.
                        line = line.Trim();
                        if (line.StartsWith("#")) //ignore comment line
                        {
                            line = tr.ReadLine();
                            continue;
                        }
                        if (line.StartsWith("[") && line.EndsWith("]")) //section name
                        {
                            // The brackets are cut off and the name is trimmed, so '[ PKI ]'
                            // selects section PKI.
                            currSection = line.Substring(1, line.Length - 2).Trim();
                        }
                        else if (currSection == section)
                        {
                            // Exactly two parts are required, so a value that itself contains '='
                            // splits into three parts and is not returned.
                            String[] parts = line.Split('=');
                            if (parts.Length == 2 && parts[0].Trim() == key)
                            {
                                value = parts[1].Trim();
                                break;
                            }
                        }
                        line = tr.ReadLine();
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Gets a store path and the subject name and thumbprint from the XML configuration file of the LDS.
        /// </summary>
        /// <param name="storeName">The name of the element holding the store, e.g. \"TrustedPeerCertificates\" or \"ApplicationCertificate\".</param>
        private string StorePathAndDataFromXmlConfig(string storeName, out string subjectName, out string thumbprint)
        {
            // The out values are cleared first, so every early return leaves them null. Only the
            // first element with the given name in the configuration namespace is used; its
            // StorePath child is required, while SubjectName and Thumbprint are optional.
            subjectName = null;
            thumbprint = null;
            string xpLdsConfigFile = FilePathUtils.GetAbsoluteFilePath("%CommonApplicationData%\\OPC Foundation\\Config\\Opc.Ua.DiscoveryServer.Config.xml", new FilePathSettings() { SuppressExceptions = true });
            if (xpLdsConfigFile == null)
            {
                Warning("Could not find the LDS configuration file.");
                return null;
            }

            try
            {
                // parse file.
                XName directoryName = XName.Get(storeName, "http://opcfoundation.org/UA/SDK/Configuration.xsd");

                XElement root;

                // DTD processing is prohibited and no XmlResolver is set, so the file is read
                // without resolving external resources.
                using (XmlReader reader = XmlReader.Create(xpLdsConfigFile, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    root = XElement.Load(reader);
                }

                // The query is lazy. First() below throws when no element has the name, and the
                // catch turns that into a warning and a null result.
                var directory = (from e in root.Descendants(directoryName)
                                 select e);

                if (directory == null)
                {
                    Warning("Could not read the " + storeName + " element from LDS configuration file.");
                    return null;
                }

                // parse store path.
                string storePath = directory.First().Element(XName.Get("StorePath", "http://opcfoundation.org/UA/SDK/Configuration.xsd")).Value;

                // parse sbject name.
                var element = directory.First();
                if (element != null)
                {
                    var value = element.Element(XName.Get("SubjectName", "http://opcfoundation.org/UA/SDK/Configuration.xsd"));
                    if (value != null)
                    {
                        subjectName = value.Value;
                    }

                    value = element.Element(XName.Get("Thumbprint", "http://opcfoundation.org/UA/SDK/Configuration.xsd"));

                    if (value != null)
                    {
                        thumbprint = value.Value;
                    }
                }

                return storePath;
            }
            catch (Exception e)
            {
                // Every parse failure is logged as a warning and not rethrown, so callers fall
                // through to their next source.
                Warning(e, "Could not parse LDS configuration file.");
                return null;
            }
        }

        /// <summary>
        /// Gets a store path from the XML configuration file of the LDS.
        /// </summary>
        /// <param name="storeName">The name of the element holding the store, e.g. \"TrustedPeerCertificates\".</param>
        private string StorePathFromXmlConfig(string storeName)
        {
            string subjectName = null;
            string thumbprint = null;
            // Used where only the path matters; the subject and thumbprint read from the file are
            // dropped.
            return StorePathAndDataFromXmlConfig(storeName, out subjectName, out thumbprint);
        }

        /// <summary>
        /// Finds the trusted store for LDS.
        /// The path is taken from the installation settings, then from the LDS ini file, 
        /// then from the LDS XML configuration file and finally the default location is used.
        /// </summary>
        protected ICertificateStore FindTrustedStoreForLDS()
        {
            // Each source is tried only while no path has been found, and the first non-null one
            // wins. Paths from the installation settings and from the ini file lose a trailing
            // \certs, so the store opens at the parent directory.
            string path = null;
            NormeTra.UaSchema.InstallationSettings settings = GetConfigurationExtension<NormeTra.UaSchema.InstallationSettings>(true);
            if (settings != null && !string.IsNullOrEmpty(settings.LdsTrustedCertificateStore))
            {
                path = settings.LdsTrustedCertificateStore;
                // Example: D:\lds\trusted\certs is six characters longer than D:\lds\trusted, so
                // Remove(Length - 6) yields the parent. The test is case-sensitive, so a path
                // ending in \Certs is kept as it is.
                if (path.EndsWith(@"\certs"))
                {
                    path = path.Remove(path.Length - 6);
                }
                if (IncludeData)
                {
                    Data("Found trusted store path for LDS in configuration: {0}", path);
                }
            }
            if (path == null)
            {
                // The ini key is read from section PKI, and its value gets the same \certs
                // trimming as the configured path.
                path = GetIniSetting("PKI", "TrustListPath");
                if (path != null)
                {
                    if (path.EndsWith(@"\certs"))
                    {
                        path = path.Remove(path.Length - 6);
                    }
                    if (IncludeData)
                    {
                        Data("Found trusted store path for LDS in ini file: {0}", path);
                    }
                }
            }
            if (path == null)
            {
                path = StorePathFromXmlConfig("TrustedPeerCertificates");
                if (path != null)
                {
                    // Unlike the other sources, this one is reported through Warning instead of
                    // Data.
                    Warning("Found trusted store path for LDS in XML configuartion file: {0}", path);
                }
            }
            if (path == null)
            {
                // The default directory is resolved with exceptions suppressed, so path may still
                // be null, in which case the method returns null.
                path = FilePathUtils.GetAbsoluteDirectoryPath("%CommonApplicationData%\\OPC Foundation\\UA\\pki\\trusted", new FilePathSettings() { SuppressExceptions = true });
                if (IncludeData)
                {
                    Data("Use default location for trusted store path for LDS: {0}", path);
                }
            }
            // return the store.
            if (path != null)
            {
                // The store is opened with the flag set to true, as the trusted store is in
                // CheckConfiguration; the caller disposes it.
                return SecurityUtils.CreateStore(path, true);
            }
            return null;
        }

        /// <summary>
        /// Gets the certificate for LDS.
        /// The certificate is taken from the file in the installation settings, then from the file in the LDS ini file,
        /// then from the store in the LDS XML configuration file and finally from the default locations.
        /// </summary>
        protected ICertificate FindCertificateForLDS()
        {
            // Tries four sources in order while no certificate has been found: the file named in
            // the installation settings, the ini file, the store named in the LDS XML
            // configuration, then the default store and the default DER file. A failing source is
            // logged as a warning and the next one is tried, so the method returns null instead of
            // throwing.
            ICertificate certificate = null;
            string file;
            NormeTra.UaSchema.InstallationSettings settings = GetConfigurationExtension<NormeTra.UaSchema.InstallationSettings>(true);
            if (settings != null && !string.IsNullOrEmpty(settings.LdsApplicationCertificateFile))
            {
                file = settings.LdsApplicationCertificateFile;
                try
                {
                    // The whole file is read and handed to SecurityUtils.LoadCertificate; a
                    // missing or unreadable file lands in the catch below.
                    certificate = SecurityUtils.LoadCertificate(File.ReadAllBytes(file));
                    if (IncludeData)
                    {
                        Data("Found certificate of LDS using configured file : {0}", file);
                    }
                }
                catch (Exception e)
                {
                    Warning(e, "Error when reading configured certificate file of LDS : {0}", file);
                }
            }
            if (certificate == null)
            {
                file = GetIniSetting("PKI", "CertificateFile");
                if (file != null)
                {
                    try
                    {
                        certificate = SecurityUtils.LoadCertificate(File.ReadAllBytes(file));
                        if (IncludeData)
                        {
                            Data("Found certificate of LDS using ini file : {0}", file);
                        }
                    }
                    catch (Exception e)
                    {
                        Warning(e, "Error when reading certificate file of LDS configured in ini file.");
                    }
                }
            }
            if (certificate == null)
            {
                string subjectName;
                string thumbprint;
                // Any exception from opening or searching this store is logged by the catch below,
                // and the default locations are tried next.
                string path =  StorePathAndDataFromXmlConfig("ApplicationCertificate", out subjectName, out thumbprint);
                try
                {
                    using (ICertificateStore store = SecurityUtils.CreateStore(path, true))
                    {
                        certificate = store.Find(subjectName, thumbprint, false);
                        Warning("Found certificate of LDS using XML config file. Potentially unreleased beta version of LDS is used.");
                    }
                }
                catch (Exception e)
                {
                    Warning(e, "Error when reading certificate file of LDS configured in XML config file.");
                }
            }
            if (certificate == null)
            {
                // check for a valid certificate.
                try
                {
                    // The default store is searched by the subject text UA Local Discovery Server
                    // with no thumbprint. The fixed DER file is read only if that finds nothing.
                    string path = FilePathUtils.GetAbsoluteFilePath("%CommonApplicationData%\\OPC Foundation\\UA\\pki\\own", new FilePathSettings() { SuppressExceptions = true });
                    if (path != null)
                    {
                        using (ICertificateStore store = SecurityUtils.CreateStore(path, true))
                        {
                            certificate = store.Find("UA Local Discovery Server", null, false);
                            if (IncludeData)
                            {
                                Data("Found certificate of LDS using default values : {0}", path);
                            }
                        }
                    }

                    if (certificate == null)
                    {
                        string filePath = FilePathUtils.GetAbsoluteFilePath("%CommonApplicationData%\\OPC Foundation\\UA\\Discovery\\pki\\own\\ualdscert.der", new FilePathSettings() { SuppressExceptions = true });
                        // File.Exists returns false for a null path, so an unresolved default path
                        // just skips the file.
                        if (File.Exists(filePath))
                        {
                            certificate = SecurityUtils.LoadCertificate(File.ReadAllBytes(filePath));
                            if (IncludeData)
                            {
                                Data("Found certificate of LDS using default values : {0}", filePath);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Warning(e, "Error when reading certificate file of LDS using default values.");
                }
            }
            return certificate;
        }

        #region Private Methods 

        /// <summary>
        /// Installs the service.
        /// </summary>
        protected virtual void InstallService(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
            // Each of the three failures (no service name, no executable, a failed install) is
            // logged and throws BadConfigurationError unless silent. In silent mode the method
            // just returns and the installation goes on.
            string serviceName = settings.ServiceName;

            if (string.IsNullOrEmpty(serviceName))
            {
                string message = "No ServiceName specified in the InstallationSettings.";
                Error(message);

                if (!silent)
                {
                    throw new StatusException(StatusCodes.BadConfigurationError, message);
                }

                return;
            }

            Info("Installing Service: {0}", serviceName);

            // Auto and Disabled map directly; every other configured value, including Manual,
            // gives Manual.
            StartMode startup = StartMode.Manual;

            switch (settings.ServiceStartMode)
            {
                case NormeTra.UaSchema.ServiceStartMode.Auto: { startup = StartMode.Auto; break; }
                case NormeTra.UaSchema.ServiceStartMode.Disabled: { startup = StartMode.Disabled; break; }
            }

            // get the executable path.
            string executablePath = ApplicationSettings.ExecutableFile;

            if (String.IsNullOrEmpty(executablePath))
            {
                // Without a configured executable, the first command-line argument, which is the
                // path the process was started with, is registered.
                executablePath = Environment.GetCommandLineArgs()[0];
            }

            FileInfo executable = new FileInfo(executablePath);

            if (!executable.Exists)
            {
                string message = "Service Executable Not Found: " + executable.FullName;
                Error(message);

                if (!silent)
                {
                    throw new StatusException(StatusCodes.BadConfigurationError, message);
                }

                return;
            }

            // install service.
            bool delayedAutoStart = (startup == StartMode.Auto);

            // Delayed auto-start is requested only for Auto start. It is passed by reference, and
            // the value ServiceInstaller leaves in it is not read afterwards.
            if (!ServiceInstaller.InstallService(
                executable.FullName,
                serviceName,
                ApplicationSettings.ApplicationName,
                settings.ServiceDescription,
                startup,
                null,
                null,
                ref delayedAutoStart))
            {
                string message = "Install Service Failed: " + serviceName;

                Error(message);

                if (!silent)
                {
                    throw new StatusException(StatusCodes.BadConfigurationError, message);
                }

                return;
            }

            Info("Service Installed: {0} {1}", serviceName, startup);
        }

        /// <summary>
        /// Creates a set of access rules for the Server.
        /// </summary>
        protected virtual List<AccessRule> GetAccessRules(
           NormeTra.UaSchema.InstallationSettings settings)
        {
            // find the users group.
            AccountInfo users = null;

            // Builds the rule list used for HTTPS URL access: users get Run, administrators get
            // Administer, and the local system account gets Run when the application is installed
            // as a service. Configured group names that do not resolve are logged and replaced by
            // the built-in groups.
            if (!String.IsNullOrEmpty(settings.UsersGroup))
            {
                users = AccountInfo.Create(settings.UsersGroup);

                if (users == null)
                {
                    Warning("Windows account group/user does not exist: " + settings.UsersGroup);
                }
            }

            if (users == null)
            {
                // BUILTIN\Users
                users = AccountInfo.Create("S-1-5-32-545");
            }

            // find the administrators group.
            AccountInfo administrators = null;

            if (!String.IsNullOrEmpty(settings.AdministratorsGroup))
            {
                administrators = AccountInfo.Create(settings.AdministratorsGroup);

                if (administrators == null)
                {
                    Warning("Windows account group/user does not exist: " + settings.AdministratorsGroup);
                }
            }

            if (administrators == null)
            {
                // BUILTIN\Administrators
                administrators = AccountInfo.Create("S-1-5-32-544");
            }

            // find the local system account.
            AccountInfo system = null;
            if (settings.InstallAsService)
            {
                // The system account is added only for a service install.
                system = AccountInfo.Create("S-1-5-18");
            }

            List<AccessRule> rules = new List<AccessRule>();

            if (users != null)
            {
                rules.Add(new AccessRule { Identity = users.GetIdentityReference(), Right = AccessRight.Run });
            }

            if (administrators != null)
            {
                rules.Add(new AccessRule { Identity = administrators.GetIdentityReference(), Right = AccessRight.Administer });
            }

            // ensure the Administrators group has administer rights. 
            if (administrators.Sid != "S-1-5-32-544")
            {
                // Example: AdministratorsGroup names a group that resolves, so the list is
                // Users/Run, that group/Administer, then the built-in Administrators/Administer
                // added here, and System/Run for a service. When the built-in group was already
                // the one used, nothing is added.
                administrators = AccountInfo.Create("S-1-5-32-544");
                rules.Add(new AccessRule { Identity = administrators.GetIdentityReference(), Right = AccessRight.Administer });
            }

            if (system != null)
            {
                rules.Add(new AccessRule { Identity = system.GetIdentityReference(), Right = AccessRight.Run });
            }

            return rules;
        }

        /// <summary>
        /// Set permissions after installation.
        /// </summary>
        protected virtual void SetFilePermissions(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
            // Builds the same rules as GetAccessRules and applies them to the files and
            // directories the application uses: the private key, the exe config, the configuration
            // file, the executable, the directory stores and the trace directory. Users get Run
            // everywhere except on the rejected store and the trace directory, where they get
            // Administer. Each failure is logged, and rethrown unless silent.
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.SetFilePermissions");
            }

            try
            {
                // find the users group.
                AccountInfo users = null;

                if (!String.IsNullOrEmpty(settings.UsersGroup))
                {
                    users = AccountInfo.Create(settings.UsersGroup);

                    if (users == null)
                    {
                        Warning("Windows account group/user does not exist: " + settings.UsersGroup);
                    }

                }

                if (users == null)
                {
                    // BUILTIN\Users
                    users = AccountInfo.Create("S-1-5-32-545");
                }

                // find the administrators group.
                AccountInfo administrators = null;

                if (!String.IsNullOrEmpty(settings.AdministratorsGroup))
                {
                    administrators = AccountInfo.Create(settings.AdministratorsGroup);

                    if (administrators == null)
                    {
                        Warning("Windows account group/user does not exist: " + settings.AdministratorsGroup);
                    }
                }

                if (administrators == null)
                {
                    // BUILTIN\Administrators
                    administrators = AccountInfo.Create("S-1-5-32-544");
                }

                // find the local system account.
                AccountInfo system = null;

                if (settings.InstallAsService)
                {
                    if (system == null)
                    {
                        system = AccountInfo.Create("S-1-5-18");
                    }
                }

                List<AccessRule> rules = new List<AccessRule>();

                if (users != null)
                {
                    rules.Add(new AccessRule { Identity = users.GetIdentityReference(), Right = AccessRight.Run });
                }

                if (administrators != null)
                {
                    rules.Add(new AccessRule { Identity = administrators.GetIdentityReference(), Right = AccessRight.Administer });
                }

                // ensure the Administrators group has administer rights. 
                if (administrators.Sid != "S-1-5-32-544")
                {
                    administrators = AccountInfo.Create("S-1-5-32-544");
                    rules.Add(new AccessRule { Identity = administrators.GetIdentityReference(), Right = AccessRight.Administer });
                }

                if (system != null)
                {
                    rules.Add(new AccessRule { Identity = system.GetIdentityReference(), Right = AccessRight.Run });
                }

                // fix permissions on the private key file.
                if (ApplicationCertificate != null)
                {
                    // The store is opened from the certificate's own store path only to learn
                    // where its private key file is.
                    using (ICertificateStore store = SecurityUtils.CreateStore(ApplicationCertificate.StorePath, false))
                    {
                        string privateKeyPath = store.GetPrivateKeyFilePath(ApplicationCertificate.Thumbprint);

                        // A certificate without a private key file only produces a warning, and no
                        // key permissions are set.
                        if (String.IsNullOrEmpty(privateKeyPath))
                        {
                            Warning("Application certificate does not have a private key! " + ApplicationCertificate.SubjectName);
                        }
                        else
                        {
                            SetFilePermissions(privateKeyPath, rules, silent);
                        }
                    }
                }

                // fix permissions on the app config file.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The exe config file is covered only if one exists on disk.
                if (configuration.HasFile)
                {
                    if (!String.IsNullOrEmpty(configuration.FilePath))
                    {
                        SetFilePermissions(configuration.FilePath, rules, silent);
                    }
                }

                // fix permissions on specific configuration file if specified
                if (!String.IsNullOrEmpty(ConfigurationFilePath))
                {
                    // A separately loaded configuration file, as remembered by LoadConfiguration,
                    // gets the same rules.
                    SetFilePermissions(ConfigurationFilePath, rules, silent);
                }

                // fix permissions on executable file.
                string executablePath = ApplicationSettings.ExecutableFile;

                // The same executable fallback as in InstallService.
                if (String.IsNullOrEmpty(executablePath))
                {
                    executablePath = Environment.GetCommandLineArgs()[0];
                }

                SetFilePermissions(executablePath, rules, silent);

                // configure store paths for read only directory stores.
                if (TrustedStore != null)
                {
                    // Only directory stores get ACLs; other store types are skipped. The directory
                    // is created if missing, so the rules have something to apply to.
                    if (TrustedStore.StoreType == "Directory")
                    {
                        string path = FilePathUtils.GetAbsoluteDirectoryPath(TrustedStore.StorePath, new FilePathSettings() { CreateAlways = true });

                        SetDirectoryPermissions(path, rules, silent);
                    }
                }

                if (IssuerStore != null)
                {
                    if (IssuerStore.StoreType == "Directory")
                    {
                        string path = FilePathUtils.GetAbsoluteDirectoryPath(IssuerStore.StorePath, new FilePathSettings() { CreateAlways = true });

                        SetDirectoryPermissions(path, rules, silent);
                    }
                }

                // rules[0] is the users rule, since users is added first whenever it is non-null.
                // The swap comes after the trusted and issuer stores, so those keep Run for users
                // while the rejected store and the trace directory below give Administer.
                if (users != null)
                {
                    // users need administer rights on the rejected store.
                    rules[0] = new AccessRule { Identity = users.GetIdentityReference(), Right = AccessRight.Administer };
                }

                if (RejectedStore != null)
                {
                    if (RejectedStore.StoreType == "Directory")
                    {
                        string path = FilePathUtils.GetAbsoluteDirectoryPath(RejectedStore.StorePath, new FilePathSettings() { CreateAlways = true });

                        SetDirectoryPermissions(path, rules, silent);
                    }
                }

                // configure file permissions for trace setting file.
                NormeTra.UaSchema.TraceSettings tracing = GetConfigurationExtension<NormeTra.UaSchema.TraceSettings>(silent);

                if (tracing != null)
                {
                    if (!String.IsNullOrEmpty(tracing.TraceFile))
                    {
                        string path = tracing.TraceFile;
                        // The directory is everything before the last backslash. Example: a
                        // TraceFile of D:\logs\app.log.txt gives D:\logs, while a name without a
                        // backslash is used whole as the directory path.
                        int index = path.LastIndexOf('\\');

                        if (index >= 0)
                        {
                            path = path.Substring(0, index);
                        }

                        path = FilePathUtils.GetAbsoluteDirectoryPath(path, new FilePathSettings() { CreateAlways = true });

                        SetDirectoryPermissions(path, rules, silent);
                    }
                }
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.SetFilePermissions");
                }
            }
        }

        //--- Sets the access rules on a directory.
        private void SetDirectoryPermissions(string directoryPath, List<AccessRule> rules, bool silent)
        {
            // Works like the file variant except that the last SetAccessRules argument is false. A
            // failure is logged, and rethrown as BadUserAccessDenied only when not silent.
            try
            {                
                AccessUtils.SetAccessRules(directoryPath, rules, false);
            }
            catch (Exception e)
            {
                string message = "Could not set permissions on directory: " + directoryPath;
                Error(e, message);

                if (!silent)
                {
                    throw new StatusException(e, StatusCodes.BadUserAccessDenied, message);
                }
            }
        }

        //--- Sets the access rules on a file.
        private void SetFilePermissions(string filePath, List<AccessRule> rules, bool silent)
        {
            // Passes true as the last argument. A failure is logged, and rethrown as
            // BadUserAccessDenied unless silent.
            try
            {
                AccessUtils.SetAccessRules(filePath, rules, true);
            }
            catch (Exception e)
            {
                string message = "Could not set permissions on file: " + filePath;
                Error(e, message);

                if (!silent)
                {
                    throw new StatusException(e, StatusCodes.BadUserAccessDenied, message);
                }
            }
        }

        //--- Sets the http access rules for an url.
        private void SetHttpsPermissions(Uri endpointUrl, List<AccessRule> rules, bool silent)
        {
            try
            {
                HttpAccessRule.SetAccessRules(endpointUrl, rules, true);
            }
            catch (Exception e)
            {
                string message = "Could not set permissions on file: " + endpointUrl;
                Error(e, message);

                if (!silent)
                {
                    throw new StatusException(e, StatusCodes.BadUserAccessDenied, message);
                }
            }
        }
        #endregion

        /// <summary>
        /// Opens the firewall ports that the application requires.
        /// </summary>
        /// <param name="settings">The installation configuration.</param>
        protected virtual void OpenFirewallPorts(NormeTra.UaSchema.InstallationSettings settings)
        {
            // Firewall rules are changed only when the current check fails; the check is keyed on
            // the executable and the base addresses. Every exception is logged and swallowed
            // whatever the silent flag says, so the installation continues.
            try
            {
                if (!FirewallUtils.CheckFirewallAccess(ApplicationSettings.ExecutableFile, ApplicationSettings.BaseAddresses))
                {
                    FirewallUtils.SetFirewallAccess(ApplicationSettings.ApplicationName, ApplicationSettings.ExecutableFile, ApplicationSettings.BaseAddresses);
                }
            }
            catch (Exception e)
            {
                Error(e, "Unexpected error while checking or changing the firewall configuration.");
            }
        }

        /// <summary>
        /// Closes the firewall ports that the application configured.
        /// </summary>
        protected virtual void CloseFirewallPorts(NormeTra.UaSchema.InstallationSettings settings)
        {
            // configure firewall access.
            Info("Configuring firewall.");

            try
            {
                // Removes access for the same executable and base addresses that OpenFirewallPorts
                // used; errors are logged, not thrown.
                FirewallUtils.RemoveFirewallAccess(ApplicationSettings.ExecutableFile,
                ApplicationSettings.BaseAddresses);
            }
            catch (Exception e)
            {
                Error(e, "Unexpected error while removing firewall access.");
            }

        }

        /// <summary>
        /// Creates the https certificate bindings and url access configuration for the application.
        /// </summary>
        /// <remarks>
        /// For each configured https endpoint a certificate is bound to the port and an url ACL is configured.
        /// A self signed certificate is created if none is issued to the host's domain name.
        /// </remarks>
        protected virtual void CreateHttpsBindings(
           NormeTra.UaSchema.InstallationSettings settings)
        {
            // All bindings made in one call share one new application id, and endpoints with a
            // malformed or non-https URL are skipped. For each remaining endpoint, a certificate
            // for the URL host is found in the machine's personal store or created self-signed,
            // then bound on all IP addresses at the URL's port, and access rules from
            // GetAccessRules are set. Errors are logged, never thrown; if Endpoints is null, the
            // outer catch logs the failure.
            try
            {
                // generate a new application identifier.
                Guid applicationId = Guid.NewGuid();

                // get default access rules.
                List<AccessRule> rules = GetAccessRules(settings);

                // open the certificate store.
                WindowsCertificateStore store = new WindowsCertificateStore("LocalMachine\\My");

                // do individual endpoints.
                foreach (EndpointDescription endpoint in Endpoints)
                {
                    if (!Uri.IsWellFormedUriString(endpoint.EndpointUrl, UriKind.Absolute))
                    {
                        continue;
                    }

                    Uri endpointUrl = new Uri(endpoint.EndpointUrl);

                    if (endpointUrl.Scheme != "https")
                    {
                        continue;
                    }

                    SslCertificateBinding binding = new SslCertificateBinding();

                    binding.ApplicationId = applicationId;
                    binding.IPAddress = IPAddress.Any;
                    // Uri reports the port as -1 only when the scheme has no known default, so 443
                    // is the fallback. The cast fits any port from 1 to 65535.
                    binding.Port = (ushort)((endpointUrl.Port > 0) ? endpointUrl.Port : 443);

                    // find the first certificate that was issued to the host's domain name.
                    ICertificate certificate = store.Find(endpointUrl.DnsSafeHost, null, true);

                    // Without a certificate for the host, a self-signed one is created in the
                    // machine's personal store, with the host as both its common name and its only
                    // domain name.
                    if (certificate == null)
                    {
                        CreateCertificateSettings settings2 = new CreateCertificateSettings();

                        settings2.CommonName = endpointUrl.DnsSafeHost;
                        settings2.DomainNames = new string[] { settings2.CommonName };

                        // attempt to create a self signed certificate.
                        try
                        {
                            certificate = CertificateFactory.CreateCertificate(null, "LocalMachine\\My", settings2);
                        }
                        catch (Exception e)
                        {
                            Error(e, "Error creating HTTPS certificate.");
                            // A creation failure ends the whole method, so https endpoints after
                            // this one get no binding in this run.
                            return;
                        }
                    }

                    // update the port binding.
                    binding.Thumbprint = certificate.Thumbprint;

                    // update the port binding.
                    try
                    {
                        HttpAccessRule.SetSslCertificateBinding(binding);
                    }
                    catch (Exception e)
                    {
                        Error(e, "Error setting HTTPS certificate binding for URL: {0}", endpointUrl);
                    }

                    // set ACLs for url address
                    try
                    {
                        // The URL access rules are set for localhost on the binding port, whatever
                        // host the endpoint URL names. Example: an endpoint on host plant01, port
                        // 51212, gets its binding on port 51212 and its rules on localhost, port
                        // 51212.
                        HttpAccessRule.SetAccessRules(new Uri("https://localhost:" + binding.Port), rules, true);
                    }
                    catch (Exception e)
                    {
                        Error(e, "Error setting HTTPS access control for URL: {0}", endpointUrl);
                    }
                }
            }
            catch (Exception e)
            {
                // log unexpected error and continue.
                Error(e, "Unexpected error while configurating HTTPS access.");
            }
        }

        /// <summary>
        /// Deletes the certificate bindings and access rules added by the application 
        /// for the configured endpoints.
        /// </summary>
        protected virtual void DeleteHttpsBindings(
           NormeTra.UaSchema.InstallationSettings settings)
        {
            // For each well-formed https endpoint, the existing binding is looked up by URL. When
            // one exists, its IP and port binding is deleted, and the access rules for the
            // endpoint URL are cleared by passing null. Each step logs its own failure and
            // continues.
            try
            {
                foreach (EndpointDescription endpoint in Endpoints)
                {
                    if (!Uri.IsWellFormedUriString(endpoint.EndpointUrl, UriKind.Absolute))
                    {
                        continue;
                    }

                    Uri endpointUrl = new Uri(endpoint.EndpointUrl);

                    if (endpointUrl.Scheme != "https")
                    {
                        continue;
                    }

                    SslCertificateBinding binding = HttpAccessRule.FindSslCertificateBinding(endpointUrl);

                    if (binding != null)
                    {
                        try
                        {
                            HttpAccessRule.DeleteSslCertificateBinding(binding.IPAddress, binding.Port);
                        }
                        catch (Exception e)
                        {
                            Error(e, "Could not remove the HTTPS binding for URL {0}.", endpointUrl);
                        }

                        try
                        {
                            HttpAccessRule.SetAccessRules(endpointUrl, null, true);
                        }
                        catch (Exception e)
                        {
                            Error(e, "Could not remove the HTTPS access rules for URL {0}.", endpointUrl);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // log unexpected error and continue.
                Error(e, "Unexpected error while removing firewall access.");
            }
        }

        /// <summary>
        /// Uninstalls the application (i.e. reverses the operations of the Install method).
        /// </summary>
        public void Uninstall(bool silent)
        {
            // Reverses Install(bool): it runs the pre-uninstall hook and CheckConfiguration
            // without certificate creation, then removes the service, firewall access, HTTPS
            // bindings and LDS trust entry, and finally the certificate itself, before the
            // post-uninstall hook.
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.Uninstall");
            }

            try
            {
                // get the installation settings.
                NormeTra.UaSchema.InstallationSettings settings = GetConfigurationExtension<NormeTra.UaSchema.InstallationSettings>(silent);

                // use defaults.
                if (settings == null)
                {
                    settings = new NormeTra.UaSchema.InstallationSettings();
                }

                // do pre-uninstall processing.
                PreUninstallProcessing(silent, settings);

                // turn off auto create certificate.
                AutoCreateCertificate = false;

                // check the configuration.
                CheckConfiguration(silent);

                // uninstall service.
                if (settings.InstallAsService)
                {
                    // CheckConfiguration above ran with AutoCreateCertificate false, so no
                    // certificate is created only to be removed again.
                    UninstallService(silent, settings);
                }

                // remove firewall settings.
                if (settings.ConfigureFirewall)
                {
                    CloseFirewallPorts(settings);
                }

                // remove http/https bindings.
                if (settings.ConfigureHttpAccess)
                {
                    DeleteHttpsBindings(settings);
                }

                // remove app certificate from LDS trust list.
                if (!settings.DisableLdsCertificateExchange)
                {
                    // Runs before the certificate is deleted, since RemoveCertificateFromLds needs
                    // the thumbprint of ApplicationCertificate.
                    RemoveCertificateFromLds();
                }

                // delete application certificate.
                if (settings.DeleteCertificateOnUninstall)
                {
                    if (ApplicationCertificate != null)
                    {
                        using (ICertificateStore store = SecurityUtils.CreateStore(ApplicationCertificate.StorePath, false))
                        {
                            // The certificate is removed from the store it was loaded from and, by
                            // thumbprint, from the trusted store; the in-memory
                            // ApplicationCertificate stays set.
                            store.Remove(ApplicationCertificate.Thumbprint);
                            Info("Deleted Certificate: {0}", ApplicationCertificate.SubjectName);

                            if (TrustedStore != null)
                            {
                                TrustedStore.Remove(ApplicationCertificate.Thumbprint);
                                Info("Deleted Certificate from Trust List: {0}", ApplicationCertificate.SubjectName);
                            }
                        }
                    }
                }

                // do post-uninstall processing.
                PostUninstallProcessing(silent, settings);
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.Uninstall");
                }
            }
        }

        /// <summary>
        /// Removes the application certificate from all LDS trusted stores.
        /// </summary>
        protected virtual void RemoveCertificateFromLds()
        {
            if (IncludeProgramFlow)
            {
                ProgramFlow("=> ApplicationInstance.RemoveCertificateFromLds");
            }

            try
            {
                // check if any endpoints configured.
                if (Endpoints != null && Endpoints.Count() > 0 && ApplicationCertificate != null)
                {
                    // Something is removed only for a server with endpoints and a loaded
                    // certificate, which is the same condition under which ExchangeLdsCertificates
                    // added it.
                    using (ICertificateStore ldsStore = FindTrustedStoreForLDS())
                    {
                        if (ldsStore != null)
                        {
                            ldsStore.Remove(ApplicationCertificate.Thumbprint);
                        }
                    }
                }
            }
            finally
            {
                if (IncludeProgramFlow)
                {
                    ProgramFlow("<= ApplicationInstance.RemoveCertificateFromLds");
                }
            }
        }

        /// <summary>
        /// Override to do additional checks or tasks prior to the uninstall completing.
        /// </summary>
        /// <param name="silent">If set to <c>true</c> the method cannot display any UI or raise any exceptions.</param>
        /// <param name="settings">The installation configuration.</param>
        protected virtual void PreUninstallProcessing(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
        }

        /// <summary>
        /// Override to do additional checks or tasks prior to the uninstall completing.
        /// </summary>
        /// <param name="silent">If set to <c>true</c> the method cannot display any UI or raise any exceptions.</param>
        /// <param name="settings">The installation configuration.</param>
        protected virtual void PostUninstallProcessing(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
        }

        /// <summary>
        /// Uninstalls the windows service associated with the server.
        /// </summary>
        protected virtual void UninstallService(bool silent, NormeTra.UaSchema.InstallationSettings settings)
        {
            // A missing name is logged and throws unless silent. A failed uninstall is also logged
            // and throws unless silent; in silent mode the closing Info line is still written.
            string serviceName = settings.ServiceName;

            if (String.IsNullOrEmpty(serviceName))
            {
                string message = "No ServiceName specified in the InstallationSettings.";
                Error(message);

                if (!silent)
                {
                    throw new StatusException(StatusCodes.BadConfigurationError, message);
                }

                return;
            }

            Info("Uninstalling Service: {0}", serviceName);

            if (!ServiceInstaller.UnInstallService(serviceName))
            {
                string message = "Uninstall Service Failed: " + serviceName;
                Error(message);

                if (!silent)
                {
                    throw new StatusException(StatusCodes.BadConfigurationError, message);
                }
            }
            Info("Service Uninstall: {0}", serviceName);
        }

        /// <summary>
        /// Starts the application.
        /// </summary>
        public void Start()
        {
            // Starts without a server object: configuration, certificates and command processing
            // still run, but no server is started; any callback passed later is the only thing
            // that runs.
            Start(null, null, null);
        }

        /// <summary>
        /// Starts the application and invokes the callback when started.
        /// </summary>
        public void Start(WaitCallback callback, object userData)
        {
            // The same as the full overload with a null server, so only the callback runs once
            // configuration succeeds.
            Start(null, callback, userData);
        }

        /// <summary>
        /// Starts the application with the specified server and invokes the callback when started.
        /// </summary>
        public void Start(ServerBase server, WaitCallback callback, object userData)
        {
            // Runs the start sequence: parse the command line, load settings if needed, let
            // ProcessCommand handle /service, /install or /uninstall, check the configuration and
            // the license, and raise the thread pool minimum. Then it either hands over to
            // ServiceBase.Run when not interactive, or starts the server in-process and calls the
            // callback.
            if (IncludeInterfaceCall)
            {
                InterfaceCall("=> ApplicationInstance.Start");
            }

            try
            {
                // Parsing comes first, so a /configfile argument can clear ApplicationSettings and
                // make the load below read that file.
                ParseCommandLine(true);

                // Also true in a non-interactive process, where ParseCommandLine adds /silent
                // itself.
                bool silent = CommandLine.ContainsKey(BuiltInCommands.Silent);

                // Both change flags are cleared, so ConfigurationChanged reflects only what this
                // start changes.
                m_applicationConfigurationChanged = false;
                m_installationConfigurationChanged = false;

                if (ApplicationSettings == null)
                {
                    // isServer decides which default settings are generated when nothing else is
                    // found: a server gets an opc.tcp base address, a client gets none.
                    LoadConfiguration(silent, server != null);
                }

                if (IncludeInterfaceCall)
                {
                    InterfaceCall("=> ApplicationInstance.Start");
                }

                // A processed command ends Start: the application is neither checked nor started,
                // and IsStarted stays false.
                if (ProcessCommand(silent, CommandLine))
                {
                    return;
                }

                CheckConfiguration(silent);
                // onInstall is false, so only a created or replaced certificate raises
                // ConfigurationChanged here.
                CallConfigurationChangedEventHandler(false);
                m_started = true;

                // The license is looked up by a fixed key string.
                ApplicationLicense license = ApplicationLicenseManager.FindLicense("LICENSE-CERTIFICATE-PLACEHOLDER");

                // A license is kept only if it enables the side in use and, when it names a
                // product URI for that side, that URI equals ProductUri; otherwise the reason is
                // logged and license becomes null. Example: a server start with ServerSDK true and
                // an empty ProductUriServer keeps the license, while a ProductUriServer naming
                // another URI drops it.
                if (license != null)
                {
                    if (server == null)
                    {
                        if (!license.ClientSDK)
                        {
                            Error("LICENSE NOT ENABLED for client side SDK");
                            license = null;
                        }
                        else if (!String.IsNullOrEmpty(license.ProductUriClient) && ProductUri != license.ProductUriClient)
                        {
                            Error("LICENSE NOT VALID for Client Product URI=" + ProductUri);
                            license = null;
                        }
                    }
                    else if (!license.ServerSDK)
                    {
                        Error("LICENSE NOT ENABLED for server side SDK");
                        license = null;
                    }
                    else if (!String.IsNullOrEmpty(license.ProductUriServer) && ProductUri != license.ProductUriServer)
                    {
                        Error("LICENSE NOT VALID for Server Product URI=" + ProductUri);
                        license = null;
                    }
                }

                // show the license dialog unless running in a designer.
                if (license == null || license.IsTrial || license.ExpiryDate != DateTime.MinValue)
                {
                    // The about dialog appears for a missing or trial license, or one whose
                    // ExpiryDate is not DateTime.MinValue, and only when a user is present and no
                    // debugger is attached.
                    if (!Debugger.IsAttached && Environment.UserInteractive)
                    {
                        using (Process process = Process.GetCurrentProcess())
                        {
                            string fileName = process.MainModule.FileName;

                            // Nothing is shown when the main module is one of the listed
                            // design-time host executables, matched by path suffix ignoring case.
                            if (!fileName.EndsWith("\\Common7\\IDE\\devenv.exe", StringComparison.OrdinalIgnoreCase) &&
                                !fileName.EndsWith("\\Common7\\IDE\\XDesProc.exe", StringComparison.OrdinalIgnoreCase) &&
                                !fileName.EndsWith("\\Blend\\XDesProc.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                using (AboutDlg dialog = new AboutDlg(license))
                                {
                                    dialog.ShowDialog();
                                }
                            }
                        }
                    }
                }

                int workerThreads;
                int completionPortThreads;
                // Raises only the minimum number of worker threads, to at least 25, and keeps the
                // completion port minimum. Example: a minimum of 8 becomes 25, while 32 stays 32.
                System.Threading.ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
                System.Threading.ThreadPool.SetMinThreads(Math.Max(workerThreads, 25), completionPortThreads);

                // A non-interactive process runs as a Windows service unless NoAutoStartService is
                // set. ServiceBase.Run blocks until the service stops, the server start and the
                // callback happen inside WindowsService, and IsStarted is not set on this path.
                if (!NoAutoStartService && !Environment.UserInteractive)
                {
                    ServiceBase.Run(new WindowsService(server, this, callback, userData));
                    return;
                }

                if (server != null)
                {
                    server.Start(this);
                }

                // Set after the server has started and before the callback, so the callback sees
                // IsStarted as true.
                IsStarted = true;

                if (callback != null)
                {
                    callback(userData);
                }
            }
            finally
            {
                if (IncludeInterfaceCall)
                {
                    InterfaceCall("<= ApplicationInstance.Start");
                }
            }
        }

        /// <summary>
        /// Resets CommandLine even when processing is disabled, so no earlier arguments survive.
        /// When no settings exist yet they are loaded silently first; CommandLine is empty at this
        /// point, so that load cannot use /configfile.
        /// </summary>
        private void ParseCommandLine(bool ignoreUnknownArguments)
        {
            CommandLine = new Dictionary<string, string>();

            if (DisableCommandLineProcessing)
            {
                Info("Processing Command Line skipped because DisableCommandLineProcessing=true");
                return;
            }

            if (ApplicationSettings == null)
            {
                LoadConfiguration(true, false);
            }

            // GetCommandLineArgs holds the program path first, so more than one entry means there
            // are real arguments.
            string[] args = Environment.GetCommandLineArgs();
            Info("Processing Command Line: {0}", TypeUtils.Format(CultureInfo.InvariantCulture, args));

            if (args.Length > 1)
            {
                ParseCommandLine(ignoreUnknownArguments, args);
            }
        }

        /// <summary>
        /// Parses arguments of the form name or name:value, skipping args[0] and empty entries.
        /// Keys are lower-cased, values keep their case, and a repeated key keeps its last value.
        /// </summary>
        private void ParseCommandLine(bool ignoreUnknownArguments, params string[] args)
        {
            // the first argument is the executable.
            for (int ii = 1; ii < args.Length; ii++)
            {
                string arg = args[ii];

                if (String.IsNullOrEmpty(arg))
                {
                    continue;
                }

                int index = arg.IndexOf(':');

                // Splits at the first colon only, and only when it is neither the first nor the
                // last character. Example: /configFile:D:\cfg\app.xml gives the key /configfile
                // and the value D:\cfg\app.xml, keeping the drive colon, and /silent gives an
                // empty value. A trailing colon, as in /port:, stays part of the key, so that
                // argument matches no known command.
                if (index > 0 && index < arg.Length - 1)
                {
                    CommandLine[arg.Substring(0, index).ToLower()] = arg.Substring(index + 1);
                }
                else
                {
                    CommandLine[arg.ToLower()] = String.Empty;
                }
            }

            if (!Environment.UserInteractive)
            {
                // A non-interactive process is always silent. The null value passes validation,
                // because Silent allows no value and IsNullOrEmpty treats null as empty.
                CommandLine[BuiltInCommands.Silent] = null;
            }

            bool silent = CommandLine.ContainsKey(BuiltInCommands.Silent);
            // Validation errors, including the /help text, are logged. They throw unless silent;
            // in silent mode the /configfile handling below is skipped.
            string error = ValidateArguments(ignoreUnknownArguments, CommandLine);

            if (!String.IsNullOrEmpty(error))
            {
                Error(StatusCodes.BadInvalidArgument, error);

                if (!silent)
                {
                    throw new StatusException(StatusCodes.BadInvalidArgument, error);
                }

                return;
            }

            string filePath = null;

            // The path is resolved here only to decide whether to drop the loaded settings;
            // LoadConfiguration later reads the raw value from CommandLine again. In silent mode
            // an unresolvable path becomes null, and the current settings are kept.
            if (CommandLine.TryGetValue(BuiltInCommands.ConfigFile, out filePath))
            {
                filePath = FilePathUtils.GetAbsoluteFilePath(filePath, new FilePathSettings() { SuppressExceptions = silent });

                // force the configuration to be loaded from the specified file.
                if (filePath != null)
                {
                    ApplicationSettings = null;
                }
            }
        }

        /// <summary>
        /// Validates the command line arguments and returns the error text.
        /// </summary>
        protected virtual string ValidateArguments(bool ignoreUnknownArguments, Dictionary<string, string> args)
        {
            // Returns an empty string when all arguments are acceptable, otherwise the messages
            // joined by CRLF. Example: with ignoreUnknownArguments false, /foo and a bare
            // /configfile give 'Unrecognized argument: /foo' and '/configfile requires a value...'
            // on two lines, in dictionary order. Start and the parameterless Install and Uninstall
            // pass true, so unknown arguments are ignored there.
            CommandDescription[] commands = GetCommandDescriptions();

            // /help overrides everything else, and its help text is returned in place of any error
            // messages.
            if (args.ContainsKey(BuiltInCommands.Help))
            {
                return GetHelpString(commands);
            }

            StringBuilder buffer = new StringBuilder();

            foreach (KeyValuePair<string, string> arg in args)
            {
                CommandDescription command = null;

                for (int ii = 0; ii < commands.Length; ii++)
                {
                    if (String.Compare(commands[ii].Name, arg.Key, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        command = commands[ii];
                        break;
                    }
                }

                if (command == null)
                {
                    if (!ignoreUnknownArguments)
                    {
                        if (buffer.Length > 0)
                        {
                            buffer.Append("\r\n");
                        }

                        buffer.AppendFormat("Unrecognized argument: {0}", arg.Key);
                    }
                }
                else if (command.ValueRequired && String.IsNullOrEmpty(arg.Value))
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Append("\r\n");
                    }

                    buffer.AppendFormat("{0} requires a value to be specified (syntax {0}:<value>).", arg.Key);
                }
                else if (!command.ValueAllowed && !String.IsNullOrEmpty(arg.Value))
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Append("\r\n");
                    }

                    buffer.AppendFormat("{0} does not allow a value to be specified.", arg.Key);
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Returns the supported command line arguments.
        /// </summary>
        protected virtual CommandDescription[] GetCommandDescriptions()
        {
            // Derived classes can return a longer table; both ValidateArguments and the help text
            // use it.
            return s_SupportedCommands;
        }

        /// <summary>
        /// Returns the help text for the command line arguments.
        /// </summary>
        protected virtual string GetHelpString(CommandDescription[] commands)
        {
            // Produces a header and then one line per command, each prefixed with CRLF. Example:
            // /configfile, which requires a value, appears as '/configfile:<value> Specifies the
            // installation configuration file.', while /silent appears with its name and
            // description only.
            StringBuilder buffer = new StringBuilder();
            buffer.Append("These are the supported arguments:\r\n");

            for (int ii = 0; ii < commands.Length; ii++)
            {
                CommandDescription command = commands[ii];
                buffer.Append("\r\n");

                if (command.ValueRequired)
                {
                    buffer.AppendFormat("{0}:<value> {1}", command.Name, command.Description);
                }
                else if (command.ValueAllowed)
                {
                    buffer.AppendFormat("{0}[:<value>] {1}", command.Name, command.Description);
                }
                else
                {
                    buffer.AppendFormat("{0} {1}", command.Name, command.Description);
                }
            }

            buffer.Append("\r\n");
            return buffer.ToString();
        }

        /// <summary>
        /// Processes the command line. Returns true if a command was processed.
        /// </summary>
        protected virtual bool ProcessCommand(bool silent, Dictionary<string, string> args)
        {
            // Only the first command present runs, in the order /service, /install, /uninstall,
            // and it returns true so that Start stops. /service does not run the application here:
            // it asks the service controller to start the installed service named in the
            // installation settings, and returns true even when that fails. An exception is
            // rethrown as BadInvalidArgument unless silent; in silent mode it is logged and true
            // is still returned.
            try
            {
                if (CommandLine.ContainsKey(BuiltInCommands.Service))
                {
                    string serviceName = null;
                    NormeTra.UaSchema.InstallationSettings settings = GetConfigurationExtension<NormeTra.UaSchema.InstallationSettings>(silent);

                    if (settings != null)
                    {
                        serviceName = settings.ServiceName;
                    }

                    if (!String.IsNullOrEmpty(serviceName))
                    {
                        if (ServiceInstaller.StartService(serviceName))
                        {
                            Info("Service started '{0}'.", serviceName);
                        }
                        else
                        {
                            Error("Could not start service: '{0}'.", serviceName);
                        }
                    }
                    else
                    {
                        Error("No ServiceName specified in the InstallationSettings.");
                    }

                    return true;
                }

                if (CommandLine.ContainsKey(BuiltInCommands.Install))
                {
                    Install(silent);
                    return true;
                }

                if (CommandLine.ContainsKey(BuiltInCommands.Uninstall))
                {
                    Uninstall(silent);
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                StringBuilder buffer = new StringBuilder();
                buffer.Append("Could not process the command line arguments. ");

                if (!silent)
                {
                    throw new StatusException(e, StatusCodes.BadInvalidArgument, buffer.ToString());
                }

                Error(e, buffer.ToString());
                return true;
            }
        }

        /// <summary>
        /// Forwards validation events from every validator created in this class to
        /// UntrustedCertificate, and copies Accept and AcceptAll back. The certificate is saved to
        /// the trust list only for BadSecurityChecksFailed or BadCertificateUntrusted, with Persist
        /// set and a trusted store present; its issuers are saved too when an issuer store exists.
        /// Certificates accepted for other errors are accepted for this validation only. Without a
        /// subscriber the event arguments are left unchanged.
        /// </summary>
        private void CertificateValidator_CertificateValidation(CertificateValidator sender, CertificateValidationEventArgs e)
        {
            UntrustedCertificateEventHandler handler = UntrustedCertificate;

            if (handler != null)
            {
                UntrustedCertificateEventArgs args = new UntrustedCertificateEventArgs(this, e);
                handler(this, args);

                e.Accept = args.Accept;
                e.AcceptAll = args.AcceptAll;

                if (args.Accept || args.AcceptAll)
                {
                    if (e.Error == StatusCodes.BadSecurityChecksFailed || e.Error == StatusCodes.BadCertificateUntrusted)
                    {
                        // save the certificate in the trust list.
                        if (args.Persist && e.TrustedStore != null)
                        {
                            e.TrustedStore.Add(args.Certificate, true, false);

                            if (e.IssuerStore != null && args.Issuers != null)
                            {
                                foreach (ICertificate issuer in args.Issuers)
                                {
                                    e.IssuerStore.Add(issuer, true, false);
                                }
                            }
                        }
                    }
                }
            }
        }

        private string GetDefaultApplicationName()
        {
            string applicationName = null;

            // GetEntryAssembly can return null, for example when unmanaged code hosts the runtime,
            // so the title lookup is guarded.
            if (Assembly.GetEntryAssembly() != null)
            {
                foreach (object attribute in Assembly.GetEntryAssembly().GetCustomAttributes(true))
                {
                    AssemblyTitleAttribute title = attribute as AssemblyTitleAttribute;

                    if (title != null)
                    {
                        applicationName = title.Title;
                        break;
                    }
                }
            }

            if (String.IsNullOrEmpty(applicationName))
            {
                // Only the last backslash and the last dot are used, so a name with several dots
                // loses only its final extension.
                applicationName = Environment.GetCommandLineArgs()[0];

                int index = applicationName.LastIndexOf("\\");

                if (index >= 0)
                {
                    applicationName = applicationName.Substring(index + 1);
                }

                index = applicationName.LastIndexOf(".");

                if (index >= 0)
                {
                    applicationName = applicationName.Substring(0, index);
                }
            }

            if (String.IsNullOrEmpty(applicationName))
            {
                applicationName = "[Insert Application Name]";
            }

            applicationName += "@localhost";
            return applicationName;
        }

        private string GetDefaultProductName()
        {
            string productName = null;

            if (Assembly.GetEntryAssembly() != null)
            {
                foreach (object attribute in Assembly.GetEntryAssembly().GetCustomAttributes(true))
                {
                    AssemblyProductAttribute product = attribute as AssemblyProductAttribute;

                    if (product != null)
                    {
                        productName = product.Product;
                        break;
                    }
                }
            }

            if (String.IsNullOrEmpty(productName))
            {
                productName = GetDefaultApplicationName();
            }

            return productName;
        }

        /// <summary>
        /// Checks the configuration, loads the certificates and creates the endpoints.
        /// </summary>
        protected virtual bool CheckConfiguration(bool silent)
        {
            // Completes the settings with defaults, derives the public identity properties, and
            // rebuilds stores, certificate, validator, endpoints and certificate groups from
            // ApplicationSettings, which must be loaded. Stores and the validator are replaced on
            // each call. The return value is always false.
            if (IncludeInterfaceCall)
            {
                InterfaceCall("=> Application.CheckConfiguration");
            }

            try
            {
                // The machine name replaces localhost in the names, URIs and addresses below.
                string hostName = Dns.GetHostName();

                if (String.IsNullOrEmpty(ApplicationSettings.ApplicationName))
                {
                    ApplicationSettings.ApplicationName = GetDefaultApplicationName();
                }

                // Replace swaps every occurrence of localhost, not just the suffix. Example:
                // Demo@localhost on host PC7 becomes Demo@PC7.
                if (ApplicationSettings.ApplicationName.EndsWith("@localhost"))
                {
                    ApplicationSettings.ApplicationName = ApplicationSettings.ApplicationName.Replace("localhost", hostName);
                }

                if (String.IsNullOrEmpty(ApplicationSettings.ProductName))
                {
                    ApplicationSettings.ProductName = GetDefaultProductName();
                }

                if (String.IsNullOrEmpty(ApplicationSettings.ApplicationUri))
                {
                    // Example: application Demo@PC7 on host PC7 gets the URI urn:PC7:Demo@PC7.
                    ApplicationSettings.ApplicationUri = "urn:" + hostName + ":" + ApplicationSettings.ApplicationName;
                }

                if (String.IsNullOrEmpty(ApplicationSettings.ExecutableFile))
                {
                    using (Process process = Process.GetCurrentProcess())
                    {
                        ApplicationSettings.ExecutableFile = process.MainModule.FileName;
                    }
                }

                // An invalid URI throws unless silent; in silent mode it is replaced by a URI
                // generated in the same urn form.
                if (!Uri.IsWellFormedUriString(ApplicationSettings.ApplicationUri, UriKind.Absolute))
                {
                    StatusCode error = new StatusCode(StatusCodes.BadConfigurationError, "Application URI is not a valid URI: {0}", ApplicationSettings.ApplicationUri);
                    Error(error);

                    if (!silent)
                    {
                        throw new StatusException(error);
                    }

                    ApplicationSettings.ApplicationUri = "urn:" + hostName + ":" + ApplicationSettings.ApplicationName;
                    Warning("Using auto-generated ApplicationUri: {0}", ApplicationSettings.ApplicationUri);
                }

                // replace localhost with the host name.
                UriBuilder builder = new UriBuilder(ApplicationSettings.ApplicationUri);

                // Localhost or an empty host is replaced by the lower-cased host name. For a urn
                // the name sits in the path, so only a leading localhost there is replaced.
                // Example: urn:localhost:Demo becomes urn:pc7:Demo on host PC7.
                if (String.IsNullOrEmpty(builder.Host) || SecurityUtils.AreDomainsEqual("localhost", builder.Host))
                {
                    if (builder.Scheme != "urn")
                    {
                        builder.Host = hostName.ToLowerInvariant();
                    }
                    else if (builder.Path.StartsWith("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        string path = hostName.ToLowerInvariant();
                        path += builder.Path.Substring("localhost".Length);
                        builder.Path = path;
                    }

                    ApplicationSettings.ApplicationUri = builder.ToString();
                }

                // From here on ApplicationName, ApplicationType and ApplicationUri mirror the
                // checked settings; LoadApplicationCertificate may still replace the URI with the
                // certificate's URI.
                ApplicationName = ApplicationSettings.ApplicationName;
                ApplicationType = (ApplicationType)ApplicationSettings.ApplicationType;
                ApplicationUri = ApplicationSettings.ApplicationUri;

                // Read with the caller's silent flag, so a bad extension throws unless silent.
                NormeTra.UaSchema.ClientSettings clientSettings = GetConfigurationExtension<NormeTra.UaSchema.ClientSettings>(silent);

                if (clientSettings != null && !String.IsNullOrEmpty(clientSettings.ProductUri))
                {
                    if (!Uri.IsWellFormedUriString(clientSettings.ProductUri, UriKind.Absolute))
                    {
                        Warning("ClientSettings.ProductUri is not a valid URI: " + clientSettings.ProductUri);
                    }

                    ProductUri = clientSettings.ProductUri;
                }

                NormeTra.UaSchema.ServerSettings serverSettings = GetConfigurationExtension<NormeTra.UaSchema.ServerSettings>(silent);

                if (serverSettings != null && !String.IsNullOrEmpty(serverSettings.ProductUri))
                {
                    if (!Uri.IsWellFormedUriString(serverSettings.ProductUri, UriKind.Absolute))
                    {
                        Warning("ServerSettings.ProductUri is not a valid URI: " + serverSettings.ProductUri);
                    }

                    if (clientSettings != null && !String.IsNullOrEmpty(clientSettings.ProductUri))
                    {
                        Warning("Using ServerSettings.ProductUri to override ClientSettings.ProductUri.");
                    }

                    // Both extensions may name a ProductUri. The server one is applied last and
                    // wins, with a warning when both are present.
                    ProductUri = serverSettings.ProductUri;
                }

                ApplicationDescription application = null;

                // Only servers get base addresses, security profiles and an
                // ApplicationDescription; for a client, application stays null.
                if (ApplicationType != ApplicationType.Client)
                {
                    // An empty list gets a single opc.tcp address on the default UA TCP port at
                    // localhost.
                    if (ApplicationSettings.BaseAddresses == null || ApplicationSettings.BaseAddresses.Count == 0)
                    {
                        ApplicationSettings.BaseAddresses = new NormeTra.UaSchema.ListOfBaseAddresses();
                        ApplicationSettings.BaseAddresses.Add("opc.tcp://localhost:" + DefaultPorts.UaTcp);
                    }

                    if (ApplicationSettings.SecurityProfiles == null || ApplicationSettings.SecurityProfiles.Count == 0)
                    {
                        ApplicationSettings.SecurityProfiles = new NormeTra.UaSchema.ListOfSecurityProfiles();
                        // The default profiles are added enabled, in this order, and only when
                        // none are configured.
                        ApplicationSettings.SecurityProfiles.Add(new NormeTra.UaSchema.SecurityProfile() { ProfileUri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256", Enabled = true });
                        ApplicationSettings.SecurityProfiles.Add(new NormeTra.UaSchema.SecurityProfile() { ProfileUri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256", Enabled = true });
                        ApplicationSettings.SecurityProfiles.Add(new NormeTra.UaSchema.SecurityProfile() { ProfileUri = "http://opcfoundation.org/UA/SecurityPolicy#None", Enabled = true });
                    }

                    // override the port of the first opc.tcp address.
                    string portText = null;

                    // The /opctcpport value replaces the port of the first opc.tcp base address
                    // only, and that address is rewritten through UriBuilder even when the port is
                    // unchanged. Persisted endpoint entries with the old URL get the new one, and
                    // the extension is saved back. A value outside 0 to 65535, or one that is not
                    // a number, such as 70000 or abc, makes Convert.ToUInt16 throw and is only
                    // logged.
                    if (CommandLine.TryGetValue(BuiltInCommands.OpcTcpPort, out portText))
                    {
                        try
                        {
                            ushort port = Convert.ToUInt16(portText);
                            string oldAddress = null;
                            string newAddress = null;

                            for (int ii = 0; ii < ApplicationSettings.BaseAddresses.Count; ii++)
                            {
                                oldAddress = ApplicationSettings.BaseAddresses[ii];

                                if (oldAddress.StartsWith("opc.tcp"))
                                {
                                    UriBuilder address = new UriBuilder(oldAddress);

                                    if (address.Port != port)
                                    {
                                        address.Port = port;
                                        // Marks an installation change, so Install(bool) raises
                                        // ConfigurationChanged.
                                        m_installationConfigurationChanged = true;
                                    }

                                    newAddress = address.ToString();
                                    ApplicationSettings.BaseAddresses[ii] = newAddress;
                                    break;
                                }
                            }

                            NormeTra.UaSchema.EndpointSettings endpointSettings = ApplicationSettings.Get<NormeTra.UaSchema.EndpointSettings>();

                            if (endpointSettings != null)
                            {
                                foreach (NormeTra.UaSchema.EndpointConfiguration endpoint in endpointSettings.Endpoint)
                                {
                                    if (endpoint.EndpointUrl == oldAddress)
                                    {
                                        endpoint.EndpointUrl = newAddress;
                                    }
                                }

                                SetConfigurationExtension<NormeTra.UaSchema.EndpointSettings>(endpointSettings);
                            }
                        }
                        catch (Exception e)
                        {
                            Error(e, "Could not parse {0} command line parameter: {1}.", BuiltInCommands.OpcTcpPort, portText);
                        }
                    }

                    // build the discovery urls.
                    List<string> discoveryUrls = new List<string>();

                    // Every base address must be an absolute URI, even in silent mode, or the
                    // check fails. Localhost becomes the host name, and http addresses get
                    // discovery appended to their path. Example: an http address on localhost,
                    // port 8080, with path /ua becomes host PC7 with path /ua/discovery.
                    foreach (string baseAddress in ApplicationSettings.BaseAddresses)
                    {
                        if (!Uri.IsWellFormedUriString(baseAddress, UriKind.Absolute))
                        {
                            throw new StatusException(StatusCodes.BadConfigurationError, "Invalid URL in server configuration. " + baseAddress);
                        }

                        UriBuilder url = new UriBuilder(baseAddress);

                        if (SecurityUtils.AreDomainsEqual(url.Host, "localhost"))
                        {
                            url.Host = hostName;
                        }

                        if (baseAddress.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!baseAddress.EndsWith("/"))
                            {
                                url.Path += "/";
                            }

                            url.Path += "discovery";
                        }

                        discoveryUrls.Add(url.ToString());
                    }

                    // This description is shared by every endpoint built later, and it is the
                    // object LoadApplicationCertificate updates if the certificate carries another
                    // URI.
                    application = new ApplicationDescription();
                    application.ApplicationName = (LocalizedText)ApplicationName;
                    application.ApplicationType = ApplicationType;
                    application.ApplicationUri = ApplicationUri;
                    application.ProductUri = ProductUri;
                    application.DiscoveryUrls = new StringCollection(discoveryUrls);
                }

                // open the certificate stores.
                if (TrustedStore != null)
                {
                    // A store left from an earlier call is disposed and cleared before the
                    // configured one is opened; with no store configured the property stays null.
                    TrustedStore.Dispose();
                    TrustedStore = null;
                }

                if (ApplicationSettings.TrustedCertificateStore != null)
                {
                    TrustedStore = SecurityUtils.CreateStore(ApplicationSettings.TrustedCertificateStore.StoreType, ApplicationSettings.TrustedCertificateStore.StorePath, true);
                }

                if (IssuerStore != null)
                {
                    IssuerStore.Dispose();
                    IssuerStore = null;
                }

                if (ApplicationSettings.IssuerCertificateStore != null)
                {
                    IssuerStore = SecurityUtils.CreateStore(ApplicationSettings.IssuerCertificateStore.StoreType, ApplicationSettings.IssuerCertificateStore.StorePath, true);
                }

                if (RejectedStore != null)
                {
                    RejectedStore.Dispose();
                    RejectedStore = null;
                }

                if (ApplicationSettings.RejectedCertificatesStore != null)
                {
                    RejectedStore = SecurityUtils.CreateStore(ApplicationSettings.RejectedCertificatesStore.StoreType, ApplicationSettings.RejectedCertificatesStore.StorePath, true);
                }

                // Loads or creates the certificate before the validator and the endpoints are
                // built, since both use it. It also creates DefaultEndpointConfiguration, which is
                // why the transport settings are applied only after it.
                LoadApplicationCertificate(application, hostName, silent);

                NormeTra.UaSchema.TransportSettings transportSettings = GetConfigurationExtension<NormeTra.UaSchema.TransportSettings>(silent);

                if (transportSettings != null)
                {
                    DefaultEndpointConfiguration.Update(transportSettings);
                }

                // Read silently, so bad certificate check settings give null instead of failing
                // the check.
                NormeTra.UaSchema.CertificateCheckSettings certificateCheckSettings = GetConfigurationExtension<NormeTra.UaSchema.CertificateCheckSettings>(true);

                if (certificateCheckSettings != null)
                {
                    certificateCheckSettings.BuildIndex();
                }

                // A new validator replaces the old one on each call, and it is wired to forward
                // untrusted certificates to UntrustedCertificate.
                CertificateValidator = new CertificateValidator(this, null, certificateCheckSettings);
                CertificateValidator.CertificateValidation += new CertificateValidationEventHandler(CertificateValidator_CertificateValidation);

                if (ApplicationType != ApplicationType.Client)
                {
                    // Needs the application description and the validator built above. It sets
                    // Endpoints or throws when no endpoint can be built.
                    InitializeServerEndpoints(application, certificateCheckSettings, serverSettings, silent);
                }

                // Built last, once the certificates and endpoint settings are final.
                CreateCertificateGroups();
                return false;
            }
            finally
            {
                if (IncludeInterfaceCall)
                {
                    InterfaceCall("<= Application.CheckConfiguration");
                }
            }
        }

        /// <summary>
        /// Creates the certificate groups from the configuration.
        /// </summary>
        public virtual void CreateCertificateGroups()
        {
            // The default group always comes first. An endpoint group with the same trusted store,
            // certificate store and subject as the default is merged into it by copying only its
            // key and hash algorithms, so the last such endpoint decides them; any other endpoint
            // adds a group of its own. The endpoint settings are read non-silently, so a missing
            // ApplicationSettings throws.
            List<CertificateGroup> groups = new List<CertificateGroup>();

            CertificateGroup defaultGroup = CreateDefaultGroup();
            groups.Add(defaultGroup);

            NormeTra.UaSchema.EndpointSettings endpointSettings = GetConfigurationExtension<NormeTra.UaSchema.EndpointSettings>(false);

            if (endpointSettings != null)
            {
                foreach (NormeTra.UaSchema.EndpointConfiguration endpoint in endpointSettings.Endpoint)
                {
                    CertificateGroup group = CreateGroupFromEndpointSettings(endpoint);

                    if (group.TrustedStoreLocation == defaultGroup.TrustedStoreLocation &&
                        group.CertificateTypes[0].StorePath == defaultGroup.CertificateTypes[0].StorePath &&
                        SecurityUtils.CompareDistinguishedName(group.CertificateTypes[0].SubjectName, defaultGroup.CertificateTypes[0].SubjectName))
                    {
                        defaultGroup.CertificateTypes[0].PublicKeyAlgorithm = group.CertificateTypes[0].PublicKeyAlgorithm;
                        defaultGroup.CertificateTypes[0].HashAlgorithm = group.CertificateTypes[0].HashAlgorithm;
                    }
                    else
                    {
                        groups.Add(group);
                    }
                }
            }

            CertificateGroups = groups;
        }

        private CertificateGroup CreateDefaultGroup()
        {
            // Describes the application-wide certificate with RSA2048 and SHA1 as fixed
            // algorithms. Stores and subject come from the settings, and the thumbprint from the
            // loaded certificate, if there is one.
            CertificateGroup group = new CertificateGroup();
            group.Name = "DefaultApplicationGroup";

            if (ApplicationSettings.TrustedCertificateStore != null)
            {
                group.TrustedStoreLocation = ApplicationSettings.TrustedCertificateStore.StorePath;
            }

            if (ApplicationSettings.IssuerCertificateStore != null)
            {
                group.IssuersStoreLocation = ApplicationSettings.IssuerCertificateStore.StorePath;
            }

            CertificateGroup.CertificateType certificateType = new CertificateGroup.CertificateType()
            {
                Id = ObjectTypeIds.RsaMinApplicationCertificateType,
                PublicKeyAlgorithm = PublicKeyAlgorithm.RSA2048,
                HashAlgorithm = HashAlgorithm.SHA1
            };

            if (ApplicationSettings.ApplicationCertificate != null)
            {
                certificateType.StorePath = ApplicationSettings.ApplicationCertificate.StorePath;
                certificateType.SubjectName = ApplicationSettings.ApplicationCertificate.SubjectName;

                if (ApplicationCertificate != null)
                {
                    certificateType.Thumbprint = ApplicationCertificate.Thumbprint;
                }
            }

            group.CertificateTypes = new CertificateGroup.CertificateType[] { certificateType };
            return group;
        }

        /// <summary>
        /// An endpoint without its own trusted store takes both store locations from the
        /// application settings, even if it names its own issuer store.
        /// </summary>
        private CertificateGroup CreateGroupFromEndpointSettings(NormeTra.UaSchema.EndpointConfiguration endpoint)
        {
            CertificateGroup group = new CertificateGroup();
            group.Name = endpoint.EndpointUrl;
            group.TrustedStoreLocation = endpoint.TrustedCertificateStore;
            group.IssuersStoreLocation = endpoint.IssuerCertificateStore;

            if (String.IsNullOrEmpty(endpoint.TrustedCertificateStore))
            {
                if (ApplicationSettings.TrustedCertificateStore != null)
                {
                    group.TrustedStoreLocation = ApplicationSettings.TrustedCertificateStore.StorePath;
                }

                if (ApplicationSettings.IssuerCertificateStore != null)
                {
                    group.IssuersStoreLocation = ApplicationSettings.IssuerCertificateStore.StorePath;
                }
            }

            CertificateGroup.CertificateType certificateType = new CertificateGroup.CertificateType()
            {
                StorePath = endpoint.ApplicationCertificateStore,
                SubjectName = endpoint.ApplicationCertificateSubjectName,
                PublicKeyAlgorithm = PublicKeyAlgorithm.RSA2048,
                HashAlgorithm = HashAlgorithm.SHA1
            };

            // An endpoint without its own certificate store borrows the store, subject and
            // thumbprint of the application certificate. When the endpoint names a subject or
            // thumbprint, the certificate found for it there replaces the thumbprint.
            // LoadCertificateForEndpoint throws BadCertificateInvalid when the certificate it
            // finds has no private key.
            if (String.IsNullOrEmpty(certificateType.StorePath) && ApplicationSettings.ApplicationCertificate != null)
            {
                certificateType.StorePath = ApplicationSettings.ApplicationCertificate.StorePath;
                certificateType.SubjectName = ApplicationSettings.ApplicationCertificate.SubjectName;
                certificateType.Thumbprint = ApplicationSettings.ApplicationCertificate.Thumbprint;

                using (ICertificateStore store = SecurityUtils.CreateStore(certificateType.StorePath))
                {
                    ICertificate certificate = LoadCertificateForEndpoint(endpoint, store);

                    if (certificate != null)
                    {
                        certificateType.Thumbprint = certificate.Thumbprint;
                    }
                }
            }

            if (endpoint.CertificateConfiguration != null)
            {
                // Example: HashSize 384 gives SHA384, while 0 or 256 give SHA256.
                switch (endpoint.CertificateConfiguration.HashSize)
                {
                    case 160: { certificateType.HashAlgorithm = HashAlgorithm.SHA1; break; }
                    case 384: { certificateType.HashAlgorithm = HashAlgorithm.SHA384; break; }
                    case 512: { certificateType.HashAlgorithm = HashAlgorithm.SHA512; break; }
                    default: { certificateType.HashAlgorithm = HashAlgorithm.SHA256; break; }
                }

                // KeySize 3072 and 3076 both give RSA3072; unknown sizes give RSA2048.
                switch (endpoint.CertificateConfiguration.KeySize)
                {
                    case 1024: { certificateType.PublicKeyAlgorithm = PublicKeyAlgorithm.RSA1024; break; }
                    case 3072:
                    case 3076: { certificateType.PublicKeyAlgorithm = PublicKeyAlgorithm.RSA3072; break; }
                    case 4096: { certificateType.PublicKeyAlgorithm = PublicKeyAlgorithm.RSA4096; break; }
                    default: { certificateType.PublicKeyAlgorithm = PublicKeyAlgorithm.RSA2048; break; }
                }
            }

            // SHA1 or a 1024-bit key selects the minimum RSA certificate type, anything else the
            // SHA256 type. Example: SHA256 with RSA1024 is still the minimum type.
            if (certificateType.HashAlgorithm == HashAlgorithm.SHA1 || certificateType.PublicKeyAlgorithm == PublicKeyAlgorithm.RSA1024)
            {
                certificateType.Id = ObjectTypeIds.RsaMinApplicationCertificateType;
            }
            else
            {
                certificateType.Id = ObjectTypeIds.RsaSha256ApplicationCertificateType;
            }

            group.CertificateTypes = new CertificateGroup.CertificateType[] { certificateType };
            return group;
        }

        /// <summary>
        /// Builds one EndpointDescription per base address, enabled security profile and message
        /// security mode. The user token policies are built once and shared, endpoint settings
        /// apply only where their URL equals a base address exactly, and the Basic128Rsa15 policy
        /// fails the configuration unless deprecated policies are allowed. Example: one base
        /// address with Basic256Sha256 and None enabled and no endpoint settings gives two
        /// endpoints; EnableSignOnly in a matching setting makes it three.
        /// </summary>
        private void InitializeServerEndpoints(
            ApplicationDescription application,
            NormeTra.UaSchema.CertificateCheckSettings certificateCheckSettings,
            NormeTra.UaSchema.ServerSettings settings,
            bool silent)
        {
            // build the user token policies.
            UserTokenPolicyCollection policies = new UserTokenPolicyCollection();

            if (settings != null && settings.UserIdentity != null)
            {
                if (settings.UserIdentity.EnableAnonymous)
                {
                    // Policy ids 0, 1 and 2 are fixed per token type; issued-token policies use
                    // the id from their settings.
                    policies.Add(new UserTokenPolicy() { PolicyId = "0", TokenType = UserTokenType.Anonymous });
                }

                if (settings.UserIdentity.EnableUserName)
                {
                    policies.Add(new UserTokenPolicy() { PolicyId = "1", TokenType = UserTokenType.UserName });
                }

                if (settings.UserIdentity.EnableCertificate)
                {
                    policies.Add(new UserTokenPolicy() { PolicyId = "2", TokenType = UserTokenType.Certificate });
                }

                if (settings.UserIdentity.IssuedToken != null && settings.UserIdentity.IssuedToken.Length != 0)
                {
                    foreach (NormeTra.UaSchema.IssuedTokenSettings issuedToken in settings.UserIdentity.IssuedToken)
                    {
                        policies.Add(new UserTokenPolicy()
                        {
                            PolicyId = issuedToken.PolicyId,
                            TokenType = UserTokenType.IssuedToken,
                            IssuedTokenType = issuedToken.TokenType,
                            IssuerEndpointUrl = issuedToken.EndpointUrl
                        });
                    }
                }
            }

            // Without any configured token type, anonymous access is the only policy.
            if (policies.Count == 0)
            {
                policies.Add(new UserTokenPolicy() { PolicyId = "0", TokenType = UserTokenType.Anonymous });
            }

            // find the endpoint specific configurations.
            Dictionary<string, NormeTra.UaSchema.EndpointConfiguration> configurations = new Dictionary<string, NormeTra.UaSchema.EndpointConfiguration>();
            NormeTra.UaSchema.EndpointSettings endpointSettings = GetConfigurationExtension<NormeTra.UaSchema.EndpointSettings>(false);

            if (endpointSettings != null && endpointSettings.Endpoint != null)
            {
                foreach (NormeTra.UaSchema.EndpointConfiguration configuration in endpointSettings.Endpoint)
                {
                    // List.Contains compares the whole string, so a setting whose URL differs from
                    // the base address in case or by a trailing slash is ignored.
                    if (ApplicationSettings.BaseAddresses.Contains(configuration.EndpointUrl))
                    {
                        InitializeEndpointConfiguration(configuration, certificateCheckSettings, silent);
                        configurations[configuration.EndpointUrl] = configuration;
                    }
                }
            }

            List<EndpointDescription> endpoints = new List<EndpointDescription>();

            foreach (string baseAddress in ApplicationSettings.BaseAddresses)
            {
                NormeTra.UaSchema.EndpointConfiguration configuration = null;

                if (!configurations.TryGetValue(baseAddress, out configuration))
                {
                    configuration = null;
                }

                // check for a https certificate.
                CreateHttpsCertificateEventHandler handler = MissingHttpsCertificate;

                // The HTTPS check runs only when a MissingHttpsCertificate handler exists;
                // exceptions from the handler are logged and building continues.
                if (handler != null && Uri.IsWellFormedUriString(baseAddress, UriKind.Absolute))
                {
                    Uri url = new Uri(baseAddress);

                    if (url.Scheme == "https")
                    {
                        StatusCode result = HttpAccessRule.CheckForHttpsCertificate(null, url);

                        if (result.IsBad())
                        {
                            try
                            {
                                handler(this, new CreateHttpsCertificateEventArgs(this, url, result));
                            }
                            catch (Exception e)
                            {
                                Error(e, "Unexpected error raising MissingHttpsCertificate event.");
                            }
                        }
                    }
                }

                foreach (NormeTra.UaSchema.SecurityProfile profile in ApplicationSettings.SecurityProfiles)
                {
                    // This error comes before the Enabled test, so a disabled secure profile still
                    // logs it when no certificate is loaded.
                    if (ApplicationCertificate == null && profile.ProfileUri != "http://opcfoundation.org/UA/SecurityPolicy#None")
                    {
                        Error("Cannot open endpoint with SecurityProfile {0} because an ApplicationInstance certificate is not available.", profile.ProfileUri);
                        continue;
                    }

                    if (!profile.Enabled)
                    {
                        continue;
                    }

                    // Thrown regardless of the silent flag.
                    if (settings == null || !settings.AllowDepreciatedPolicies)
                    {
                        if (profile.ProfileUri == "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15")
                        {
                            throw new StatusException(StatusCodes.BadConfigurationError, "AllowDepreciatedPolicies is FALSE and the Server is configured to use a depreciated SecurityPolicy: {0}.", profile.ProfileUri);
                        }
                    }

                    EndpointDescription endpoint = null;

                    if (profile.ProfileUri != "http://opcfoundation.org/UA/SecurityPolicy#None")
                    {
                        // An endpoint's own certificate takes precedence over the application
                        // certificate in the policy check.
                        ICertificate certificate = (configuration != null && configuration.Certificate != null) ? configuration.Certificate : ApplicationCertificate;

                        if (SecurityUtils.DoesCertificateSupportSecurityPolicy(certificate, profile.ProfileUri))
                        {
                            if (configuration == null || !configuration.DisableSignAndEncrypt)
                            {
                                endpoint = GetEndpointDescription(baseAddress, configuration, profile.ProfileUri, MessageSecurityMode.SignAndEncrypt, application);
                                endpoint.UserIdentityTokens = policies;
                                endpoints.Add(endpoint);
                                Info("Added Endpoint (SignAndEncrypt): {0}", endpoint);
                            }

                            // Sign-only endpoints are opt-in per endpoint setting, whereas
                            // SignAndEncrypt is the default and can be switched off.
                            if (configuration != null && configuration.EnableSignOnly)
                            {
                                endpoint = GetEndpointDescription(baseAddress, configuration, profile.ProfileUri, MessageSecurityMode.Sign, application);
                                endpoint.UserIdentityTokens = policies;
                                endpoint.UserData = configuration;
                                endpoints.Add(endpoint);
                                Info("Added Endpoint (Sign): {0}", endpoint);
                            }
                        }
                        else
                        {
                            Error("Cannot open endpoint with SecurityProfile {0} because the ApplicationInstance certificate does not support this security profile", profile.ProfileUri);
                        }
                    }
                    else if (configuration == null || !configuration.DisableNoSecurity)
                    {
                        endpoint = GetEndpointDescription(baseAddress, configuration, profile.ProfileUri, MessageSecurityMode.None, application);
                        endpoint.UserIdentityTokens = new UserTokenPolicyCollection();

                        // user tokens must be encrypted if the channel is not secure.
                        for (int ii = 0; ii < policies.Count; ii++)
                        {
                            if (policies[ii].TokenType != UserTokenType.Anonymous)
                            {
                                // On an unsecured endpoint, non-anonymous tokens get
                                // Basic256Sha256 as their security policy. They are cloned so that
                                // the shared policies used by secure endpoints stay unchanged.
                                UserTokenPolicy policy = (UserTokenPolicy)policies[ii].Clone();
                                policy.SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
                                endpoint.UserIdentityTokens.Add(policy);
                            }
                            else
                            {
                                endpoint.UserIdentityTokens.Add(policies[ii]);
                            }
                        }

                        endpoints.Add(endpoint);
                        Info("Added Endpoint (None): {0}", endpoint);
                    }
                }
            }

            if (endpoints.Count == 0)
            {
                // Thrown even in silent mode, and Endpoints keeps its previous value.
                throw new StatusException(StatusCodes.BadConfigurationError, "Server has no endpoints available given the current configuration.");
            }

            Endpoints = endpoints;
        }

        /// <summary>
        /// Collects the host names from the base addresses and asks the
        /// MissingApplicationCertificate handler for an application certificate; without a handler
        /// it returns null at once.
        /// </summary>
        private ICertificate CheckMissingApplicationCertificateHandler(string hostName, NormeTra.UaSchema.CertificateIdentifier cid, bool silent)
        {
            CreateCertificateEventHandler handler = MissingApplicationCertificate;

            if (handler != null)
            {
                List<string> domains = new List<string>();
                GetDomainsFromApplicationSettings(domains, hostName);
                return CallMissingApplicationCertificateEventHandler(null, cid, domains, handler, silent);
            }

            return null;
        }

        /// <summary>
        /// Finds the application certificate in the configured store, by subject and thumbprint
        /// when a thumbprint is set, or otherwise by choosing the best subject match with a private
        /// key. If nothing is found, one is created or requested from the handler, and the
        /// certificate's URI then overrides the configured application URI. The default encodeable
        /// factory and endpoint configuration are set even when no certificate is configured.
        /// </summary>
        private void LoadApplicationCertificate(ApplicationDescription application, string hostName, bool silent)
        {
            if (ApplicationSettings.ApplicationCertificate != null)
            {
                // override the store from the command line.
                string storePath = null;

                if (CommandLine.TryGetValue(BuiltInCommands.ApplicationCertificateStore, out storePath))
                {
                    // A Windows-style path selects a Windows store and anything else a directory
                    // store; the override changes the settings object itself.
                    ApplicationSettings.ApplicationCertificate.StoreType = SecurityUtils.IsWindowStorePath(storePath) ? "Windows" : "Directory";
                    ApplicationSettings.ApplicationCertificate.StorePath = storePath;
                }

                NormeTra.UaSchema.CertificateIdentifier id = ApplicationSettings.ApplicationCertificate;
                string subjectName = null;
                string configuredStorePath = id.StorePath;

                try
                {
                    subjectName = id.SubjectName;

                    if (subjectName != null)
                    {
                        // The replaced subject is written back, so later lookups and the
                        // certificate groups see the same name.
                        ReplaceLocalhostInSubjectName(ref subjectName, hostName);
                        id.SubjectName = subjectName;
                    }

                    using (ICertificateStore store = SecurityUtils.CreateStore(id.StoreType, id.StorePath, false))
                    {
                        if (!String.IsNullOrEmpty(id.Thumbprint))
                        {
                            // The final true asks for a certificate with a private key, as the
                            // two-pass search in LoadCertificateForEndpoint shows.
                            ApplicationCertificate = store.Find(id.SubjectName, id.Thumbprint, true);
                        }
                        else
                        {
                            // select the best certificate with a private key.
                            ICertificate selected = null;

                            // Candidates are compared pairwise in store order. The first one with
                            // a private key is taken, and it is replaced by a still-valid one when
                            // it has expired, otherwise by one with a larger hash, otherwise by
                            // one with a larger key. Example: an expired SHA256 certificate
                            // followed by a valid SHA1 one picks the valid one, and of two valid
                            // ones the larger hash size wins. The result can depend on store
                            // order.
                            foreach (ICertificate certificate in store)
                            {
                                if (!SecurityUtils.CompareDistinguishedName(certificate.SubjectName, id.SubjectName))
                                {
                                    continue;
                                }

                                if (!certificate.HasPrivateKey)
                                {
                                    Warning("Certificate with SubjectName {0} does not have a private key.", certificate.SubjectName);
                                }
                                else if (selected == null)
                                {
                                    selected = certificate;
                                }
                                else if (selected.ValidTo < DateTime.UtcNow && certificate.ValidTo > DateTime.UtcNow)
                                {
                                    selected = certificate;
                                }
                                else if (SecurityUtils.GetHashSize(selected) < SecurityUtils.GetHashSize(certificate))
                                {
                                    selected = certificate;
                                }
                                else if (SecurityUtils.GetPublicKeySize(selected) < SecurityUtils.GetPublicKeySize(certificate))
                                {
                                    selected = certificate;
                                }
                            }

                            ApplicationCertificate = selected;
                        }
                    }
                }
                catch (Exception e)
                {
                    StatusCode error = new StatusCode(e, StatusCodes.BadConfigurationError, "Could not load the application certificate.");
                    Error(error);

                    // In silent mode the error is only logged, and the method goes on to
                    // auto-creation or the handler as if nothing had been found.
                    if (!silent)
                    {
                        throw new StatusException(error);
                    }
                }

                // AutoCreateCertificate, which install sets from GenerateCertificateIfNone, takes
                // precedence; otherwise only the MissingApplicationCertificate handler can supply
                // a certificate.
                if (ApplicationCertificate == null)
                {
                    if (AutoCreateCertificate)
                    {
                        ApplicationCertificate = CreateCertificate(null, silent);
                    }
                    else
                    {
                        Warning("No application certificate available. SubjectName={0}, StorePath={1}", subjectName, configuredStorePath);
                        ApplicationCertificate = CheckMissingApplicationCertificateHandler(hostName, id, silent);
                    }
                }

                if (ApplicationCertificate != null)
                {
                    if (String.IsNullOrEmpty(ApplicationCertificate.ApplicationUri))
                    {
                        StatusCode error = new StatusCode(StatusCodes.BadConfigurationError, "Application certificate does not have an application URI: {0}", ApplicationCertificate.SubjectName);
                        Error(error);

                        if (!silent)
                        {
                            throw new StatusException(error);
                        }
                    }

                    // The certificate's URI wins: the settings, the ApplicationUri property and
                    // the already built ApplicationDescription all take it. Example: a configured
                    // urn:PC7:Demo and a certificate with urn:PC7:Other make all three
                    // urn:PC7:Other.
                    if (ApplicationCertificate.ApplicationUri != ApplicationUri)
                    {
                        Error("ERROR: Overriding ApplicationUri ({0}) with URI from ApplicationCertificate ({1}).", ApplicationUri, ApplicationCertificate.ApplicationUri);
                        ApplicationSettings.ApplicationUri = ApplicationUri = ApplicationCertificate.ApplicationUri;

                        if (application != null)
                        {
                            application.ApplicationUri = ApplicationUri;
                        }
                    }
                }
            }

            // Reset on every call, so each check starts from SetDefaults before CheckConfiguration
            // applies the transport settings.
            KnownTypeFactory = EncodeableFactory.GlobalFactory;
            DefaultEndpointConfiguration = new EndpointConfiguration();
            DefaultEndpointConfiguration.SetDefaults();
        }

        private void ReplaceLocalhostInSubjectName(ref string subjectName, string hostName)
        {
            if (subjectName != null)
            {
                if (subjectName.Contains("DC=localhost"))
                {
                    subjectName = subjectName.Replace("DC=localhost", "DC=" + hostName);
                }

                if (subjectName.Contains("@localhost"))
                {
                    subjectName = subjectName.Replace("@localhost", "@" + hostName);
                }
            }
        }

        /// <summary>
        /// Looks up an endpoint's certificate by subject and thumbprint, first requiring a private
        /// key. If it is found only without a key, BadCertificateInvalid is thrown; if it is not
        /// found at all, null is returned. Validity dates, and key or hash sizes that differ from
        /// the endpoint's certificate configuration, only give warnings. With neither a subject nor
        /// a thumbprint it returns null without searching.
        /// </summary>
        private ICertificate LoadCertificateForEndpoint(NormeTra.UaSchema.EndpointConfiguration endpoint, ICertificateStore store)
        {
            if (endpoint.ApplicationCertificateSubjectName == null && endpoint.ApplicationCertificateThumbprint == null)
            {
                return null;
            }

            ICertificate certificate = store.Find(endpoint.ApplicationCertificateSubjectName, endpoint.ApplicationCertificateThumbprint, true);

            if (certificate == null)
            {
                certificate = store.Find(endpoint.ApplicationCertificateSubjectName, endpoint.ApplicationCertificateThumbprint, false);

                if (certificate != null)
                {
                    throw new StatusException(
                        StatusCodes.BadCertificateInvalid,
                        "No private key available for certificate override for endpoint. Endpoint={0}, Store={1}, Subject={2}, Thumbprint={3}.",
                        endpoint.EndpointUrl,
                        endpoint.ApplicationCertificateStore,
                        endpoint.ApplicationCertificateSubjectName,
                        endpoint.ApplicationCertificateThumbprint);
                }

                return null;
            }

            if (certificate.ValidTo < DateTime.UtcNow)
            {
                Warning("Application Certificate for {1} expired on {0:yyyy-MM-dd}", certificate.ValidTo, endpoint.EndpointUrl);
            }

            if (certificate.ValidFrom > DateTime.UtcNow)
            {
                Warning("Application Certificate for {1} is not yet valid on {0:yyyy-MM-dd}", certificate.ValidFrom, endpoint.EndpointUrl);
            }

            if (endpoint.CertificateConfiguration != null)
            {
                if (endpoint.CertificateConfiguration.HashSize > 0 && SecurityUtils.GetHashSize(certificate) != endpoint.CertificateConfiguration.HashSize)
                {
                    Warning("Application Certificate for {2} has the wrong hash size. Expected:{1} Actual:{0}", SecurityUtils.GetHashSize(certificate), endpoint.CertificateConfiguration.HashSize, endpoint.EndpointUrl);
                }

                if (endpoint.CertificateConfiguration.KeySize > 0 && SecurityUtils.GetPublicKeySize(certificate) != endpoint.CertificateConfiguration.KeySize)
                {
                    Warning("Application Certificate for {2} has the wrong public key size. Expected:{1} Actual:{0}", SecurityUtils.GetPublicKeySize(certificate), endpoint.CertificateConfiguration.KeySize, endpoint.EndpointUrl);
                }
            }

            return certificate;
        }

        /// <summary>
        /// Returns the first certificate whose subject matches and whose hash and key sizes equal
        /// the configured ones, where 0 accepts any size. Expired or not yet valid certificates are
        /// still returned with a warning, and the private key is not checked here.
        /// </summary>
        private ICertificate LoadCertificateFromSubjectName(NormeTra.UaSchema.EndpointConfiguration endpoint, IEnumerable<ICertificate> store)
        {
            foreach (ICertificate certificate in store)
            {
                if (!SecurityUtils.CompareDistinguishedName(certificate.SubjectName, endpoint.ApplicationCertificateSubjectName))
                {
                    continue;
                }

                if (endpoint.CertificateConfiguration != null)
                {
                    if (endpoint.CertificateConfiguration.HashSize > 0 && SecurityUtils.GetHashSize(certificate) != endpoint.CertificateConfiguration.HashSize)
                    {
                        continue;
                    }

                    if (endpoint.CertificateConfiguration.KeySize > 0 && SecurityUtils.GetPublicKeySize(certificate) != endpoint.CertificateConfiguration.KeySize)
                    {
                        continue;
                    }
                }

                if (certificate.ValidTo < DateTime.UtcNow)
                {
                    Warning("Application Certificate for {1} expired on {0:yyyy-MM-dd}", certificate.ValidTo, endpoint.EndpointUrl);
                }

                if (certificate.ValidFrom > DateTime.UtcNow)
                {
                    Warning("Application Certificate for {1} is not yet valid on {0:yyyy-MM-dd}", certificate.ValidFrom, endpoint.EndpointUrl);
                }

                return certificate;
            }

            return null;
        }

        /// <summary>
        /// Prepares one endpoint setting. It opens the endpoint's own trusted and issuer stores or
        /// falls back to the application's, fills in the certificate store and subject from the
        /// application certificate, and loads or creates the endpoint certificate. The endpoint
        /// gets its own validator when it has its own stores or certificate.
        /// </summary>
        private void InitializeEndpointConfiguration(
            NormeTra.UaSchema.EndpointConfiguration endpoint,
            NormeTra.UaSchema.CertificateCheckSettings settings,
            bool silent)
        {
            if (endpoint == null)
            {
                return;
            }

            if (!String.IsNullOrEmpty(endpoint.TrustedCertificateStore))
            {
                endpoint.TrustedStore = SecurityUtils.CreateStore(endpoint.TrustedCertificateStore, true);
            }

            if (!String.IsNullOrEmpty(endpoint.IssuerCertificateStore))
            {
                endpoint.IssuerStore = SecurityUtils.CreateStore(endpoint.IssuerCertificateStore, true);
            }

            if (endpoint.TrustedStore == null)
            {
                endpoint.TrustedStore = TrustedStore;
            }

            if (endpoint.IssuerStore == null)
            {
                endpoint.IssuerStore = IssuerStore;
            }

            NormeTra.UaSchema.CertificateIdentifier id = ApplicationSettings.ApplicationCertificate;

            if (String.IsNullOrEmpty(endpoint.ApplicationCertificateStore))
            {
                // A missing store and subject are taken from the application certificate
                // identifier, so ApplicationSettings.ApplicationCertificate must be set for any
                // server that has endpoint settings.
                endpoint.ApplicationCertificateStore = id.StorePath;
            }

            if (String.IsNullOrEmpty(endpoint.ApplicationCertificateThumbprint))
            {
                if (String.IsNullOrEmpty(endpoint.ApplicationCertificateSubjectName))
                {
                    endpoint.ApplicationCertificateSubjectName = id.SubjectName;
                }
                else
                {
                    string subjectName = endpoint.ApplicationCertificateSubjectName;
                    // In a configured subject, localhost is replaced by this machine's name, as
                    // for the application certificate.
                    ReplaceLocalhostInSubjectName(ref subjectName, Dns.GetHostName());
                    endpoint.ApplicationCertificateSubjectName = subjectName;
                }
            }

            ICertificate certificate = null;

            try
            {
                using (ICertificateStore store = SecurityUtils.CreateStore(endpoint.ApplicationCertificateStore, false))
                {
                    if (!String.IsNullOrEmpty(endpoint.ApplicationCertificateThumbprint))
                    {
                        // With a thumbprint the exact certificate is needed, and a match without a
                        // private key throws into the catch below; with only a subject, the first
                        // matching certificate is taken.
                        certificate = LoadCertificateForEndpoint(endpoint, store);
                    }
                    else
                    {
                        certificate = LoadCertificateFromSubjectName(endpoint, store);
                    }
                }
            }
            catch (Exception e)
            {
                Warning(
                    e,
                    "Could not location certificate override for endpoint. Endpoint={0}, Store={1}, Subject={2}, Thumbprint={3}.",
                    endpoint.EndpointUrl,
                    endpoint.ApplicationCertificateStore,
                    endpoint.ApplicationCertificateSubjectName,
                    endpoint.ApplicationCertificateThumbprint);

                // Any lookup failure is downgraded to a warning and treated as not found.
                certificate = null;
            }

            if (certificate == null && AutoCreateCertificate)
            {
                // Created only when AutoCreateCertificate is on. CreateCertificate also writes the
                // new store, subject and thumbprint into this endpoint setting.
                certificate = CreateCertificate(endpoint, silent);
            }

            if (certificate != null)
            {
                endpoint.Certificate = certificate;
            }

            // The decision is made before the fallback below, so an endpoint that only uses the
            // application certificate shares the application validator.
            if (!String.IsNullOrEmpty(endpoint.TrustedCertificateStore) || !String.IsNullOrEmpty(endpoint.IssuerCertificateStore) || endpoint.Certificate != null)
            {
                endpoint.CertificateValidator = new CertificateValidator(this, endpoint, settings);
                endpoint.CertificateValidator.CertificateValidation += new CertificateValidationEventHandler(CertificateValidator_CertificateValidation);
            }
            else
            {
                endpoint.CertificateValidator = CertificateValidator;
            }

            if (endpoint.Certificate == null)
            {
                // After this, every initialized endpoint setting has a certificate whenever the
                // application has one.
                endpoint.Certificate = ApplicationCertificate;
            }
        }

        /// <summary>
        /// Produces a certificate either for the application (endpoint null) or for one endpoint
        /// setting. The MissingApplicationCertificate handler is asked first; only if it supplies
        /// nothing does CertificateFactory create a certificate valid for 120 months, whose
        /// identity is then written into the settings and marks the configuration changed. Creation
        /// failures are logged and null is returned.
        /// </summary>
        private ICertificate CreateCertificate(NormeTra.UaSchema.EndpointConfiguration endpoint, bool silent)
        {
            if (IncludeInterfaceCall)
            {
                InterfaceCall("=> Application.CreateCertificate");
            }

            ICertificate certificate = null;
            NormeTra.UaSchema.CertificateIdentifier id = ApplicationSettings.ApplicationCertificate;

            if (endpoint != null)
            {
                id = new NormeTra.UaSchema.CertificateIdentifier()
                {
                    StorePath = endpoint.ApplicationCertificateStore,
                    SubjectName = endpoint.ApplicationCertificateSubjectName,
                    Thumbprint = endpoint.ApplicationCertificateThumbprint
                };
            }

            List<string> domains = new List<string>();

            // The application certificate covers the host of every base address; an endpoint
            // certificate covers only the host of its own URL.
            if (endpoint == null)
            {
                string hostName = Dns.GetHostName();
                GetDomainsFromApplicationSettings(domains, hostName);
            }
            else if (Uri.IsWellFormedUriString(endpoint.EndpointUrl, UriKind.Absolute))
            {
                UriBuilder url = new UriBuilder(endpoint.EndpointUrl);
                domains.Add(url.Host);
            }

            CreateCertificateEventHandler handler = MissingApplicationCertificate;

            if (handler != null)
            {
                certificate = CallMissingApplicationCertificateEventHandler(endpoint, id, domains, handler, silent);
            }

            if (certificate == null)
            {
                ushort keySize = 2048;
                ushort hashSize = 256;

                NormeTra.UaSchema.InstallationSettings installationSettings = GetConfigurationExtension<NormeTra.UaSchema.InstallationSettings>(true);

                if (installationSettings != null)
                {
                    // A configured key length is used only if it is non-zero, a multiple of 1024
                    // and at most 4096. Example: 3072 is used, while 3000 or 8192 leave 2048.
                    if (installationSettings.CertificateKeyLength != 0 && installationSettings.CertificateKeyLength % 1024 == 0 && installationSettings.CertificateKeyLength <= 4096)
                    {
                        keySize = installationSettings.CertificateKeyLength;
                    }

                    if (!String.IsNullOrEmpty(installationSettings.CertificateHashAlgorithm))
                    {
                        // Only the exact strings sha1 and sha256 are recognized; any other text,
                        // including upper case, keeps 256.
                        switch (installationSettings.CertificateHashAlgorithm)
                        {
                            case "sha1": { hashSize = 160; break; }
                            case "sha256": { hashSize = 256; break; }
                        }
                    }
                }

                CreateCertificateSettings settings = new CreateCertificateSettings()
                {
                    CommonName = ApplicationSettings.ApplicationName,
                    ApplicationUri = ApplicationSettings.ApplicationUri,
                    SubjectName = id.SubjectName,
                    DomainNames = domains,
                    LifetimeInMonths = 120,
                    HashSizeInBits = hashSize,
                    KeySize = keySize
                };

                // An endpoint's certificate configuration overrides the installation settings;
                // unknown sizes fall back to a 256-bit hash and a 2048-bit key.
                if (endpoint != null && endpoint.CertificateConfiguration != null)
                {
                    switch (endpoint.CertificateConfiguration.HashSize)
                    {
                        case 160: { settings.HashSizeInBits = 160; break; }
                        case 384: { settings.HashSizeInBits = 384; break; }
                        case 512: { settings.HashSizeInBits = 512; break; }
                        default: { settings.HashSizeInBits = 256; break; }
                    }

                    switch (endpoint.CertificateConfiguration.KeySize)
                    {
                        case 1024: { settings.KeySize = 1024; break; }
                        case 3072:
                        case 3076: { settings.KeySize = 3072; break; }
                        case 4096: { settings.KeySize = 4096; break; }
                        default: { settings.KeySize = 2048; break; }
                    }
                }

                Info("Creating Certificate in Store: {0}", id.StorePath);

                try
                {
                    certificate = CertificateFactory.CreateCertificate(id.StoreType, id.StorePath, settings);
                    Info("Created Certificate: {0} {1}", certificate.SubjectName, certificate.Thumbprint);

                    if (endpoint == null)
                    {
                        // A new application certificate replaces the identifier object in the
                        // settings rather than editing the old one.
                        ApplicationCertificate = certificate;

                        ApplicationSettings.ApplicationCertificate = new NormeTra.UaSchema.CertificateIdentifier()
                        {
                            StorePath = ApplicationCertificate.StorePath,
                            SubjectName = ApplicationCertificate.SubjectName,
                            Thumbprint = ApplicationCertificate.Thumbprint
                        };
                    }
                    else
                    {
                        endpoint.Certificate = certificate;
                        endpoint.ApplicationCertificateStore = certificate.StorePath;
                        endpoint.ApplicationCertificateSubjectName = certificate.SubjectName;
                        endpoint.ApplicationCertificateThumbprint = certificate.Thumbprint;
                    }

                    // In both cases the settings changed, so Start or Install will raise
                    // ConfigurationChanged.
                    m_applicationConfigurationChanged = true;
                }
                catch (Exception e)
                {
                    Error(e, "Could not create a new certificate.");
                }
            }

            if (IncludeInterfaceCall)
            {
                InterfaceCall("<= Application.CreateCertificate");
            }

            return certificate;
        }

        /// <summary>
        /// Invokes the handler with the identifier, domains and silent flag, and logs and swallows
        /// any exception it throws. If the handler supplies a certificate and asks for an update,
        /// the certificate's identity goes into the endpoint setting, or into cid together with the
        /// certificate's application URI, and the configuration is marked changed. The handler's
        /// method name is read only for tracing.
        /// </summary>
        private ICertificate CallMissingApplicationCertificateEventHandler(
            NormeTra.UaSchema.EndpointConfiguration endpoint,
            NormeTra.UaSchema.CertificateIdentifier cid,
            List<string> domains,
            CreateCertificateEventHandler handler,
            bool silent)
        {
            ICertificate certificate = null;
            CreateCertificateEventArgs args = new CreateCertificateEventArgs(this, cid, domains, silent);
            string handlerName = "";

            if (IncludeInterfaceCall)
            {
                try
                {
                    handlerName = handler.Method.Name;
                }
                catch (Exception)
                {
                    // the name is only used for tracing.
                }
            }

            try
            {
                if (IncludeInterfaceCall)
                {
                    InterfaceCall("CALL MissingApplicationCertificate {0}", handlerName);
                }

                handler(this, args);
            }
            catch (Exception e)
            {
                Error(e, "Unexpected error raising MissingApplicationCertificate event.");
            }
            finally
            {
                if (IncludeInterfaceCall)
                {
                    InterfaceCall("DONE MissingApplicationCertificate {0}", handlerName);
                }
            }

            if (args.NewCertificate != null)
            {
                certificate = args.NewCertificate;
                Info("Certificate Assigned: {0}", certificate.SubjectName);

                if (args.UpdateConfiguration)
                {
                    if (endpoint != null)
                    {
                        endpoint.ApplicationCertificateStore = certificate.StorePath;
                        endpoint.ApplicationCertificateSubjectName = certificate.SubjectName;
                        endpoint.ApplicationCertificateThumbprint = certificate.Thumbprint;
                    }
                    else
                    {
                        // On the application path cid is the identifier object held in
                        // ApplicationSettings, so these writes change the settings directly.
                        cid.StorePath = certificate.StorePath;
                        cid.SubjectName = certificate.SubjectName;
                        cid.Thumbprint = certificate.Thumbprint;
                        ApplicationSettings.ApplicationUri = certificate.ApplicationUri;
                    }

                    m_applicationConfigurationChanged = true;
                }
            }
            else
            {
                Info("Certificate NOT created by MissingApplicationCertificate EventHandler");
            }

            return certificate;
        }

        /// <summary>
        /// Adds each distinct host of the well-formed base addresses, with localhost replaced by
        /// the host name; duplicates are compared case-sensitively. Example: opc.tcp addresses on
        /// localhost and on PC7 both yield PC7 once. Without base addresses, only the host name is
        /// added.
        /// </summary>
        private void GetDomainsFromApplicationSettings(List<string> domains, string hostName)
        {
            if (ApplicationSettings.BaseAddresses != null)
            {
                foreach (string baseAddress in ApplicationSettings.BaseAddresses)
                {
                    if (Uri.IsWellFormedUriString(baseAddress, UriKind.Absolute))
                    {
                        UriBuilder url = new UriBuilder(baseAddress);

                        if (SecurityUtils.AreDomainsEqual(url.Host, "localhost"))
                        {
                            url.Host = hostName;
                        }

                        if (!domains.Contains(url.Host))
                        {
                            domains.Add(url.Host);
                        }
                    }
                }
            }
            else
            {
                domains.Add(hostName);
            }
        }

        /// <summary>
        /// Creates the description of an endpoint.
        /// </summary>
        protected EndpointDescription GetEndpointDescription(
            string endpointUrl,
            NormeTra.UaSchema.EndpointConfiguration configuration,
            string securityProfileUri,
            MessageSecurityMode securityMode,
            ApplicationDescription application)
        {
            // Fills in the security policy, mode and level, the transport profile, the URL and the
            // server certificate chain of one endpoint. SecurityLevel ranks None as 0,
            // Basic128Rsa15 as 1, Basic256 as 2 and Basic256Sha256 as 3; an unknown policy leaves
            // mode and level at their defaults. The None policy always forces
            // MessageSecurityMode.None.
            EndpointDescription endpoint = new EndpointDescription();
            endpoint.SecurityPolicyUri = securityProfileUri;
            endpoint.Server = application;

            switch (securityProfileUri)
            {
                case "http://opcfoundation.org/UA/SecurityPolicy#None":
                {
                    endpoint.SecurityMode = MessageSecurityMode.None;
                    endpoint.SecurityLevel = 0;
                    break;
                }

                case "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15":
                {
                    endpoint.SecurityMode = securityMode;
                    endpoint.SecurityLevel = 1;
                    break;
                }

                case "http://opcfoundation.org/UA/SecurityPolicy#Basic256":
                {
                    endpoint.SecurityMode = securityMode;
                    endpoint.SecurityLevel = 2;
                    break;
                }

                case "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256":
                {
                    endpoint.SecurityMode = securityMode;
                    endpoint.SecurityLevel = 3;
                    break;
                }
            }

            UriBuilder url = new UriBuilder(endpointUrl);

            // Localhost in the URL becomes the machine name before the URL is published.
            if (SecurityUtils.AreDomainsEqual(url.Host, "localhost"))
            {
                url.Host = Dns.GetHostName();
            }

            bool useXmlEncoding = configuration != null && configuration.EnableXmlEncoding;

            switch (url.Scheme)
            {
                case "http":
                {
                    endpoint.TransportProfileUri = "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml-uabinary";

                    // Plain http endpoints get the policy's display name as an extra path segment
                    // whenever a certificate is loaded and the policy is not Basic256, and
                    // sign-only endpoints then also get Sign, so the endpoints of one address end
                    // up on distinct paths. Example: path /ua with Basic256Sha256 in Sign mode
                    // becomes /ua/<display name>/Sign.
                    if (securityProfileUri != "http://opcfoundation.org/UA/SecurityPolicy#Basic256" && ApplicationCertificate != null)
                    {
                        if (url.Path.Length == 0 || url.Path[url.Path.Length - 1] != '/')
                        {
                            url.Path += "/";
                        }

                        url.Path += SecurityProfiles.GetDisplayName(securityProfileUri);
                    }

                    if (endpoint.SecurityMode == MessageSecurityMode.Sign)
                    {
                        if (url.Path.Length == 0 || url.Path[url.Path.Length - 1] != '/')
                        {
                            url.Path += "/";
                        }

                        url.Path += "Sign";
                    }

                    break;
                }

                case "https":
                {
                    endpoint.TransportProfileUri = useXmlEncoding ? "http://opcfoundation.org/UA-Profile/Transport/https-uasoapxml" : "http://opcfoundation.org/UA-Profile/Transport/https-uabinary";
                    break;
                }

                case "opc.tcp":
                {
                    endpoint.TransportProfileUri = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";
                    break;
                }

                // This scheme is published as http but with the https transport profile URIs.
                case "nosecurityhttp":
                {
                    url.Scheme = "http";
                    endpoint.TransportProfileUri = useXmlEncoding ? "http://opcfoundation.org/UA-Profile/Transport/https-uasoapxml" : "http://opcfoundation.org/UA-Profile/Transport/https-uabinary";
                    break;
                }
            }

            // When there is an endpoint setting, its certificate is used even if it is null;
            // otherwise the application certificate is used.
            ICertificate certificate = ApplicationCertificate;

            if (configuration != null)
            {
                certificate = configuration.Certificate;
            }

            if (certificate != null && !SecurityUtils.DoesUrlMatchCertificate(certificate.InternalCertificate, url.Uri))
            {
                // A mismatch between the URL host and the certificate's domain names is only
                // logged.
                Warning("Domain ({0}) used in URL does not match certificate ({1}).", url.Host, new Variant(certificate.DomainNames));
            }

            endpoint.EndpointUrl = url.ToString();
            endpoint.UserData = configuration;

            // The chain is the certificate followed by its known issuers unless
            // DisableIncludeChains is set; the validator of the endpoint setting is preferred when
            // there is one.
            if (certificate != null)
            {
                List<byte[]> chain = new List<byte[]>();
                chain.Add(certificate.GetRawData());

                if (configuration == null || !configuration.DisableIncludeChains)
                {
                    CertificateValidator validator = CertificateValidator;

                    if (configuration != null && configuration.CertificateValidator != null)
                    {
                        validator = configuration.CertificateValidator;
                    }

                    foreach (ICertificate issuer in validator.GetIssuers(certificate))
                    {
                        chain.Add(issuer.GetRawData());
                    }
                }

                endpoint.ServerCertificate = SecurityUtils.Concat(chain.ToArray());
            }

            return endpoint;
        }

        /// <summary>
        /// Applies the trace settings from the configuration.
        /// </summary>
        protected void ApplyTraceSettings()
        {
            // The /silent flag decides whether an unreadable TraceSettings extension throws; when
            // no extension is found, global tracing is left as it is.
            NormeTra.UaSchema.TraceSettings settings = GetConfigurationExtension<NormeTra.UaSchema.TraceSettings>(CommandLine.ContainsKey(BuiltInCommands.Silent));

            if (settings != null)
            {
                TraceBase.ApplyGlobalSettings(settings, false);
            }
        }

        /// <summary>
        /// Loads the configuration information for the applicaiton.
        /// </summary>
        /// <param name="silent">If set to <c>true</c> no exceptions are reported and no UI is displayed.</param>
        public void LoadConfiguration(bool silent, bool isServer)
        {
            // clear any previous settings.
            ApplicationSettings = null;

            // check for alternate configuration file.
            Stream istrm = null;
            // Chooses the source in this order: the /configfile value, ConfigurationFilePath, the
            // app.config section, an embedded resource ending in .ApplicationSettings.xml, then
            // generated defaults. App.config and the resource are tried only when no file path
            // resolved; in silent mode an unresolvable path counts as none. Previous settings were
            // discarded first, so a failed silent load leaves ApplicationSettings null.
            string filePath = null;

            if (CommandLine == null) { CommandLine = new Dictionary<string, string>(); }
            if (!CommandLine.TryGetValue(BuiltInCommands.ConfigFile, out filePath))
            {
                filePath = null;
            }

            if (String.IsNullOrEmpty(filePath))
            {
                filePath = ConfigurationFilePath;
            }

            if (!String.IsNullOrEmpty(filePath))
            {
                filePath = FilePathUtils.GetAbsoluteFilePath(filePath, new FilePathSettings() { SuppressExceptions = silent });

                if (filePath != null)
                {
                    // The resolved path is remembered, so SaveConfiguration writes back to the
                    // same file. The file is opened for reading while others may still read it.
                    istrm = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

                    // remember path to configuration file.
                    ConfigurationFilePath = filePath;
                }
            }

            if (String.IsNullOrEmpty(filePath) && LoadConfigurationFromAppConfig(silent))
            {
                Warning("Loaded application settings from app.config.");
                return;
            }

            // open the configuration file.
            string loadMethod = null;

            if (istrm != null)
            {
                loadMethod = "Loaded configuration from file: " + filePath;
            }

            // try loading from a resource.
            if (String.IsNullOrEmpty(filePath))
            {
                // assume the configuration is embedded in the entry assembly.
                Assembly assembly = Assembly.GetEntryAssembly();

                // override the name of the configuaration assembly.
                if (!String.IsNullOrEmpty(EmbeddedConfigurationAssemblyName))
                {
                    // When EmbeddedConfigurationAssemblyName is set, that assembly is loaded by
                    // name and its resources are searched instead of the entry assembly's.
                    assembly = Assembly.Load(EmbeddedConfigurationAssemblyName);
                }

                // find the resource.
                if (assembly != null)
                {
                    string[] resourceNames = assembly.GetManifestResourceNames();

                    // check for a resource which has a name that ends with 'ApplicationSettings.xml'.
                    foreach (string resourceName in resourceNames)
                    {
                        // The first resource whose name ends with .ApplicationSettings.xml,
                        // ignoring case, is used, for example
                        // MyApp.Config.ApplicationSettings.xml.
                        if (resourceName.EndsWith(".ApplicationSettings.xml", StringComparison.InvariantCultureIgnoreCase))
                        {
                            istrm = assembly.GetManifestResourceStream(resourceName);

                            if (istrm == null)
                            {
                                break;
                            }

                            loadMethod = "Loaded configuration from resource: " + resourceName;
                            break;
                        }
                    }
                }
            }

            // use defaults if no configuration file.
            if (istrm == null)
            {
                // isServer decides whether the generated defaults include a server base address.
                LoadConfigurationAsDefault(isServer);
                Warning("Generated default application settings.");
                return;
            }

            // load the configuration file.
            LoadConfiguration(istrm, silent);

            Info(loadMethod);
        }

        /// <summary>
        /// Gets the configuration information from the app.config file.
        /// </summary>
        private bool LoadConfigurationFromAppConfig(bool silent)
        {
            // Reads the UaApplicationConfiguration section of the exe config and deserializes its
            // first child element as the settings. A missing section returns false quietly. Any
            // other failure is logged whatever silent says, and false sends LoadConfiguration on
            // to its next sources.
            try
            {
                // load the new configuration section.
                System.Configuration.ConfigurationSection configurationSection =
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).
                    GetSection("UaApplicationConfiguration");

                if (configurationSection == null)
                {
                    return false;
                }

                XmlDocument document = new XmlDocument();
                document.InnerXml = configurationSection.SectionInformation.GetRawXml();
                XmlElement element = document.DocumentElement;

                XmlNode node = element.FirstChild;
                // Skips whitespace, comments and other non-element nodes to reach the first
                // element child.
                for (; (node != null) && !typeof(XmlElement).IsInstanceOfType(node); node = node.NextSibling);

                using (XmlNodeReader reader = new XmlNodeReader(node))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(NormeTra.UaSchema.SecuredApplication));

                    ApplicationSettings = serializer.ReadObject(reader) as NormeTra.UaSchema.SecuredApplication;

                    ApplyTraceSettings();
                }

                return true;
            }
            catch (Exception e)
            {
                Error(new StatusCode(e, StatusCodes.BadConfigurationError, "Application settings could not be loaded from app.config." + e.Message));
            }
            return false;
        }

        /// <summary>
        /// Loads the default application configuration.
        /// </summary>
        protected virtual void LoadConfigurationAsDefault(bool isServer)
        {
            // Generated settings use directory stores under the common application data folder and
            // a name ending in @localhost, which CheckConfiguration later replaces. Only a server
            // gets a base address: opc.tcp on localhost, port 4840.
            ApplicationSettings = new NormeTra.UaSchema.SecuredApplication();
            ApplicationSettings.ApplicationName = GetDefaultApplicationName();
            ApplicationSettings.ApplicationUri = "urn:InsertComputerName:InsertCompanyName:" + ApplicationSettings.ApplicationName;
            ApplicationSettings.ApplicationType = (isServer) ? NormeTra.UaSchema.ApplicationType.Server : NormeTra.UaSchema.ApplicationType.Client;
            ApplicationSettings.ProductName = GetDefaultProductName();

            ApplicationSettings.ApplicationCertificate = new NormeTra.UaSchema.CertificateIdentifier();
            ApplicationSettings.ApplicationCertificate.StoreType = "Directory";
            ApplicationSettings.ApplicationCertificate.StorePath = @"%CommonApplicationData%\NormeTra\CertificateStores\PrivateKeys";
            ApplicationSettings.ApplicationCertificate.SubjectName = ApplicationSettings.ApplicationName;

            ApplicationSettings.TrustedCertificateStore = new NormeTra.UaSchema.CertificateStoreIdentifier();
            ApplicationSettings.TrustedCertificateStore.StoreType = "Directory";
            ApplicationSettings.TrustedCertificateStore.StorePath = @"%CommonApplicationData%\NormeTra\CertificateStores\Trusted";

            ApplicationSettings.IssuerCertificateStore = new NormeTra.UaSchema.CertificateStoreIdentifier();
            ApplicationSettings.IssuerCertificateStore.StoreType = "Directory";
            ApplicationSettings.IssuerCertificateStore.StorePath = @"%CommonApplicationData%\NormeTra\CertificateStores\Issuers";

            ApplicationSettings.RejectedCertificatesStore = new NormeTra.UaSchema.CertificateStoreIdentifier();
            ApplicationSettings.RejectedCertificatesStore.StoreType = "Directory";
            ApplicationSettings.RejectedCertificatesStore.StorePath = @"%CommonApplicationData%\NormeTra\CertificateStores\Rejected";

            if (isServer)
            {
                ApplicationSettings.BaseAddresses = new NormeTra.UaSchema.ListOfBaseAddresses();
                ApplicationSettings.BaseAddresses.Add("opc.tcp://localhost:4840");
            }

            // set default tracing options. 
            NormeTra.UaSchema.TraceSettings traceSettings = new NormeTra.UaSchema.TraceSettings();

            // Default tracing is on at Info level, writes to a per-application file under local
            // application data, and keeps five backups. The file name is derived from the
            // application name with MakeValidFileName.
            traceSettings.MasterTraceEnabled = true;
            traceSettings.DefaultTraceLevel = UaSchema.TraceLevel.Info;
            traceSettings.MaxLogFileBackups = 5;
            traceSettings.TraceFile = @"%LocalApplicationData%\NormeTra\Logs\" + FilePathUtils.MakeValidFileName(ApplicationSettings.ApplicationName) + ".log.txt";
            traceSettings.ModuleSettings = new NormeTra.UaSchema.ModuleTraceSettings[]
            {
                new NormeTra.UaSchema.ModuleTraceSettings { ModuleName = "NormeTra.Stack" },
            };

            // Stored as an extension, so that ApplyTraceSettings, which reads the extensions,
            // picks it up next.
            SetConfigurationExtension<NormeTra.UaSchema.TraceSettings>(traceSettings);

            // apply tracing settings.
            ApplyTraceSettings();
        }

        /// <summary>
        /// Loads the configuration information from a stream.
        /// </summary>
        /// <param name="istrm">The istrm.</param>
        protected void LoadConfiguration(Stream istrm, bool silent)
        {
            // DTDs are prohibited and no resolver is set. ReadObject is called with
            // verifyObjectName false, so the root element name is not checked against the type. On
            // failure the previous ApplicationSettings stays unless the caller cleared it, and the
            // error is thrown unless silent. The reader is closed in every case.
            XmlTextReader reader = new XmlTextReader(istrm);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(NormeTra.UaSchema.SecuredApplication));

                ApplicationSettings = serializer.ReadObject(reader, false) as NormeTra.UaSchema.SecuredApplication;

                ApplyTraceSettings();
            }
            catch (Exception e)
            {
                StatusCode error = new StatusCode(e, StatusCodes.BadConfigurationError, "Application settings could not be loaded from stream. " + e.Message);

                Error(error);

                if (!silent)
                {
                    throw new StatusException(error);
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Saves the configuration information to the app.config file.
        /// </summary>
        private bool SaveConfigurationToAppConfig(bool silent)
        {
            // load the new configuration section.
            Configuration configuration =
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Serializes the settings without an XML declaration and places them inside the
            // existing section element, then saves only the modified sections and refreshes the
            // cached section so that a later read sees the new content. A missing section is an
            // error, thrown unless silent.
            System.Configuration.ConfigurationSection configurationSection =
                configuration.GetSection("UaApplicationConfiguration");

            if (configurationSection == null)
            {
                StatusCode error = new StatusCode(StatusCodes.BadConfigurationError, "Configuration section was not found.");
                Error(error);

                if (!silent)
                {
                    throw new StatusException(error);
                }

                return false;
            }

            try
            {
                StringBuilder builder = new StringBuilder();

                XmlWriter writer = XmlWriter.Create(
                    builder,
                    new XmlWriterSettings()
                    {
                        OmitXmlDeclaration = true,
                        Indent = true,
                        NewLineHandling = NewLineHandling.Entitize
                    });

                try
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(NormeTra.UaSchema.SecuredApplication));

                    serializer.WriteObject(writer, ApplicationSettings);
                }
                finally
                {
                    writer.Close();
                }

                XmlDocument document = new XmlDocument();
                document.InnerXml = configurationSection.SectionInformation.GetRawXml();
                // Replacing the inner XML keeps the section element and its attributes while
                // swapping its content.
                document.DocumentElement.InnerXml = builder.ToString();
                configurationSection.SectionInformation.SetRawXml(document.OuterXml);

                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("UaApplicationConfiguration");
                return true;
            }
            catch (Exception e)
            {
                StatusCode error = new StatusCode(e, StatusCodes.BadConfigurationError, "Application settings could not be saved to app.config." + e.Message);
                Error(error);

                if (!silent)
                {
                    throw new StatusException(error);
                }
            }
            return false;
        }

        /// <summary>
        /// Saves the configuration information to a stream.
        /// </summary>
        public void SaveConfiguration(bool silent)
        {
            // Chooses the target as LoadConfiguration does: /configfile, then
            // ConfigurationFilePath, then app.config when no path is set. An existing file is
            // truncated. When nothing is loaded, defaults are generated first, as a server unless
            // ApplicationType is Client.
            Stream ostrm = null;
            string filePath = null;

            if (!CommandLine.TryGetValue(BuiltInCommands.ConfigFile, out filePath))
            {
                filePath = null;
            }

            if (String.IsNullOrEmpty(filePath))
            {
                filePath = ConfigurationFilePath;
            }

            // When the app.config save fails silently there is no file to fall back to, so the
            // warning below is reached.
            if (String.IsNullOrEmpty(filePath) && SaveConfigurationToAppConfig(silent))
            {
                Warning("Saved application settings to app.config.");
                return;
            }

            if (!String.IsNullOrEmpty(filePath))
            {
                filePath = FilePathUtils.GetAbsoluteFilePath(filePath, new FilePathSettings() { CreateAlways = true, SuppressExceptions = silent });

                if (filePath != null)
                {
                    ostrm = System.IO.File.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                }
            }

            if (ostrm == null)
            {
                Warning("Could not open configuration file for writing.");

                if (!silent)
                {
                    throw new FileNotFoundException("Could not open configuration file for writing.");
                }

                return;
            }

            Info("Saving configuration to file: " + filePath);

            try
            {
                // save default configuration.
                if (ApplicationSettings == null)
                {
                    Warning("Saving default application settings.");
                    LoadConfigurationAsDefault(!(ApplicationType == ApplicationType.Client));
                }

                // save to stream.
                SaveConfiguration(ostrm, silent);
            }
            finally
            {
                ostrm.Close();
            }
        }

        /// <summary>
        /// Saves the configuration information to a stream.
        /// </summary>
        public virtual void SaveConfiguration(Stream ostrm, bool silent)
        {
            // Writes UTF-8 XML indented with four spaces. Closing the writer does not close ostrm,
            // because XmlWriterSettings leaves CloseOutput false, so the caller closes the stream.
            // Errors are logged, and thrown unless silent.
            XmlWriter writer = XmlWriter.Create(
                ostrm,
                new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "    ",
                    Encoding = Encoding.UTF8,
                });

            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(NormeTra.UaSchema.SecuredApplication));

                serializer.WriteObject(writer, ApplicationSettings);
            }
            catch (Exception e)
            {
                StatusCode error = new StatusCode(e, StatusCodes.BadConfigurationError, "Application settings could not be saved to stream. " + e.Message);
                Error(error);

                if (!silent)
                {
                    throw new StatusException(error);
                }
            }
            finally
            {
                writer.Close();
            }
        }

        #endregion Public Interface
    }
}
