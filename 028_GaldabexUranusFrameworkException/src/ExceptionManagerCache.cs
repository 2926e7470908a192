/*
 * Builds a log writer and an exception manager from one configuration source, and ExceptionHandler
 * reads Manager through a singleton of this class. Any failure here surfaces there as an
 * ExceptionHandlerException.
 */
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Galdabex.Uranus.Framework.Exception
{
    public class ExceptionManagerCache
    {
        /// <summary>
        /// constructor of the exception manager, setting the writer and manager
        /// </summary>
        public ExceptionManagerCache()
        {
            // The configuration source is disposed once both are built, while Manager stays in
            // use.
            using (IConfigurationSource configurationSource = ConfigurationSourceFactory.Create())
            {
                // Replaces the process-wide Logger writer, a side effect of construction.
                Logger.SetLogWriter(new LogWriterFactory(configurationSource).Create());
                ExceptionPolicyFactory exceptionFactory = new ExceptionPolicyFactory(configurationSource);
                Manager = exceptionFactory.CreateManager();
            }
        }

        /// <summary>
        /// Manager of exception
        /// </summary>
        public ExceptionManager Manager { get; private set; }
    }
}
