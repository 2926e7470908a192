using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Galdabex.Uranus.Framework.Environment;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class ConfigurationService : IConfigurationService
    {
        #region Fields (11) 

        private string m_FileName;
        private const string ENCODEDOPTIONSSECTION = "encodedOptions";
        private const string DEFAULTCONFIGEXT = "config";
        private const string SHPCONFIGFILE = "shp";
        /// <summary>
        /// Protection mode codes are stored as strings, so comparisons are ordinal string matches.
        /// </summary>
        private const string m_PMNone = "0";
        public const string m_PMDongle = "1";
        public const string m_PMSoft = "2";
        public const string m_PMOther = "3";
        public const string m_SERIALNUMBER_SETTING = "SerialNumber";
        public const string m_PROTECTIONMODE_SETTING = "PMode";
        public const string m_PROTECTIONNUMBER_SETTING = "ProtectionNumber";

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationService"/> class.
        /// </summary>
        public ConfigurationService()
        {
            ApplicationDataPath = UranusEnvironment.GetApplicationProgramDataFolder();
            // For example, a data folder C:\Data gives C:\Data\shp.config.
            m_FileName = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", Path.Combine(ApplicationDataPath, SHPCONFIGFILE), DEFAULTCONFIGEXT);
        }

        #endregion Constructors 

        #region Properties (5) 

        /// <summary>
        /// Gets the name of the company.
        /// </summary>
        /// <value>The name of the company.</value>
        public string CompanyName { get; private set; }

        /// <summary>
        /// Gets the encoded options section.
        /// </summary>
        /// <value>The encoded options section.</value>
        public EncodedOptionsSection EncodedOptionsSection
        {
            // Every access re-opens and re-parses the file, so ReadSetting parses it up to three
            // times per call.
            get { return GetSection<EncodedOptionsSection>(OpenConfiguration(), ENCODEDOPTIONSSECTION); }
        }
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName { get; private set; }

        #endregion Properties 


        /// <summary>
        /// A new path is not created here. It is created on the next read or write through
        /// EnsureConfigFile.
        /// </summary>
        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }

        #region Private Methods (4) 

        /// <summary>
        /// Ensure the configuration file exists.
        /// </summary>
        private void EnsureConfigFile()
        {
            // An existing file is used as is, even when it lacks the encodedOptions section.
            if (File.Exists(m_FileName))
                return;

            // The assembly name goes into the section type attribute so ConfigurationManager can
            // load EncodedOptionsSection. If it stays empty, the type cannot be resolved.
            String assemblyName = String.Empty;
            System.Reflection.Assembly mscorlib = System.Reflection.Assembly.GetExecutingAssembly();
            if (mscorlib != null)
                assemblyName = mscorlib.GetName().Name;

            using (StreamWriter writer = new StreamWriter(m_FileName))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                writer.WriteLine("<configuration>");
                writer.WriteLine("<configSections>");
                writer.WriteLine("<section name=\"encodedOptions\" type=\"Galdabex.Uranus.Framework.LicenseFactory.Configuration.EncodedOptionsSection, " + assemblyName + "\" />");
                writer.WriteLine("</configSections>");
                writer.WriteLine("<encodedOptions>");
                // The new file starts with an empty SerialNumber, so a first read returns an empty
                // string, not null.
                writer.WriteLine("<add key=\"SerialNumber\" value=\"\" />");
                writer.WriteLine("</encodedOptions>");
                writer.WriteLine("</configuration>");
            }
        }

        /// <summary>
        /// Gets a configuration section.
        /// </summary>
        /// <typeparam name="TSection">The type of the section.</typeparam>
        /// <param name="config">The configuration.</param>
        /// <param name="sectionName">Name of the section.</param>
        /// <returns>The configuration section.</returns>
        private static TSection GetSection<TSection>(System.Configuration.Configuration config, string sectionName) where TSection : ConfigurationSection
        {
            // The cast throws InvalidCastException if the section is declared with another type.
            return (TSection)config.GetSection(sectionName);
        }

        /// <summary>
        /// Loads the config document.
        /// </summary>
        /// <returns>An XmlDocument</returns>
        private XmlDocument LoadConfigDocument()
        {
            EnsureConfigFile();
            XmlDocument xDoc = new XmlDocument();
            // XmlDocument.Load throws XmlException when the file exists but is not well-formed.
            xDoc.Load(m_FileName);
            return xDoc;
        }

        /// <summary>
        /// Reads the setting node from the encoded options section.
        /// </summary>
        /// <param name="elementName">The name of the node as a string.</param>
        /// <returns>Returns the value as a string.</returns>
        public string ReadSetting(string elementName)
        {
            try
            {
                // The collection validators run while loading, so a stored key or value containing
                // a forbidden character makes this throw ConfigurationErrorsException.
                return EncodedOptionsSection == null || EncodedOptionsSection.Settings[elementName] == null ? null : EncodedOptionsSection.Settings[elementName].Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Get Encoded Options ConfigurationSection
        /// <summary>
        /// Gets the XML configuration.
        /// </summary>
        /// <returns></returns>
        private System.Configuration.Configuration OpenConfiguration()
        {
            // Create the configuration file if it doesn't exist.
            EnsureConfigFile();
            // If we don't set up a map to the config file, we won't be able to find the application settings we've placed there.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap {ExeConfigFilename = m_FileName};

            // ConfigurationUserLevel.None reads only the mapped file, with no per-user overlay.
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
        #endregion Get Encoded Options ConfigurationSection

        /// <summary>
        /// Write the setting to the encoded options section.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key.</param>
        /// <param name="value">The value to be stored.</param>
        public void WriteSetting<T>(string key, T value)
        {
            XmlDocument doc = LoadConfigDocument();

            // retrieve encoded options node
            XmlNode node = doc.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "//{0}", ENCODEDOPTIONSSECTION));

            try
            {
                if (node == null)
                    throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "La section {0} n'a pas été trouvée dans le fichier de configuration.", ENCODEDOPTIONSSECTION));
            }
            catch (InvalidOperationException)
            {
                throw;
            }


            // select the 'add' element that contains the key
            XmlElement elem = null;
            // The path starts with //, so it matches add elements anywhere in the document, not
            // only under this section.
            foreach (XmlNode candidate in node.SelectNodes("//add"))
            {
                XmlElement candidateElement = candidate as XmlElement;
                if (candidateElement != null && candidateElement.GetAttribute("key") == key)
                {
                    elem = candidateElement;
                    break;
                }
            }


            // No validation happens on write, so values rejected by the section validators are
            // saved and only fail on the next read.
            if (elem != null)
            {
                // if it exists, set the value
                elem.SetAttribute("value", value.ToString());
            }
            else
            {
                // otherwise add the element
                elem = doc.CreateElement("add");
                elem.SetAttribute("key", key);
                elem.SetAttribute("value", value.ToString());
                node.AppendChild(elem);
            }
            // Saves the whole document back, replacing the file.
            doc.Save(m_FileName);
        }
        #endregion Private Methods 

        public string SHP_PMNone
        {
            get { return m_PMNone; }
        }

        public string SHP_PMDongle
        {
            get { return m_PMDongle; }
        }

        public string SHP_PMSoft
        {
            get { return m_PMSoft; }
        }

        public string SHP_PMOther
        {
            get { return m_PMOther; }
        }

        public string SHP_SERIALNUMBER_SETTING
        {
            get { return m_SERIALNUMBER_SETTING; }
        }

        public string SHP_PROTECTIONMODE_SETTING
        {
            get { return m_PROTECTIONMODE_SETTING; }
        }

        public string SHP_PROTECTIONNUMBER_SETTING
        {
            get { return m_PROTECTIONNUMBER_SETTING; }
        }

        /// <summary>
        /// Set once in the constructor. A changed FileName does not update it.
        /// </summary>
        public string ApplicationDataPath { get; private set; }

        public void DeleteConfigFile()
        {
            // Deleting a missing file is a no-op. The next access creates a fresh default file.
            if (File.Exists(m_FileName))
                File.Delete(m_FileName);
        }
    }
}
