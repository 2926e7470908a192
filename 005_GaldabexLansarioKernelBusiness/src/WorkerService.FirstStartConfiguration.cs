/*
 * Fills m_stationList with station business objects built from defaults and from m_EquipmentList,
 * and parses the text forms of time periods. When asked, it first adds a global station whose IP
 * front end carries one Ethernet card and an IP fault information. It then makes a PL station for
 * each equipment entry that matches no existing station. Each new station copies communication,
 * authentication and link settings from its entry, then gets default informations from the Create*
 * helpers, which number them by asking the station for a free number. The two parsers turn weekly
 * and annual period strings into WPDay arrays and AnnualPeriod objects, logging each outcome and
 * returning null on the first malformed part.
 */
#region USINGS

using System;
using Galdabex.Lansario.Framework.Logger;
using System.ServiceModel;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using System.Linq;
using System.Linq.Expressions;

#endregion USINGS

namespace Galdabex.Lansario.Kernel.Business
{
    /// <summary>
    /// Class to manage configuration
    /// </summary>
    public sealed partial class WorkerService
    {
        #region BUSINESS METHODS

        /// <summary>
        /// Only appends to m_stationList and never edits existing stations, so an equipment entry
        /// that already matches a station is left alone and calling again adds no duplicate PL
        /// station. Each unmatched entry needs a numeric SerialNumber and non-null AckAlarm and
        /// SetDateTime, and m_Parameters.MaxHistoFrames must have a value. Otherwise Parse or
        /// Nullable.Value throws, and any stations added before the failure stay in the list.
        /// </summary>
        private void InitConfigurationFirstStart(bool needGlobalStation)
        {
            if (needGlobalStation)
            {

                // The global station's front end is built from fixed values; its single Ethernet
                // card is attached just below, before the global station takes it as FrontEnd.
                IpDirect IPDirect = new IpDirect
                {
                    AutoConfigPCNumber = 2,
                    Label = "IpDirect",
                    PCNumber = 1,
                   
                    ReadOnly = false, 
                    Id = 1,
                    Exploitation = false

                };

                IPDirect.AddCommunicationCards(new EthernetCard()
                {
                    Label = "Ethernet Card",
                    Position = 0,
                    IPAddress = "192.168.0.1",
                    Mask = "255.255.0.0",
                    NumberInNetwork = 0,
                    Password = "ADMINI"
                });

                var globalStation = new GlobalStation
                {
                    Label = "gls",
                    NumberInNetwork = 0,
                    SiteNumber = 1,
                    FrontEnd = IPDirect
                };


                var ipDiag = new IPDiag()
                {
                    CommunicationTestPeriod = 0,
                    Function = DiagnosticFunction.Local_IP_Alarm
                };

                // The IP fault information points back to the global station through
                // ParentStation, but it only becomes part of that station through the
                // AddLogicalInformations call that follows.
                var logicalCommIpDiag = new LogicalInformation()
                {
                    Category = Category.Information,
                    ExtendedInformation = ipDiag,
                    ParentStation = globalStation,
                    Label = "IP fault",
                    Value = true
                };
                globalStation.AddLogicalInformations(logicalCommIpDiag);


                // Skips the add when m_stationList already reports an equal station, so a global
                // station is present at most once by that equality.
                if (!m_stationList.Contains(globalStation))
                {
                    m_stationList.Add(globalStation);
                }
            }

            //equipement avec PL
            foreach (var eqpOpc in m_EquipmentList)
            {
                Station st = null;

                // Comparing with == true makes a null setting fall back to matching by address. In
                // both modes the station label must also equal the equipment name.
                if (m_Parameters.IdentifyBySerialNumber == true)
                {
                    // Compares the station's numeric serial, rendered as text, with the
                    // equipment's serial string, so both must be written the same way: station
                    // serial 123 matches "123" but not "0123".
                    st = m_stationList.FirstOrDefault(x => x.SerialNumber.ToString() == eqpOpc.SerialNumber && x.Label == eqpOpc.Name);
                }
                else
                {
                    st = m_stationList.FirstOrDefault(x => x.Adress == eqpOpc.Address && x.Label == eqpOpc.Name);
                }

                // Only unmatched equipment produces a new station; matched equipment keeps its
                // existing station configuration.
                if (st == null)
                {

                    var comMode = new CommunicationModel();
                    // The new station's communication model starts with a single RTC media
                    // support.
                    comMode.AddMediaSupportTypes(new MediaSupportType() { Kind = SupportKind.RTC });

                    var OpcNoAdrr = eqpOpc.Address;
                    var OpcNoSite = eqpOpc.NoSite;
                    var OpcNoSerie = eqpOpc.SerialNumber;
                    Equipment equipementEos = eqpOpc;

                    Station newStation = new PLStation();
                    if (equipementEos != null)
                    {
                        // NumberInNetwork is fixed at 1 and NbHistoryToRead comes from the global
                        // parameters, not from the equipment entry.
                        newStation = new PLStation
                        {
                            CommunicationModel = comMode,
                            Label = equipementEos.Name,
                            NumberInNetwork = 1,
                            IsNewPL = false,
                            Protocol = Protocol.PL,
                            SiteNumber = OpcNoSite,
                            SerialNumber = ulong.Parse(equipementEos.SerialNumber),
                            ReadConfiguration = false,
                            NoHistory = false,
                            EquipmentType = equipementEos.Type.ToString(),
                            Adress = equipementEos.Address,
                            NbHistoryToRead = m_Parameters.MaxHistoFrames.Value
                        };
                    }

                    // Each of the three authentication flags is derived from AuthenticationMethod,
                    // so at most one of them is true, and any other method leaves all three false.
                    if (equipementEos != null)
                    {
                        (newStation as PLStation).CommunicationModel.PLIAlarmAcknowledgement = equipementEos.AckAlarm.Value;
                        (newStation as PLStation).CommunicationModel.PLISettingDate = equipementEos.SetDateTime.Value;
                        (newStation as PLStation).CommunicationModel.NumberPC = equipementEos.PCNumber;
                        (newStation as PLStation).CommunicationModel.Pwd = equipementEos.Password;
                        (newStation as PLStation).CommunicationModel.AuthenticationPwd =
                            equipementEos.AuthenticationMethod == EnumAuthenticationMethod.LocalPasswordSent;
                        (newStation as PLStation).CommunicationModel.AuthenticationChallenge =
                            equipementEos.AuthenticationMethod == EnumAuthenticationMethod.LocalPassword;
                        (newStation as PLStation).CommunicationModel.SecuredAuthentication =
                            equipementEos.AuthenticationMethod == EnumAuthenticationMethod
                                .SecurisedNetworkAuthentication;

                        // The first support takes the first link's IP address, retry count and
                        // minimum interval. If there are no links, an empty support is still
                        // added, so every new station ends up with two supports in this order.
                        var supp = new PLSupport();
                        if (equipementEos.Links != null && equipementEos.Links.Count > 0)
                        {
                            supp.IPAdress = equipementEos.Links.ToArray()[0].IPAddress;
                            supp.NbRetry = equipementEos.Links.ToArray()[0].NbCommTry;
                            supp.MinimumCommunicationInterval = equipementEos.Links.ToArray()[0].MinimumCommunicationInterval;
                        }
                        (newStation as PLStation).AddPLSupport(supp);

                        var suppBackup = new PLSupport();
                        // The second support is filled only when the equipment has at least two
                        // links; otherwise it is added with default values.
                        if (equipementEos.Links != null && equipementEos.Links.Count > 1)
                        {
                            suppBackup.IPAdress = equipementEos.Links.ToArray()[1].IPAddress;
                            suppBackup.NbRetry = equipementEos.Links.ToArray()[1].NbCommTry;
                            suppBackup.MinimumCommunicationInterval = equipementEos.Links.ToArray()[1].MinimumCommunicationInterval;
                        }
                        (newStation as PLStation).AddPLSupport(suppBackup);
                    }

                    OpcEquipment opcEqpPL = null;

                    if (m_Parameters.IdentifyBySerialNumber.Value)
                    {
                        opcEqpPL = m_OpcEquipmentList.FirstOrDefault(e => ulong.Parse(e.General_SerialNumber).ToString() == newStation.SerialNumber.ToString());
                    }
                    else
                    {
                        opcEqpPL = m_OpcEquipmentList.FirstOrDefault(e => e.General_Address == newStation.Adress);
                    }


                    
                    if (opcEqpPL == null)
                    {
                        opcEqpPL = new OpcEquipment()
                        {
                            General_Address = newStation.SiteNumber + "/0/0",
                            General_SerialNumber = newStation.SerialNumber.ToString()
                        };
                    }

                    // Each helper takes the first free number among the station's current
                    // informations, so this call order decides which number each default
                    // information receives.
                    CreateDefaultInformation(newStation);
                    CreateCommunicationState(newStation);
                    CreateLastCorrectlyDate(newStation);
                    CreateDefaultSupports(newStation);
                    CreateNewConfigurationInformation(newStation);
                    // The station is appended only after all its default informations exist.
                    m_stationList.Add(newStation);
                }
            }
        }

        #region TIME PERIODS

        /// <summary>
        /// Parses a weekly period: days separated by ';', slices in a day by ',', each slice
        /// "begin-end" as TimeSpan text. For example "08:00-12:00,14:00-18:00;09:00-11:00" gives
        /// day 0 two slices and day 1 one slice. The result always has seven entries, and days not
        /// given stay null. It returns null, with a critical log, on the first slice without
        /// exactly one '-' or with an unparsable time.
        /// </summary>
        private WPDay[] ToWPDay(string p_TimePeriod)
        {
            // Holds seven days at most; an eighth ';'-separated part raises
            // IndexOutOfRangeException instead of returning null.
            WPDay[] tabWPDay = new WPDay[7] ;

            string[] tabDay = p_TimePeriod.Split(';');
            int nbDay = 0;
            int nbSlice = 0;
            TimeSpan begin = new TimeSpan();
            TimeSpan end = new TimeSpan();
            WPTimeSlice[] tabWPTimeSlice = null;

            foreach (var day in tabDay)
            {
                // An empty day, such as the one a trailing ';' produces, yields a single empty
                // slice. That slice fails the pair check below and makes the whole parse return
                // null.
                string[] tabSlice = day.Split(',');

                tabWPDay[nbDay] = new WPDay();
                nbSlice = 0;
                // Holds four slices per day at most; a fifth raises IndexOutOfRangeException.
                tabWPTimeSlice = new WPTimeSlice[4];

                foreach (var slice in tabSlice)
                {
                    string[] begDurPair = slice.Split('-');

                    // TimeSpan.TryParse here uses the current culture, and nothing requires begin
                    // to be earlier than end.
                    if (begDurPair.Length == 2
                        && TimeSpan.TryParse(begDurPair[0], out begin)
                        && TimeSpan.TryParse(begDurPair[1], out end))
                    {
                        LogHandler.Write(0, LOGID, string.Format(@"Reading of timeperiod OK {0} {1} {2} {3}",nbDay, nbSlice, begin, end), "DebugFile", SeverityLevel.Info);
                    }
                    else
                    {
                        LogHandler.Write(0, LOGID, string.Format(@"Reading of timeperiod KO {0} {1} {2} ", nbDay, nbSlice, slice), "DebugFile", SeverityLevel.Critical);
                        // One bad slice discards every day already parsed.
                        return null;
                    }

                    tabWPTimeSlice[nbSlice] = new WPTimeSlice() { StartTime = begin, EndTime = end };
                    // Only the day's own slice collection reaches the caller; tabWPTimeSlice is
                    // rebuilt for each day.
                    tabWPDay[nbDay].AddWeeklyPeriodTimeSlices(tabWPTimeSlice[nbSlice]);

                    nbSlice++;
                }
                nbDay++;
            }

            return tabWPDay;
        }

        /// <summary>
        /// Parses "dd/mm hh:mm - dd/mm hh:mm" into start and stop fields. For example "01/03 08:00
        /// - 30/09 18:30" gives StartDay 1, StartMonth 3, StartHour 8, StartMinute 0, StopDay 30,
        /// StopMonth 9, StopHour 18 and StopMinute 30. Every malformed step logs the whole input as
        /// KO and returns null.
        /// </summary>
        private AnnualPeriod ToAnnualPeriod(string p_UniversalPeriod)
        {
   

            AnnualPeriod returnAP = new AnnualPeriod();

            // Splitting on '-' must give exactly two halves, so any additional '-' in the text
            // fails the parse.
            string[] DDBegEndHHBegEnd = p_UniversalPeriod.Split('-');
            byte TempByte = 0;

            //dd/mm hh:mm - dd/mm hh:mm
            if (DDBegEndHHBegEnd.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            //premiere partie
            string[] DDBegHH = DDBegEndHHBegEnd[0].Trim().Split(' ');

            //dd/mm hh:mm
            if (DDBegHH.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            // The split just above needs exactly one space between date and time once the half is
            // trimmed; "01/03  08:00" with two spaces gives three parts and fails.
            string[] DDBeg = DDBegHH[0].Split('/');

            //dd/mm
            if (DDBeg.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            // TempByte only validates both numbers, which are parsed again when they pass. Byte
            // parsing rejects negatives and values above 255 before the range check further down.
            if (byte.TryParse(DDBeg[0], out TempByte) && byte.TryParse(DDBeg[1], out TempByte))
            {
                returnAP.StartDay = byte.Parse(DDBeg[0]);
                returnAP.StartMonth = byte.Parse(DDBeg[1]);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            string[] HHBeg = DDBegHH[1].Split(':');

            //hh:mm
            if (HHBeg.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            if (byte.TryParse(HHBeg[0], out TempByte) && byte.TryParse(HHBeg[1], out TempByte))
            {
                returnAP.StartHour = byte.Parse(HHBeg[0]);
                returnAP.StartMinute = byte.Parse(HHBeg[1]);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            //check
            if (returnAP.StartDay > 31 || returnAP.StartMonth > 12 || returnAP.StartHour > 24 || returnAP.StartMinute > 60)
            {
                // The start range check runs only once both start date and start time have been
                // read; a day or month of 0 passes it.
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            //deuxieme partie
            string[] DDEndHHEnd = DDBegEndHHBegEnd[1].Trim().Split(' ');

            //dd/mm hh:mm
            if (DDEndHHEnd.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            // The stop half goes through the same date, time and range steps as the start half.
            string[] DDEnd = DDEndHHEnd[0].Split('/');

            //dd/mm
            if (DDEnd.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            if (byte.TryParse(DDEnd[0], out TempByte) && byte.TryParse(DDEnd[1], out TempByte))
            {
                returnAP.StopDay = byte.Parse(DDEnd[0]);
                returnAP.StopMonth = byte.Parse(DDEnd[1]);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            string[] HHEnd = DDEndHHEnd[1].Split(':');

            //hh:mm
            if (HHEnd.Length != 2)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            if (byte.TryParse(HHEnd[0], out TempByte) && byte.TryParse(HHEnd[1], out TempByte))
            {
                returnAP.StopHour = byte.Parse(HHEnd[0]);
                returnAP.StopMinute = byte.Parse(HHEnd[1]);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            //check
            if (returnAP.StopDay > 31 || returnAP.StopMonth > 12 || returnAP.StopHour > 24 || returnAP.StopMinute > 60)
            {
                LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period KO {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Critical);
                return null;
            }

            // No check compares stop with start, so a period that wraps past the year end, such as
            // "01/11 00:00 - 28/02 23:59", is returned as parsed.
            LogHandler.Write(0, LOGID, string.Format(@"Reading of universal period OK {0}", p_UniversalPeriod), "DebugFile", SeverityLevel.Info);
            
            return returnAP;
        }
        /// <summary>
        /// creation of the default information
        /// </summary>
        /// <param name="stationBO"></param>
        private void CreateDefaultInformation(Station stationBO)
        {
            //default information
            var logIntInfo = new LogicalInformation()
            {
                Category = Category.Information,
            };

            // Labelled with the NbHistoToRead property name, with "Defaut" as its state-1 suffix;
            // it is archived and starts with value true.
            logIntInfo.Label = EnumEquipmentProperty.NbHistoToRead.ToString();
            // Unlike the other helpers, this search covers the station's informations of every
            // category, not only Information ones.
            logIntInfo.NumberInStation = Station.GetFirstAvailableNumberInStation<Information>(stationBO.ConcatInformations(), DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION);

            logIntInfo.StateSuffix0 = string.Empty;
            logIntInfo.StateSuffix1 = "Defaut";
            logIntInfo.Archiving = true;
            logIntInfo.Value = true;

            logIntInfo.ParentStation = stationBO;


            // The station is set both as ParentStation and in the information's own station list.
            logIntInfo.AddStations(stationBO);
            new PLDiag() { Information = logIntInfo, Function = DiagnosticFunction.EquipmentFault };

            stationBO.AddLogicalInformations(logIntInfo);

        }

        /// <summary>
        /// creation of information IP_FAULT, TIME_LOCK_TIME
        /// </summary>
        /// <param name="stationBO"></param>
        private void CreateDefaultSupports(Station stationBO)
        {
            //logique interne de defaut d'IP
            Diagnostic diagIpFault = new Diagnostic() { Function = DiagnosticFunction.IP_Alarm };

            var logIpFaultInfo = new LogicalInformation()
            {
                Category = Category.Information,
                ExtendedInformation = diagIpFault
            };

            // The search covers only Information-category entries and starts from
            // DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION.
            var firstNumberInStation = Station.GetFirstAvailableNumberInStation<Information>(stationBO.ConcatInformations().Where(x => x.Category == Category.Information), DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION);
            logIpFaultInfo.NumberInStation = firstNumberInStation;

            logIpFaultInfo.Label = EnumEquipmentProperty.IPFault.ToString();
            logIpFaultInfo.ParentStation = stationBO;

            stationBO.AddLogicalInformations(logIpFaultInfo);

            //logique interne de defaut d'heure à l'adjutage
            Diagnostic diagTimeLockFault = new Diagnostic() { Function = DiagnosticFunction.Time_Lock_Time };

            var logTimeLockFaultInfo = new LogicalInformation()
            {
                Category = Category.Information,
                ExtendedInformation = diagTimeLockFault
            };

            // This lookup runs only after the IP fault information has been added to the station,
            // so both lookups are made against the station's contents at different moments.
            var firstNumberInStation2 = Station.GetFirstAvailableNumberInStation<Information>(stationBO.ConcatInformations().Where(x => x.Category == Category.Information), DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION);
            logTimeLockFaultInfo.NumberInStation = firstNumberInStation2;

            logTimeLockFaultInfo.Label = EnumEquipmentProperty.TimeLockTime.ToString();
            logTimeLockFaultInfo.ParentStation = stationBO;

            stationBO.AddLogicalInformations(logTimeLockFaultInfo);
        }
        /// <summary>
        /// creation of information COMMUNICATION STATE
        /// </summary>
        /// <param name="stationBO"></param>
        private void CreateCommunicationState(Station stationBO)
        {
            //Logique interne de CommunicationState
            var diag3 = new Diagnostic() { Function = DiagnosticFunction.Communication_State };

            var logComState = new LogicalInformation()
            {
                Category = Category.Information,
                ExtendedInformation = diag3
            };
            // This search starts at 4002 instead of DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION,
            // and again covers only Information-category entries.
            var firstNumberInStation = Station.GetFirstAvailableNumberInStation<Information>(stationBO.ConcatInformations().Where(x => x.Category == Category.Information), 4002);
            logComState.NumberInStation = firstNumberInStation;

            logComState.StateSuffix0 = string.Empty;

            // Unlike the default information, the communication state is not archived.
            logComState.Archiving = false;
            logComState.Label = EnumEquipmentProperty.CommunicationState.ToString();
            logComState.ParentStation = stationBO;
            stationBO.AddLogicalInformations(logComState);

        }
        /// <summary>
        /// creation of information LAST CORRECLY DATE
        /// </summary>
        /// <param name="stationBO"></param>
        private void CreateLastCorrectlyDate(Station stationBO)
        {
            //info numérique à utiliser pour l'IHM
            var numInfo = new NumericInformation()
            {
                Category = Category.ApplicationParameter,
                Label = EnumEquipmentProperty.Connection_Date.ToString(),
                Unit = string.Empty,
                Max = double.MaxValue,
                NumberInStation = 0,
                ParentStation = stationBO
            };
            // NumberInStation is fixed at 0 instead of being searched, and Max is double.MaxValue,
            // so the value has no practical upper bound.
            stationBO.AddNumericInformations(numInfo);
        }

        #endregion TIME PERIODS

        #endregion BUSINESS METHODS   
    }
}
