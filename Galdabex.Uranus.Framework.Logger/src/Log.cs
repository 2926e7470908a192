using System;
using System.Diagnostics;
using System.Globalization;

namespace Galdabex.Uranus.Framework.Logger
{
    /// <summary>
    /// Trace des composants Uranus, écrite sur les écouteurs System.Diagnostics.Trace (configurables dans le .config).
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Ecrit un message.
        /// </summary>
        /// <param name="source">Origine du message (méthode).</param>
        /// <param name="message">Message.</param>
        /// <param name="severity">Gravité.</param>
        public static void Write(string source, string message, Severity severity)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}", DateTime.Now, severity, source, message));
        }

        /// <summary>
        /// Ecrit une exception et ses exceptions internes.
        /// </summary>
        /// <param name="source">Origine du message (méthode).</param>
        /// <param name="exception">Exception à tracer.</param>
        public static void Write(string source, Exception exception)
        {
            Write(source, exception == null ? string.Empty : exception.ToString(), Severity.Error);
        }
    }
}
