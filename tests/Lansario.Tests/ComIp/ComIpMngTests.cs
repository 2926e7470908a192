using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Lansario.Stubs.Stations;
using Xunit;

namespace Lansario.Tests.ComIp
{
    /// <summary>
    /// Outgoing calls of ComIpMng, as 011 makes them, against the stand-in RTU on loopback
    /// </summary>
    [Collection("Stand-in stations")]
    public class ComIpMngTests : IDisposable
    {
        private readonly string m_Record = Path.GetTempFileName();
        private readonly Rtu m_Rtu;
        private readonly ComIpMng m_Mng = new ComIpMng(true);
        private readonly List<LacbusRtuMsg> m_Received = new List<LacbusRtuMsg>();

        public ComIpMngTests()
        {
            m_Rtu = new Rtu(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComIp", "Data", "rtu.txt"), m_Record);
            m_Rtu.Start(0);
            m_Mng.Initialize(false, 0, 0, 4, null, null);
            m_Mng.SetTimeOutToConnect(5000);
            m_Mng.SetTimeOutReceiveData(5000);
            m_Mng.RaiseRvcMsgTeleEvent += (s, e) => { lock (m_Received) m_Received.Add(e.Data); };
        }

        public void Dispose()
        {
            m_Mng.StopDmd();
            m_Rtu.Stop();
            File.Delete(m_Record);
        }

        internal static InitComIp Station(int port, ulong serial)
        {
            return new InitComIp("127.0.0.1:" + port, null, 12, "STATION1", false, false, "", 1, 1, 1, false, false,
                serial, false, false, 0, 0, false, "S500", "12/3/7", 0, 0, 0);
        }

        private KeyValuePair<bool, bool> Interrogate(InitComIp pl, bool bySerial)
        {
            SslStream ssl = null;
            return m_Mng.StartRequest(pl.Address, pl, false, true, false, bySerial, 0, false, null, null, 1, false, ref ssl);
        }

        // the first send of a configuration call (functional action 01): the RTU announces its configuration until read
        private void AskConfiguration(InitComIp pl)
        {
            Assert.False(m_Mng.StartConfigurationRequest(pl, true, false, 1, null, false));
        }

        private List<int> ReceivedUis()
        {
            lock (m_Received) return m_Received.Where(x => x.UiMsg != null).Select(x => x.UiMsg.UiType).ToList();
        }

        private List<InformationMsg> ReceivedInformations()
        {
            lock (m_Received) return m_Received.Where(x => x.UiMsg != null).SelectMany(x => x.UiMsg.Blocs.OfType<BlocCurrentStateMsg>())
                .SelectMany(b => b.InformationMessages).ToList();
        }

        [Fact]
        public void Interrogation_reads_the_announced_areas_and_ends_the_call()
        {
            AskConfiguration(Station(m_Rtu.Port, 123456));
            var result = Interrogate(Station(m_Rtu.Port, 123456), true);

            Assert.False(result.Key);
            Assert.Contains(ReceivedInformations(), x => x.Number == 1);
            Assert.Contains((int)'K', ReceivedUis());
            Assert.Contains((int)'P', ReceivedUis());
            Assert.Contains("UI F, end of call", File.ReadAllText(m_Record));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(-1)] // no limit
        public void Interrogation_reads_the_histories_only_when_they_are_allowed(int nbHistoryToRead)
        {
            var pl = new InitComIp("127.0.0.1:" + m_Rtu.Port, null, 12, "STATION1", false, false, "", 1, 1, 1, false, false,
                123456, false, false, 0, 0, false, "S500", "12/3/7", nbHistoryToRead, 0, 0);
            Interrogate(pl, false);
            Assert.DoesNotContain((int)'H', ReceivedUis());

            m_Mng.m_HistoricRefusal = false;
            Assert.False(Interrogate(pl, false).Key);

            lock (m_Received)
            {
                var archive = m_Received.Where(x => x.UiMsg != null).SelectMany(x => x.UiMsg.Blocs.OfType<BlocInfosHistoryMsg>()).SelectMany(b => b.ArchiveInformations).Single();
                Assert.Equal(1, archive.Number);
                Assert.Equal(22.0, archive.Value);
            }
        }

        [Fact]
        public void Interrogation_of_a_station_with_another_serial_number_fails_without_reading()
        {
            var result = Interrogate(Station(m_Rtu.Port, 999), true);

            Assert.True(result.Key);
            Assert.DoesNotContain(ReceivedInformations(), x => x.Number == 1);
            Assert.DoesNotContain("UI F", File.ReadAllText(m_Record));
        }

        [Fact]
        public void Configuration_call_to_a_station_with_another_serial_number_fails_without_reading()
        {
            Assert.True(m_Mng.StartConfigurationRequest(Station(m_Rtu.Port, 999), false, false, 1, null, true));

            Assert.DoesNotContain((int)'P', ReceivedUis());
        }

        [Fact]
        public void Configuration_call_whose_secured_link_fails_fails()
        {
            var pl = new InitComIp("127.0.0.1:" + m_Rtu.Port, null, 12, "STATION1", false, false, "", 1, 1, 1, false, false,
                123456, false, false, 0, 0, true, "S500", "12/3/7", 0, 0, 0);

            Assert.True(m_Mng.StartConfigurationRequest(pl, false, false, 1, null, false));
        }

        [Fact]
        public void Interrogation_of_a_station_that_does_not_answer_fails()
        {
            var result = Interrogate(Station(Loopback.FreePort(), 123456), false);

            Assert.True(result.Key);
        }

        [Fact]
        public void Exploitation_call_sends_action_02_then_reads_the_operating_parameters()
        {
            var pl = Station(m_Rtu.Port, 123456);

            Assert.False(m_Mng.StartExploitationRequest(pl.Address, pl, false, true, 0, false, false, null, null, 1));
            Assert.False(m_Mng.StartExploitationRequest(pl.Address, pl, false, false, 0, false, false, null, null, 1));

            Assert.Contains("4300000041000102", File.ReadAllText(m_Record));
            Assert.Contains((int)'K', ReceivedUis());
        }

        [Fact]
        public void Configuration_call_reads_the_configuration_areas()
        {
            var pl = Station(m_Rtu.Port, 123456);
            AskConfiguration(pl);
            Assert.False(m_Mng.StartConfigurationRequest(pl, false, false, 1, null, false));

            Assert.Contains((int)'P', ReceivedUis());
        }
    

        [Fact]
        public void Interrogation_goes_on_past_an_area_that_fails_to_decode()
        {
            // The P area holds a UI of unknown type 'Z': the control table must be read again. Without that, the
            // area is read again; the stand-in has cleared it, refuses the read and the call fails.
            string data = Path.GetTempFileName();
            File.WriteAllText(data, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComIp", "Data", "rtu.txt"))
                .Replace("0051000C50000000", "0051000C5A000000"));
            var rtu = new Rtu(data, m_Record);
            rtu.Start(0);
            try
            {
                AskConfiguration(Station(rtu.Port, 123456));
                Assert.False(Interrogate(Station(rtu.Port, 123456), true).Key);
                Assert.Contains((int)'K', ReceivedUis());
            }
            finally
            {
                rtu.Stop();
                File.Delete(data);
            }
        }

        [Fact]
        public void Challenge_authentication_writes_the_answer_before_reading()
        {
            string data = Path.GetTempFileName();
            File.WriteAllText(data, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComIp", "Data", "rtu.txt"))
                + "\nchallenge 00112233445566778899AABBCCDDEEFF\n");
            var rtu = new Rtu(data, m_Record);
            rtu.Start(0);
            try
            {
                var pl = new InitComIp("127.0.0.1:" + rtu.Port, null, 12, "STATION1", false, false, "secret", 1, 1, 1, false, true,
                    123456, false, false, 0, 0, false, "S500", "12/3/7", 0, 0, 0);

                Assert.False(Interrogate(pl, false).Key);

                string record = File.ReadAllText(m_Record);
                Assert.Contains("challenge answer", record);
                Assert.True(record.IndexOf("challenge answer", StringComparison.Ordinal) < record.IndexOf("UI F", StringComparison.Ordinal));
            }
            finally
            {
                rtu.Stop();
                File.Delete(data);
            }
        }
    }
}
