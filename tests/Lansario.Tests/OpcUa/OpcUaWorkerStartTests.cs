using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Xunit;

namespace Lansario.Tests.OpcUa
{
    public class OpcUaWorkerStartTests
    {
        // Start rewrites the program's config from the endpoints and tokens given to Init, starts the server with
        // the model's ControlKey/Global/IP objects and the equipments, and Stop closes it.
        [Fact]
        public void InitStartStop_ServesTheModelUntilStopped()
        {
            using (OpcUaKernel kernel = new OpcUaKernel())
            {
                Assert.True(kernel.Host.Start(false, 2));
                XElement settings = XDocument.Load(kernel.ConfigFile).Root;
                Assert.Equal(new[] { "false", "true", "false", "false", "false", "true" },
                    new[] { "EnableAnonymous", "EnableUserName", "EnableCertificate", "DisableNoSecurity", "EnableSignOnly", "DisableSignAndEncrypt" }
                    .Select(n => settings.Descendants().First(x => x.Name.LocalName == n).Value));
                using (UaLineClient client = kernel.Connect())
                {
                    Assert.StartsWith("ERR BadUserAccessDenied", client.Send("LOGIN ANONYMOUS"));
                    Assert.StartsWith("OK ", client.Send("LOGIN USER sup pw"));
                    string objects = client.Send("BROWSE i=85");
                    foreach (string name in new[] { "ControlKey", "Global", "IP", "PL1", "DL1" })
                        Assert.Contains("s=" + name + "=", objects);
                }
                kernel.Host.Worker("Stop");
                // Stop unhooks ServerStopped before stopping the server, so only Started reaches the core.
                Assert.Equal(new[] { "Started" }, kernel.Host.Events());
                Assert.Throws<SocketException>(() => kernel.Connect());
            }
        }

        // Time-stamped values still queued when the last user client leaves are held back (the history is then
        // refused): the stop does not wait for them.
        [Fact]
        public void Stop_DoesNotWaitForTimeStampedValuesHeldBack()
        {
            OpcUaKernel kernel = new OpcUaKernel();
            {
                Assert.True(kernel.Host.Start(true, 2));
                using (UaLineClient client = kernel.Connect())
                {
                    Assert.StartsWith("OK", client.Send("LOGIN USER sup pw"));
                    Assert.StartsWith("OK", client.Send("SUBSCRIBE ns=2;s=PL1.NI_0001.HValue"));
                    client.NextData();
                    for (int i = 0; i < 100; i++)
                        kernel.Host.Worker("AddHistoricalData", "PL1", "12/3/4", 1, (double)i, DateTime.UtcNow.AddMinutes(i - 100), "A12");
                    kernel.Host.WakeArchives();
                    Assert.EndsWith(" 0", client.NextData());
                }
                // a stop that hangs leaves its domain behind rather than the test run
                bool stopped = Task.Run(() => kernel.Host.Worker("Stop")).Wait(15000);
                if (stopped)
                    kernel.Dispose();
                Assert.True(stopped);
            }
        }

        // A stop after Init alone, with a time-stamped value queued, ends at once.
        [Fact]
        public void Stop_AfterInitAlone_Ends()
        {
            using (OpcUaKernel kernel = new OpcUaKernel())
            {
                Assert.True(kernel.Host.Start(true, 2, false));
                kernel.Host.Worker("AddHistoricalData", "PL1", "12/3/4", 1, 1.0, DateTime.UtcNow, "A12");
                Assert.True(Task.Run(() => kernel.Host.Worker("Stop")).Wait(15000));
            }
        }

        // The context thread saves the node values per equipment in the program folder; a restarted program
        // gives them back to the rebuilt channel nodes and to the core.
        [Fact]
        public void ContextManager_RestoresValuesAfterRestart()
        {
            string folder;
            using (OpcUaKernel kernel = new OpcUaKernel())
            {
                folder = kernel.Folder;
                kernel.KeepFolder = true;
                Assert.True(kernel.Host.Start(true, 2));
                kernel.Host.Worker("NotifyCurrentState", "PL1", "12/3/4", "A12", 1, 7.5, DateTime.UtcNow, false, false);
                kernel.Host.Worker("NotifyEquipmentState", "PL1", "12/3/4", EnumEquipmentProperty.PRIMARYLINKFAULT, false, DateTime.UtcNow, "A12");
                kernel.Host.Worker("Stop");
            }
            Assert.True(File.Exists(Path.Combine(folder, "Context", "PL1.ctx")));
            using (OpcUaKernel kernel = new OpcUaKernel(folder))
            {
                Assert.True(kernel.Host.Start(true, 2));
                using (UaLineClient client = kernel.Connect())
                {
                    Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                    Assert.EndsWith(" 7.5", client.Send("READ ns=2;s=PL1.NI_0001.Value"));
                }
                // properties are rebuilt from the equipment; the core reads their saved value back by its own name.
                Assert.Equal(false, kernel.Host.SavedProperty("PL1", EnumEquipmentProperty.PRIMARYLINKFAULT));
            }
        }

        // A client that logs out takes only its own subscriptions away: session ns=1;i=1 closing leaves the items
        // of session ns=1;i=12.
        [Fact]
        public void Logout_RemovesOnlyThatSessionsSubscriptions()
        {
            using (OpcUaKernel kernel = new OpcUaKernel())
            {
                Assert.True(kernel.Host.Start(true, 2));
                using (UaLineClient first = kernel.Connect())
                using (UaLineClient second = kernel.Connect())
                {
                    Assert.Equal("OK ns=1;i=1", first.Send("LOGIN ANONYMOUS"));
                    for (int i = 2; i < 12; i++)
                        second.Send("LOGIN X509");
                    Assert.Equal("OK ns=1;i=12", second.Send("LOGIN ANONYMOUS"));
                    Assert.StartsWith("OK", second.Send("SUBSCRIBE ns=2;s=PL1.NI_0001.Value"));
                    second.NextData();
                    Assert.Equal("OK", first.Send("CLOSE"));
                    kernel.Host.Worker("NotifyCurrentState", "PL1", "12/3/4", "A12", 1, 3.0, DateTime.UtcNow, false, false);
                    Assert.Equal("Good 3", second.NextData());
                }
            }
        }
    }
}
