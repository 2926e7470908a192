using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Lansario.Stubs.Stations;
using Xunit;

namespace Lansario.Tests.Cooperate
{
    /// <summary>
    /// CommunicationManager as 005 drives it: stations registered, manager started, OPC-side orders,
    /// station data back as NewElementArrived, against the stand-in RTU on loopback
    /// </summary>
    [Collection("Stand-in stations")]
    public class CommunicationManagerTests : IDisposable
    {
        private readonly string m_Record = Path.GetTempFileName();
        private readonly Rtu m_Rtu;
        private readonly CommunicationManager m_Manager = new CommunicationManager();
        private readonly NumericInformation m_Temperature;
        private readonly NumericInformation m_Setpoint;
        private readonly AnnualPeriod m_Period;
        private readonly NumericInformation m_LoggerValue;
        private readonly int m_ListenPort = Loopback.FreePort();
        private readonly List<IMessage> m_Arrived = new List<IMessage>();

        public CommunicationManagerTests()
        {
            m_Rtu = new Rtu(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComIp", "Data", "rtu.txt"), m_Record);
            m_Rtu.Start(0);

            var ipDirect = new IpDirect { Label = "IpDirect", PCNumber = 1 };
            ipDirect.AddCommunicationCards(new EthernetCard { Label = "Ethernet Card", Position = RackSlots.Slot0, IPAddress = "127.0.0.1" });
            var global = new GlobalStation { Label = "gls", SiteNumber = 1, FrontEnd = ipDirect };
            var station = new PLStation
            {
                CommunicationModel = new CommunicationModel { NumberPC = 1 },
                Label = "STATION1", NumberInNetwork = 1, SiteNumber = 12, SerialNumber = 123456,
                EquipmentType = "S500", Adress = "12/3/7", IsNewPL = true, Protocol = Galdabex.Lansario.Application.Cooperate.BusinessObjects.Protocol.Lacbus,
            };
            // one link only
            station.AddPLSupport(new PLSupport { IPAdress = "127.0.0.1:" + m_Rtu.Port, NbRetry = 1 });
            m_Temperature = new NumericInformation
            {
                Category = Category.METER, Label = "Temperature", NumberInStation = 1, ParentStation = station,
                Max = double.MaxValue, Min = double.MinValue, IsPLLocked = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState.Unlocked,
            };
            m_Temperature.ExtendedInformation = new TransmissionInformation
            {
                Information = m_Temperature, TransferNumber = 1, TransferDirection = TransferDirection.ClientToServer,
                TransmissionType = TransmissionType.Common, RoutingState = RoutingState.Success,
            };
            station.AddNumericInformations(m_Temperature);
            m_Setpoint = new NumericInformation
            {
                Category = Category.Acquired, Label = "Setpoint", NumberInStation = 3, ParentStation = station,
                Max = double.MaxValue, Min = double.MinValue, IsPLLocked = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState.Unlocked,
            };
            m_Setpoint.ExtendedInformation = new TransmissionInformation
            {
                Information = m_Setpoint, TransferNumber = 3, TransferDirection = TransferDirection.ToPLI,
                TransmissionType = TransmissionType.Common, RoutingState = RoutingState.Success,
            };
            station.AddNumericInformations(m_Setpoint);
            m_Period = new AnnualPeriod
            {
                Category = ParamExploitationCategory.StationParameter, Label = "Summer", NumberInStation = 1, TransfertNumber = 1,
                Station = station, RoutingState = RoutingState.Success,
            };
            station.AddExploitationParameters(m_Period);

            var logger = new PLStation
            {
                CommunicationModel = new CommunicationModel { NumberPC = 1 },
                Label = "LOGGER", NumberInNetwork = 2, SiteNumber = 13, SerialNumber = 123457,
                EquipmentType = "DL", Adress = "13/3/7", Protocol = Galdabex.Lansario.Application.Cooperate.BusinessObjects.Protocol.Lacbus,
            };
            logger.AddPLSupport(new PLSupport { IPAdress = "127.0.0.1", NbRetry = 1 });
            m_LoggerValue = new NumericInformation
            {
                Category = Category.METER, Label = "Flow", NumberInStation = 1, ParentStation = logger,
                Max = double.MaxValue, Min = double.MinValue, IsPLLocked = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState.Unlocked,
            };
            m_LoggerValue.ExtendedInformation = new TransmissionInformation
            {
                Information = m_LoggerValue, TransferNumber = 1, TransferDirection = TransferDirection.ClientToServer,
                TransmissionType = TransmissionType.Common, RoutingState = RoutingState.Success,
            };
            logger.AddNumericInformations(m_LoggerValue);

            var parameters = new CommunicationParameters
            {
                MaxIncomingIPConnection = 4, MaxOutgoingIPConnection = 2, TimeOutReceiveData = 2000, PCNumber = 1,
                PortNumber = m_ListenPort, TimeBetweenInterrogation = 1, TimeOutToConnect = 2000, NbFrameTry = 1,
                AuthenticationMethod = EnumAuthenticationMethod.None,
            };
            m_Manager.Initialize(new ComManagerInitObject(new List<Information> { m_Temperature, m_Setpoint, m_LoggerValue }, new List<Station> { global, station, logger }, parameters, new IPAddresses()));
            m_Manager.NewElementArrived += (s, e) => { lock (m_Arrived) m_Arrived.Add(e.Data); };
            m_Manager.Start();
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            m_Manager.Stop(false);
            m_Rtu.Stop();
            File.Delete(m_Record);
        }

        private static Galdabex.Lansario.Application.Cooperate.BusinessObjects.Action Order(string method, params object[] labelsAndValues)
        {
            var action = new Galdabex.Lansario.Application.Cooperate.BusinessObjects.Action { MethodName = method };
            for (int i = 0; i < labelsAndValues.Length; i += 2)
            {
                action.AddParameters(new ActionParameter { Label = (string)labelsAndValues[i], Value = labelsAndValues[i + 1] });
            }
            return action;
        }

        private bool WaitArrived(Func<IMessage, bool> match)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (m_Arrived)
                {
                    if (m_Arrived.Any(match)) return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void StartCall_interrogates_the_station_and_its_values_arrive()
        {
            m_Manager.Notify(Order("StartCall", "Label", "STATION1", "Link", 0));

            Assert.True(WaitArrived(x => x == m_Temperature));
            Assert.Equal(21.5, m_Temperature.Value);
            Assert.Contains("UI F, end of call", File.ReadAllText(m_Record));
        }
    

        private bool WaitRecord(string text)
        {
            for (int i = 0; i < 100 && !File.ReadAllText(m_Record).Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(m_Record).Contains(text);
        }

        [Fact]
        public void RequestExploitationParameters_sends_the_exploitation_action_to_the_station()
        {
            m_Manager.Notify(Order("RequestExploitationParameters", "Link", 0, "Label", "STATION1"));

            Assert.True(WaitRecord("4300000041000102"));
        }

        [Fact]
        public void RequestConfigurationParameters_sends_the_configuration_action_to_the_station()
        {
            m_Manager.Notify(Order("RequestConfigurationParameters", "Label", "STATION1"));

            Assert.True(WaitRecord("4300000041000101"));
        }

        [Fact]
        public void Setpoint_written_on_the_OPC_side_reaches_the_station()
        {
            m_Setpoint.Value = 42.5;
            ((TransmissionInformation)m_Setpoint.ExtendedInformation).RoutingState = RoutingState.Received;

            m_Manager.Notify(m_Setpoint);

            Assert.True(WaitRecord("UI C, setpoints"));
        }
    

        [Fact]
        public void Annual_period_written_on_the_OPC_side_reaches_the_station()
        {
            m_Period.StartDay = 1;
            m_Period.StartMonth = 7;
            m_Period.StopDay = 31;
            m_Period.StopMonth = 8;
            m_Period.RoutingState = RoutingState.Idle;

            m_Manager.Notify(m_Period);

            // bloc 0x75, period 1, 01/07 00:00 to 31/08 00:00
            Assert.True(WaitRecord("75000A00010107000"));
        }
    

        [Fact]
        public void Data_logger_call_updates_its_informations()
        {
            Assert.True(new DataLogger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComIp", "Data", "logger.txt")).Run(m_ListenPort));

            Assert.True(WaitArrived(x => x == m_LoggerValue));
            Assert.Equal(21.5, m_LoggerValue.Value);
        }
    }
}
