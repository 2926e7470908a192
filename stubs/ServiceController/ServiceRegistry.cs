// Stand-in for the Windows SCM service database: a file "services.txt" (name TAB exe path, one service a line) in
// the folder named by the environment variable LANSARIO_SCM_DIR (default: <LocalApplicationData>/Lansario.Scm).
// The kernel's -install/-uninstall call Register/Unregister (the part of ServiceInstaller that writes the database).
// For each service the folder also holds <name>.pid (mono-service's lock file, holding the pid) and <exe name> (a
// copy of the mono binary, so that the process is found under the exe's name).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public static class ServiceRegistry
    {
        public static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("LANSARIO_SCM_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lansario.Scm");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string DatabaseFile { get { return Path.Combine(Folder, "services.txt"); } }

        /// <summary>Installs (or re-points) the service: name as given to ServiceController, full path of its exe.</summary>
        public static void Register(string name, string exePath)
        {
            Dictionary<string, string> services = Read();
            services[name] = Path.GetFullPath(exePath);
            Write(services);
        }

        public static void Unregister(string name)
        {
            Dictionary<string, string> services = Read();
            if (services.Remove(name)) Write(services);
        }

        internal static Dictionary<string, string> Read()
        {
            Dictionary<string, string> services = new Dictionary<string, string>();
            if (File.Exists(DatabaseFile))
                foreach (string line in File.ReadAllLines(DatabaseFile))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) services[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            return services;
        }

        static void Write(Dictionary<string, string> services)
        {
            File.WriteAllLines(DatabaseFile, services.Select(s => s.Key + "\t" + s.Value).ToArray());
        }

        internal static string FilePath(string name, string extension)
        {
            return Path.Combine(Folder, name.Trim() + extension);
        }
    }
}
