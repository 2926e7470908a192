using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Galdabex.Uranus.Framework.Security;

namespace Galdabex.Uranus.Application.DeviceCertificate.Settings
{
    /// <summary>
    /// Réglages de l'outil de certificat, lus dans les appSettings du .config de l'application.
    /// Une clé absente donne une chaîne vide, false, ECC ou une liste vide.
    /// </summary>
    public static class CertificateEnvironment
    {
        public static string GetTitle()
        {
            return GetString("Title");
        }

        public static string GetCommonName()
        {
            return GetString("CommonName");
        }

        public static string GetKeyLength()
        {
            return GetString("KeyLength");
        }

        public static string GetUsage()
        {
            return GetString("Usage");
        }

        public static string GetExtendedUsage()
        {
            return GetString("ExtendedUsage");
        }

        public static string GetIisPort()
        {
            return GetString("IisPort");
        }

        public static bool GetCurrentUser()
        {
            return GetBool("CurrentUser");
        }

        public static bool GetLocalMachine()
        {
            return GetBool("LocalMachine");
        }

        public static bool GetAddMachineName()
        {
            return GetBool("AddMachineName");
        }

        public static bool GetAltNames()
        {
            return GetBool("AltNames");
        }

        public static bool GetAddSynchroDns()
        {
            return GetBool("AddSynchroDns");
        }

        public static bool GetExportable()
        {
            return GetBool("Exportable");
        }

        public static bool GetRegisterIis()
        {
            return GetBool("RegisterIis");
        }

        public static bool GetCrlMandatory()
        {
            return GetBool("CrlMandatory");
        }

        public static KeyAlgorithm GetKeyAlgorithm()
        {
            KeyAlgorithm keyAlgorithm;
            // Case is ignored, and a numeric string also parses. An empty or unknown name gives
            // ECC.
            return Enum.TryParse(GetString("KeyAlgorithm"), true, out keyAlgorithm) ? keyAlgorithm : KeyAlgorithm.ECC;
        }

        /// <summary>
        /// Services à redémarrer après l'import, séparés par des virgules.
        /// </summary>
        public static List<string> GetServiceGroups()
        {
            // Blank entries are dropped, so " a, ,b " gives ["a", "b"] and a missing key gives an
            // empty list.
            return GetString("ServiceGroups").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        private static string GetString(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }

        private static bool GetBool(string key)
        {
            bool value;
            // Only "true" in any case gives true. Any other text, or no text, gives false.
            return bool.TryParse(GetString(key), out value) && value;
        }
    }
}
