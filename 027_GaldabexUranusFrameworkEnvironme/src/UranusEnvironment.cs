/*
 * Answers environment questions for the application: the configured UI language and OEM strings,
 * fixed cultures for formatting, the version of the entry assembly, and a family of data folders.
 * Most folder getters build paths under the machine-wide common application data root, the
 * per-user local application data root or the user's documents, nested company then product, and
 * create each missing level before returning, so callers can write to the result at once. The last
 * file dialog folder is kept in a process environment variable and falls back to the user folder.
 */
namespace Galdabex.Uranus.Framework.Environment
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using Galdabex.Uranus.Framework.Environment.Configuration;

    public static class UranusEnvironment
    {
        /// <summary>
        /// Throws if the configured language is not a culture name the system knows; an empty name
        /// gives the invariant culture.
        /// </summary>
        public static CultureInfo GetCultureUi()
        {
            return new CultureInfo(EnvironmentSettings.GetInstance().Culture.Language);
        }

        /// <summary>
        /// Region formatting follows the thread's current culture, not the configured language.
        /// </summary>
        public static CultureInfo GetCultureRegion()
        {
            return CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// The invariant culture keeps numbers and dates formatted the same whatever the machine's
        /// locale.
        /// </summary>
        public static CultureInfo GetCultureImportExport()
        {
            return CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// CSV follows the current culture, so its list separator and number format depend on the
        /// machine.
        /// </summary>
        public static CultureInfo GetCultureImportExportCsv()
        {
            return CultureInfo.CurrentCulture;
        }

        public static string GetLanguage()
        {
            return EnvironmentSettings.GetInstance().Culture.Language;
        }

        /// <summary>
        /// Resolves against the process's current directory, which may differ from the assembly
        /// folder; for example a folder setting of fr under C:\App gives C:\App\fr, and an empty
        /// setting gives C:\App itself.
        /// </summary>
        public static string GetLanguageResourcesFolder()
        {
            string languageResourceFolder = EnvironmentSettings.GetInstance().Culture.LanguageResourceFolder;
            string resourceFolder = System.Environment.CurrentDirectory;
            if (!string.IsNullOrEmpty(languageResourceFolder))
            {
                resourceFolder = Path.Combine(resourceFolder, languageResourceFolder);
            }

            return resourceFolder;
        }

        public static string GetCompany()
        {
            return EnvironmentSettings.GetInstance().Oem.Company;
        }

        public static string GetProduct()
        {
            return EnvironmentSettings.GetInstance().Oem.Product;
        }

        public static string GetCopyright()
        {
            return EnvironmentSettings.GetInstance().Oem.Copyright;
        }

        public static AppVersion GetApplicationVersion()
        {
#pragma warning disable S3885 // "Assembly.Load" should be used
            var version = Assembly.GetEntryAssembly().GetName().Version;
#pragma warning restore S3885 // "Assembly.Load" should be used
            return new AppVersion { Major = version.Major, Minor1 = version.Minor, Minor2 = version.Build, Build = version.Revision };
        }

        public static string GetApplicationSystemFolder()
        {
            // CodeBase is a file URI, so it is turned into a local path before taking its
            // directory; this is the folder of this library's assembly, which can differ from the
            // entry executable's.
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }

        /// <summary>
        /// Builds the machine-wide root, the common application data folder then company then
        /// product, creating the company level before the product level.
        /// </summary>
        public static string GetApplicationProgramDataFolder()
        {
            var programData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), GetCompany());
            if (!Directory.Exists(programData))
            {
                Directory.CreateDirectory(programData);
            }

            programData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), GetCompany(), GetProduct());
            if (!Directory.Exists(programData))
            {
                Directory.CreateDirectory(programData);
            }

            return programData;
        }

        public static string GetApplicationProgramAppDataFolder()
        {
            var applicationData = GetApplicationProgramDataFolder();
            applicationData = Path.Combine(applicationData, Const.APPDATA_DIRECTORY);
            if (!Directory.Exists(applicationData))
            {
                Directory.CreateDirectory(applicationData);
            }

            return applicationData;
        }

        public static string GetApplicationProgramTempFolder()
        {
            var tempData = GetApplicationProgramDataFolder();
            tempData = Path.Combine(tempData, Const.TEMP_DIRECTORY);
            if (!Directory.Exists(tempData))
            {
                Directory.CreateDirectory(tempData);
            }

            return tempData;
        }

        public static string GetApplicationProgramLogDataFolder()
        {
            var logData = GetApplicationProgramDataFolder();
            logData = Path.Combine(logData, Const.LOGDATA_DIRECTORY);
            if (!Directory.Exists(logData))
            {
                Directory.CreateDirectory(logData);
            }

            return logData;
        }

        /// <summary>
        /// Path.Combine discards the root if subFolder is an absolute path, and a null subFolder
        /// throws; otherwise the subfolder is created under the product folder.
        /// </summary>
        public static string GetApplicationProgramDataSubFolder(string subFolder)
        {
            var userData = GetApplicationProgramDataFolder();
            userData = Path.Combine(userData, subFolder);
            if (!Directory.Exists(userData))
            {
                Directory.CreateDirectory(userData);
            }

            return userData;
        }

        /// <summary>
        /// Private per-user root under local application data, laid out like the machine-wide one;
        /// the public per-user getters below append their fixed subfolder names to it.
        /// </summary>
        private static string GetApplicationDataFolder()
        {
            var applicationData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), GetCompany());
            if (!Directory.Exists(applicationData))
            {
                Directory.CreateDirectory(applicationData);
            }

            applicationData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), GetCompany(), GetProduct());
            if (!Directory.Exists(applicationData))
            {
                Directory.CreateDirectory(applicationData);
            }

            return applicationData;
        }

        public static string GetApplicationAppDataFolder()
        {
            var applicationData = GetApplicationDataFolder();
            applicationData = Path.Combine(applicationData, Const.APPDATA_DIRECTORY);
            if (!Directory.Exists(applicationData))
            {
                Directory.CreateDirectory(applicationData);
            }

            return applicationData;
        }

        public static string GetApplicationTempFolder()
        {
            var tempData = GetApplicationDataFolder();
            tempData = Path.Combine(tempData, Const.TEMP_DIRECTORY);
            if (!Directory.Exists(tempData))
            {
                Directory.CreateDirectory(tempData);
            }

            return tempData;
        }

        public static string GetApplicationUserDataFolder()
        {
            var userData = GetApplicationDataFolder();
            userData = Path.Combine(userData, Const.USERDATA_DIRECTORY);
            if (!Directory.Exists(userData))
            {
                Directory.CreateDirectory(userData);
            }

            return userData;
        }

        public static string GetApplicationLogDataFolder()
        {
            var logData = GetApplicationDataFolder();
            logData = Path.Combine(logData, Const.LOGDATA_DIRECTORY);
            if (!Directory.Exists(logData))
            {
                Directory.CreateDirectory(logData);
            }

            return logData;
        }

        public static string GetApplicationUserDataMngtFolder()
        {
            var userData = GetApplicationDataFolder();
            userData = Path.Combine(userData, Const.USERDATAMNGT_DIRECTORY);
            if (!Directory.Exists(userData))
            {
                Directory.CreateDirectory(userData);
            }

            return userData;
        }

        /// <summary>
        /// Personal is the user's documents folder; the company and product levels are created in
        /// it if missing.
        /// </summary>
        public static string GetUserFolder()
        {
            var user = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), GetCompany());
            if (!Directory.Exists(user))
            {
                Directory.CreateDirectory(user);
            }

            user = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), GetCompany(), GetProduct());
            if (!Directory.Exists(user))
            {
                Directory.CreateDirectory(user);
            }

            return user;
        }

        public static string GetFileDialogFolder()
        {
            // Unset means no folder was chosen in this process, so the user folder is returned; it
            // is created as a side effect.
            var folder = System.Environment.GetEnvironmentVariable(Const.FILE_DIALOG_LAST_FOLDER_VARIABLE);
            return folder ?? GetUserFolder();
        }

        public static void SetFileDialogFolder(string path)
        {
            // path must not be null since Equals is called on it; the comparison is case-sensitive
            // and ordinal, so a differently cased path is stored again.
            if (!path.Equals(UranusEnvironment.GetFileDialogFolder()))
            {
                // Without a target the variable is process-scoped, so the remembered folder is
                // lost when the process ends.
                System.Environment.SetEnvironmentVariable(Const.FILE_DIALOG_LAST_FOLDER_VARIABLE, path);
            }
        }
    }
}
