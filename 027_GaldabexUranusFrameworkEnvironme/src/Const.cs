/*
 * Holds the default values, configuration section and key names, data subfolder names and the
 * environment variable name shared across the library.
 */
namespace Galdabex.Uranus.Framework.Environment
{
    internal static class Const
    {
        internal const string DEFAULT_LANG = "fr";
        internal const string DEFAULT_COMPANY = "FENVITOR Galdabex";
        internal const string DEFAULT_PRODUCT = "S4W-Tools";
        internal const string DEFAULT_COPYRIGHT = "Copyright (C) FENVITOR Galdabex 2014-2015.  (France)";

        internal const string SECTION_CONFIGURATION = "environment";
        internal const string SECTION_CULTURE = "culture";
        internal const string SECTION_OEM = "oem";

        /// <summary>
        /// Key names must match the attribute names in the configuration file, as the elements look
        /// values up by them.
        /// </summary>
        internal const string LANGUAGE_KEY_NAME = "Language";
        internal const string LANGUAGE_RESOURCE_FOLDER_KEY_NAME = "LanguageResourceFolder";
        internal const string COMPANY_KEY_NAME = "Company";
        internal const string PRODUCT_KEY_NAME = "Product";
        internal const string COPYRIGHT_KEY_NAME = "Copyright";

        /// <summary>
        /// Subfolder names appended under the per-machine or per-user data roots.
        /// </summary>
        internal const string TEMP_DIRECTORY = "Temp";
        internal const string USERDATA_DIRECTORY = "UserData";
        internal const string APPDATA_DIRECTORY = "AppData";
        internal const string LOGDATA_DIRECTORY = "Log";

        /// <summary>
        /// Process environment variable that remembers the last file dialog folder.
        /// </summary>
        internal const string FILE_DIALOG_LAST_FOLDER_VARIABLE = "FileDialogLastFolder";

        internal const string USERDATAMNGT_DIRECTORY = "UserDataMngt";
    }
}
