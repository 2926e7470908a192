// Stand-in for Microsoft Enterprise Library Common.Configuration (IConfigurationSource, ConfigurationSourceFactory):
// the configuration source is the application's own .config file.
using System;
using System.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>Source of configuration sections.</summary>
    public interface IConfigurationSource : IDisposable
    {
        /// <summary>Section of that name, or null when the configuration has none.</summary>
        object GetSection(string sectionName);
    }

    /// <summary>Reads sections from the application configuration file.</summary>
    public class SystemConfigurationSource : IConfigurationSource
    {
        public object GetSection(string sectionName)
        {
            return ConfigurationManager.GetSection(sectionName);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Builds the configuration source of the application.</summary>
    public static class ConfigurationSourceFactory
    {
        public static IConfigurationSource Create()
        {
            return new SystemConfigurationSource();
        }
    }
}
