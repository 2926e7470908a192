#region Using Directives

using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;

#endregion

namespace NormeTra.UaBase
{
    /// <summary>
    /// Writes the trace output to a text file.
    /// </summary>
    public class TraceFileListener : ITraceListener, IDisposable
    {
        /// <summary>
        /// The full path to the text file.
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// The maximum number of log files that are kept after the current log is started.
        /// </summary>
        public byte MaxLogFileBackups { get; set; }

        /// <summary>
        /// The maximum number of entries writen to a file before a new file is started.
        /// </summary>
        public uint MaxEntriesPerLog { get; set; }

        /// <summary>
        /// The trace statements are written out in a thread safe way without opening
        /// and closing the file.
        /// </summary>
        public bool FastTrace { get; set; }

        /// <summary>
        /// Shows the timestamp in local time.
        /// </summary>
        public bool LocalTime { get; set; }

        /// <summary>
        /// How the timestamp string is formatted.
        /// </summary>
        public string TimestampFormat { get; set; }

        /// <summary>
        /// Open, Initialize, Output and Close all take this lock. Initialize runs while Output
        /// already holds it, which works because Monitor locks are reentrant on the same thread.
        /// </summary>
        private object m_lock = new object();
        private FileInfo m_logFile;
        private Stream m_ostrm;
        private TextWriter m_writer;
        /// <summary>
        /// Counts lines written since the last Initialize, including the milestone lines Initialize
        /// writes itself.
        /// </summary>
        private int m_count;

        /// <summary>
        /// Opens the writer.
        /// </summary>
        public void Open()
        {
            lock (m_lock)
            {
                // start the log.
                Initialize();
            }
        }

        /// <summary>
        /// Initializes the log file.
        /// </summary>
        private void Initialize()
        {
            lock (m_lock)
            {
                // close log file.
                Close();

                // check for existing log file.
                if (File.Exists(LogFilePath))
                {
                    // get the log file base name.
                    string basePath = LogFilePath;

                    // Strips the suffix so backups share the prefix, e.g. "trace.log.txt" becomes
                    // "trace" and the backup is "trace.<timestamp>.log.txt". A path without the
                    // suffix keeps its whole name as the prefix.
                    if (basePath.EndsWith(".log.txt"))
                    {
                        basePath = basePath.Substring(0, basePath.Length - ".log.txt".Length);
                    }

                    // create a name for the old log.
                    string oldLog = basePath + "." + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff") + ".log.txt";

                    // The timestamp has millisecond resolution. If a backup with that name already
                    // exists, wait and build a new name so an older backup is never overwritten.
                    while (File.Exists(oldLog))
                    {
                        Thread.Sleep(100);
                        oldLog = basePath + "." + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff") + ".log.txt";
                    }

                    // rename existing log file.
                    File.Copy(LogFilePath, oldLog);

                    // The current file is copied rather than moved. If the delete fails, the file
                    // stays where it is and the catch switches LogFilePath to a numbered name.
                    try
                    {
                        File.Delete(LogFilePath);
                    }
                    catch (Exception)
                    {
                        basePath = LogFilePath;

                        if (basePath.EndsWith(".log.txt"))
                        {
                            basePath = basePath.Substring(0, basePath.Length - ".log.txt".Length);
                        }

                        int ii = 1;

                        while (File.Exists(LogFilePath))
                        {
                            Thread.Sleep(100);
                            // Tries "trace (1).log.txt", "trace (2).log.txt" and so on until a
                            // name is free. The property keeps the new value for later rotations.
                            LogFilePath = basePath + " (" + ii++ + ").log.txt";
                        }
                    }

                    // remove extra log files.
                    FileInfo logFile = new FileInfo(LogFilePath);
                    // Matches every file in the log directory that starts with the prefix, e.g.
                    // "trace*.*", so backups and numbered logs are all counted.
                    string wildcard = Path.GetFileName(basePath) + "*.*";

                    List<string> files = new List<string>();

                    foreach (FileInfo file in logFile.Directory.GetFiles(wildcard))
                    {
                        files.Add(file.FullName);
                    }

                    // With the yyyy-MM-dd HH.mm.ss.fff stamp, sorting puts the oldest backups
                    // first, so deleting from the front keeps the newest ones. With
                    // MaxLogFileBackups at 0, every match is removed, including the backup just
                    // made.
                    files.Sort();

                    while (files.Count > MaxLogFileBackups)
                    {
                        try
                        {
                            File.Delete(files[0]);
                        }
                        catch (Exception)
                        {
                            // keep the old log file.
                        }

                        // A file that could not be deleted still leaves the list, so more files
                        // than the limit can stay on disk.
                        files.RemoveAt(0);
                    }
                }

                // create directory.
                m_logFile = new FileInfo(LogFilePath);

                if (!m_logFile.Directory.Exists)
                {
                    Directory.CreateDirectory(m_logFile.DirectoryName);
                }

                // create a new log file.
                m_ostrm = m_logFile.Open(FileMode.Create, FileAccess.Write, FileShare.Read);
                // FileMode.Create truncates any existing file. FileShare.Read lets other processes
                // read the log while it is open.
                m_writer = new StreamWriter(m_ostrm);

                // write log header.
                StringBuilder buffer = new StringBuilder();
                buffer.Append("Timestamp");
                buffer.Append("|");
                buffer.Append("ThreadId");
                buffer.Append("|");
                buffer.Append("ModuleId");
                buffer.Append("|");
                buffer.Append("TraceLevel");
                buffer.Append("|");
                buffer.Append("Message");
                buffer.Append("|");
                buffer.Append("Exception");
                m_writer.WriteLine(buffer.ToString());

                // write another blank line to make sure file is complete on disk.
                m_writer.WriteLine(string.Empty);
                m_writer.Flush();

                // ensure log file is off the disk.
                if (!FastTrace)
                {
                    // In non-fast mode the file stays closed between entries, and Output reopens
                    // it in append mode for each line.
                    Close();
                }

                // clear statement count.
                m_count = 0;

                // write out a spc milestone.
                TraceEntry entry = new TraceEntry();
                entry.Timestamp = DateTime.UtcNow;
                entry.ThreadId = Thread.CurrentThread.ManagedThreadId;
                entry.ModuleId = 0; // SPC Module
                entry.Level = TraceLevel.None;
                entry.Message = "Log created at " + DateTime.UtcNow + " with TraceLevel " + TraceBase.DefaultLevel;

                // m_count was reset before these milestone lines, so they count toward
                // MaxEntriesPerLog.
                Output(entry);

                // write out the entry assembly info.
                Assembly assembly = Assembly.GetEntryAssembly();

                // GetEntryAssembly returns null when the process was not started from a managed
                // executable.
                if (assembly == null)
                {
                    assembly = Assembly.GetExecutingAssembly();
                }

                string text = (assembly != null) ? assembly.FullName : "null";
                entry = new TraceEntry() { Timestamp = DateTime.UtcNow, ThreadId = Thread.CurrentThread.ManagedThreadId, ModuleId = 0, Level = TraceLevel.None, Message = "Entry Assembly: " + text }; // SPC Module
                Output(entry);

                // write out the stack assembly info.
                assembly = Assembly.GetAssembly(GetType());
                text = (assembly != null) ? assembly.FullName : "null";
                entry = new TraceEntry() { Timestamp = DateTime.UtcNow, ThreadId = Thread.CurrentThread.ManagedThreadId, ModuleId = 0, Level = TraceLevel.None, Message = "Stack Assembly: " + text }; // SPC Module
                Output(entry);
            }

            // write out the other modules that are known to have registered at this time.
            foreach (TraceEntry entry in TraceBase.GetKnownModules())
            {
                // Written after the lock is released, so entries from other threads may appear
                // between these module lines.
                Output(entry);
            }
        }

        /// <summary>
        /// Writes a trace message.
        /// </summary>
        public void Output(TraceEntry entry)
        {
            lock (m_lock)
            {
                StringBuilder buffer = new StringBuilder();

                if (LocalTime)
                {
                    buffer.Append(entry.Timestamp.ToLocalTime().ToString(TimestampFormat));
                }
                else
                {
                    buffer.Append(entry.Timestamp.ToString(TimestampFormat));
                }

                buffer.Append("|");
                // Pads to at least four digits; longer ids are not cut.
                buffer.Append(entry.ThreadId.ToString("0000"));
                buffer.Append("|");
                buffer.Append(entry.ModuleId.ToString("00"));
                buffer.Append("|");
                buffer.Append((int)entry.Level);
                buffer.Append("|");

                // The status code is shown as a "[code] " prefix on the message only when it is
                // not Good.
                if (entry.StatusCode != StatusCodes.Good)
                {
                    buffer.Append("[");
                    buffer.Append(entry.StatusCode);
                    buffer.Append("] ");
                }

                // Without arguments the message is written verbatim, so braces in plain text are
                // not parsed as format items. With arguments, an invalid format throws before
                // anything is written or counted.
                if (entry.Args == null || entry.Args.Length == 0)
                {
                    buffer.Append(entry.Message);
                }
                else
                {
                    buffer.AppendFormat(CultureInfo.InvariantCulture, entry.Message, entry.Args);
                }

                // Without an exception the line has one column fewer than the header.
                if (entry.Exception != null)
                {
                    buffer.Append("|");
                    buffer.Append(entry.Exception.GetType().Name);
                    buffer.Append("|");
                    buffer.Append(entry.Exception.Message);
                }

                try
                {
                    // reopen the file.
                    if (!FastTrace)
                    {
                        // Open must have run first so that m_logFile is set, and in fast mode so
                        // that m_writer is open.
                        m_ostrm = m_logFile.Open(FileMode.Append, FileAccess.Write, FileShare.Read);
                        m_writer = new StreamWriter(m_ostrm);
                    }

                    m_writer.WriteLine(buffer.ToString());
                    m_writer.Flush();
                }
                finally
                {
                    // Closes the file even when the write throws, so the handle is not left open
                    // in non-fast mode.
                    if (!FastTrace)
                    {
                        Close();
                    }
                }

                // check for size limit.
                m_count++;

                // Rotation needs at least 100 entries, so a limit below 100 acts as 100, e.g. 50
                // rotates at 100 and 500 rotates at 500. A limit of 0 disables rotation.
                if (m_count >= 100 && MaxEntriesPerLog > 0 && m_count >= MaxEntriesPerLog)
                {
                    Initialize();
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the writer.
        /// </summary>
        public void Close()
        {
            lock (m_lock)
            {
                if (m_writer != null)
                {
                    m_writer.Close();
                    m_writer = null;
                }

                if (m_ostrm != null)
                {
                    m_ostrm.Close();
                    m_ostrm = null;
                }
            }
        }

        /// <summary>
        /// Flushes any unwritten information and closes the writer.
        /// </summary>
        public void Dispose()
        {
            if (m_writer != null)
            {
                m_writer.Dispose();
                m_writer = null;
            }
        }
        #endregion
    }
}
