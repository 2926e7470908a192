using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;

namespace Lansario.Tests.OpcUa
{
    /// <summary>
    /// Runs OpcUaWorker in its own application domain named like a program ("OpcUaKernel.exe", folder = the program
    /// folder, OpcUaKernel.exe.config = its config), as the kernel does: Init, Start, InitEquipments, StartSessionManager.
    /// </summary>
    public class OpcUaWorkerHost : MarshalByRefObject
    {
        private readonly List<string> m_Events = new List<string>();
        private readonly List<OpcEquipment> m_Equipments = new List<OpcEquipment>();

        public override object InitializeLifetimeService() { return null; }

        public bool Start(bool anonymous, int maxClients, bool serve = true)
        {
            List<OpcClient> clients = new List<OpcClient> { new OpcClient { Name = "Supervisor", UserName = "sup", Password = "pw", UserIdentityToken = EnumOpcIdentityToken.UserName } };
            List<OpcEndPoint> endpoints = new List<OpcEndPoint> { new OpcEndPoint { MessageSecurityMode = EnumOpcSecurityMode.None, SecurityPolicy = EnumOpcSecurityPolicy.None } };
            List<string> tokens = new List<string> { EnumOpcIdentityToken.UserName.ToString() };
            if (anonymous) tokens.Add(EnumOpcIdentityToken.Anonymous.ToString());
            OpcUaWorker.Init(50, false, clients, endpoints, false, false, tokens, "Info", 1, new string[0], maxClients, 60000, false);
            OpcUaWorker.Started += (s, e) => Record("Started");
            OpcUaWorker.Stopped += (s, e) => Record("Stopped");
            OpcUaWorker.ConnexionAsked += (s, e) => Record("ConnexionAsked {0} link{1} duration{2} stop={3}", e.StationAddress, e.LinkNumber, e.Duration, e.StopConnexion);
            OpcUaWorker.ExploitationParametersAsked += (s, e) => Record("ExploitationParametersAsked {0}", e.StationAddress);
            OpcUaWorker.ConfigurationReadAsked += (s, e) => Record("ConfigurationReadAsked {0} {1}", e.StationAddress, e.StopConnexion);
            OpcUaWorker.OrderAsked += (s, e) => Record("OrderAsked {0} {1} {2} locked={3} kind{4}", e.Address, e.ChanelIndex, e.NewValue ?? "null", e.Locked, e.Kind);
            if (!serve)
                return true;
            if (!OpcUaWorker.Start())
                return false;

            m_Equipments.Add(Equipment("PL1", "PL", "12/3/4", "A12", EnumChannelType.Numeric, EnumChannelType.Logic, EnumChannelType.Numeric));
            m_Equipments.Add(Equipment("DL1", "DL", "13/1/1", "1013", EnumChannelType.Numeric, EnumChannelType.Logic));
            OpcUaWorker.InitEquipments(m_Equipments);
            OpcUaWorker.StartSessionManager();
            return true;
        }

        // channel n has index n; odd channels are inputs (NI/LI), even ones outputs; the PL has a time and a universal period.
        private static OpcEquipment Equipment(string name, string type, string address, string serialNumber, params EnumChannelType[] channels)
        {
            OpcEquipment equipment = new OpcEquipment { Name = name, General_Type = type, General_Address = address, General_SerialNumber = serialNumber };
            for (int i = 1; i <= channels.Length; i++)
                equipment.Channels.Add(new Channel { Index = i, Name = "C" + i, ChannelType = channels[i - 1], ReadOnly = i % 2 == 1, Archiving = true });
            if (type == "PL")
            {
                equipment.TimePeriods.Add(new TimePeriod { Index = 1 });
                equipment.UniversalPeriods.Add(new UniversalPeriod { Index = 1 });
            }
            return equipment;
        }

        public void AddChannel(string name, int index, bool logic)
        {
            OpcEquipment equipment = m_Equipments.First(e => e.Name == name);
            equipment.Channels.Add(new Channel { Index = index, Name = "C" + index, ChannelType = logic ? EnumChannelType.Logic : EnumChannelType.Numeric, ReadOnly = true, Archiving = true });
            OpcUaWorker.UpdateEquipments(equipment);
        }

        /// <summary>Calls a public static method of OpcUaWorker (the core's calls) with all its arguments.</summary>
        public object Worker(string method, params object[] args)
        {
            return typeof(OpcUaWorker).GetMethod(method).Invoke(null, args);
        }

        /// <summary>The saved value the core reads back for a station property (null when none).</summary>
        public object SavedProperty(string station, EnumEquipmentProperty property)
        {
            CurrentState state = ContextManager.GetSavedContextForProperties(station, property.ToString());
            return state == null ? null : state.Value;
        }

        /// <summary>The core wakes the archive thread after queuing time-stamped values.</summary>
        public void WakeArchives() { OpcUaWorker.archiveEvent.Set(); }

        public string[] Events() { lock (m_Events) { return m_Events.ToArray(); } }

        private void Record(string format, params object[] args)
        {
            lock (m_Events) { m_Events.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args)); }
        }
    }

    /// <summary>A program folder (its assemblies and config) and the application domain running OpcUaWorker in it.</summary>
    public sealed class OpcUaKernel : IDisposable
    {
        public readonly string Folder;
        public readonly int Port;
        public readonly OpcUaWorkerHost Host;
        private AppDomain m_Domain;

        public OpcUaKernel(string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "LansarioOpcUa" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string dll in Directory.GetFiles(bin, "*.dll"))
                File.Copy(dll, Path.Combine(Folder, Path.GetFileName(dll)), true);
            Port = Loopback.FreePort();
            File.WriteAllText(ConfigFile, File.ReadAllText(Path.Combine(bin, "OpcUa", "Data", "OpcUaKernel.exe.config.xml")).Replace("%PORT%", Port.ToString()).Replace("%FOLDER%", Folder));
            m_Domain = AppDomain.CreateDomain("OpcUaKernel.exe", null, new AppDomainSetup { ApplicationBase = Folder, ConfigurationFile = ConfigFile });
            Host = (OpcUaWorkerHost)m_Domain.CreateInstanceAndUnwrap(typeof(OpcUaWorkerHost).Assembly.FullName, typeof(OpcUaWorkerHost).FullName);
        }

        public string ConfigFile { get { return Path.Combine(Folder, "OpcUaKernel.exe.config"); } }

        public UaLineClient Connect() { return new UaLineClient(Port); }

        /// <summary>Set to leave the folder (and its saved contexts) to a program started after this one.</summary>
        public bool KeepFolder;

        public void Dispose()
        {
            if (m_Domain == null)
                return;
            try { Host.Worker("Stop"); } catch (Exception) { }
            AppDomain.Unload(m_Domain);
            m_Domain = null;
            if (!KeepFolder)
                Directory.Delete(Folder, true);
        }
    }

    /// <summary>A client of the server's loopback line transport: one reply line per request, DATA lines pushed aside.</summary>
    public sealed class UaLineClient : IDisposable
    {
        private readonly TcpClient m_Client;
        private readonly StreamWriter m_Writer;
        private readonly BlockingCollection<string> m_Replies = new BlockingCollection<string>();
        private readonly BlockingCollection<string> m_Data = new BlockingCollection<string>();
        private bool m_Closed;

        public UaLineClient(int port)
        {
            m_Client = new TcpClient("127.0.0.1", port);
            m_Writer = new StreamWriter(m_Client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(m_Client.GetStream());
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        (line.StartsWith("DATA ") ? m_Data : m_Replies).Add(line);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public string Send(string line)
        {
            m_Closed |= line == "CLOSE";
            m_Writer.WriteLine(line);
            string reply;
            return m_Replies.TryTake(out reply, 20000) ? reply : "(no reply)";
        }

        /// <summary>The value of the next DATA line ("DATA id status timestamp value" gives "status value").</summary>
        public string NextData()
        {
            string data;
            if (!m_Data.TryTake(out data, 20000))
                return "(no data)";
            string[] parts = data.Split(new[] { ' ' }, 5);
            return parts[2] + " " + (parts.Length > 4 ? parts[4] : "");
        }

        // a client still logged in closes its session first, so the server has counted it out on return.
        public void Dispose()
        {
            if (!m_Closed)
                Send("CLOSE");
            m_Client.Close();
        }
    }
}
