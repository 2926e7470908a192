/*
 * Contract for a service that exposes product and company names, an application data path, a
 * settable file name, generic reading and writing of named settings, and a group of read-only
 * string properties.
 */
using System;

namespace Galdabex.Uranus.Framework.LicenseFactory
{
    public interface IConfigurationService
    {
        String ProductName{get;}

        String CompanyName { get; }

        String ApplicationDataPath { get; }

        /// <summary>
        /// FileName is the only property here that callers can set.
        /// </summary>
        String FileName { get; set; }

        String ReadSetting(String elementName);

        /// <summary>
        /// ReadSetting returns a string, while WriteSetting takes any type T, so the implementation
        /// decides how values become stored text.
        /// </summary>
        void WriteSetting<T>(String key, T value);

        #region C30E

        string SHP_PMNone { get; }

        string SHP_PMDongle { get; }

        string SHP_PMSoft { get; }

        string SHP_PMOther { get; }

        string SHP_SERIALNUMBER_SETTING { get; }

        string SHP_PROTECTIONMODE_SETTING { get; }

        string SHP_PROTECTIONNUMBER_SETTING { get; }
       
        #endregion C30E
    }
}
