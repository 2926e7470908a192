using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace NormeTra.UaBase
{
	// a base class for a server that hosts endpoints and dispatches incoming requests.
	public class ServerBase : IServerBase, IDisposable
	{
		#region IDisposable Members
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{  
				if (m_listeners != null)
				{
					for (int ii = 0; ii < m_listeners.Count; ii++)
					{
						m_listeners[ii].Dispose();
					}
					m_listeners.Clear();
				}

				if (m_hosts != null)
				{
					for (int ii = 0; ii < m_hosts.Count; ii++)
					{
						m_hosts[ii].Abort();
					}
					m_hosts.Clear();
				}

				// The field is cleared before disposing, so later calls to ThreadPool,
				// RunInThreadPool or DispatchRequest see null rather than a disposed pool.
				ApplicationThreadPool threadPool = m_threadPool; 
				m_threadPool = null;

				if (threadPool != null)
				{
					// A thread pool taken from the application instance is owned by the
					// application and is left for it to dispose; only a pool this server created
					// itself is disposed here.
					if (m_application == null || !Object.ReferenceEquals(threadPool, m_application.ThreadPool))
					{
						threadPool.Dispose();
					}
				}
			}
		}
		#endregion

		#region ServerBase Class
		
		public ServerBase()
		{
			m_messageContext = null;
			m_serverError = new StatusCode(StatusCodes.BadServerHalted);
			m_hosts = new List<ServiceHost>();
			m_listeners = new List<ITransportListener>();

			// validate the license.
			m_license = ApplicationLicenseManager.FindLicense("<LICENSE_CERTIFICATE>");
		}
		
		#region Public Properties

		// the application instance.
		public ApplicationInstance Application
		{
			get { return m_application;	}
		}
		
		// the message context used by the service.
		public MessageContext MessageContext
		{
			get { return m_messageContext; }
		}

		// the thread pool used by the server.
		public ApplicationThreadPool ThreadPool
		{
			get { return m_threadPool; }
		}

		// the server status.
		public StatusCode ServerError
		{
			get { return m_serverError; }
		}
		#endregion
		
		#region IServerBase Members

		// called by the host after a request has been received. must never be called by clients.
		public void ScheduleIncomingRequest(IEndpointIncomingRequest request)
		{
						
			// The license is reloaded only when a session is created, and the result is kept in
			// m_license. Later requests reuse it for the trial and expiry check below.
			if (request.Request is CreateSessionRequest)
			{ 
				#region validate license (required for server SDK)
				m_license = ApplicationLicenseManager.FindLicense("<LICENSE_CERTIFICATE>");
				
				if (m_license != null)
				{
					if (!m_license.ServerSDK)
					{
						throw new ApplicationLicenseException("License is not enabled for server side SDK.");
					}

					// An empty ProductUriServer means the license is not tied to a product;
					// otherwise it must match the application's ProductUri exactly.
					if (!String.IsNullOrEmpty(m_license.ProductUriServer))
					{
						if (m_license.ProductUriServer != this.Application.ProductUri)
						{
							throw new ApplicationLicenseException("License is restricted to the Product URI '" + m_license.ProductUriServer + "'.");
						}
					}
				}

				#endregion
			}

			// The trial check runs for every request, not only for session creation. It applies
			// when no license was found, when the license is a trial, or when an expiry date is
			// set and has passed. A DateTime.MinValue expiry means the license never expires.
			if ((m_license == null) || m_license.IsTrial || ((m_license.ExpiryDate != DateTime.MinValue) && (m_license.ExpiryDate < DateTime.UtcNow)))
			{
				#region check if trial time is over

				using (Process process = Process.GetCurrentProcess())
				{
					// The trial window is measured from process start, not from server Start. For
					// example, a process started at 10:00 UTC rejects requests from just after
					// 11:00 UTC until it is restarted.
					DateTime startTime = process.StartTime;

					startTime = startTime.ToUniversalTime();

					// 60 minute trial time
					if (startTime.AddMinutes(60.0) < DateTime.UtcNow)
					{
						// trial time is over

						string reason = "Time trial has ended ";

						if (m_license == null)
						{
							reason += "(No license found).";
						}
						else if (m_license.IsTrial)
						{
							reason += "(Trial licese added).";
						}
						else
						{
							reason += " (License expired).";
						}

						throw new ApplicationLicenseException("Time trial has ended.");
					}
				}
				#endregion
			}

			try
			{
				// The channel context is set on the calling thread only for the duration of the
				// dispatch. The finally block clears it, so a request that throws never leaves its
				// context on a reused host thread.
				SecureChannelContext.Current = request.SecureChannelContext;
				
				// dispatch request.
				DispatchRequest(request);
			}
			finally
			{
				SecureChannelContext.Current = null;
			}
		}

		// returns the product license.
		public ApplicationLicense GetProductLicense()
		{
			return ApplicationLicenseManager.FindLicense("<LICENSE_CERTIFICATE>");
		}
		#endregion
		
		#region Server Setup Methods
		
		// initializes the instance with the application.
		public virtual void Start(ApplicationInstance application)
		{
			// Start sets up the message context, then the request queue, then the OnServerStarting
			// hook, then the endpoints, then the application logic. The endpoints need both the
			// context and the pool. ServerError becomes Good only when every step returns without
			// throwing.
			if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
			{
				TraceBase<TraceStackModuleInfo>.InterfaceCall("=> ServerBase.Start");
			}

			try
			{
				if (application == null) throw new ArgumentNullException("application");
				if (application.Endpoints == null || application.Endpoints.Count == 0) throw new ArgumentException("Server configuration does not have any endpoints defined.", "application");
				
				// store the application.
				m_application = application;
				
				// create the context to use for message encoding/decoding.
				m_messageContext = application.GetServerMessageContext();

				// create the thread pool used to process requests.
				InitializeRequestQueue(application);

				// allow any parameters to be modified before start.
				OnServerStarting(application);
				
				// intialize the services.
				InitializeServices(application);
				
				// start the application.
				StartApplication(application);
				
				m_serverError = StatusCodes.Good;
			}
			finally
			{
				if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
				{
					TraceBase<TraceStackModuleInfo>.InterfaceCall("<= ServerBase.Start");
				}
			}
		}
		
		// shuts down the instance.
		public virtual void Stop()
		{
			if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
			{
				TraceBase<TraceStackModuleInfo>.InterfaceCall("=> ServerBase.Stop");
			}

			try
			{
				// shutdown any application specific logic.
				try
				{
					// A failing OnServerStopping hook is recorded in ServerError, and shutdown
					// still goes on to close the listeners and hosts.
					OnServerStopping();
				}
				catch (Exception e)
				{
					m_serverError = new StatusCode(e);
				}
				
				// close all listeners.
				List<ITransportListener> listeners = m_listeners;

				if (listeners != null)
				{
					for (int ii = 0; ii < listeners.Count; ii++)
					{
						// Each listener is closed in its own try block, so one failure does not
						// stop the rest from being closed.
						try
						{
							listeners[ii].Close();
							listeners[ii].Dispose();
						}
						catch (Exception e)
						{
							TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error closing a listener. {0}", listeners[ii].GetType().FullName);
						}
					}

					listeners.Clear();
				}
				
				// close all the hosts.
				lock (m_hosts)
				{
					foreach (ServiceHost host in m_hosts)
					{
						// Only opened hosts are aborted. Hosts that failed to open are just
						// dropped from the list.
						if (host.State == CommunicationState.Opened)
						{
							host.Abort();
						}
					}
					
					m_hosts.Clear();
				}
			}
			finally
			{
				if (TraceBase<TraceStackModuleInfo>.IncludeInterfaceCall)
				{
					TraceBase<TraceStackModuleInfo>.InterfaceCall("<= ServerBase.Stop");
				}
			}
		}

		/// <summary>
		/// Either takes the pool supplied by the application or creates one. It must run before the
		/// listeners are created, because the UA TCP listener is built around m_threadPool.
		/// </summary>
		protected void InitializeRequestQueue(ApplicationInstance configuration)
		{
			// use the custom thread pool.
			if (configuration.ThreadPool != null)
			{
				m_threadPool = configuration.ThreadPool;
				return;
			}

			// create a thread pool using default settings.
			uint minThreads = 10;
			uint maxRequests = 65536;

			// get the settings from the configuration file.
			NormeTra.UaSchema.ThreadPoolSettings settings = configuration.GetConfigurationExtension<NormeTra.UaSchema.ThreadPoolSettings>(true);

			if (settings != null)
			{
				// A configured value of zero keeps the default. Any other value is raised to a
				// floor, so MinThreadCount 4 becomes 10 and MaxRequestCount 50 becomes 128, while
				// 200 stays 200.
				minThreads  = (settings.MinThreadCount != 0)  ? Math.Max(settings.MinThreadCount, 10) : minThreads;
				maxRequests = (settings.MaxRequestCount != 0) ? Math.Max(settings.MaxRequestCount, 128) : maxRequests;
			}

			// A pool left over from an earlier Start is disposed before it is replaced.
			if (m_threadPool != null)
			{
				m_threadPool.Dispose();
			}

			// The uint values are cast to int. A setting above int.MaxValue wraps to a negative
			// count.
			m_threadPool = new ApplicationThreadPool((int)minThreads, (int)maxRequests);
			m_threadPool.PoolName = configuration.ApplicationName;
		}

		// Queues a method to be called in a thread pool thread.
		public void RunInThreadPool(ThreadPoolEventHandler callback, object request)
		{
			m_threadPool.Queue(request, callback);
		}

		// the WCF service hosts managed by the server.
		protected IEnumerable<ServiceHost> WcfServiceHosts
		{
			get { return m_hosts; }
		}

		// the transport listeners managed by the server.
		protected IEnumerable<ITransportListener> TransportListeners
		{
			get { return m_listeners; }
		}

		// adds a request to the queue.
		protected virtual void DispatchRequest(IEndpointIncomingRequest request)
		{
			m_threadPool.Queue(request, OnProcessRequest);
		}

		// Creates a service host.
		protected virtual ServiceHost CreateServiceHost(ServerBase server, params Uri[] addresses)
		{
			return new ServiceHost(this, typeof(SessionEndpoint), addresses);
		}

		// Gets the service contract for the derived server type.
		protected virtual Type GetServiceContract()
		{
			return typeof(ISessionEndpoint);
		}

		// Gets the endpoint instance for the derived server type.
		protected virtual EndpointBase GetEndpointInstance(ServerBase server)
		{
			return new SessionEndpoint(server);
		}

		// Creates a WCF service host for each endpoint that uses a SOAP/WS transport.
		protected List<ServiceHost> CreateServiceHosts(ApplicationInstance application)
		{
			var serviceHosts = new List<ServiceHost>();

			if (application.Endpoints != null)
			{
				foreach (EndpointDescription endpoint in application.Endpoints)
				{
					bool supportsSoapWs = false;
					// Only the two SOAP/HTTP transport profiles get a WCF host; every other
					// profile is ignored here and handled by the listener methods.
					switch (endpoint.TransportProfileUri)
					{
						case "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml":
						case "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml-uabinary":
						{
							// SOAP transport
							supportsSoapWs = true;
							break;
						}
					}

					//  WCF services does currently only support SOAP/http endpoints
					if (supportsSoapWs)
					{
						ServiceHost serviceHost = CreateServiceHost(this, new Uri(endpoint.EndpointUrl));
						serviceHost.InitializeSinglePolicy(GetServiceContract(), application, endpoint);
						// The host is added to the list before Open, so a host that fails to open
						// is still tracked. The failure is reported through the endpoint status
						// and does not throw.
						serviceHosts.Add(serviceHost);

						// open the service host.
						StatusCode error = StatusCodes.Good;

						try
						{
							serviceHost.Open();
						}
						catch (Exception e)
						{
							error = new StatusCode(e);
						}

						// update endpoint description with status error.
						application.SetEndpointStatus(endpoint, error);
					}
				}
			}
			return serviceHosts;
		}

		/// <summary>
		/// Initializes Uatcp transport listeners, specified via endpoint collection of current application description.
		/// </summary>
		/// <param name="application">
		/// Application description holding endpoints.
		/// </param>
		/// <returns>
		///  Always returns null; the created listeners are added to the listener list of the server.
		/// </returns>
		protected ITransportListener CreateUaTcpListener(ApplicationInstance application)
		{
			var endpoints = new Dictionary<Uri, EndpointDescriptionCollection>();
			// group the endpoints.
			foreach (EndpointDescription endpoint in application.Endpoints)
			{
				if (endpoint.TransportProfileUri != "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary")
				{
					continue;
				}

				UriBuilder uri = new UriBuilder(endpoint.EndpointUrl);
				NormeTra.UaSchema.EndpointConfiguration configuration = endpoint.UserData as NormeTra.UaSchema.EndpointConfiguration;

				if (configuration != null)
				{
					if (!String.IsNullOrEmpty(configuration.NetworkInterface))
					{
						// Replacing the host binds the listener to the configured interface
						// instead of the host named in the endpoint URL.
						uri.Host = configuration.NetworkInterface;
					}
				}

				EndpointDescriptionCollection descriptions = null;

				if (!endpoints.TryGetValue(uri.Uri, out descriptions))
				{
					endpoints[uri.Uri] = descriptions = new EndpointDescriptionCollection();
				}

				descriptions.Add(endpoint);
			}

			// nothing to do.
			if (endpoints.Count == 0)
			{
				return null;
			}

			// create the listeners.
			foreach (KeyValuePair<Uri, EndpointDescriptionCollection> current in endpoints)
			{
				StatusCode error = StatusCodes.Good;
				EndpointDescriptionCollection descriptions = current.Value;
				
				try
				{
					TransportListenerSettings settings = new TransportListenerSettings();
					settings.Descriptions = descriptions;
					// The default configuration is cloned so that a per-endpoint MaxChannelCount
					// does not change the shared default.
					settings.Configuration = (EndpointConfiguration)application.DefaultEndpointConfiguration.Clone();
					settings.CertificateValidator = application.CertificateValidator;
					settings.NamespaceUris = this.MessageContext.NamespaceUris;
					settings.Factory = this.MessageContext.Factory;

					ICertificate serverCertificate = application.ApplicationCertificate;
					// Per-endpoint settings are read from the first description in the group only,
					// so every description sharing a URL is configured as the first one is.
					NormeTra.UaSchema.EndpointConfiguration configuration = descriptions[0].UserData as NormeTra.UaSchema.EndpointConfiguration;

					if (configuration != null)
					{
						// get a custom server certificate.
						if (configuration.Certificate != null)
						{
							serverCertificate = configuration.Certificate;
						}

						// check if the server supports custom certificate validation.
						settings.CertificateValidator = configuration.CertificateValidator;

						// look for custom configurations.
						if (configuration.MaxSecureChannelCount > 0)
						{
							settings.Configuration.MaxChannelCount = (int)configuration.MaxSecureChannelCount;
						}
					}

					// set the certificate used for server authentication.
					if (serverCertificate != null)
					{
						settings.ServerCertificate = serverCertificate.InternalCertificate;
					}

					// add a custom certificate chain if provided
					byte[] serverCertificateChain = descriptions[0].ServerCertificate;

					if (serverCertificateChain != null)
					{
						// The chain is reset first, so when chains are disabled or the blob does
						// not load, no stale chain is sent.
						settings.ServerCertificateChain = null;

						// include the chain unless disabled.
						if (configuration == null || !configuration.DisableIncludeChains)
						{
							ICertificate[] certChain = SecurityUtils.LoadCertificateChain(serverCertificateChain);

							if (certChain != null)
							{
								List<System.Security.Cryptography.X509Certificates.X509Certificate2> serverCertChain = new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

								foreach (ICertificate cert in certChain)
								{
									serverCertChain.Add(cert.InternalCertificate);
								}

								settings.ServerCertificateChain = serverCertChain.ToArray();
							}
						}
					}

					ITransportListener listener = new UaTcpChannelListener(m_threadPool);
					
					listener.Open(current.Key, settings, GetEndpointInstance(this));

					m_listeners.Add(listener);
				}
				catch (Exception e)
				{
					error = new StatusCode(e);
				}
								
				// assign error to all endpoints.
				foreach (EndpointDescription endpoint in descriptions)
				{
					// Every description in the group gets the same status, Good or the error from
					// opening the shared listener.
					application.SetEndpointStatus(endpoint, error);
				}
			}

			// Listeners are added to m_listeners inside the loop, so null is returned and
			// InitializeServices adds nothing a second time.
			return null;
		}

		// Creates a HTTP/SSL transport listener for the all of the HTTPS endpoints.
		protected ITransportListener CreateHttpsListener(ApplicationInstance application)
		{
			Dictionary<Uri, EndpointDescriptionCollection> endpoints = new Dictionary<Uri, EndpointDescriptionCollection>();

			// group the endpoints.
			foreach (EndpointDescription endpoint in application.Endpoints)
			{
				if (endpoint.TransportProfileUri != "http://opcfoundation.org/UA-Profile/Transport/https-uabinary" && endpoint.TransportProfileUri != "http://opcfoundation.org/UA-Profile/Transport/https-uasoapxml")
				{
					continue;
				}

				UriBuilder uri = new UriBuilder(endpoint.EndpointUrl);
				NormeTra.UaSchema.EndpointConfiguration configuration = endpoint.UserData as NormeTra.UaSchema.EndpointConfiguration;

				if (configuration != null)
				{
					if (!String.IsNullOrEmpty(configuration.NetworkInterface))
					{
						uri.Host = configuration.NetworkInterface;
					}
				}

				EndpointDescriptionCollection descriptions = null;

				if (!endpoints.TryGetValue(uri.Uri, out descriptions))
				{
					endpoints[uri.Uri] = descriptions = new EndpointDescriptionCollection();
				}

				descriptions.Add(endpoint);
			}

			// nothing to do.
			if (endpoints.Count == 0)
			{
				return null;
			}

			// The SSL certificate bindings are read once and checked for each HTTPS address before
			// a listener is opened there.
			List<SslCertificateBinding> sslBindings = HttpAccessRule.GetSslCertificateBindings();

			// create the listeners.
			foreach (KeyValuePair<Uri, EndpointDescriptionCollection> current in endpoints)
			{
				StatusCode error = StatusCodes.Good;
				EndpointDescriptionCollection descriptions = current.Value;

				try
				{
					TransportListenerSettings settings = new TransportListenerSettings();
					settings.Descriptions = descriptions;
					settings.Configuration = (EndpointConfiguration)application.DefaultEndpointConfiguration.Clone();
					settings.CertificateValidator = application.CertificateValidator;
					settings.NamespaceUris = this.MessageContext.NamespaceUris;
					settings.Factory = this.MessageContext.Factory;

					ICertificate serverCertificate = application.ApplicationCertificate;
					NormeTra.UaSchema.EndpointConfiguration configuration = descriptions[0].UserData as NormeTra.UaSchema.EndpointConfiguration;

					if (configuration != null)
					{
						// get a custom server certificate.
						if (configuration.Certificate != null)
						{
							serverCertificate = configuration.Certificate;
						}

						// check if the server supports custom certificate validation.
						settings.CertificateValidator = configuration.CertificateValidator;

						// look for custom configurations.
						if (configuration.MaxSecureChannelCount > 0)
						{
							settings.Configuration.MaxChannelCount = (int)configuration.MaxSecureChannelCount;
						}
					}

					// set the certificate used for server authentication.
					if (serverCertificate != null)
					{
						settings.ServerCertificate = serverCertificate.InternalCertificate;
					}

					// add a custom certificate chain if provided
					byte[] serverCertificateChain = descriptions[0].ServerCertificate;

					if (serverCertificateChain != null)
					{
						settings.ServerCertificateChain = null;

						// include the chain unless disabled.
						if (configuration == null || !configuration.DisableIncludeChains)
						{
							ICertificate[] certChain = SecurityUtils.LoadCertificateChain(serverCertificateChain);

							if (certChain != null)
							{
								List<System.Security.Cryptography.X509Certificates.X509Certificate2> serverCertChain = new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

								foreach (ICertificate cert in certChain)
								{
									serverCertChain.Add(cert.InternalCertificate);
								}

								settings.ServerCertificateChain = serverCertChain.ToArray();
							}
						}
					}

					// A listener is opened only if a certificate binding exists for the address;
					// otherwise the binding check's status is stored on the endpoints.
					error = HttpAccessRule.CheckForHttpsCertificate(sslBindings, current.Key);

					if (error.IsGood())
					{
						ITransportListener listener = new UaHttpsChannelListener();
						listener.Open(current.Key, settings, GetEndpointInstance(this));
						m_listeners.Add(listener);
					}
				}
				catch (Exception e)
				{
					error = new StatusCode(e);
				}
								
				// assign error to all endpoints.
				foreach (EndpointDescription endpoint in descriptions)
				{
					application.SetEndpointStatus(endpoint, error);
				}
			}

			return null;
		}
		#endregion
		
		#region Protected Methods
		// checks that all fields in the request header are valid.
		protected virtual void ValidateRequest(RequestHeader requestHeader)
		{
			if (requestHeader == null) throw new StatusException(StatusCodes.BadRequestHeaderInvalid);
		}
		
		// create a response header.
		protected virtual ResponseHeader CreateResponse(RequestHeader requestHeader, uint statusCode)
		{
			// check for fault condition.
			if (StatusCode.IsBad(statusCode)) throw new StatusException(statusCode);
			
			// RequestHandle is copied so the client can match the response to its request; a bad
			// status throws before the header is built.
			return new ResponseHeader()
			{
				Timestamp = DateTime.UtcNow,
				RequestHandle = requestHeader.RequestHandle
			};
		}

		// called when the configuration is changed.
		protected virtual void OnUpdateConfiguration(ApplicationInstance configuration)
		{
		}
		
		// Called when the server is starting.
		protected virtual void OnServerStarting(ApplicationInstance configuration)
		{
		}
		
		// initializes the service host.
		protected virtual List<StatusCode> InitializeServices(ApplicationInstance application)
		{
			List<StatusCode> errors = new List<StatusCode>();
			// This replaces m_hosts with a new list. The SOAP hosts are created first, then the UA
			// TCP and HTTPS listeners.
			m_hosts = CreateServiceHosts(application);

			// initialize the uatcp listener.
			ITransportListener listener = CreateUaTcpListener(application);

			if (listener != null)
			{
				m_listeners.Add(listener);
			}

			// initialize the https listener.
			listener = CreateHttpsListener(application);

			if (listener != null)
			{
				m_listeners.Add(listener);
			}

			return errors;
		}

		// starts any additional application logic.
		protected virtual void StartApplication(ApplicationInstance configuration)
		{
		}
		
		// called immediately before closing all endpoints.
		protected virtual void OnServerStopping()
		{
		}

		// processes the incoming request.
		protected virtual void ProcessRequest(IEndpointIncomingRequest request)
		{
			request.CallSynchronously();
		}

		// Ensures the output is a valid host name ignoring aliases and loop-back addresses.
		protected string NormalizeHostname(string hostname)
		{
			string hostName = Dns.GetHostName();

			// the local computer name is always valid.
			if (SecurityUtils.AreDomainsEqual(hostname, "localhost"))
			{
				return hostName.ToUpper();
			}

			IPAddress ipAddress = null;

			// a loopback address is always valid.
			if (IPAddress.TryParse(hostname, out ipAddress))
			{
				if (IPAddress.IsLoopback(ipAddress))
				{
					return hostName.ToUpper();
				}

				// An address bound to one of this machine's interfaces also counts as local.
				foreach (IPAddress current in Dns.GetHostAddresses(Dns.GetHostName()))
				{
					if (current.Equals(ipAddress))
					{
						return hostName.ToUpper();
					}
				}

				// assume an external IP address is always valid.
				return hostname.ToUpper();
			}

			// validate the host name against the alias list.
			IPHostEntry host = Dns.GetHostEntry(hostName);

			// The aliases are looked up for this machine's own name, not for the name that was
			// passed in.
			for (int ii = 0; ii < host.Aliases.Length; ii++)
			{
				if (SecurityUtils.AreDomainsEqual(hostname, host.Aliases[ii]))
				{
					return hostName.ToUpper();
				}
			}
			
			return hostname.ToUpper();
		}
		
		/// <summary>
		/// Appends the discovery path to a SOAP/WS discovery URL if it is missing.
		/// </summary>
		/// <param name="clientUrl">URL supplied by the client.</param>
		/// <param name="discoveryUrl">The discovery URL to check.</param>
		/// <returns>Returns the revised discovery URL.</returns>
		private string GetDiscoveryUrl(Uri clientUrl, string discoveryUrl)
		{
			string discoveryURL = discoveryUrl;

			if (discoveryURL == "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml" ||
				discoveryURL == "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml-uabinary")
			{
				if ( !(discoveryURL.EndsWith("discovery") || discoveryURL.EndsWith("discovery/")) )
				{
					discoveryURL += "/discovery";
				}
			}
			return discoveryURL;
		}

		/// <summary>
		/// Gets the discovery descriptions for the application within the current context.
		/// </summary>        
		protected ApplicationDescription GetApplicationDescription(Uri clientUrl, ApplicationDescription description, LocalizedText applicationName)
		{
			ApplicationLicenseManager.CheckProductUri(description);

			// With a client URL, scheme stays true only if some discovery URL matches both the
			// client's scheme and port. When none matches, only URLs with the client's scheme are
			// returned.
			bool scheme = true;

			if (clientUrl != null)
			{
				scheme = false;

				foreach (string discoveryUrl in description.DiscoveryUrls)
				{
					if (Uri.IsWellFormedUriString(discoveryUrl, UriKind.Absolute))
					{
						Uri remoteUri = new Uri(discoveryUrl);

						if (remoteUri.Scheme == clientUrl.Scheme && remoteUri.Port == clientUrl.Port)
						{
							scheme = true;
							break;
						}
					}
				}
			}

			string hostName = Dns.GetHostName().ToUpperInvariant();

			StringCollection discoveryUrls = new StringCollection();

			foreach (string discoveryUrl in description.DiscoveryUrls)
			{
				// check for invalid url.
				if (!Uri.IsWellFormedUriString(discoveryUrl, UriKind.Absolute))
				{
					continue;
				}

				UriBuilder uri = new UriBuilder(discoveryUrl);

				// do not return URLs of a different protocol
				if (!scheme && clientUrl != null && uri.Scheme != clientUrl.Scheme)
				{
					continue;
				}

				// replace 'localhost' with the name used by the client. 
				if (clientUrl != null)
				{
					// The host is rewritten only for localhost or this machine's own name, so the
					// client gets back the address it used to reach the server.
					if (uri.Host == "localhost" || uri.Host.ToUpperInvariant() == hostName)
					{
						uri.Host = clientUrl.Host;
					}
				}

				discoveryUrls.Add(uri.ToString());
			}
			
			ApplicationDescription result = new ApplicationDescription();
			
			result.ApplicationName = applicationName;
			result.ApplicationUri  = description.ApplicationUri;
			result.ApplicationType = description.ApplicationType;
			result.ProductUri = description.ProductUri;
			result.GatewayServerUri = description.DiscoveryProfileUri;
			result.DiscoveryUrls = discoveryUrls;
			
			// The name assigned above is assigned again only when it is not null or empty, which
			// leaves the same value either way.
			if (!LocalizedText.IsNullOrEmpty(applicationName))
			{	
				result.ApplicationName = applicationName;
			}

			return result;
		}
		
		// Gets the endpoint descriptions.
		protected EndpointDescriptionCollection GetEndpointDescriptions(Uri clientUrl, ApplicationDescription application)
		{
			// This uses the same scheme and port rule as the discovery URLs, and the result is
			// built from the configured endpoints, not from the application argument.
			bool scheme = true;

			if (clientUrl != null)
			{
				scheme = false;

				foreach (EndpointDescription endpoint in this.Application.Endpoints)
				{
					if (Uri.IsWellFormedUriString(endpoint.EndpointUrl, UriKind.Absolute))
					{
						Uri remoteUri = new Uri(endpoint.EndpointUrl);

						if (remoteUri.Scheme == clientUrl.Scheme && remoteUri.Port == clientUrl.Port)
						{
							scheme = true;
							break;
						}
					}
				}
			}

			string hostName = Dns.GetHostName().ToUpperInvariant();
			// fill in the endpoints from the application description.
			EndpointDescriptionCollection endpoints = new EndpointDescriptionCollection();
			
			foreach (EndpointDescription endpoint in this.Application.Endpoints)
			{
				// check for invalid url.
				if (!Uri.IsWellFormedUriString(endpoint.EndpointUrl, UriKind.Absolute))
				{
					continue;
				}

				UriBuilder uri = new UriBuilder(endpoint.EndpointUrl);

				// do not return URLs of a different protocol
				if (!scheme && clientUrl != null && uri.Scheme != clientUrl.Scheme)
				{
					continue;
				}

				// replace 'localhost' with the name used by the client. 
				if (clientUrl != null)
				{
					if (uri.Host == "localhost" || uri.Host.ToUpperInvariant() == hostName)
					{
						uri.Host = clientUrl.Host;
					}
				}

				// A new description is built rather than the configured one being changed, so the
				// host rewrite for one client never alters the stored endpoint.
				EndpointDescription result = new EndpointDescription();
						
				result.EndpointUrl = uri.ToString();
				result.SecurityLevel = endpoint.SecurityLevel;
				result.SecurityMode = endpoint.SecurityMode;
				result.SecurityPolicyUri = endpoint.SecurityPolicyUri;
				result.ServerCertificate = endpoint.ServerCertificate;
				result.TransportProfileUri = endpoint.TransportProfileUri;
				result.UserIdentityTokens = endpoint.UserIdentityTokens;
				result.Server = endpoint.Server;
				
				endpoints.Add(result);
			}
			return endpoints;
		}		
				
		private void OnProcessRequest(object request, StatusCode error)
		{
			try
			{
				IEndpointIncomingRequest incomingRequest = request as IEndpointIncomingRequest;
				
				// check for fatal error.
				if (StatusCode.IsBad(error))
				{ 
					// A bad error from the pool means the request never reached a worker; the
					// request is still completed so the caller gets a response.
					incomingRequest.OperationCompleted(null, StatusCodes.BadOutOfMemory); 
					return;
				}
				
				ProcessRequest(incomingRequest);
			}
			catch(Exception e)
			{
				// unexpected error processing request.
				TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error processing incoming request.");
			}
		}
		#endregion
		
		#region Private Members
		private MessageContext m_messageContext;
		private StatusCode m_serverError;
		private ApplicationInstance m_application;
		private List<ServiceHost> m_hosts;
		private List<ITransportListener> m_listeners;
		private ApplicationThreadPool m_threadPool;
		[System.Security.SecurityCritical]
		private ApplicationLicense xxx = new ApplicationLicense();
		/// <summary>
		/// This is refreshed when each session is created and read on every request.
		/// </summary>
		private ApplicationLicense m_license;
		#endregion
		
		#endregion
		}
	}
