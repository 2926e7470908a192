/*
 * Rebuilds the in-memory stations, their OPC UA equipment descriptions and the shared list of
 * exploitation parameters from semicolon-separated CSV files. For each file, the header line is
 * matched against the configured equipment list and the station list, either by serial number or
 * by address depending on m_Parameters.IdentifyBySerialNumber. A station is then created or
 * updated, and its matching OpcEquipment is found or created. After that the digital, meter,
 * weekly period and annual period sections are read in that fixed order, each adding entries to
 * the station, the info list manager and the OPC equipment. Last, the station is put into
 * m_stationList, replacing any station with the same label, unless the file only modifies existing
 * entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using PLLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;
using System.ServiceModel;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security;
using System.Timers;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using System.Net.Mail;
using System.Net.Mime;
using System.Xml.Serialization;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;
namespace Galdabex.Lansario.Kernel.Business
{
    public sealed partial class WorkerService
    {
        /// <summary>
        /// Rebuilds stations and their OPC UA equipment from the CSV files in the Equipments folder
        /// next to the executing assembly. With no name, every file is processed. With a name, only
        /// files named "&lt;name&gt;_&lt;part&gt;.csv" are read, or the single file "&lt;name&gt;_1.csv".
        /// Each file holds a header line, then a digital section, a meter section, a weekly period
        /// section and an annual period section. Sections are separated by empty lines.
        /// </summary>
        private void UpdateConfiguration(string p_EquipemntName = null)
        {
            // The folder is built by plain string concatenation with backslashes, so the file
            // paths later added from p_EquipemntName follow the same pattern: folder plus name
            // plus "_1.csv".
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            path += @"\Equipments\";
            bool modifyOutput = false;
            // Directory.GetFiles returns full paths. The name filters below therefore apply
            // Path.GetFileName before comparing prefixes.
            List<string> files = Directory.GetFiles(path).ToList();
            // Worked example: for name "ST4" with files ST4_1.csv, ST4_2.csv and ST4_3.csv, three
            // files match the prefix, so modify-output mode is on and all three are read. With
            // only ST4_1.csv present, that single path is used.
            if (!string.IsNullOrEmpty(p_EquipemntName))
            {
                // More than one file of the name switches to modify-output mode. In that
                // mode, only files whose header carries modify flag 1 clear and re-register the
                // station. The other files only add or replace entries.
                if(files.Where(x=>Path.GetFileName(x).StartsWith(p_EquipemntName + "_")).Count()>1)
                {
                    modifyOutput = true;
                }
                if (modifyOutput)
                    files.RemoveAll(x => !Path.GetFileName(x).StartsWith(p_EquipemntName + "_"));
                else
                {
                    // With exactly one matching file, the list is reset to the fixed path
                    // "<name>_1.csv". If the one file present is named "<name>_2.csv", the
                    // File.Exists check below skips it, and nothing is processed.
                    files.Clear();
                    files.Add(path + p_EquipemntName+"_1.csv");
                }
            }
            foreach (string file in files)
            {
                // Path.GetExtension keeps the leading dot and the comparison is case-sensitive, so
                // a file ending in ".CSV" is skipped along with non-CSV files.
                if (Path.GetExtension(file) == ".csv" && File.Exists(file))
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        Station station;
                        // Header layout is address;serial;modbus address;modify flag. On an empty
                        // file ReadLine returns null and the Split call throws. Too few fields, or
                        // a non-numeric third or fourth field, also throws, from the indexing or
                        // from int.Parse.
                        string[] siteContent = reader.ReadLine().Split(';');
                        CommunicationModel communicationModel = new CommunicationModel();
                        // This communication model, with Ethernet media support, is only attached
                        // when a new PLStation has to be created below.
                        communicationModel.AddMediaSupportTypes(new MediaSupportType() { Kind = SupportKind.Ethernet });
                        string siteAdress = siteContent[0];
                        string serialNumber = siteContent[1];
                        int modbusAdress = int.Parse(siteContent[2]);
                        int modifyFlag = int.Parse(siteContent[3]);
                        Galdabex.Lansario.Application.Cooperate.ConfigurationManager.Equipment configurationManagerEquipment;
                        int siteNumber;
                        // Comparing with true treats a null setting the same as false, so lookups
                        // fall back to matching by address.
                        if (m_Parameters.IdentifyBySerialNumber == true)
                        {
                            // Each equipment serial is parsed as ulong and printed back before
                            // comparing. This drops leading zeros: "00042" becomes "42". So the
                            // CSV serial must be written without leading zeros to match. A
                            // non-numeric serial on any equipment checked before the match throws.
                            configurationManagerEquipment = m_EquipmentList.FirstOrDefault(x => ulong.Parse(x.SerialNumber).ToString() == serialNumber);
                        }
                        else
                        {
                            configurationManagerEquipment = m_EquipmentList.FirstOrDefault(x => x.Address == siteAdress);
                        }

                        if (m_Parameters.IdentifyBySerialNumber == true)
                        {
                            // Station serial numbers are compared through ToString, which also
                            // gives no leading zeros. The same CSV text therefore has to match
                            // both this lookup and the equipment lookup.
                            station = m_stationList.FirstOrDefault(x => x.SerialNumber.ToString() == serialNumber);
                        }
                        else
                        {
                            station = m_stationList.FirstOrDefault(x => x.Adress == siteAdress);
                        }

                        // The site number is the text before the first '/': an address "12/0/0"
                        // gives 12. An address without a leading number makes int.Parse throw.
                        siteNumber = int.Parse(siteAdress.Split('/')[0]);

                        // When no configured equipment matches the header, the rest of the file is
                        // not read and the station list is left unchanged for this file.
                        if (configurationManagerEquipment != null)
                        {
                            if (station == null)
                            {
                                // A new station takes its label, serial, type and address from the
                                // configured equipment rather than from the CSV header. Only the
                                // site number comes from the file.
                                station = new PLStation()
                                {
                                    CommunicationModel = communicationModel,
                                    IsNewPL = false,                                    
                                    Label = configurationManagerEquipment.Name,
                                    NumberInNetwork = 1,
                                    Protocol = Protocol.IECTK,                                    
                                    SiteNumber = siteNumber,
                                    SerialNumber = ulong.Parse(configurationManagerEquipment.SerialNumber),
                                    ReadConfiguration = false,
                                    NoHistory = false,
                                    EquipmentType = configurationManagerEquipment.Type.ToString(),
                                    Adress = configurationManagerEquipment.Address,
                                    NbHistoryToRead = (int)m_Parameters.MaxHistoFrames
                                };
                                (station as PLStation).CommunicationModel.PLIAlarmAcknowledgement= (bool)configurationManagerEquipment.AckAlarm;
                                (station as PLStation).CommunicationModel.PLISettingDate=(bool)configurationManagerEquipment.SetDateTime;
                                (station as PLStation).CommunicationModel.NumberPC = configurationManagerEquipment.PCNumber;
                                (station as PLStation).CommunicationModel.Pwd = configurationManagerEquipment.Password;
                                (station as PLStation).CommunicationModel.AuthenticationPwd = (configurationManagerEquipment.AuthenticationMethod == EnumAuthenticationMethod.Password ? true : false);
                                (station as PLStation).CommunicationModel.AuthenticationChallenge = (configurationManagerEquipment.AuthenticationMethod == EnumAuthenticationMethod.Challenge? true : false);
                                (station as PLStation).CommunicationModel.SecuredAuthentication = (configurationManagerEquipment.AuthenticationMethod == EnumAuthenticationMethod.Secured ? true : false);
                                // The first support is always added, even when the equipment has
                                // no link. In that case it keeps its default IP and retry
                                // settings.
                                PLSupport sup = new PLSupport();
                                if(configurationManagerEquipment.Links!=null&&configurationManagerEquipment.Links.Count>0)
                                {
                                    sup.IPAdress = configurationManagerEquipment.Links.ToArray()[0].IPAddress;
                                    sup.NbRetry= configurationManagerEquipment.Links.ToArray()[0].NbCommTry;
                                    sup.MinimumCommunicationInterval= configurationManagerEquipment.Links.ToArray()[0].MinimumCommunicationInterval;
                                    (station as PLStation).CommunicationModel.Label = configurationManagerEquipment.Name + "-Link0";
                                }
                                (station as PLStation).AddPLSupport(sup);
                                // A second support is also always added. When a second link
                                // exists, the communication model label is overwritten with the
                                // "-Link1" suffix, replacing the "-Link0" label set above.
                                PLSupport supplier = new PLSupport();
                                if (configurationManagerEquipment.Links != null && configurationManagerEquipment.Links.Count > 1)
                                {
                                    supplier.IPAdress = configurationManagerEquipment.Links.ToArray()[1].IPAddress;
                                    supplier.NbRetry = configurationManagerEquipment.Links.ToArray()[1].NbCommTry;
                                    supplier.MinimumCommunicationInterval = configurationManagerEquipment.Links.ToArray()[1].MinimumCommunicationInterval;
                                    (station as PLStation).CommunicationModel.Label = configurationManagerEquipment.Name + "-Link1";
                                }
                                (station as PLStation).AddPLSupport(supplier);
                            }
                            else
                            {
                                // An existing station is updated from the header. In address mode,
                                // its serial number and site number follow the file. In serial
                                // mode, its address does.
                                station.Adress = siteAdress;
                                station.SerialNumber = ulong.Parse(serialNumber);
                                station.SiteNumber = siteNumber;
                            }
                            OpcEquipment opcEqt = null;
                            // Reading Value here requires the setting to be non-null, unlike the
                            // "== true" comparisons above.
                            if (m_Parameters.IdentifyBySerialNumber.Value)
                            {
                                // The OPC equipment serial is normalised through ulong.Parse, so
                                // that it compares equal to the station's numeric serial text.
                                opcEqt = m_OpcEquipmentList.FirstOrDefault(e => ulong.Parse(e.General_SerialNumber).ToString() == station.SerialNumber.ToString());
                            }
                            else
                            {
                                opcEqt = m_OpcEquipmentList.FirstOrDefault(e => e.General_Address == station.Adress);
                            }
                            if (opcEqt == null)
                            {
                                // A created OPC equipment gets the address "<site number>/0/0".
                                // For site 12 that is "12/0/0", whatever the rest of the station
                                // address was.
                                opcEqt = new OpcEquipment
                                {
                                    General_Address = station.SiteNumber.ToString() + "/0/0",
                                    General_SerialNumber = station.SerialNumber.ToString()
                                };
                            }
                            // This is true when not in modify-output mode, or when the header's
                            // modify flag is 1. Example: three files with flags 1, 0 and 0 let
                            // only the first clear the station. The other two then add to or
                            // replace entries in what it built.
                            if(!modifyOutput||(modifyOutput&&modifyFlag==1))
                            {
                                // Clearing the OPC lists first means the sections below rebuild
                                // them from the file alone, rather than merging with earlier
                                // contents.
                                opcEqt.Channels.Clear();
                                opcEqt.TimePeriods.Clear();
                                opcEqt.UniversalPeriods.Clear();
                                // Information in the TC and TS categories is kept. All other
                                // logical and numeric information is removed. Each loop iterates
                                // over a ToList snapshot, so the live collection is not modified
                                // while it is being enumerated.
                                foreach (LogicalInformation logicalInformation in station.LogicalInformations.Where(x => x.Category != Category.TC && x.Category != Category.TS).ToList())
                                {
                                    station.LogicalInformations.Remove(logicalInformation);
                                }
                                foreach (NumericInformation numericInformation in station.NumericInformations.Where(x => x.Category != Category.TC && x.Category != Category.TS).ToList())
                                {
                                    station.NumericInformations.Remove(numericInformation);
                                }
                                // Exploitation parameters are only held by PLStation instances, so
                                // a station of another type skips this clearing step.
                                if (station is PLStation)
                                {
                                    foreach (ExploitationParameter exploitationParameter in (station as PLStation).ExploitationParameters.ToList())
                                    {
                                        (station as PLStation).ExploitationParameters.Remove(exploitationParameter);
                                    }
                                }
                            }
                            // The digital section is only read when the line right after the
                            // header is empty. Its records start on the following line and end at
                            // the next empty line.
                            string line = reader.ReadLine();
                            if (line == string.Empty)
                            {
                                // The info item is looked up by the station's current address and
                                // serial. Each digital record is then registered under it with
                                // AddInfo.
                                InfoItem infoitem = infoListManager.GetInfoItem(station.Adress, station.SerialNumber.ToString());
                                line = reader.ReadLine();
                                while (line != string.Empty)
                                {
                                    // Record layout is
                                    // label;number;value;timestamp;direction;archiving. The value,
                                    // direction and archiving fields go through bool.Parse, which
                                    // accepts "True" or "false" in any case. The timestamp is
                                    // parsed with the current culture.
                                    string[] logicalContent = line.Split(';');
                                    LogicalInformation tempLI = new LogicalInformation()
                                    {
                                        Archiving = bool.Parse(logicalContent[5]),
                                        Category = Category.METER,
                                        IsLocked =false,
                                        IsPLLocked= PLLockState.Unlocked,
                                        IsPLLockedIHM=false,
                                        Label=logicalContent[0],
                                        NumberInStation = int.Parse(logicalContent[1]),
                                        StateSuffix0 ="etat 0",
                                        StateSuffix1 = "etat 1",
                                        Value = bool.Parse(logicalContent[2]),
                                        TimeStamp = DateTime.Parse(logicalContent[3]),
                                        ParentStation=station
                                    };
                                    // A second object with the same values is built to be wrapped
                                    // by the transmission information. So tempLI's
                                    // ExtendedInformation refers to this copy, not to tempLI
                                    // itself.
                                    LogicalInformation logicalInformation = new LogicalInformation()
                                    {
                                        Archiving = tempLI.Archiving,
                                        Category = Category.METER,
                                        IsLocked = false,
                                        IsPLLocked = PLLockState.Unlocked,
                                        IsPLLockedIHM = false,
                                        Label = logicalContent[0],
                                        NumberInStation = tempLI.NumberInStation,
                                        StateSuffix0 ="etat 0",
                                        StateSuffix1 = "etat 1",
                                        Value = tempLI.Value,
                                        TimeStamp = tempLI.TimeStamp,
                                        ParentStation = station
                                    };
                                    // Direction "true" maps to ClientToServer, and anything parsed
                                    // as false maps to ServerToClient. The transfer number is the
                                    // record's number in the station.
                                    ExtendedInformation extendedInformation = new TransmissionInformation { Information = logicalInformation, TransferNumber = tempLI.NumberInStation, TransferDirection = (bool.Parse(logicalContent[4]) ? TransferDirection.ClientToServer : TransferDirection.ServerToClient), TransmissionType = TransmissionType.Common, RoutingState = RoutingState.Success };
                                    tempLI.ExtendedInformation = extendedInformation;
                                    if (!(station.LogicalInformations.FirstOrDefault(x => x.NumberInStation == tempLI.NumberInStation && x.Label == tempLI.Label)==null))
                                    {
                                        station.LogicalInformations.ToList().RemoveAll(x => x.NumberInStation == tempLI.NumberInStation && x.Label == tempLI.Label);
                                    }
                                    // Record tempLI is what gets attached to the station and
                                    // registered with the info list manager. The copy is only
                                    // reachable through the extended information.
                                    station.AddLogicalInformations(tempLI);
                                    infoListManager.AddInfo(infoitem, tempLI);
                                    // The next line is read before the channel is built, so the
                                    // while condition tests the record that follows this one.
                                    line = reader.ReadLine();
                                    // A channel is read-only whenever the information is not
                                    // editable from the UI. Archiving is copied from the record.
                                    Channel channel = new Channel
                                    {
                                        ChannelType = EnumChannelType.Logic,
                                        Name = tempLI.Label,
                                        Index = tempLI.NumberInStation,
                                        ReadOnly=!tempLI.IsUIEditable,
                                        Archiving=tempLI.Archiving
                                    };
                                    // Channels are keyed by index and name together. An existing
                                    // match is removed and the new channel is appended, so the
                                    // list keeps one channel per pair, but a replaced channel
                                    // moves to the end.
                                    if (opcEqt.Channels.FirstOrDefault(x => x.Index == channel.Index&&x.Name==channel.Name) == null)
                                    {
                                        opcEqt.Channels.Add(channel);
                                    }
                                    else
                                    {
                                        opcEqt.Channels.RemoveAll(x => x.Index == channel.Index && x.Name == channel.Name);
                                        opcEqt.Channels.Add(channel);
                                    }

                                }
                            }
                            // After a digital section this reads the line after its empty
                            // terminator, which is the first meter record. If the line after the
                            // header was not empty, that line is dropped without being parsed, and
                            // this reads the next one.
                            line = reader.ReadLine();
                            // An empty line here means the meter section has no records. A null at
                            // end of file still enters the loop, and the null check inside it ends
                            // the loop at once.
                            if (line != string.Empty)
                            {
                                InfoItem infoitem = infoListManager.GetInfoItem(station.Adress, station.SerialNumber.ToString());
                                while (line != string.Empty)
                                {
                                    if (line == null)
                                    {
                                        break;
                                    }
                                    string[] numericContent = line.Split(';');
                                    // Meter records use the same six-field layout as digital ones,
                                    // with the value parsed as a double in the current culture.
                                    // Range, precision and unit are fixed defaults, not taken from
                                    // the file.
                                    NumericInformation tempNI = new NumericInformation()
                                    {
                                        Archiving = bool.Parse(numericContent[5]),
                                        Category = Category.METER,
                                        IsLocked = false,
                                        IsPLLocked = PLLockState.Unlocked,
                                        IsPLLockedIHM = false,
                                        Label = numericContent[0],
                                        NumberInStation = int.Parse(numericContent[1]),
                                        Value = double.Parse(numericContent[2]),
                                        TimeStamp = DateTime.Parse(numericContent[3]),
                                        ParentStation = station,
                                        Max = double.MaxValue,
                                        Min = double.MinValue,
                                        Precision = 2,
                                        Unit = "Unit"
                                    };
                                    NumericInformation numericInformation = new NumericInformation()
                                    {
                                        Archiving = tempNI.Archiving,
                                        Category = Category.METER,
                                        IsLocked = false,
                                        IsPLLocked = PLLockState.Unlocked,
                                        IsPLLockedIHM = false,
                                        Label = numericContent[0],
                                        NumberInStation = tempNI.NumberInStation,
                                        Value = tempNI.Value,
                                        TimeStamp = tempNI.TimeStamp,
                                        ParentStation = station
                                    };
                                    ExtendedInformation extendedInformation = new TransmissionInformation { Information = numericInformation, TransferNumber = tempNI.NumberInStation, TransferDirection = (bool.Parse(numericContent[4]) ? TransferDirection.ClientToServer : TransferDirection.ServerToClient), TransmissionType = TransmissionType.Common, RoutingState = RoutingState.Success };
                                    tempNI.ExtendedInformation = extendedInformation;
                                    // As with digital records, entries are matched by number in
                                    // the station and label before the new record is added.
                                    if (!(station.NumericInformations.FirstOrDefault(x => x.NumberInStation == tempNI.NumberInStation && x.Label == tempNI.Label) == null))
                                    {
                                        station.NumericInformations.ToList().RemoveAll(x => x.NumberInStation == tempNI.NumberInStation && x.Label == tempNI.Label);
                                    }
                                    station.AddNumericInformations(tempNI);
                                    infoListManager.AddInfo(infoitem, tempNI);
                                    line = reader.ReadLine();
                                    // Meter records produce Numeric channels, keyed and replaced
                                    // exactly like the logic channels above. So a digital and a
                                    // meter record with the same index and label replace each
                                    // other's channel.
                                    Channel channel = new Channel
                                    {
                                        ChannelType = EnumChannelType.Numeric,
                                        Name = tempNI.Label,
                                        Index = tempNI.NumberInStation,
                                        ReadOnly = !tempNI.IsUIEditable,
                                        Archiving = tempNI.Archiving
                                    };
                                    if (opcEqt.Channels.FirstOrDefault(x => x.Index == channel.Index && x.Name == channel.Name) == null)
                                    {
                                        opcEqt.Channels.Add(channel);
                                    }
                                    else
                                    {
                                        opcEqt.Channels.RemoveAll(x => x.Index == channel.Index && x.Name == channel.Name);
                                        opcEqt.Channels.Add(channel);
                                    }
                                }
                            }
                            // Weekly period records follow the meter section's empty terminator.
                            // Lines with no ';' split into a single field and are skipped without
                            // stopping the section.
                            line = reader.ReadLine();
                            if (line != string.Empty)
                            {
                                while (line != string.Empty)
                                {
                                    if (line == null)
                                    {
                                        break;
                                    }
                                    string[] exploitationParameterContent = line.Split(';');
                                    if (exploitationParameterContent.Count() <= 1)
                                    {
                                        line = reader.ReadLine();
                                        continue;
                                    }
                                    // Field 0 is the label, field 1 sets both the number in
                                    // station and the transfer number, and field 3 is the
                                    // timestamp. Field 2 is not read. The cast to
                                    // ExploitableStation throws if the station is not of that
                                    // type.
                                    WeeklyPeriod weeklyPeriod = new WeeklyPeriod()
                                    {
                                        Category = ParamExploitationCategory.Period,
                                        Label = exploitationParameterContent[0],
                                        NumberInStation = int.Parse(exploitationParameterContent[1]),
                                        RoutingState = RoutingState.Success,
                                        TimeStamp = DateTime.Parse(exploitationParameterContent[3]),
                                        Station = (ExploitableStation)station,
                                        TransfertNumber= int.Parse(exploitationParameterContent[1])
                                    };
                                    // Seven days are built in order: (j+1)%7 gives 1 to 6 and then
                                    // 0, so Monday to Saturday and then Sunday. Each day gets four
                                    // empty time slices.
                                    for (int j = 0; j < 7; j++)
                                    {
                                        WPDay wpDay = new WPDay { DayOfWeek = (DayOfWeek)((j + 1) % 7) };
                                        for (int i = 0; i < 4; i++)
                                        {
                                            wpDay.AddWeeklyPeriodTimeSlices(new WPTimeSlice());
                                        }
                                        weeklyPeriod.AddWeeklyPeriodDays(wpDay);
                                    }

                                    // The period is added to the station only if its collection
                                    // does not already contain an equal one, as decided by
                                    // Contains.
                                    if (!(station as PLStation).ExploitationParameters.Contains(weeklyPeriod))
                                    {
                                        (station as PLStation).AddExploitationParameters(weeklyPeriod);
                                    }

                                    // The shared m_ExpParamList is kept at one entry per number in
                                    // station and station. Stations are compared by serial number
                                    // or by address, following the identification setting, and a
                                    // replaced entry is appended at the end.
                                    if (m_Parameters.IdentifyBySerialNumber == true)
                                    {
                                        if (m_ExpParamList.FirstOrDefault(x => x.NumberInStation == weeklyPeriod.NumberInStation && (x.Station as Station).SerialNumber == (weeklyPeriod.Station as Station).SerialNumber) == null)
                                        {
                                            m_ExpParamList.Add(weeklyPeriod);
                                        }
                                        else
                                        {
                                            m_ExpParamList.RemoveAll(x => x.NumberInStation == weeklyPeriod.NumberInStation && (x.Station as Station).SerialNumber == (weeklyPeriod.Station as Station).SerialNumber);
                                            m_ExpParamList.Add(weeklyPeriod);
                                        }
                                    }

                                    else if (m_ExpParamList.FirstOrDefault(x => x.NumberInStation == weeklyPeriod.NumberInStation && (x.Station as Station).Adress == (weeklyPeriod.Station as Station).Adress) == null)
                                    {
                                        m_ExpParamList.Add(weeklyPeriod);
                                    }
                                    else
                                    {
                                        m_ExpParamList.RemoveAll(x => x.NumberInStation == weeklyPeriod.NumberInStation && (x.Station as Station).Adress == (weeklyPeriod.Station as Station).Adress);
                                        m_ExpParamList.Add(weeklyPeriod);
                                    }

                                    // Each weekly period number also becomes the index of an OPC
                                    // time period. An existing time period with that index is
                                    // swapped for a new, empty one.
                                    line = reader.ReadLine();
                                    TimePeriod tempTimePeriod = new TimePeriod()
                                    {
                                        Index = weeklyPeriod.NumberInStation
                                    };
                                    if (opcEqt.TimePeriods.FirstOrDefault(x => x.Index == tempTimePeriod.Index) == null)
                                    {
                                        opcEqt.TimePeriods.Add(tempTimePeriod);
                                    }
                                    else
                                    {
                                        opcEqt.TimePeriods.RemoveAll(x => x.Index == tempTimePeriod.Index);
                                        opcEqt.TimePeriods.Add(tempTimePeriod);
                                    }
                                }
                            }
                            // Annual period records follow the weekly section's empty terminator
                            // and use the same field layout. An end of file, or an empty line,
                            // ends the section.
                            line = reader.ReadLine();
                            if (line != string.Empty)
                            {
                                while (line != string.Empty)
                                {
                                    if (line == null)
                                    {
                                        break;
                                    }
                                    string[] exploitationParameterContent = line.Split(';');
                                    if (exploitationParameterContent.Count() <= 1)
                                    {
                                        line = reader.ReadLine();
                                        continue;
                                    }
                                    // Annual periods carry only label, number, timestamp and
                                    // station, with no day structure.
                                    AnnualPeriod annualPeriod = new AnnualPeriod()
                                    {
                                        Category = ParamExploitationCategory.Period,
                                        Label = exploitationParameterContent[0],
                                        NumberInStation = int.Parse(exploitationParameterContent[1]),
                                        RoutingState = RoutingState.Success,
                                        TimeStamp = DateTime.Parse(exploitationParameterContent[3]),
                                        Station = (ExploitableStation)station,
                                        TransfertNumber = int.Parse(exploitationParameterContent[1])
                                    };
                                    if (!(station as PLStation).ExploitationParameters.Contains(annualPeriod))
                                    {
                                        (station as PLStation).AddExploitationParameters(annualPeriod);
                                    }

                                    // The same one-entry-per-number-and-station rule as for weekly
                                    // periods applies. Since both kinds share m_ExpParamList and
                                    // the key ignores the kind, a weekly and an annual period with
                                    // the same number on one station replace each other.
                                    if (m_Parameters.IdentifyBySerialNumber == true)
                                    {
                                        if (m_ExpParamList.FirstOrDefault(x => x.NumberInStation == annualPeriod.NumberInStation && (x.Station as Station).SerialNumber == (annualPeriod.Station as Station).SerialNumber) == null)
                                        {
                                            m_ExpParamList.Add(annualPeriod);
                                        }
                                        else
                                        {
                                            m_ExpParamList.RemoveAll(x => x.NumberInStation == annualPeriod.NumberInStation && (x.Station as Station).SerialNumber == (annualPeriod.Station as Station).SerialNumber);
                                            m_ExpParamList.Add(annualPeriod);
                                        }
                                    }
                                    else if (m_ExpParamList.FirstOrDefault(x => x.NumberInStation == annualPeriod.NumberInStation && (x.Station as Station).Adress == (annualPeriod.Station as Station).Adress) == null)
                                    {
                                        m_ExpParamList.Add(annualPeriod);
                                    }
                                    else
                                    {
                                        m_ExpParamList.RemoveAll(x => x.NumberInStation == annualPeriod.NumberInStation && (x.Station as Station).Adress == (annualPeriod.Station as Station).Adress);
                                        m_ExpParamList.Add(annualPeriod);
                                    }

                                    line = reader.ReadLine();
                                    // The annual period number becomes the index of an OPC
                                    // universal period, replaced or added like the time periods.
                                    UniversalPeriod universalPeriod = new UniversalPeriod()
                                    {
                                        Index = annualPeriod.NumberInStation
                                    };
                                    if (opcEqt.UniversalPeriods.FirstOrDefault(x => x.Index == universalPeriod.Index) == null)
                                    {
                                        opcEqt.UniversalPeriods.Add(universalPeriod);
                                    }
                                    else
                                    {
                                        opcEqt.UniversalPeriods.RemoveAll(x => x.Index == universalPeriod.Index);
                                        opcEqt.UniversalPeriods.Add(universalPeriod);
                                    }
                                }
                            }

                            // The station is registered under the same condition that cleared it,
                            // so a modify-only file with flag 0 changes an existing station in
                            // place but never adds a new one to the list. Any station with the
                            // same label is removed first, which keeps labels unique in
                            // m_stationList.
                            if (!modifyOutput||(modifyOutput&&modifyFlag==1))
                            {
                                if (m_stationList.FirstOrDefault(x => x.Label == station.Label) != null)
                                    m_stationList.Remove(m_stationList.FirstOrDefault(x => x.Label == station.Label));
                                m_stationList.Add(station);
                            }
                        }
                    }
                }
            }
        }
    }
}
