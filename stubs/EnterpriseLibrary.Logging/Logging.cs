// Stand-in for Microsoft Enterprise Library Logging (Logger, LogWriter, LogWriterFactory):
// entries go to the System.Diagnostics trace listeners of the application (system.diagnostics section).
using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>Writes log entries to the trace listeners.</summary>
    public class LogWriter
    {
        public void Write(object message, string category)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}", DateTime.Now, category, message));
        }
    }

    /// <summary>Builds the log writer from a configuration source.</summary>
    public class LogWriterFactory
    {
        private readonly IConfigurationSource m_Source;

        public LogWriterFactory(IConfigurationSource configurationSource)
        {
            m_Source = configurationSource;
        }

        public LogWriter Create()
        {
            return new LogWriter();
        }
    }

    /// <summary>Static facade over the log writer set by the application.</summary>
    public static class Logger
    {
        private static LogWriter m_Writer;

        public static void SetLogWriter(LogWriter logWriter)
        {
            m_Writer = logWriter;
        }

        public static void Write(object message, string category)
        {
            if (m_Writer == null)
            {
                throw new InvalidOperationException("The log writer has not been set (Logger.SetLogWriter).");
            }

            m_Writer.Write(message, category);
        }
    }
}
