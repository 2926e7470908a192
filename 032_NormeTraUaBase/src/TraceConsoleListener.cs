using System;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A simple trace listener that writes entries to the system trace output.
    /// </summary>
    public class TraceConsoleListener : ITraceListener, IDisposable
    {
        #region ITraceListener                
        /// <summary>
        /// Opens the listener.
        /// </summary>
        public void Open()
        {
        }

        /// <summary>
        /// Writes a buffer to the output device.
        /// </summary>
        public void Output(TraceEntry entry)
        {
            // Each line reads time|thread|module|level|[status] message|exception type|exception
            // message; for example thread 7, module 3 and level 2 give ...|0007|03|2|...
            StringBuilder buffer = new StringBuilder();

            // write the timestamp and thread id.
            buffer.Append(entry.Timestamp.ToLocalTime().ToString(TimestampFormat));
            buffer.Append("|");
            buffer.Append(entry.ThreadId.ToString("0000"));
            buffer.Append("|");

            // write the module and trace levels.
            buffer.Append(entry.ModuleId.ToString("00"));
            buffer.Append("|");
            buffer.Append((int)entry.Level);
            buffer.Append("|");

            // write the trace message.
            if (entry.StatusCode != 0)
            {
                buffer.Append("[");
                buffer.Append(entry.StatusCode);
                buffer.Append("] ");
            }

            // Without arguments the message is appended as it is, so braces in it need no
            // escaping; with arguments it is formatted with the invariant culture and must be a
            // valid format string.
            if (entry.Args == null || entry.Args.Length == 0)
            {
                buffer.Append(entry.Message);
            }
            else 
            {
                buffer.AppendFormat(CultureInfo.InvariantCulture, entry.Message, entry.Args);
            }

            // write the exception.
            if (entry.Exception != null)
            {
                buffer.Append("|");
                buffer.Append(entry.Exception.GetType().Name);
                buffer.Append("|");
                buffer.Append(entry.Exception.Message);
            }
            
            // Entries go to the System.Diagnostics trace listeners, such as the debugger output,
            // not straight to the console.
            System.Diagnostics.Trace.WriteLine(buffer.ToString());
        }

        /// <summary>
        /// Closes the listener.
        /// </summary>
        public void Close()
        {
        }

        #region IDisposable Members
        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // nothing to dispose.
        }
        #endregion
        #endregion

        #region Public Properties
        /// <summary>
        /// The format to use when writing timestamps.
        /// </summary>
        /// <value>The format used to format timestamps that appear in trace.</value>
        /// <remarks>
        /// Any string format that is supported by the DateTime.ToString() method is supported.
        /// </remarks>
        public string TimestampFormat { get; set; }
        #endregion
    }
}
