using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Galdabex.Uranus.Framework.Logger;

namespace Galdabex.Uranus.Framework.Infrastructure
{
    /// <summary>
    /// Lance un outil externe et garde sa sortie standard.
    /// </summary>
    public static class ProcessLauncher
    {
        /// <summary>
        /// Sortie standard du dernier lancement, fins de ligne en "\r\n".
        /// </summary>
        public static string StandardOutput { get; private set; }

        /// <summary>
        /// Lance un exécutable et attend sa fin.
        /// </summary>
        /// <returns>true si le code de sortie vaut 0.</returns>
        public static bool ProcessAction(string workingDirectory, string fileName, string arguments)
        {
            return ProcessAction(workingDirectory, fileName, arguments, null);
        }

        /// <summary>
        /// Lance un exécutable avec des variables d'environnement et attend sa fin.
        /// </summary>
        /// <returns>true si le code de sortie vaut 0.</returns>
        public static bool ProcessAction(string workingDirectory, string fileName, string arguments, List<KeyValuePair<string, string>> environmentVariables)
        {
            StandardOutput = string.Empty;
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            if (environmentVariables != null)
            {
                foreach (KeyValuePair<string, string> variable in environmentVariables)
                {
                    startInfo.EnvironmentVariables[variable.Key] = variable.Value;
                }
            }

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    StandardOutput = output.Replace("\r\n", "\n").Replace("\n", "\r\n");

                    if (process.ExitCode != 0)
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("{0} {1} : code {2} {3}", fileName, arguments, process.ExitCode, error.Result), Severity.Error);
                    }

                    return process.ExitCode == 0;
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }
    }
}
