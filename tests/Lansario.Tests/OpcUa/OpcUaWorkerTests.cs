using System;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Xunit;

namespace Lansario.Tests.OpcUa
{
    /// <summary>One running server (anonymous enabled, 2 clients at most) with the equipments PL1 and DL1.</summary>
    public sealed class OpcUaWorkerFixture : IDisposable
    {
        public readonly OpcUaKernel Kernel = new OpcUaKernel();
        public OpcUaWorkerFixture() { Assert.True(Kernel.Host.Start(true, 2)); }
        public void Dispose() { Kernel.Dispose(); }
    }

    public class OpcUaWorkerTests : IClassFixture<OpcUaWorkerFixture>
    {
        private readonly OpcUaKernel m_Kernel;
        private const string PL = "ns=2;s=PL1.";

        public OpcUaWorkerTests(OpcUaWorkerFixture fixture) { m_Kernel = fixture.Kernel; }

        private object Worker(string method, params object[] args) { return m_Kernel.Host.Worker(method, args); }

        // The PL has Connection/General folders, its channels and periods; the DL its channels only. The PL's
        // serial number is not a number: the node shows 0 and the equipment keeps its channels. UpdateEquipments
        // adds a new channel.
        [Fact]
        public void AddAndUpdateEquipments_BuildPlAndDlNodes()
        {
            using (UaLineClient client = m_Kernel.Connect())
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                Assert.Equal("OK ns=2;s=PL1.Connection=Connection ns=2;s=PL1.General=General ns=2;s=PL1.NI_0001=NI_0001 ns=2;s=PL1.LO_0002=LO_0002 ns=2;s=PL1.NI_0003=NI_0003 ns=2;s=PL1.TimePeriod_0001=TimePeriod_0001 ns=2;s=PL1.UniversalPeriod_0001=UniversalPeriod_0001", client.Send("BROWSE ns=2;s=PL1"));
                Assert.Contains("s=PL1.Connection.MaxConnection=", client.Send("BROWSE " + PL + "Connection"));
                Assert.EndsWith(" 12/3/4", client.Send("READ " + PL + "General.Address"));
                Assert.EndsWith(" 0", client.Send("READ " + PL + "General.SerialNumber"));
                Assert.Equal("OK ns=2;s=DL1.Connection=Connection ns=2;s=DL1.General=General ns=2;s=DL1.NI_0001=NI_0001 ns=2;s=DL1.LO_0002=LO_0002", client.Send("BROWSE ns=2;s=DL1"));
                Assert.EndsWith(" 1013", client.Send("READ ns=2;s=DL1.General.SerialNumber"));
            }
            m_Kernel.Host.AddChannel("DL1", 5, true);
            using (UaLineClient client = m_Kernel.Connect())
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                Assert.Contains("ns=2;s=DL1.LI_0005=LI_0005", client.Send("BROWSE ns=2;s=DL1"));
            }
        }

        // The core's station updates reach the subscribed client: a channel value (an int from the station), a
        // property under the core's name (PRIMARYLINKFAULT is Connection.FailedPrimary), a time and a universal period.
        [Fact]
        public void Notifications_ReachSubscribers()
        {
            DateTime now = DateTime.UtcNow;
            using (UaLineClient client = m_Kernel.Connect())
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                Assert.StartsWith("OK", client.Send("SUBSCRIBE " + PL + "NI_0001.Value"));
                client.NextData();
                Worker("NotifyCurrentState", "PL1", "12/3/4", "A12", 1, 42, now, false, false);
                Assert.Equal("Good 42", client.NextData());

                Assert.StartsWith("OK", client.Send("SUBSCRIBE " + PL + "Connection.FailedPrimary"));
                client.NextData();
                Worker("NotifyEquipmentState", "PL1", "12/3/4", EnumEquipmentProperty.PRIMARYLINKFAULT, false, now, "A12");
                Assert.Equal("GoodMoreData False", client.NextData());

                Assert.StartsWith("OK", client.Send("SUBSCRIBE " + PL + "TimePeriod_0001.Value"));
                client.NextData();
                Worker("NotifyTimePeriod", "PL1", "12/3/4", "A12", 1, "08:00-12:00", now, false);
                Assert.EndsWith(" 08:00-12:00", client.NextData());

                Assert.StartsWith("OK", client.Send("SUBSCRIBE " + PL + "UniversalPeriod_0001.Value"));
                client.NextData();
                Worker("NotifyUniversalPeriod", "PL1", "12/3/4", "A12", 1, "01/01 00:00-02/01 00:00", now, false);
                Assert.EndsWith(" 01/01 00:00-02/01 00:00", client.NextData());
            }
        }

        // Time-stamped values queued by the core are replayed, oldest first, on the HValue node of a subscribed
        // client (history is accepted while a user client is connected).
        [Fact]
        public void AddHistoricalData_IsReplayedOnHValue()
        {
            DateTime now = DateTime.UtcNow;
            using (UaLineClient client = m_Kernel.Connect())
            {
                Assert.StartsWith("OK", client.Send("LOGIN USER sup pw"));
                Assert.StartsWith("OK", client.Send("SUBSCRIBE " + PL + "NI_0001.HValue"));
                client.NextData();
                Worker("AddHistoricalData", "PL1", "12/3/4", 1, 2.5, now, "A12");
                Worker("AddHistoricalData", "PL1", "12/3/4", 1, 1.5, now.AddMinutes(-1), "A12");
                m_Kernel.Host.WakeArchives();
                Assert.EndsWith(" 1.5", client.NextData());
                Assert.EndsWith(" 2.5", client.NextData());
            }
        }

        // The core's licence options, configuration and IP states are read on the ControlKey, Global and IP nodes.
        [Fact]
        public void ControlKeyGlobalAndIP_ShowTheCoreValues()
        {
            Worker("SetExist", true);
            Worker("UpdateControlKeyFromOptions", new DateTime(2030, 1, 1), "7", "9", "3", true);
            Worker("SetGlobalError", true);
            Worker("SetDefaultIP", false);
            Assert.Equal(true, Worker("GetExist"));
            using (UaLineClient client = m_Kernel.Connect())
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                Assert.EndsWith(" True", client.Send("READ ns=2;s=ControlKey.Exist"));
                Assert.EndsWith(" 9", client.Send("READ ns=2;s=ControlKey.MaxNumberOfTelecontrolRTU"));
                Assert.EndsWith(" 1", client.Send("READ ns=2;s=ControlKey.NumberOfDataLogger"));
                Assert.EndsWith(" True", client.Send("READ ns=2;s=Global.CfgError"));
                Assert.EndsWith(" False", client.Send("READ ns=2;s=IP.Failed"));
            }
        }

        // Logins: anonymous (enabled) and a known user pass; a wrong password, a certificate and a third client
        // (limit 2) are refused.
        [Fact]
        public void Login_AcceptsKnownClientsUpToTheLimit()
        {
            using (UaLineClient first = m_Kernel.Connect())
            using (UaLineClient second = m_Kernel.Connect())
            using (UaLineClient third = m_Kernel.Connect())
            {
                Assert.StartsWith("ERR BadUserAccessDenied", first.Send("LOGIN USER sup wrong"));
                Assert.StartsWith("ERR BadUserAccessDenied", first.Send("LOGIN X509"));
                Assert.StartsWith("OK", first.Send("LOGIN ANONYMOUS"));
                Assert.StartsWith("OK", second.Send("LOGIN USER sup pw"));
                Assert.StartsWith("ERR BadMaxConnectionsReached", third.Send("LOGIN ANONYMOUS"));
                Assert.Equal("OK", first.Send("CLOSE"));
                Assert.StartsWith("OK", third.Send("LOGIN ANONYMOUS"));
            }
        }

        // Each client write on a PL node becomes a request to the core.
        [Fact]
        public void ClientWrites_RaiseCoreRequests()
        {
            using (UaLineClient client = m_Kernel.Connect())
            {
                Assert.StartsWith("OK", client.Send("LOGIN ANONYMOUS"));
                foreach (string write in new[] { "Connection.MaxConnection 5", "Connection.AskedPrimary true", "Connection.AskedSecondary true",
                    "Connection.OperatingParametersRead true", "Connection.ConfigurationRead true", "LO_0002.Value true", "LO_0002.Locked true",
                    "TimePeriod_0001.Value 08:00-12:00" })
                    Assert.Equal("OK", client.Send("WRITE " + PL + write));
            }
            Assert.Equal(new[] {
                "ConnexionAsked 12/3/4 link0 duration5 stop=False",
                "ConnexionAsked 12/3/4 link0 duration5 stop=False",
                "ConnexionAsked 12/3/4 link1 duration5 stop=False",
                "ExploitationParametersAsked 12/3/4",
                "ConfigurationReadAsked 12/3/4 True",
                "OrderAsked 12/3/4 2 True locked= kind0",
                "OrderAsked 12/3/4 2 null locked=True kind0",
                "OrderAsked 12/3/4 1 08:00-12:00 locked= kind1" }, m_Kernel.Host.Events().Where(e => !e.StartsWith("Started")));
        }
    }
}
