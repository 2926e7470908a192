using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using TodLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;

namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    /// <summary>
    /// Conversion des blocs reçus en TOD et recherche des PL connectés
    /// </summary>
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        /// <summary>
        /// Numéros des informations synthétiques levées par ComIpMng : défaut d'appel et état de communication
        /// </summary>
        private const int PLDEFAULT_INFORMATIONNUMBER = 11000;
        private const int COMSTATEPL_INFORMATIONNUMBER = 14000;

        #region conversion
        /// <summary>
        /// Valeurs courantes : une information par TOD. Les informations 11000/14000 sont des états du frontal.
        /// Le type est celui que CommunicationManager attend pour les informations de la station (MappingBOToTOD).
        /// </summary>
        private List<ITOD> ConvertCurrentStateMsgToTOD(UiMsg ui, BlocCurrentStateMsg bloc, string plAddress)
        {
            List<ITOD> tods = new List<ITOD>();
            foreach (InformationMsg info in bloc.InformationMessages)
            {
                bool value = info.Value is bool && (bool)info.Value;
                if (info.Number == PLDEFAULT_INFORMATIONNUMBER || info.Number == COMSTATEPL_INFORMATIONNUMBER)
                {
                    ReceivedFrontEndStatesTOD states = new ReceivedFrontEndStatesTOD();
                    ReceivedFrontEndDiagTOD diag = new ReceivedFrontEndDiagTOD { Number = info.Number, Value = value, Date = info.Date, Address = plAddress };
                    if (info.Number == PLDEFAULT_INFORMATIONNUMBER)
                    {
                        states.PLDiagTable.Add(diag);
                        LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, PLDEFAULTRECEIVEDMESSAGE, plAddress, diag.Date, diag.Value), "DebugFile", SeverityLevel.Debug);
                    }
                    else
                    {
                        states.CommunicationStatePLTable.Add(diag);
                        LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, COMSTATEPLRECEIVEDMESSAGE, plAddress, diag.Date, diag.Value), "DebugFile", SeverityLevel.Debug);
                    }
                    tods.Add(states);
                    continue;
                }

                ReceivedInformationTOD tod = NewReceivedInformationTOD(ui, plAddress, info.Number, info.Date, info.IsLogical ? (value ? 1 : 0) : Convert.ToDouble(info.Value, CultureInfo.InvariantCulture), info.IsLogical);
                tod.IsPlLocked = (TodLockState)(int)info.PLLock;
                tods.Add(tod);
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, PLINFORMATIONRECEIVEDMESSAGE, plAddress, tod.TransferNumber, info.IsLogical ? "logical " : "numeric ", tod.Value, tod.Date, tod.IsPlLocked), "DebugFile", SeverityLevel.Debug);
            }
            return tods;
        }

        /// <summary>
        /// Valeurs horodatées
        /// </summary>
        private List<ITOD> ConvertArchiveMsgToTOD(UiMsg ui, BlocInfosHistoryMsg bloc)
        {
            List<ITOD> tods = new List<ITOD>();
            foreach (ArchivedInformationMsg archive in bloc.ArchiveInformations)
            {
                ReceivedInformationTOD tod = NewReceivedInformationTOD(ui, ui.PLAddress, archive.Number, archive.Date, archive.Value, archive.DataType == DataType.Logical);
                tods.Add(tod);
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, ARCHIVERECEIVEDMESSAGE, ui.StationSiteNumber, tod.TransferNumber, archive.Type, tod.Date, tod.Value), "DebugFile", SeverityLevel.Debug);
            }
            return tods;
        }

        private static ReceivedInformationTOD NewReceivedInformationTOD(UiMsg ui, string plAddress, int number, DateTime date, double value, bool isLogical)
        {
            return new ReceivedInformationTOD
            {
                StationSiteNumber = ui.StationSiteNumber,
                StationSerialNumber = ui.SerialNumber,
                StationAdress = plAddress,
                TransferNumber = number,
                Date = date,
                Value = value,
                DataType = isLogical ? DataTypeTOD.DIGITAL : DataTypeTOD.ANALOG,
                Type = TransmissionTypeTOD.InformationalEvent,
            };
        }

        /// <summary>
        /// Périodes hebdomadaires : une WPTOD par période, les tranches regroupées par jour
        /// </summary>
        private List<ITOD> ConvertWPToTOD(BlocWPMsg bloc, UiMsg ui)
        {
            List<ITOD> tods = new List<ITOD>();
            foreach (WPMsg wp in bloc.WPMsgTable)
            {
                WPTOD tod = new WPTOD
                {
                    StationSiteNumber = ui.StationSiteNumber,
                    StationSerialNumber = ui.SerialNumber,
                    StationAddress = ui.PLAddress,
                    TransferNumber = wp.PeriodeNumber,
                    Date = wp.Date,
                };
                foreach (IGrouping<DayOfWeek, WPSliceMsg> day in wp.SliceTable.GroupBy(x => x.DayOfWeek))
                {
                    WPDayTOD dayTod = new WPDayTOD { DayOfWeek = day.Key };
                    dayTod.WPDayTimeSlice = day.Select(x => new WPTimeSliceTOD { DayOfWeek = x.DayOfWeek, StartTime = x.StartTime, EndTime = x.StopTime }).ToList();
                    tod.WPDayList.Add(dayTod);
                }
                tods.Add(tod);
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, WPEXPLOITATIONPARAMETERRECEIVEDMESSAGE, ui.StationSiteNumber, tod.TransferNumber), "DebugFile", SeverityLevel.Debug);
            }
            return tods;
        }

        /// <summary>
        /// Période annuelle
        /// </summary>
        private List<ITOD> ConvertAPToTOD(BlocAPMsg bloc, UiMsg ui)
        {
            APTOD tod = new APTOD
            {
                StationSiteNumber = ui.StationSiteNumber,
                StationSerialNumber = ui.SerialNumber,
                StationAddress = ui.PLAddress,
                TransferNumber = bloc.Number,
                Date = bloc.Date,
                StartDay = bloc.StartDay,
                StartMonth = bloc.StartMonth,
                StartHour = bloc.StartHour,
                StartMinute = bloc.StartMinute,
                StopDay = bloc.StopDay,
                StopMonth = bloc.StopMonth,
                StopHour = bloc.StopHour,
                StopMinute = bloc.StopMinute,
            };
            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, APEXPLOITATIONPARAMETERRECEIVEDMESSAGE, ui.StationSiteNumber, tod.TransferNumber), "DebugFile", SeverityLevel.Debug);
            return new List<ITOD> { tod };
        }

        /// <summary>
        /// Type de batterie : paramètre d'exploitation de l'information 41
        /// </summary>
        private List<ITOD> ConvertBatteryToTOD(UiMsg ui, BlocHardwareParamsMsg bloc)
        {
            TransmissionExploitationParameterTOD tod = new TransmissionExploitationParameterTOD
            {
                StationSiteNumber = ui.StationSiteNumber,
                StationSerialNumber = ui.SerialNumber,
                StationAddress = ui.PLAddress,
                TransferNumber = BATTERYCAPACITY_INFORMATIONNUMBER,
                Date = DateTime.Now,
                NodeValue = bloc.BatteryType.ToString(CultureInfo.InvariantCulture),
            };
            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(CultureInfo.InvariantCulture, BATTERYEXPLOITATIONPARAMETERRECEIVEDMESSAGE, ui.StationSiteNumber, bloc.BatteryType), "DebugFile", SeverityLevel.Debug);
            return new List<ITOD> { tod };
        }
        #endregion

        #region Recherche des PL connectés
        private PlConnectedObject FindPlConnectedByEndPoint(string endPoint)
        {
            lock (m_PlConnectedDicLock)
            {
                return PlConnectedList.FirstOrDefault(x => x.EndPoint == endPoint);
            }
        }

        /// <summary>
        /// Identifie la connexion d'un data logger par son numéro de série enregistré
        /// </summary>
        private PlConnectedObject FindPlConnectedBySerialNumber(ulong serialNumber, string endPoint)
        {
            InitComIp registered;
            lock (m_RegisteredPLLock)
            {
                registered = m_RegisteredPL.FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
            return IdentifyPlConnected(registered, endPoint, x => x.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Identifie la connexion d'un data logger par son adresse enregistrée (endPoint vide : toute connexion de cette adresse)
        /// </summary>
        private PlConnectedObject FindPlConnectedBySiteNumber(string plAddress, string endPoint)
        {
            InitComIp registered;
            lock (m_RegisteredPLLock)
            {
                registered = m_RegisteredPL.FirstOrDefault(x => x.Address == plAddress);
            }
            return IdentifyPlConnected(registered, endPoint, x => x.PlAddress == plAddress);
        }

        private PlConnectedObject IdentifyPlConnected(InitComIp registered, string endPoint, Func<PlConnectedObject, bool> sameStation)
        {
            if (registered == null)
            {
                return null;
            }
            lock (m_PlConnectedDicLock)
            {
                PlConnectedObject pl = string.IsNullOrEmpty(endPoint)
                    ? PlConnectedList.FirstOrDefault(sameStation)
                    : PlConnectedList.FirstOrDefault(x => x.EndPoint == endPoint);
                if (pl != null)
                {
                    pl.Name = registered.SiteLabel;
                    pl.PlAddress = registered.Address;
                    pl.SerialNumber = registered.SerialNumber;
                }
                return pl;
            }
        }
        #endregion
    }
}
