using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Lansario.Stubs.Stations;
using Xunit;

namespace Lansario.Tests.ComIp
{
    /// <summary>
    /// ComIpDataTransferService (011) over ComIpMng, with the stand-in RTU and data logger on loopback
    /// </summary>
    [Collection("Stand-in stations")]
    public class ComIpDataTransferTests : IDisposable
    {
        private static readonly string DATA = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComIp", "Data");
        private readonly string m_Record = Path.GetTempFileName();
        private readonly Rtu m_Rtu;
        private readonly int m_ListenPort = Loopback.FreePort();
        private readonly ComIpDataTransferService m_Service = new ComIpDataTransferService();
        private readonly List<ReceivedInformationTOD> m_States = new List<ReceivedInformationTOD>();
        private readonly ManualResetEvent m_StateReceived = new ManualResetEvent(false);

        public ComIpDataTransferTests()
        {
            m_Rtu = new Rtu(Path.Combine(DATA, "rtu.txt"), m_Record);
            m_Rtu.Start(0);
            InitComIp rtu = ComIpMngTests.Station(m_Rtu.Port, 123456);
            InitComIp logger = new InitComIp(null, null, 13, "LOGGER", false, false, "", 1, 1, 1, false, false,
                123457, true, false, m_ListenPort, 0, false, "DL", "13/3/7", 0, 0, 0);
            int err;
            Assert.True(m_Service.Initialize(new DtInitObject
            {
                HostPort = m_ListenPort, MaxIpDirectCnx = 4, MaxIpDirectTelegestionCnx = 2, PcNumber = 1,
                RegistredPL = new List<InitComIp> { rtu, logger }, TimeOutReceiveData = 2000, TimeOutToConnect = 2000,
                NbFrameTry = 1, TimeBetweenInterrogation = 1,
            }, out err));
            var infos = new Dictionary<int, List<TransmissionInformationTOD>>
            {
                { 1, new List<TransmissionInformationTOD> { new TransmissionInformationTOD { StationAddress = "12/3/7", TransferNumber = 1 } } },
            };
            m_Service.MappingInitialize(new Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>> { { "12/3/7", infos }, { "13/3/7", infos } }, out err);
            m_Service.ReceivedCurrentStatesEvent += (s, e) =>
            {
                lock (m_States) m_States.AddRange(e.Data.ReceivedCurrentStatesList.Where(x => x != null));
                m_StateReceived.Set();
            };
            var listening = new ManualResetEvent(false);
            m_Service.ConnexionEstablishedEvent += (s, e) => listening.Set();
            Assert.True(m_Service.Start(out err));
            Assert.True(m_Service.StartCommunicationLacBusPC(out err));
            Assert.True(listening.WaitOne(5000));
        }

        public void Dispose()
        {
            // a stop held up by lists left queued fails the test run instead of hanging it
            Assert.True(Task.Run(() => m_Service.Stop(false, out int err)).Wait(10000));
            m_Rtu.Stop();
            File.Delete(m_Record);
        }

        private bool WaitState(int number)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (m_States)
                {
                    if (m_States.Any(x => x.TransferNumber == number)) return true;
                }
                m_StateReceived.WaitOne(100);
            }
            return false;
        }

        [Fact]
        public void Interrogation_request_brings_the_station_values_back()
        {
            int err;
            Assert.True(m_Service.PLIRequest("STATION1", 0, false, out err));

            Assert.True(WaitState(1));
            Assert.Equal(21.5, m_States.First(x => x.TransferNumber == 1).Value);
            Assert.Equal("12/3/7", m_States.First(x => x.TransferNumber == 1).StationAdress);
        }

        [Fact]
        public void Data_logger_call_is_answered_and_its_values_are_raised()
        {
            Assert.True(new DataLogger(Path.Combine(DATA, "logger.txt")).Run(m_ListenPort));

            Assert.True(WaitState(1));
            Assert.Equal("13/3/7", m_States.First(x => x.TransferNumber == 1).StationAdress);
        }
    

        [Fact]
        public void Setpoint_lists_queued_together_are_all_sent()
        {
            int err;
            foreach (double value in new[] { 1.5, 2.5, 3.5 })
            {
                Assert.True(m_Service.SetTransmissionTOD(new List<TransmissionTOD> { new TransmissionInformationTOD
                {
                    StationAddress = "12/3/7", StationSiteNumber = 12, TransferNumber = 1, DataType = DataTypeTOD.ANALOG, Value = value, Protocol = SubProtocol.LACBUSR,
                } }, out err));
            }

            // 1.5, 2.5 and 3.5 as doubles
            string[] values = { "3FF8000000000000", "4004000000000000", "400C000000000000" };
            for (int i = 0; i < 100 && !values.All(File.ReadAllText(m_Record).Contains); i++) Thread.Sleep(100);
            Assert.All(values, hex => Assert.Contains(hex, File.ReadAllText(m_Record)));
        }

        [Fact]
        public void Write_frame_too_short_for_its_byte_count_is_answered_with_a_length_error()
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, m_ListenPort);
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                // MBAP header, then unit 1, function 0x10, address 0, one register, and no byte count
                stream.Write(new byte[] { 0, 1, 0, 0, 0, 6, 1, 0x10, 0, 0, 0, 1 }, 0, 12);

                byte[] reply = new byte[9];
                for (int read = 0, n = 1; read < reply.Length && n > 0; read += n) n = stream.Read(reply, read, reply.Length - read);
                Assert.Equal(new byte[] { 0x90, 4 }, reply.Skip(7).ToArray());
            }
        }

        [Fact]
        public void Ip_fault_listening_stopped_while_running_ends_its_thread()
        {
            Assert.True(m_Service.StartListeningToIpDefault(new[] { "127.0.0.1" }, 1));
            Thread.Sleep(200);

            // the thread's end is waited for up to 20 s: a loop that goes on after the stop holds the call that long
            Assert.True(Task.Run(() => m_Service.StopListeningToIpDefault()).Wait(10000));
        }

        [Fact]
        public void Service_stopped_then_started_again_still_interrogates()
        {
            int err;
            Assert.True(m_Service.Stop(false, out err));
            Assert.True(m_Service.Start(out err));
            Assert.True(m_Service.StartCommunicationLacBusPC(out err));
            Thread.Sleep(500);

            Assert.True(m_Service.PLIRequest("STATION1", 0, false, out err));

            Assert.True(WaitState(1));
        }
    }
}
