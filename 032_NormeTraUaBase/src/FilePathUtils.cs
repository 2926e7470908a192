#region Using Directives

using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

#endregion

namespace NormeTra.UaBase
{
    /// <summary>
    /// Contains various helper methods for accessing directories and files.
    /// </summary>
    public static class FilePathUtils
    {
        #region Public Methods

        /// <summary>
        /// Converts any invalid path characters in a file name into a plus so it cannot be 
        /// interpretted as a path.
        /// </summary>
        public static string MakeValidFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // Empty or null input still yields a usable name.
                return "_";
            }

            if (name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0)
            {
                return name;
            }

            var newName = new StringBuilder();

            for (int ii = 0; ii < name.Length; ii++)
            {
                // Each reserved character becomes '+', e.g. "a/b:c" becomes "a+b+c".
                if ("\\/:*?\"<>|".IndexOf(name[ii]) != -1)
                {
                    newName.Append("+");
                    continue;
                }

                newName.Append(name[ii]);
            }

            return newName.ToString();
        }

        /// <summary>
        /// Finds the absoluste path to a file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The absolute file path. Null if the file does not exist.</returns>
        public static string GetAbsoluteFilePath(string filePath)
        {
            return GetAbsoluteFilePath(filePath, null);
        }

        /// <summary>
        /// Finds the absoluste path to a file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="settings">The file path settings.</param>
        /// <returns>The absolute file path. Null if the file does not exist.</returns>
        public static string GetAbsoluteFilePath(string filePath, FilePathSettings settings)
        {
            // apply default settings.
            if (settings == null)
            {
                settings = new FilePathSettings();
            }

            // replace any special folder names.
            filePath = ReplaceSpecialFolderNames(filePath, settings);

            // check for file.
            if (!string.IsNullOrEmpty(filePath))
            {
                FileInfo file = new FileInfo(filePath);
                // Only paths starting with "." search the current and executable directories. Any
                // other path, even a relative one, is checked as given.
                bool isFullyQualified = !filePath.StartsWith(".");

                if (isFullyQualified)
                {
                    return CheckFilePath(file, settings);
                }

                // check if the file exists in the current directory.
                if (!isFullyQualified)
                {
                    if (!settings.DoNotCheckCurrentDirectory)
                    {
                        if (!file.Exists)
                        {
                            file = new FileInfo(Environment.CurrentDirectory + @"\" + filePath);
                        }

                        // CheckFilePath throws, creates the file or returns a missing path
                        // depending on the settings. The executable-directory search below is
                        // reached only when it returns null.
                        string result = CheckFilePath(file, settings);

                        if (result != null)
                        {
                            return result;
                        }
                    }

                    // check if the file exists in the executing directory.
                    if (!file.Exists)
                    {
                        // Element 0 is the program path; its directory is the second place
                        // searched.
                        FileInfo exe = new FileInfo(Environment.GetCommandLineArgs()[0]);

                        // ignore case when primary executable cannot be determined (e.g. no console app)
                        if (exe.Exists)
                        {
                            // If the program file is not found, the previous candidate is checked
                            // again.
                            file = new FileInfo(exe.DirectoryName + @"\" + filePath);
                        }

                        return CheckFilePath(file, settings);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the absoluste path to a directory.
        /// </summary>
        /// <param name="dirPath">The directory path.</param>
        /// <returns>The absolute directory path. Null if the directory does not exist.</returns>
        public static string GetAbsoluteDirectoryPath(string dirPath)
        {
            return GetAbsoluteDirectoryPath(dirPath, null);
        }

        /// <summary>
        /// Finds the absoluste path to a directory.
        /// </summary>
        /// <param name="dirPath">The directory path.</param>
        /// <param name="settings">The file path settings.</param>
        /// <returns>The absolute directory path. Null if the directory does not exist.</returns>
        public static string GetAbsoluteDirectoryPath(string dirPath, FilePathSettings settings)
        {
            // apply default settings.
            if (settings == null)
            {
                settings = new FilePathSettings();
            }

            // could be an empty string.
            string original = dirPath;

            // replace any special folder names.
            dirPath = ReplaceSpecialFolderNames(dirPath, settings);

            // check for directory.
            if (!string.IsNullOrEmpty(dirPath))
            {
                DirectoryInfo dir = new DirectoryInfo(dirPath);
                // Here fully qualified means a UNC path or a drive letter, e.g. "\\server\share"
                // or "C:\data". This rule differs from the one for files.
                bool isFullyQualified = dirPath.StartsWith(@"\\", StringComparison.Ordinal) || dirPath.IndexOf(':') == 1;

                // check if fully qualified. 
                if (isFullyQualified)
                {
                    if (dir.Exists)
                    {
                        // Returned as given, not normalised through FullName.
                        return dirPath;
                    }

                    if (settings.CreateAlways && !dir.Exists)
                    {
                        // CreateDirectory also creates any missing parent directories.
                        dir = Directory.CreateDirectory(dirPath);
                        return dir.FullName;
                    }

                    if (settings.ReturnValidButMissing)
                    {
                        return dir.FullName;
                    }
                }

                // check if the directory exists in the current directory.
                if (!isFullyQualified)
                {
                    // Relative paths try the current directory first, then the executable's
                    // directory.
                    if (!settings.DoNotCheckCurrentDirectory && !dir.Exists)
                    {
                        dir = new DirectoryInfo(Environment.CurrentDirectory + @"\" + dirPath);
                    }

                    // check if the directory exists in the executing directory.
                    if (!dir.Exists)
                    {
                        FileInfo exe = new FileInfo(Environment.GetCommandLineArgs()[0]);

                        // ignore case when primary executable cannot be determined (e.g. no console app)
                        if (exe.Exists)
                        {
                            dir = new DirectoryInfo(exe.DirectoryName + @"\" + dirPath);
                        }
                    }

                    if (dir.Exists)
                    {
                        return dir.FullName;
                    }

                    if (settings.CreateAlways)
                    {
                        // The relative dirPath is resolved against the current directory here,
                        // whichever candidate was tried last.
                        dir = Directory.CreateDirectory(dirPath);
                        return dir.FullName;
                    }

                    if (settings.ReturnValidButMissing)
                    {
                        // Returns the last candidate tried: the executable-directory path if the
                        // program file exists, otherwise the current-directory path.
                        return dir.FullName;
                    }
                }
            }

            // With default settings, a missing directory or empty input throws.
            if (!settings.SuppressExceptions)
            {
                throw new StatusException(StatusCodes.BadInvalidArgument,
                    "Directory does not exist: {0}\r\nCurrent directory is: {1}",
                    original, Environment.CurrentDirectory);
            }

            return null;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Replaces any special folder names in input.
        /// </summary>
        private static string ReplaceSpecialFolderNames(string input, FilePathSettings settings)
        {
            if (String.IsNullOrEmpty(input))
            {
                // Null tells callers that the input is empty or null.
                return null;
            }

            if (input.Length > 1)
            {
                // UNC and drive-letter paths never contain symbols and pass through unchanged.
                if ((input[0] == '\\' && input[1] == '\\') || input[1] == ':')
                {
                    return input;
                }
            }

            if (input[0] != '%')
            {
                return input;
            }
            string symbol = null;
            string subdirectory = null;
            // "%AppData%\Logs" gives symbol "AppData" and subdirectory "\Logs". Without a closing
            // '%', e.g. "%Temp", the whole rest is the symbol and the subdirectory is empty.
            int index = input.IndexOf('%', 1);

            if (index != -1)
            {
                symbol = input.Substring(1, index - 1);
                subdirectory = input.Substring(index + 1);
            }
            else
            {
                symbol = input.Substring(1);
                subdirectory = String.Empty;
            }

            StringBuilder buffer = new StringBuilder();
            bool replacedDirectory = false;

            if (settings.AdditionalSymbols != null)
            {
                foreach (KeyValuePair<string, string> entry in settings.AdditionalSymbols)
                {
                    // Matching ignores case, and the first matching entry wins.
                    if (String.Compare(symbol, entry.Key, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // null values mean that it is unchangable and is skipped.
                        if (entry.Value == null)
                        {
                            // A null value leaves the symbol unchanged, so it is still resolved
                            // through the environment below.
                            break;
                        }

                        // empty value means remove from input.
                        if (entry.Value.Length == 0 || entry.Value[0] != '%')
                        {
                            // The value is used literally. An empty value leaves only the
                            // subdirectory, e.g. "%X%\a" with X mapped to "" becomes "\a".
                            buffer.Append(entry.Value);
                            replacedDirectory = true;
                            break;
                        }

                        symbol = entry.Value;
                        break;
                    }
                }
            }

            if (!replacedDirectory)
            {
                string value = null;

                try
                {
                    // An environment variable takes precedence over a SpecialFolder name, which is
                    // matched ignoring case. An unknown symbol leaves value null and appends
                    // nothing.
                    value = Environment.GetEnvironmentVariable(symbol);

                    if (String.IsNullOrEmpty(value))
                    {
                        value = Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), symbol, true));
                    }
                }
                catch (Exception)
                {
                    // leave value empty - this is just a failsafe.
                }

                buffer.Append(value);
            }

            // Adds a separator only when a folder was found and it does not already end in one,
            // e.g. "C:\Temp" and "Logs" become "C:\Temp\Logs".
            if (buffer.Length > 0 && buffer[buffer.Length - 1] != Path.DirectorySeparatorChar && buffer[buffer.Length - 1] != Path.AltDirectorySeparatorChar)
            {
                buffer.Append(Path.DirectorySeparatorChar);
            }

            buffer.Append(subdirectory);
            return buffer.ToString();
        }
        #endregion
        #region Helper Methods

        /// <summary>
        /// Creates the files and returns false if it fails.
        /// </summary>
        private static bool CreateFile(FileInfo file, bool suppressExceptions)
        {
            try
            {
                if (!file.Directory.Exists)
                {
                    // Parent directories must exist before the file can be created.
                    Directory.CreateDirectory(file.DirectoryName);
                }

                // CreateNew fails if the file already exists, e.g. if it appeared after the Exists
                // check. The handle is closed at once, so the new file is left empty.
                using (file.Open(FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Every failure is traced before it is rethrown or reported as false.
                TraceBase<TraceStackModuleInfo>.System(e, "Could not create file: {0}", file.FullName);

                if (!suppressExceptions)
                {
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        /// Checks the file path for correctness and returns the path. Creates missing files depending on the settings.
        /// Returns null if the file is missing and should be skipped.
        /// </summary>
        private static string CheckFilePath(FileInfo file, FilePathSettings settings)
        {
            // file exists => OK.
            if (file.Exists)
            {
                return file.FullName;
            }

            // file is missing.
            if (!settings.CreateAlways)
            {
                if (settings.ReturnValidButMissing)
                {
                    return file.FullName;
                }

                if (!settings.SuppressExceptions)
                {
                    throw new StatusException(StatusCodes.BadInvalidArgument,
                        "File does not exist: {0}\r\nCurrent directory is: {1}",
                        file.FullName, Environment.CurrentDirectory);
                }

                return null;
            }

            // create the file.
            if (!CreateFile(file, settings.SuppressExceptions))
            {
                return null;
            }

            // return the new file.
            return file.FullName;
        }
        #endregion
    }

    /// <summary>
    /// A collection of settings used when resolving file paths.
    /// </summary>
    public class FilePathSettings
    {
        private Dictionary<string, string> m_additionalSymbols;

        /// <summary>
        /// Whether the file or directory is created if it does not exist.
        /// </summary>
        public bool CreateAlways { get; set; }

        /// <summary>
        /// If true, the current directory is ignored if the file/directory
        /// does not exist in that location.
        /// </summary>
        public bool DoNotCheckCurrentDirectory { get; set; }

        /// <summary>
        /// Whether exceptions are throw when the path refers to file that does not exist.
        /// </summary>
        public bool SuppressExceptions { get; set; }

        /// <summary>
        /// Return the file/directory if the syntax is valid but the file/directory does not exist.
        /// </summary>
        public bool ReturnValidButMissing { get; set; }

        /// <summary>
        /// A set of additional symbols that may be used. These have prescendence
        /// over environment symbols.
        /// </summary>
        public IDictionary<string, string> AdditionalSymbols
        {
            get
            {
                // Created on first access, so the getter never returns null. Lookups scan it
                // ignoring case even though the dictionary keys are case-sensitive.
                if (m_additionalSymbols == null)
                {
                    m_additionalSymbols = new Dictionary<string, string>();
                }

                return m_additionalSymbols;
            }
        }
    }
}
