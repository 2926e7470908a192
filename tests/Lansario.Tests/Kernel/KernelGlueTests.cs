using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Galdabex.Lansario.Application.WatchDog.WatchDog.Business;
using Lansario.Stubs.Stations;
using Lansario.Tests.OpcUa;
using Xunit;

namespace Lansario.Tests.Kernel
{
    /// <summary>
    /// The kernel glue behind the licence check (KernelGlueHost), in a program folder named like the NT service: the
    /// sample configuration (013) with the stand-in RTU on loopback, its equipment files, and an OPC client.
    /// </summary>
    [Collection("Stand-in stations")]
    public class KernelGlueTests : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "kernelglue-" + Guid.NewGuid().ToString("N"));
        readonly string m_Record;
        readonly Rtu m_Rtu;
        readonly int m_OpcPort = Loopback.FreePort();
        readonly WatchdogCalls m_Calls = new WatchdogCalls();
        readonly ServiceHost m_Watchdog;
        AppDomain m_Domain;

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        class WatchdogCalls : IServerStateService
        {
            public readonly List<string> Calls = new List<string>();
            void Add(string call) { lock (Calls) Calls.Add(call); }
            public void SetState(bool Active) { Add("SetState " + Active); }
            public void IAmAlive() { Add("IAmAlive"); }
            public void SetParameters(int WatchdogDelay, int WatchdogNbLost) { Add("SetParameters " + WatchdogDelay + " " + WatchdogNbLost); }
            public void StopMe() { Add("StopMe"); }
            public string[] Get() { lock (Calls) return Calls.ToArray(); }
        }
        KernelGlueHost m_Host;

        public KernelGlueTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(m_Folder, "Configuration"));
            Directory.CreateDirectory(Path.Combine(m_Folder, "Equipments"));
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(Directory.GetFiles(bin, "softwareOptions.config")))
                File.Copy(file, Path.Combine(m_Folder, Path.GetFileName(file)));
            foreach (string csv in Directory.GetFiles(Path.Combine(bin, "Kernel", "Data"), "*.csv"))
                File.Copy(csv, Path.Combine(m_Folder, "Equipments", Path.GetFileName(csv)));

            m_Record = Path.Combine(m_Folder, "rtu-record.txt");
            m_Rtu = new Rtu(Path.Combine(Root, "stubs", "Stations", "Data", "rtu-sample.txt"), m_Record);
            m_Rtu.Start(0);
            File.WriteAllText(Path.Combine(m_Folder, "Configuration", "GaldabexOPCUAServer.xml"),
                File.ReadAllText(Path.Combine(Root, "013_GaldabexLansarioApplicationCoope", "Configuration", "GaldabexOPCUAServer.xml"))
                    .Replace("127.0.0.1:15503", "127.0.0.1:" + m_Rtu.Port).Replace(">15502<", ">" + Loopback.FreePort() + "<")
                    // no certificate here for the secured listener
                    .Replace("<PortNumberSecure>", "<Certificate></Certificate><WatchdogLifeDelay>20</WatchdogLifeDelay><PortNumberSecure>"));
            // the watchdog's contract (009), recording the kernel's heartbeat calls
            int watchdogPort = Loopback.FreePort();
            m_Watchdog = new ServiceHost(m_Calls, new Uri("http://localhost:" + watchdogPort + "/Galdabex.Lansario.Application.WatchDog.WatchDog.Business.ServerStateService"));
            m_Watchdog.AddServiceEndpoint(typeof(IServerStateService), new BasicHttpBinding(), "");
            m_Watchdog.Open();
            string config = Path.Combine(m_Folder, "STAKernelNTService.exe.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Root, "007_GaldabexLansarioApplicationKerne", "App.config"))
                .Replace("127.0.0.1:48040", "127.0.0.1:" + m_OpcPort).Replace("localhost:8733/", "localhost:" + watchdogPort + "/").Replace("%CommonApplicationData%\\Galdabex\\Lansario", m_Folder));

            m_Domain = AppDomain.CreateDomain("STAKernelNTService.exe", null, new AppDomainSetup { ApplicationBase = m_Folder, ConfigurationFile = config });
            m_Host = (KernelGlueHost)m_Domain.CreateInstanceAndUnwrap(typeof(KernelGlueHost).Assembly.FullName, typeof(KernelGlueHost).FullName);
        }

        public void Dispose()
        {
            try { m_Host.Stop(); } catch (Exception) { }
            AppDomain.Unload(m_Domain);
            m_Watchdog.Close();
            try { Directory.Delete(m_Folder, true); } catch (Exception) { }
            m_Rtu.Stop();
        }

        string Record()
        {
            return File.Exists(m_Record) ? File.ReadAllText(m_Record) : string.Empty;
        }

        // the command's reply, asked again until it passes the test
        static string Reply(UaLineClient client, string command, Func<string, bool> until)
        {
            for (int i = 0; ; i++)
            {
                string reply = client.Send(command);
                if (until(reply) || i == 100)
                    return reply;
                Thread.Sleep(100);
            }
        }

        // READ's value ("OK status timestamp value"), waited for until it passes the test
        static string Value(UaLineClient client, string node, Func<string, bool> until = null)
        {
            Func<string, string> value = reply =>
            {
                string[] fields = reply.Split(new[] { ' ' }, 4);
                return fields.Length == 4 ? fields[3] : string.Join(" ", fields);
            };
            return value(Reply(client, "READ " + node, reply => until == null || until(value(reply))));
        }

        [Fact]
        public void Equipment_CalledFromOpc_ValuesAndSetpointFlow()
        {
            Assert.Equal("Started", m_Host.Start());
            // heartbeat to the watchdog: parameters and activation at start, the first IAmAlive at once, not after the delay
            for (int i = 0; i < 50 && !m_Calls.Get().Contains("IAmAlive"); i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "SetParameters 20 3", "SetState True", "IAmAlive" }, m_Calls.Get().Take(3));
            using (UaLineClient client = new UaLineClient(m_OpcPort))
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                // the equipment and its channels (file RTU1_1.csv) appear
                string nodes = client.Send("BROWSE ns=2;s=RTU1");
                Assert.True(nodes.Contains("ns=2;s=RTU1.NI_0001="), nodes);
                Assert.True(nodes.Contains("ns=2;s=RTU1.NO_0003="), nodes);
                // an operating-parameters read: the RTU's annual period reaches its node
                Assert.Equal("OK", client.Send("WRITE ns=2;s=RTU1.Connection.OperatingParametersRead true"));
                Assert.Equal("01/06 08:00-31/08 18:00", Value(client, "ns=2;s=RTU1.UniversalPeriod_0001.Value", v => v.StartsWith("01/06")));

                Assert.StartsWith("OK", client.Send("SUBSCRIBE ns=2;s=RTU1.NI_0001.Value"));
                client.NextData();
                Assert.StartsWith("OK", client.Send("SUBSCRIBE ns=2;s=RTU1.Connection.Established"));
                client.NextData();

                // a call asked by the client: the kernel calls the RTU, its current value (21.5) reaches the client
                Assert.Equal("OK", client.Send("WRITE ns=2;s=RTU1.Connection.AskedPrimary true"));
                List<string> data = new List<string> { client.NextData() };
                for (int i = 0; i < 5 && !data.Last().EndsWith(" 21.5"); i++)
                    data.Add(client.NextData());
                Assert.Equal("Good 21.5", data.Last());
                // the connection was established, then the call ended well at its date, and the asked flag is back to rest
                Assert.Contains(data, x => x.EndsWith(" True"));
                Assert.Equal("False", Value(client, "ns=2;s=RTU1.Connection.AskedPrimary", v => v == "False"));
                Assert.Equal("False", Value(client, "ns=2;s=RTU1.Connection.Failed"));
                Assert.Equal("False", Value(client, "ns=2;s=RTU1.Connection.Established"));
                Assert.StartsWith(DateTime.UtcNow.ToString("yyyy-MM-dd"), Value(client, "ns=2;s=RTU1.Connection.Date"));

                // a setpoint written by the client reaches the RTU (UI C)
                Assert.Equal("OK", client.Send("WRITE ns=2;s=RTU1.NO_0003.Value 12.5"));
                for (int i = 0; i < 100 && !Record().Contains("UI C, setpoints"); i++)
                    Thread.Sleep(200);
                Assert.Contains("UI C, setpoints", Record());
            }

            // deactivation at stop
            m_Host.Stop();
            Assert.Equal("SetState False", m_Calls.Get().Last());
        }

        [Fact]
        public void Configuration_read_from_Opc_for_an_equipment_without_file_raises_its_new_configuration_flag()
        {
            File.Delete(Path.Combine(m_Folder, "Equipments", "RTU1_1.csv"));
            Assert.Equal("Started", m_Host.Start());
            Assert.False(m_Host.NewConfigurationFlag("RTU1"));
            using (UaLineClient client = new UaLineClient(m_OpcPort))
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                Assert.Equal("OK", client.Send("WRITE ns=2;s=RTU1.Connection.ConfigurationRead true"));
                for (int i = 0; i < 100 && !m_Host.NewConfigurationFlag("RTU1"); i++)
                    Thread.Sleep(100);
                Assert.True(m_Host.NewConfigurationFlag("RTU1"));
                Assert.True(File.Exists(Path.Combine(m_Folder, "Equipments", "RTU1_1.csv")));
                // the RTU's informations appear as nodes while running, and the client is told a configuration was received
                Assert.Equal("True", Value(client, "ns=2;s=Global.CfgReceived", v => v == "True"));
                // the flag is raised before the equipment's nodes are rebuilt
                Func<string, bool> hasNodes = nodes => new[] { "NI_0001", "LI_0002", "NO_0003" }.All(x => nodes.Contains("ns=2;s=RTU1." + x + "="));
                string browsed = Reply(client, "BROWSE ns=2;s=RTU1", hasNodes);
                Assert.True(hasNodes(browsed), browsed);
            }
        }
    }
}
