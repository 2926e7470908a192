using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NormeTra.UaBase;
using NormeTra.UaServer;
using Xunit;

namespace Lansario.Tests.OpcUa
{
    public class UaServerTransportTests
    {
        // ApplicationInstance.Start loads the settings file and opens the configured opc.tcp endpoint; each line a client
        // sends goes through ServerBase.ScheduleIncomingRequest (licence/trial rule, request queue) to the server.
        [Fact]
        public void ConfiguredEndpoint_ServesRequestsScheduledThroughServerBase()
        {
            // A fresh port per test also names the config folder, so tests never share a settings
            // file.
            int port = Loopback.FreePort();
            ApplicationInstance application = new ApplicationInstance { ConfigurationFilePath = WriteConfig(port, false), NoAutoStartService = true };
            using (ServerManager server = new ServerManager())
            {
                application.Start(server, null, null);
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    // NewLine is "\n", so each request ends in a bare line feed on every platform.
                    // AutoFlush sends it at once.
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };

                    writer.WriteLine("BROWSE i=84");
                    // Before LOGIN there is no session, so the server refuses the browse.
                    Assert.StartsWith("ERR BadSessionIdInvalid", reader.ReadLine());
                    writer.WriteLine("LOGIN ANONYMOUS");
                    Assert.StartsWith("OK ns=1;i=", reader.ReadLine());
                    writer.WriteLine("BROWSE i=84");
                    Assert.Equal("OK i=85=Objects i=86=Types", reader.ReadLine());
                    writer.WriteLine("CLOSE");
                    Assert.Equal("OK", reader.ReadLine());
                }
                server.Stop();
            }
        }

        // Without an application certificate (none can be generated here) only the None endpoint can open: a configuration
        // that disables it leaves the server without endpoints, and the start is refused.
        [Fact]
        public void NoSecurityDisabledWithoutCertificate_StartRefused()
        {
            ApplicationInstance application = new ApplicationInstance { ConfigurationFilePath = WriteConfig(Loopback.FreePort(), true), NoAutoStartService = true };
            using (ServerManager server = new ServerManager())
            {
                StatusException e = Assert.Throws<StatusException>(() => application.Start(server, null, null));
                Assert.Equal(StatusCodes.BadConfigurationError, e.StatusCode.Code);
                Assert.Contains("no endpoints", e.Message);
            }
        }

        private static string WriteConfig(int port, bool disableNoSecurity)
        {
            // The sample settings file is read relative to the current directory.
            string folder = Path.Combine(Path.GetTempPath(), "LansarioUa" + port);
            Directory.CreateDirectory(folder);
            string configFile = Path.Combine(folder, "UaServer.config.xml");
            // Both Replace calls need the sample's exact text. If it changes, the copy silently
            // keeps port 4840 or leaves None enabled.
            string text = File.ReadAllText(Path.Combine("OpcUa", "Data", "UaServer.config.xml")).Replace(":4840<", ":" + port + "<");
            File.WriteAllText(configFile, disableNoSecurity ? text.Replace("<DisableNoSecurity>false<", "<DisableNoSecurity>true<") : text);
            return configFile;
        }

    }
}
