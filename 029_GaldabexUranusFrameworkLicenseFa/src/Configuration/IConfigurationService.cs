/*
 * Contract for reading and writing keyed string settings in a configuration file, and for exposing
 * setting names and protection mode codes as properties.
 */
namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public interface IConfigurationService
    {
        string ProductName { get; }
        string CompanyName { get; }
        string ApplicationDataPath { get; }
        EncodedOptionsSection EncodedOptionsSection { get; }
        string ReadSetting(string elementName);
        void WriteSetting<T>(string key, T value);
        string SHP_PMNone { get; }
        string SHP_PMDongle { get; }
        string SHP_PMSoft { get; }
        string SHP_PMOther { get; }
        string SHP_SERIALNUMBER_SETTING { get; }
        /// <summary>
        /// In ConfigurationService, setting FileName sends later reads, writes and deletes to that
        /// path.
        /// </summary>
        string FileName { get; set; }
        string SHP_PROTECTIONMODE_SETTING { get; }
        string SHP_PROTECTIONNUMBER_SETTING { get; }
        void DeleteConfigFile();
    }
}
