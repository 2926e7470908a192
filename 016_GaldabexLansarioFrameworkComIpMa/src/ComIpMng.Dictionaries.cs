/*
 * Validates the certificate a product presents during TLS setup and keeps two per-address tables,
 * one of TCP clients and one of 16-bit transaction ids, each guarded by its own lock. The
 * certificate handler passes the check to an external validator, using a fixed common-name prefix
 * and the digital-signature key usage, and logs the validator's message when it rejects the
 * certificate. The add and remove helpers for each table hold that table's lock around both the
 * key check and the change. This keeps a lookup followed by a write from interleaving with another
 * thread's change to the same table.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Uranus.Framework.TlsCallback;

#endregion

namespace Galdabex.Lansario.Framework.ComIpManager
{
    /// <summary>
    /// Class qui permet d'envoyer des commandes et de récupérer des données à travers LACBUS/PC en utilisant le protocole TCP/IP
    /// </summary>
    public partial class ComIpMng
    {
        /// <summary>
        /// Methode appelée pour la verification des certifications d'authentification ISO20 des réponses du produit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serverCertificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private bool ServerCertificateValidationCallbackHandler(object sender, X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Setting both cultures changes the thread that runs this callback, and the change
            // stays on that thread after the handler returns.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");

            CertificateValidationCallback certificateValidationCallbackDTM = new CertificateValidationCallback();
            string commonNameValidation = string.Empty;
            // The expected common-name text is the product root name with a dot appended.
            string commonNameCompare = string.Format("{0}.", PRODUCT_COMMON_NAME_ROOT); // ISO20 Certificates checking: 

            // Besides the chain and the common name, the check requires the DigitalSignature key
            // usage; commonNameValidation receives the validator's message, which is logged only
            // when the result is false.
            bool isCertificateValid = certificateValidationCallbackDTM.ServerCertificateValidation(
                serverCertificate, chain, SslPolicyErrors.None,
                commonNameCompare, string.Empty,
			    X509KeyUsageFlags.DigitalSignature, false, out commonNameValidation);

            if (!isCertificateValid)
            {
                // An empty message is replaced so the log entry always carries some text.
                if (string.IsNullOrEmpty(commonNameValidation))
                {
                    commonNameValidation = "Unknown error";
                }

                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, commonNameValidation, "Equipement", SeverityLevel.Error);
                // Returning false from a server certificate validation callback makes the TLS
                // handshake fail.
                return false;
            }

            return true;
        }

        // Add value to TCPDictionary
        private bool AddTCPDictionary(string plAddress, TcpClient tcpClient)
        {
            // The lock covers both ContainsKey and the write, so two threads adding the same
            // address cannot both take the insert branch.
            lock (m_TCPDictionnaryDicLock)
            {
                try
                {
                    // A duplicate address replaces the stored client and reports false, so true
                    // means only that a new address was inserted; false is also returned when an
                    // exception is caught and logged.
                    if (m_TCPDictionary.ContainsKey(plAddress))
                    {
                        m_TCPDictionary[plAddress] = tcpClient;
                        return false;
                    }
                    else
                    {
                        m_TCPDictionary.Add(plAddress, tcpClient);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\tError adding TCP connection: {0}", e.Message, plAddress), "DebugFile", SeverityLevel.Warning);
                    return false;
                }
            }
        }
        // Remove value from TCPDictionary
        private void RemoveTCPDictionary(string plAddress)
        {
            // Uses the same lock as AddTCPDictionary; removing an address that is absent does
            // nothing and logs nothing.
            lock (m_TCPDictionnaryDicLock)
            {
                try
                {
                    if (m_TCPDictionary.ContainsKey(plAddress))
                    {
                        m_TCPDictionary.Remove(plAddress);
                    }
                }
                catch (Exception e)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Communication\t{1}\tError removing TCP connection: {0}", e.Message, plAddress), "DebugFile", SeverityLevel.Warning);
                }
            }
        }

        // Add value to TransactionIdDictionary
        private bool AddTransactionIdDictionary(string plAddress, UInt16 transactionId)
        {
            // Transaction ids use a separate lock, so work on this table does not wait on
            // operations against the TCP-client table.
            lock (m_TransactionIdDictionnaryDicLock)
            {
                try
                {
                    // Same contract as the TCP table: an existing address has its id overwritten
                    // and false is returned, and only a first insertion returns true.
                    if (m_TransactionIdDictionary.ContainsKey(plAddress))
                    {
                        m_TransactionIdDictionary[plAddress] = transactionId;
                        return false;
                    }
                    else
                    {
                        m_TransactionIdDictionary.Add(plAddress, transactionId);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Communication\t{1}\tError adding transactionId: {0}", e.Message, plAddress), "DebugFile", SeverityLevel.Warning);
                    return false;
                }
            }
        }
        // Remove value from TransactionIdDictionary
        private void RemoveTransactionIdDictionary(string plAddress)
        {
            // Absent addresses are ignored, and any exception is logged as a warning rather than
            // rethrown.
            lock (m_TransactionIdDictionnaryDicLock)
            {
                try
                {
                    if (m_TransactionIdDictionary.ContainsKey(plAddress))
                    {
                        m_TransactionIdDictionary.Remove(plAddress);
                    }
                }
                catch (Exception e)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Communication\t{1}\tError removing transactionId: {0}", e.Message, plAddress), "DebugFile", SeverityLevel.Warning);
                }
            }
        }
    }
}
