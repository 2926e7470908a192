using System.IO;
using Galdabex.Uranus.Framework.Environment;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Logger;

namespace Galdabex.Uranus.Framework.Security
{
  /// <summary>
  /// Wrapper sur l'outil certmgr.exe
  /// </summary>
  internal static class CertMgrWrapper
  {
    private const string CERTMGR_FOLDER = "CertMgr";
    private const string CERTMGR_EXECUTABLE_NAME = "certmgr.exe";

    /// <summary>
    /// Built on every access from the application system folder, giving &lt;system
    /// folder&gt;\CertMgr\certmgr.exe.
    /// </summary>
    private static string CertMgrExecutableFullFileName
    {
      get
      {
        return Path.Combine(UranusEnvironment.GetApplicationSystemFolder(), CERTMGR_FOLDER, CERTMGR_EXECUTABLE_NAME);
      }
    }


    /// <summary>
    /// Import dans la banque une liste CRL.
    /// </summary>
    /// <param name="bank">Portée (banque).</param>
    /// <param name="certificateRevocationListFullFileName">Nom absolu de fichier de liste de révocation de certificat.</param>
    /// <returns>true si l'import est réussi, sinon false</returns>
    internal static bool ImportCertificateRevocationList(CertificateBank bank, string certificateRevocationListFullFileName)
    {
      bool operationSuccessStatus = false;

      // A missing CRL file is logged as a warning and returns false; certmgr is never launched for
      // it.
      if (!File.Exists(certificateRevocationListFullFileName))
      {
        string message = string.Format("Liste CRL inexistante ({0})", certificateRevocationListFullFileName);
        Log.Write("ImportCertificateRevocationList()", message, Severity.Warning);
      }
      else
      {
        string destinationStoreName = CertMgrWrapper.GetDestinationStoreName(bank);
        // An empty store name marks an unsupported bank. The method then returns false without
        // launching certmgr.
        if (!string.IsNullOrEmpty(destinationStoreName))
        {
          // commande certmgr -add <crlFile> -crl -s -r currentUser/localMachine root
          string commandArguments = string.Format("-add \"{0}\" -crl -s -r {1} root", certificateRevocationListFullFileName, destinationStoreName);
          // The quotes keep a CRL path containing spaces as a single argument. certmgr runs in the
          // program temp folder, and its launch result becomes the return value.
          operationSuccessStatus = ProcessLauncher.ProcessAction(UranusEnvironment.GetApplicationProgramTempFolder(), CertMgrWrapper.CertMgrExecutableFullFileName, commandArguments);
        }
      }

      return operationSuccessStatus;
    }

    /// <summary>
    /// Retourne le nom de la banque correspondante pour certmgr.
    /// </summary>
    /// <param name="bank">Portée (banque).</param>
    /// <returns>Nom de la banque correspondante pour certmgr.</returns>
    private static string GetDestinationStoreName(CertificateBank bank)
    {
      // An empty string is the "unsupported bank" signal the caller tests for. That case is logged
      // only at Debug level.
      string destinationStoreName = "";

      switch (bank)
      {
        case CertificateBank.CurrentUser:
          destinationStoreName = "currentUser";
          break;

        case CertificateBank.LocalMachine:
          destinationStoreName = "localMachine";
          break;

        default:
          string message = string.Format("banque non gérée ({0})", bank);
          Log.Write("GetDestinationStoreName()", message, Severity.Debug);
          break;
      }


      return destinationStoreName;
    }


  } // fin :  CertMgrWrapper

} // Fin : Namespace
