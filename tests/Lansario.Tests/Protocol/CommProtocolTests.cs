using System;
using System.Collections.Generic;
using System.Linq;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.DataConversion;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Xunit;

namespace Lansario.Tests.Protocol
{
    /// <summary>
    /// LACBUS-RTU UIs as read over ComIp (FC04 answer: slave, 04, byte count, UI), decoded and
    /// encoded by CommProtocol.
    /// </summary>
    public class CommProtocolTests
    {
        private const int Site = 12;
        // D bloc: network 7, address 3, serial 12345
        private static readonly byte[] ChainId = { 0x44, 0, 9, 0, 7, 0, 3, 0, 0, 0, 0x30, 0x39 };

        private static CommProtocol NewProtocol()
        {
            CommProtocol protocol = new CommProtocol();
            Assert.True(protocol.Initialize(out int err));
            return protocol;
        }

        private static byte[] Ui(char letter, params byte[][] blocs)
        {
            byte[] body = blocs.SelectMany(b => b).ToArray();
            int words = (body.Length + 1) / 2 + 4;
            byte[] header = { (byte)(words >> 8), (byte)words, 0, Site, (byte)letter, 0, 0, 0 };
            return header.Concat(body).ToArray();
        }

        private static bool TryDecode(byte[] ui, out LacbusPcMsg msg)
        {
            msg = new LacbusPcMsg(new byte[] { 1, 4, (byte)ui.Length }.Concat(ui).ToArray());
            return NewProtocol().DecodeComIpMsg(msg, false, true, out int err);
        }

        private static UiMsg Decode(byte[] ui)
        {
            Assert.True(TryDecode(ui, out LacbusPcMsg msg));
            Assert.Equal(SubProtocol.LACBUSR, msg.UiMsg.ProtocoleType);
            Assert.Equal(Site, msg.UiMsg.StationSiteNumber);
            return msg.UiMsg;
        }

        [Fact]
        public void UiA_CurrentStates_FloatThenLogical_WithStuffingByte()
        {
            // 2 values from address 10: float 1.5 (input), logical true (input); odd length padded
            UiMsg ui = Decode(Ui('A', new byte[] { 0x41, 2, 0, 10, 0x06, 0x3F, 0xC0, 0, 0, 0x02, 0xFF, 0x00 }));

            var infos = ((BlocCurrentStateMsg)ui.Blocs.Single()).InformationMessages;
            Assert.Equal(new[] { 10, 11 }, infos.Select(i => i.Number));
            Assert.Equal(1.5, infos[0].Value);
            Assert.Equal(true, infos[1].Value);
        }

        [Fact]
        public void UiI_ChainIdAndInformations()
        {
            // B bloc: n°5 logical input FF ; n°6 float output 2.5 with lock byte 1
            byte[] b = { 0x42, 0, 10, 0x00, 0x52, 0xFF, 0x00, 0x67, 0x40, 0x20, 0, 0, 0x01 };
            UiMsg ui = Decode(Ui('I', ChainId, b));

            Assert.Equal("12/7/3", ui.PLAddress);
            Assert.Equal(12345UL, ui.SerialNumber);
            var infos = ((BlocCurrentStateMsg)ui.Blocs.Single()).InformationMessages;
            Assert.Equal(true, infos[0].Value);
            Assert.Equal(InformationDirection.Input, infos[0].Direction);
            Assert.Equal(2.5, infos[1].Value);
            Assert.Equal(InformationDirection.Output, infos[1].Direction);
        }

        [Fact]
        public void UiH_History()
        {
            // E bloc: 14/06/25 10:20:30, n°8 double 3.25
            byte[] e = { 0x45, 0, 16, 14, 6, 25, 10, 20, 30, 0x00, 0x84, 0x40, 0x0A, 0, 0, 0, 0, 0, 0 };
            UiMsg ui = Decode(Ui('H', ChainId, e));

            ArchivedInformationMsg archive = ((BlocInfosHistoryMsg)ui.Blocs.Single()).ArchiveInformations.Single();
            Assert.Equal(8, archive.Number);
            Assert.Equal(3.25, archive.Value);
            Assert.Equal(new DateTime(2025, 6, 14, 10, 20, 30), archive.Date);
        }

        [Fact]
        public void UiK_AnnualPeriod()
        {
            byte[] u = { 0x75, 0, 10, 0, 7, 1, 6, 8, 0, 31, 8, 18, 30 };
            BlocAPMsg ap = (BlocAPMsg)Decode(Ui('K', u)).Blocs.Single();

            Assert.Equal(7, ap.Number);
            Assert.Equal(new byte[] { 1, 6, 8, 0, 31, 8, 18, 30 },
                new[] { ap.StartDay, ap.StartMonth, ap.StartHour, ap.StartMinute, ap.StopDay, ap.StopMonth, ap.StopHour, ap.StopMinute });
        }

        [Fact]
        public void UiP_ChainUiDescription()
        {
            UiConfigurationStationMsg station = Decode(Ui('P', new byte[] { 0x5A, 0, 2, 3, 1 })).UiConfMsg.StationMsgs.Single();

            Assert.Equal(3, station.UiCount);
            Assert.Equal(1, station.CurrentConfigurationUi);
        }

        [Theory]
        [InlineData('V')]
        [InlineData('T')]
        [InlineData('G')]
        public void UiVTG_ChainId(char letter)
        {
            UiMsg ui = Decode(Ui(letter, ChainId));

            Assert.Equal("12/7/3", ui.PLAddress);
            Assert.Equal(12345UL, ui.SerialNumber);
        }

        [Theory]
        [InlineData('I')]
        [InlineData('K')]
        [InlineData('H')]
        public void S4SerialNumber_KeepsItsFirstByte(char letter)
        {
            Assert.Equal(0x01020304UL, Decode(Ui(letter, new byte[] { 0x4E, 0, 4, 1, 2, 3, 4 })).SerialNumber);
        }

        [Theory]
        [InlineData('Z', new byte[0])]                                   // unknown UI
        [InlineData('H', new byte[] { 0x45, 0, 40, 14, 6, 25, 10, 20, 30 })] // bloc longer than the UI
        public void BadFrame_IsRejected(char letter, byte[] bloc)
        {
            Assert.False(TryDecode(Ui(letter, bloc), out LacbusPcMsg msg));
        }

        [Fact]
        public void UiC_SetpointWeeklyAndAnnualPeriods_Encoded()
        {
            CommProtocol protocol = NewProtocol();
            Assert.True(protocol.InitLacbusPcMsgContainer((int)SubProtocol.LACBUSR, true, out int err));

            Assert.True(protocol.AddData(new TransmissionInformationTOD
            {
                StationSiteNumber = Site, TransferNumber = 5, DataType = DataTypeTOD.ANALOG, Value = 21.5, PLLock = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState.LOCKED
            }, out err));
            WPTOD wp = new WPTOD { StationSiteNumber = Site, TransferNumber = 3 };
            WPDayTOD monday = new WPDayTOD();
            monday.WPDayTimeSlice.Add(new WPTimeSliceTOD { DayOfWeek = DayOfWeek.Monday, StartTime = new TimeSpan(8, 0, 0), EndTime = new TimeSpan(12, 30, 0) });
            wp.WPDayList.Add(monday);
            Assert.True(protocol.AddData(wp, out err));
            Assert.True(protocol.AddData(new APTOD
            {
                StationSiteNumber = Site, TransferNumber = 7, StartDay = 1, StartMonth = 6, StartHour = 8, StopDay = 31, StopMonth = 8, StopHour = 18, StopMinute = 30
            }, out err));

            LacbusPcMsg msg = protocol.GetLacbusPcMsg.Single();
            Assert.True(protocol.EncodeComIpMsg(msg, out err));

            byte[] expected =
            {
                0, 22, 0, Site, 0x43, 0, 0, 0,                                  // UI C, 22 words
                0x66, 0, 11, 0x00, 0x55, 0x40, 0x35, 0x80, 0, 0, 0, 0, 0, 0x01, // n°5 analog order 21.5, locked
                0x70, 0, 6, 0, 3, 8, 0, 12, 30,                                 // weekly period 3
                0x75, 0, 10, 0, 7, 1, 6, 8, 0, 31, 8, 18, 30                    // annual period 7
            };
            Assert.Equal(expected, msg.Stream);
        }

        [Fact]
        public void UiF_EndCommunication_AcknowledgementBloc()
        {
            LacbusPcMsg msg = NewProtocol().EndCommunication(null, out int err);

            Assert.Equal(0, err);
            Assert.Equal(new byte[] { 0, 6, 0, 0, 0x46, 0, 0, 0, 0x5A, 0, 0, 0x00 }, msg.UiMsg.Stream);
        }

        [Theory]
        [InlineData(ConversionType.None, 10.0)]
        [InlineData(ConversionType.Affine, 21.0)]   // 2 * 10 + 1
        [InlineData(ConversionType.Durostur, 40.0)] // 10 * 4
        public void DataConversion_RoundTrip(ConversionType conversion, double banalizedValue)
        {
            TransmissionInformationTOD info = new TransmissionInformationTOD
            {
                StationAddress = "12/7/3", TransferNumber = 5, ConversionType = conversion,
                AffineCoefficiantA = 2, AffineCoefficiantB = 1, MultiplicationGain = 4
            };
            DataConversion conversionService = new DataConversion();
            Assert.True(conversionService.MappingInitialize(new Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>>
            {
                { "12/7/3", new Dictionary<int, List<TransmissionInformationTOD>> { { 5, new List<TransmissionInformationTOD> { info } } } }
            }, out int err));

            ReceivedInformationTOD received = conversionService.ConvertTypedToBanalized(
                new ReceivedInformationTOD { StationAdress = "12/7/3", TransferNumber = 5, Value = 10 }, out err);
            Assert.Equal(banalizedValue, received.Value);

            TransmissionInformationTOD typed = conversionService.ConvertBanalizedTotyped(
                new TransmissionInformationTOD { StationAddress = "12/7/3", TransferNumber = 5, Value = received.Value }, out err);
            Assert.Equal(10.0, typed.Value);

            Assert.Null(conversionService.ConvertBanalizedTotyped(new TransmissionInformationTOD { StationAddress = "12/7/3", TransferNumber = 6, Value = 1.0 }, out err));
        }
    }
}
