// Stand-in for the OPC UA SDK tracing (TraceBase, TraceBase<T>, TraceEntry, ITraceListener) that 032's files call. Entries at
// or above the configured level go to the registered listeners (032's TraceFileListener when the configuration names a file).
using System;
using System.Collections.Generic;
using System.Threading;

namespace NormeTra.UaBase
{
    public enum TraceLevel { None = 0, Error = 1, Warning = 2, System = 3, Info = 4, InterfaceCall = 5, Constructor = 6, ProgramFlow = 7, Data = 8 }

    public interface ITraceListener : IDisposable
    {
        void Open();
        void Output(TraceEntry entry);
        void Close();
    }

    public class TraceEntry
    {
        public DateTime Timestamp { get; set; }
        public int ThreadId { get; set; }
        public int ModuleId { get; set; }
        public TraceLevel Level { get; set; }
        public StatusCode StatusCode { get; set; }
        public string Message { get; set; }
        public object[] Args { get; set; }
        public Exception Exception { get; set; }
    }

    // a group of data lines written together.
    public class TraceBlock
    {
        internal List<TraceEntry> Entries = new List<TraceEntry>();
    }

    // the module id of the stack's own traces.
    public class TraceStackModuleInfo
    {
        public const int ModuleId = 1;
        public const string ModuleName = "NormeTra.Stack";
    }

    public static class TraceBase
    {
        private static readonly object s_lock = new object();
        private static List<ITraceListener> s_listeners = new List<ITraceListener>();

        public static TraceLevel DefaultLevel { get; set; } = TraceLevel.Error;

        public static void AddListener(ITraceListener listener)
        {
            lock (s_lock) { s_listeners = new List<ITraceListener>(s_listeners) { listener }; }
        }

        // applies the configured level and opens the configured trace file.
        public static void ApplyGlobalSettings(NormeTra.UaSchema.TraceSettings settings, bool keepListeners)
        {
            List<ITraceListener> old;
            lock (s_lock)
            {
                old = s_listeners;
                if (!keepListeners) s_listeners = new List<ITraceListener>();
                DefaultLevel = settings.MasterTraceEnabled ? (TraceLevel)(int)settings.DefaultTraceLevel : TraceLevel.None;
            }
            if (!keepListeners) foreach (ITraceListener listener in old) listener.Dispose();

            if (settings.MasterTraceEnabled && !String.IsNullOrEmpty(settings.TraceFile))
            {
                TraceFileListener listener = new TraceFileListener();
                listener.LogFilePath = settings.TraceFile;
                listener.MaxLogFileBackups = settings.MaxLogFileBackups;
                try
                {
                    listener.Open();
                    AddListener(listener);
                }
                catch (Exception)
                {
                    // a trace file that cannot be opened leaves tracing off.
                }
            }
        }

        public static IEnumerable<TraceEntry> GetKnownModules()
        {
            yield return new TraceEntry { Timestamp = DateTime.UtcNow, ThreadId = Thread.CurrentThread.ManagedThreadId, ModuleId = TraceStackModuleInfo.ModuleId, Level = TraceLevel.None, Message = "Module: " + TraceStackModuleInfo.ModuleName };
        }

        internal static void Write(int moduleId, TraceLevel level, StatusCode status, Exception e, string message, object[] args)
        {
            if (level > DefaultLevel) return;
            TraceEntry entry = new TraceEntry { Timestamp = DateTime.UtcNow, ThreadId = Thread.CurrentThread.ManagedThreadId, ModuleId = moduleId, Level = level, StatusCode = status, Message = message, Args = args, Exception = e };
            foreach (ITraceListener listener in s_listeners)
            {
                try { listener.Output(entry); } catch (Exception) { }
            }
        }
    }

    // traces of one module (T names it).
    public static class TraceBase<T>
    {
        private static int ModuleId { get { return TraceStackModuleInfo.ModuleId; } }

        public static bool IncludeError { get { return TraceBase.DefaultLevel >= TraceLevel.Error; } }
        public static bool IncludeWarning { get { return TraceBase.DefaultLevel >= TraceLevel.Warning; } }
        public static bool IncludeSystem { get { return TraceBase.DefaultLevel >= TraceLevel.System; } }
        public static bool IncludeInfo { get { return TraceBase.DefaultLevel >= TraceLevel.Info; } }
        public static bool IncludeInterfaceCall { get { return TraceBase.DefaultLevel >= TraceLevel.InterfaceCall; } }
        public static bool IncludeConstructor { get { return TraceBase.DefaultLevel >= TraceLevel.Constructor; } }
        public static bool IncludeProgramFlow { get { return TraceBase.DefaultLevel >= TraceLevel.ProgramFlow; } }
        public static bool IncludeData { get { return TraceBase.DefaultLevel >= TraceLevel.Data; } }

        public static void Error(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Error, StatusCodes.Good, null, message, args); }
        public static void Error(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Error, new StatusCode(e), e, message, args); }
        public static void Warning(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Warning, StatusCodes.Good, null, message, args); }
        public static void Warning(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Warning, new StatusCode(e), e, message, args); }
        public static void System(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.System, StatusCodes.Good, null, message, args); }
        public static void System(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.System, new StatusCode(e), e, message, args); }
        public static void Info(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Info, StatusCodes.Good, null, message, args); }
        public static void Info(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Info, new StatusCode(e), e, message, args); }
        public static void InterfaceCall(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.InterfaceCall, StatusCodes.Good, null, message, args); }
        public static void InterfaceCall(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.InterfaceCall, new StatusCode(e), e, message, args); }
        public static void Constructor(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Constructor, StatusCodes.Good, null, message, args); }
        public static void Constructor(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Constructor, new StatusCode(e), e, message, args); }
        public static void ProgramFlow(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.ProgramFlow, StatusCodes.Good, null, message, args); }
        public static void ProgramFlow(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.ProgramFlow, new StatusCode(e), e, message, args); }
        public static void Data(string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Data, StatusCodes.Good, null, message, args); }
        public static void Data(Exception e, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Data, new StatusCode(e), e, message, args); }
        public static void Error(StatusCode status) { TraceBase.Write(ModuleId, TraceLevel.Error, status, null, status.ToString(), null); }
        public static void Error(uint code, string message, params object[] args) { TraceBase.Write(ModuleId, TraceLevel.Error, code, null, message, args); }

        public static void Data(TraceBlock block, string message, params object[] args)
        {
            block.Entries.Add(new TraceEntry { Timestamp = DateTime.UtcNow, ThreadId = Thread.CurrentThread.ManagedThreadId, ModuleId = ModuleId, Level = TraceLevel.Data, Message = message, Args = args });
        }

        public static TraceBlock StartDataBlock() { return new TraceBlock(); }

        public static void EndDataBlock(TraceBlock block)
        {
            foreach (TraceEntry entry in block.Entries) TraceBase.Write(entry.ModuleId, entry.Level, entry.StatusCode, null, entry.Message, entry.Args);
        }
    }
}
