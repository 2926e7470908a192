/*
 * Sets up outgoing HTTPS links for a client. It picks a client certificate from a certificate
 * bank, records the thumbprint of that certificate's root authority, and sets up HTTP handlers so
 * they present the certificate and check the server's. A caller first calls SetClientCertificate,
 * which fills the per-instance ClientCertificate and the static RootThumbprint, then calls
 * SetConnection for each handler. The static validation callbacks attached there read
 * RootThumbprint when a server certificate arrives. Process-wide ServicePointManager settings are
 * applied once, on the first SetConnection call, and RemoveConnection shortens the life of an
 * address's service point.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Logger;
using Galdabex.Uranus.Framework.TlsCallback;

namespace Galdabex.Uranus.Framework.Security
{
  /// <summary>
  /// Utilitaire pour le client.
  /// Gère en particulier les échanges TLS/SSL.
  /// </summary>
  public class ClientLinkManager
  {
    /// <summary>
    /// Matched without regard to case against startCommonName in SetConnection; followed by a dot,
    /// it becomes the expected start of the server name in the product callback.
    /// </summary>
    public const string PRODUCT_COMMON_NAME_ROOT = "product";

    /// <summary>
    /// Tested only after the product prefix fails to match; followed by a dot, it becomes the
    /// expected start of the server name in the management callback.
    /// </summary>
    public const string MANAGEMENT_COMMON_NAME_ROOT = "mngt";

    /// <summary>
    /// Durée maximale (Ms) de maintie de l'ICachedServicePoints (s'il n'est pas utilisé).
    /// Ne se traduit pas forcément par une fermeture effective de celui-ci.
    /// </summary>
    private const int SERVICE_POINT_MAXIMUM_IDLE_TIME = 30 * 1000; // 30 s

    /// <summary>
    /// Nombre maximum de points de accès au service (s'il y en a un nombre trop 
    /// important utilisant tous les sockets du système d'exploitation).
    /// </summary>
    private const int MAXIMUM_SERVICE_POINT = 0; // pas de limite

    /// <summary>
    /// Nombre maximum de connexions (points de accès au service).
    /// Le but est de gérer une file d'attente ordonnées des requêtes.
    /// Il est nécessaire car le nombre de socket disponible est limité par le système d'exploitation. 
    /// </summary>
    private const int DEFAULT_CONNECTION_LIMIT = 2;

    /// <summary>
    /// Type de protocole de sécurité utilisé.
    /// </summary>
    private const System.Net.SecurityProtocolType SECURITY_PROTOCOL_TYPE = System.Net.SecurityProtocolType.SystemDefault; // initialisation valide par défaut

    /// <summary>
    /// Static, so the first SetConnection call on any instance applies the global settings and
    /// later calls skip them.
    /// </summary>
    private static bool IsInitialized { get; set; }                                                                                   

    /// <summary>
    /// Certificate given to handlers by SetConnection; null until a lookup succeeds, and set back
    /// to null at the start of every lookup.
    /// </summary>
    private X509Certificate2 ClientCertificate { get; set; }

    /// <summary>
    /// Static so the static validation callbacks can read it, which means it holds the root of the
    /// last certificate set by any instance; it is empty after a failed lookup or when no root was
    /// found.
    /// </summary>
    private static string RootThumbprint { get; set; }

    /// <summary>
    /// Initialise le gestionnaire des points d'accès.
    /// </summary>
    private static void Initialize()
    {
            // These settings belong to the whole process and affect every later request, not only
            // those made through this class; with a limit of 2, a third concurrent request to the
            // same host waits in the queue.
            System.Net.ServicePointManager.DefaultConnectionLimit = ClientLinkManager.DEFAULT_CONNECTION_LIMIT;
            System.Net.ServicePointManager.MaxServicePoints = ClientLinkManager.MAXIMUM_SERVICE_POINT;
            System.Net.ServicePointManager.MaxServicePointIdleTime = ClientLinkManager.SERVICE_POINT_MAXIMUM_IDLE_TIME;
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            System.Net.ServicePointManager.Expect100Continue = true;
            // Also global, so revocation lists are checked for all TLS links in the process,
            // whatever chain policy is used below.
            System.Net.ServicePointManager.CheckCertificateRevocationList = true;

            IsInitialized = true;
      
    }

    /// <summary>
    /// Supprime le certificat client (serveur SSL).
    /// </summary>
    public void RemoveClientCertificate()
    {
      // Only drops the reference; handlers that already hold the certificate keep it until
      // SetConnection is called on them again.
      ClientCertificate = null;
    }
    

    /// <summary>
    /// Positionne le certificat client (serveur SSL).
    /// </summary>
    public bool SetClientCertificate(CertificateBank bank, string clientCommonName)
    {
      // An empty field value goes with the common name, so the helper takes its common name
      // branch.
      return LocalSetClientCertificate(bank, clientCommonName, CertificateManager.FieldType.SubjectName, "");
    }

    /// <summary>
    /// Positionne le certificat client (serveur SSL).
    /// </summary>
    public bool SetClientCertificate(CertificateBank bank, CertificateManager.FieldType fieldType, string fieldValue)
    {
      // An empty common name forces the helper into its field type and value branch.
      return LocalSetClientCertificate(bank, "", fieldType, fieldValue);
    }

    /// <summary>
    /// Positionne le certificat client (serveur SSL).
    /// </summary>
    private bool LocalSetClientCertificate(CertificateBank bank, string clientCommonName, CertificateManager.FieldType fieldType, string fieldValue)
    {
      bool returnValue = true;

      // Both results are cleared first, so a failed lookup never leaves a certificate or root
      // thumbprint from an earlier call.
      ClientCertificate = null;
      RootThumbprint = string.Empty;

      bool serverCertificateInStore;
      X509Certificate2 applicationCertificate;
      string applicationCertificateResearchCriteria;

      // A non-empty common name wins; fieldType and fieldValue are then ignored.
      if (!string.IsNullOrEmpty(clientCommonName))
      {
        serverCertificateInStore = CertificateManager.IsApplicationCertificateInStore(bank, clientCommonName);
        applicationCertificate = CertificateManager.GetApplicationCertificate(bank, clientCommonName);
        // Criteria text is used only in the log messages below.
        applicationCertificateResearchCriteria = string.Format("ClientCN = {0}", clientCommonName);
      }
      else
      {
        serverCertificateInStore = CertificateManager.IsApplicationCertificateInStore(bank, fieldType, fieldValue);
        applicationCertificate = CertificateManager.GetApplicationCertificate(bank, fieldType, fieldValue);
        applicationCertificateResearchCriteria = string.Format("ClientFieldType={0} / ClientFieldValue={1}", fieldType, fieldValue);
      }

      // Only the presence check decides success; the certificate returned by
      // GetApplicationCertificate is stored as it is.
      if (serverCertificateInStore)
      {

        // The chain is built only to log its elements: the result of Build is not read, and
        // nothing in the chain changes what is stored or returned.
        X509Chain chain = new X509Chain();

        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;    // test de toute la chaine
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;           // mode de controle CRL
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;


        ClientCertificate = applicationCertificate;

        chain.Build(ClientCertificate);
        // Counts the certificates found from the leaf upward, e.g. 3 for leaf, intermediate and
        // root.
        int chainSize = chain.ChainElements.Count;

        string message = string.Format("Client chain check : {0} / ChainSize={1}", applicationCertificateResearchCriteria, chainSize);

        Log.Write("LocalSetClientCertificate()", message, Severity.Information);

        message = string.Format("Certificate : Thumbprint={5} / SerialNumber={0} / Subject={1} / Issuer={2} / NotBefore={3} / NotAfter={4}",
                                  ClientCertificate.SerialNumber,
                                  ClientCertificate.Subject,
                                  ClientCertificate.Issuer,
                                  ClientCertificate.NotBefore,
                                  ClientCertificate.NotAfter,
                                  ClientCertificate.Thumbprint);

        Log.Write("LocalSetClientCertificate()", message, Severity.Information);

        foreach (X509ChainElement chainElement in chain.ChainElements)
        {

          // Starts with a dash and appends "+" plus the status name for each problem, so a clean
          // element logs "-" and one with two problems logs something like
          // "-+NotTimeValid+UntrustedRoot".
          string chainStatus = "-";

          foreach (X509ChainStatus x509ChainStatus in chainElement.ChainElementStatus)
          {
            chainStatus += "+" + x509ChainStatus.Status.ToString();
          }

          message = string.Format("Chain : Thumbprint={6} / SerialNumber={0} / Subject={1} / Issuer={2} / NotBefore={3} / NotAfter={4} / Status={5}",
                                    chainElement.Certificate.SerialNumber,
                                    chainElement.Certificate.Subject,
                                    chainElement.Certificate.Issuer,
                                    chainElement.Certificate.NotBefore,
                                    chainElement.Certificate.NotAfter,
                                    chainStatus,
                                    chainElement.Certificate.Thumbprint);

          Log.Write("LocalSetClientCertificate()", message, Severity.Information);
        }

        // Empreinte du certificat racine associé au certificat applicatif
        string rootCertificateThumbprint = CertificateManager.GetCertificateAuthorityFieldValue(bank,
                                                                                                CertificateManager.StoreType.Personnal,
                                                                                                CertificateManager.FieldType.Thumbprint, applicationCertificate.Thumbprint,
                                                                                                CertificateManager.FieldType.Thumbprint,
                                                                                                true);

        // The thumbprint becomes the root that later server checks run against; when none is found
        // the certificate is still kept and the method still returns true.
        if (!string.IsNullOrEmpty(rootCertificateThumbprint))
        {
          RootThumbprint = rootCertificateThumbprint;
          message = string.Format("Empreinte Root CA client = {0}", RootThumbprint);
          Log.Write("LocalSetClientCertificate()", message, Severity.Debug);
        }
        else
        {
          message = string.Format("Root CA absente");
          Log.Write("LocalSetClientCertificate()", message, Severity.Information);
          RootThumbprint = "";
        }
      }
      else
      {
        // The only path that returns false; ClientCertificate stays null and RootThumbprint stays
        // empty, as cleared at the start.
        string message = string.Format("Aucun certificat (client SSL) d'application présent en banque ({0})", applicationCertificateResearchCriteria);
        Log.Write("LocalSetClientCertificate()", message, Severity.Warning);
        returnValue = false;
      }

      return returnValue;
    }


    /// <summary>
    /// Etablit les (éventuelles) connexions aux serveurs définis par l'attribut address.
    /// Met en place toutes les primitives d'échanges sécurisées (TLS/SSL) avec les certificats internes au poste.
    /// </summary>
    /// <param name="startCommonName">Chaine de caractère précisant le premier mot du certificat attendu ("product" ou "mngt")</param>
    /// <param name="address">URI de la cible de connexion</param>
    public void SetConnection(Uri address, WebRequestHandler webRequestHandler, string startCommonName = "")
    {
      // Global settings are applied on the first call from any instance.
      if (!IsInitialized)
      {
        Initialize();
      }

      // Both branches set the same value, so the scheme does not change the outcome; SystemDefault
      // leaves the choice of TLS version to the operating system.
      if (address.Scheme.ToUpperInvariant() == Uri.UriSchemeHttp.ToUpperInvariant())
      {
        System.Net.ServicePointManager.SecurityProtocol = ClientLinkManager.SECURITY_PROTOCOL_TYPE;
      }
      else
      {
        System.Net.ServicePointManager.SecurityProtocol = ClientLinkManager.SECURITY_PROTOCOL_TYPE;
      }

      // In Manual mode only the certificates in ClientCertificates are sent; clearing first means
      // that reusing a handler replaces a certificate from an earlier call instead of adding to
      // it.
      webRequestHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
      webRequestHandler.ClientCertificates.Clear();

      if (ClientCertificate != null)
      {
        webRequestHandler.ClientCertificates.Add(ClientCertificate);
      }

      // Substring test without regard to case, with product tested first, so a name containing
      // both, e.g. "mngt-product", gets the product callback; any other value, including the
      // default empty string, gets the empty-name callback. Callbacks are added with +=, so each
      // call on the same handler chains one more.
      if (startCommonName.ToUpper().Contains(ClientLinkManager.PRODUCT_COMMON_NAME_ROOT.ToUpper()))
      {
        webRequestHandler.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ProductServerCertificateValidationCallbackHandler);
      }
      else if (startCommonName.ToUpper().Contains(ClientLinkManager.MANAGEMENT_COMMON_NAME_ROOT.ToUpper()))
      {
        webRequestHandler.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ManagementServerCertificateValidationCallbackHandler);
      }
      else
      {
        webRequestHandler.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(EmptyServerCertificateValidationCallbackHandler);
      }


      // Creates or fetches the service point for the address so that it takes the global limits
      // set above; the returned object is not kept.
      System.Net.ServicePointManager.FindServicePoint(address);

    }


    /// <summary>
    /// Etablit les (éventuelles) connexions aux serveurs définis par l'attribut address.
    /// Met en place toutes les primitives d'échanges sécurisées (TLS/SSL) avec les certificats internes au poste.
    /// </summary>
    /// <param name="address">URI de la cible de connexion</param>
    public void SetConnection(Uri address, HttpClientHandler httpRequestHandler)
    {
      // Same steps as the WebRequestHandler overload, except that no server certificate callback
      // is attached.
      if (!IsInitialized)
      {
        Initialize();
      }

      if (address.Scheme.ToUpperInvariant() == Uri.UriSchemeHttp.ToUpperInvariant())
      {
        System.Net.ServicePointManager.SecurityProtocol = ClientLinkManager.SECURITY_PROTOCOL_TYPE;
      }
      else
      {
        System.Net.ServicePointManager.SecurityProtocol = ClientLinkManager.SECURITY_PROTOCOL_TYPE;
      }

      // Manual mode plus Clear means that only ClientCertificate, if one is set, is offered to the
      // server.
      httpRequestHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
      httpRequestHandler.ClientCertificates.Clear();

      if (ClientCertificate != null)
      {
        httpRequestHandler.ClientCertificates.Add(ClientCertificate);
      }


      System.Net.ServicePointManager.FindServicePoint(address);

    }
  

    /// <summary>
    /// Supprime les ressources associées.
    /// </summary>
    public void RemoveConnection(Uri address)
    {
      // A zero lease timeout closes each connection after it serves a request, and a zero idle
      // time drops idle connections at once, instead of after the 30 s set in Initialize.
      System.Net.ServicePoint servicePoint = System.Net.ServicePointManager.FindServicePoint(address);
      servicePoint.ConnectionLeaseTimeout = 0;
      servicePoint.MaxIdleTime = 0;
    }

    /// <summary>
    /// Validation callback de sécurité standard.
    /// Utilisée uniquement pour des problèmes d'administration (Web-Serveur inaccessible).
    /// Ne pas utiliser dans un contexte de production.
    /// Le point d'entrée dépend de l'utilisation ou non d'un proxy.
    /// </summary>
    /// <param name="sender">Paramètres de validation du certificat</param>
    /// <returns>Résultat de la validation</returns>
    public static bool EmptyServerCertificateValidationCallbackHandler(object sender, X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      // Passes an empty expected name start and SslPolicyErrors.None in place of the received
      // errors, so the result rests only on the checks made by CertificateValidationCallback;
      // sender is not used.
      return ServerCertificateValidationCallbackHandler(string.Empty, serverCertificate, chain, SslPolicyErrors.None);
    }


    /// <summary>
    /// Validation callback standard vérifiant les paramètres de validation
    /// du certificat par rapport à ce que nous espérons.
    /// Le point d'entrée dépend de l'utilisation ou non d'un proxy.
    /// </summary>
    /// <param name="sender">Paramètres de validation du certificat</param>
    /// <returns>Résultat de la validation</returns>
    public static bool ProductServerCertificateValidationCallbackHandler(object sender, X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      // Expects the server name to start with "product."; as in the empty-name handler, the
      // received policy errors are replaced by None.
      return ServerCertificateValidationCallbackHandler(string.Format("{0}.", ClientLinkManager.PRODUCT_COMMON_NAME_ROOT), serverCertificate, chain, SslPolicyErrors.None);
    }


    /// <summary>
    /// Validation callback standard vérifiant les paramètres de validation
    /// du certificat par rapport à ce que nous espérons.
    /// Le point d'entrée dépend de l'utilisation ou non d'un proxy.
    /// </summary>
    /// <param name="sender">Paramètres de validation du certificat</param>
    /// <returns>Résultat de la validation</returns>
    public static bool ManagementServerCertificateValidationCallbackHandler(object sender, X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      // Unlike the other two handlers, forwards the policy errors received from the TLS layer, and
      // expects names starting with "mngt.".
      return ServerCertificateValidationCallbackHandler(string.Format("{0}.", ClientLinkManager.MANAGEMENT_COMMON_NAME_ROOT), serverCertificate, chain, sslPolicyErrors);
    }


    /// <summary>
    /// Gestionnaire de callback d'authentification de site.
    /// </summary>
    private static bool ServerCertificateValidationCallbackHandler(string startCommonName, X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {

      string validationStatus;
      string errorMessage;


      // A new validator is made for each handshake; along with the expected name start it receives
      // the static RootThumbprint, so the server is checked against the root found for the client
      // certificate.
      CertificateValidationCallback certificateValidationCallback = new CertificateValidationCallback();

      if (!certificateValidationCallback.ServerCertificateValidation(serverCertificate, chain, sslPolicyErrors,
                                                                      startCommonName, RootThumbprint,
                                                                      string.Empty, X509KeyUsageFlags.DigitalSignature,
                                                                      false,
                                                                      out validationStatus, out errorMessage))
      {
        // A failed check with no message still logs a warning, with the text "Unknown error".
        if (string.IsNullOrEmpty(errorMessage))
        {
          errorMessage = "Unknown error";
        }

        Log.Write("ServerCertificateValidationCallbackHandler()", errorMessage, Severity.Warning);

        return false;
      }
      else
      {
        // A passing check may still carry a message, which is logged at information level.
        if (!string.IsNullOrEmpty(errorMessage))
        {
          Log.Write("ServerCertificateValidationCallbackHandler()", errorMessage, Severity.Information);
        }

        return true;
      }       

    }


  }

}
