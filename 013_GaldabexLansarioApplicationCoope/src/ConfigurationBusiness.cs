/*
 * Loads, checks and stores the server's XML configuration as static state: global parameters, OPC
 * UA endpoints, clients and equipments. It then watches files on disk for changes.
 * LoadConfiguration must run first, because it fills m_Parameters and m_Equipments, which the
 * reload and datalogger handlers read. StartWatching watches the main file; on a change,
 * Watcher_Changed re-reads equipments through ReloadEquipments, compares them with the stored list
 * by name and raises ConfigurationChanged. StartConfigurationWatching watches the DLUpdate folder
 * and, while UploadDLConfiguration is set, matches .lx files to stored equipments and raises
 * AvailableConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Reflection;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Application.Cooperate.ConfigurationManager
{
    /// <summary>
    /// All state here is static and shared by every caller. Nothing in this class takes a lock, and
    /// the FileSystemWatcher handlers run on thread pool threads, so reloads can touch m_Equipments
    /// while other code reads it.
    /// </summary>
    public static class ConfigurationBusiness
    {
        /// <summary>
        /// Raised at the end of each successful reload of the main file, carrying the name-based
        /// difference between the old and new equipment lists. The sender is the watcher that
        /// reported the change.
        /// </summary>
        public static event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;

        /// <summary>
        /// Raised after each scan of the DLUpdate folder with the stored equipments that have a
        /// matching .lx file. It is not raised while UploadDLConfiguration is false, and on the
        /// first scan started by StartConfigurationWatching the sender is null.
        /// </summary>
        public static event EventHandler<AvailableConfigurationEventArgs> AvailableConfiguration;

        /// <summary>
        /// This one name is both the filter of the main watcher and the file that every Deserialize
        /// call in this class reads from the Configuration folder beside the executing assembly.
        /// </summary>
        private const string CONFIGURATION_FILENAME = "GaldabexOPCUAServer.xml";
        /// <summary>
        /// Name of the file in the Log folder beside the assembly that Watcher_Changed removes
        /// before each reload.
        /// </summary>
        private const string CONFIGURATIONLOGFILE = "Configuration.log"; 

        /// <summary>
        /// Folder paths are built as assembly directory plus a backslash plus these names. The
        /// watchers convert the backslashes to the platform separator; the Deserialize calls pass
        /// the paths unchanged.
        /// </summary>
        private const string CONFIGURATION_PATH = @"Configuration\";
        /// <summary>
        /// The .lx pattern serves as both the watcher filter and the EnumerateFiles pattern; the
        /// extension constant below is checked again against the lower-cased path.
        /// </summary>
        private const string CONFIGURATION_DL_FILENAME = "*.lx";
        private const string CONFIGURATION_DL_PATH = @"DLUpdate\";
        /// <summary>
        /// The bare folder name is matched with EndsWith against the full paths of the
        /// subdirectories of the assembly folder, so the first directory whose path ends in this
        /// text is used.
        /// </summary>
        private const string CONFIGURATION_DL_PATH_NAME = "DLUpdate";
        private const string CONFIGURATION_DL_FILENAME_EXTENSION = "lx";

        /// <summary>
        /// A limit of four shared by the IPAddresses list and the UserIdentityTokens list in
        /// LoadConfiguration.
        /// </summary>
        private const int MAX_IP_ADDRESS = 4;
        /// <summary>
        /// Identifier passed as the second argument to every LogHandler.Write call in this class.
        /// </summary>
        private const int IDCONFIGURATIONMANAGER = 999;

        /// <summary>
        /// Watcher on the main file. Each StartWatching call replaces it with a new instance, and
        /// StopWatching disposes it but leaves the field set.
        /// </summary>
        private static FileSystemWatcher m_Watcher;
        private static FileSystemWatcher m_DLConfiguration_Watcher;

        /// <summary>
        /// Parameters from the last LoadConfiguration, after its clean-up of IP addresses, tokens,
        /// endpoints and clients. ReloadEquipments and the DL handler dereference it, so they need
        /// LoadConfiguration to have reached its parameter section first.
        /// </summary>
        private static Parameters m_Parameters;
        /// <summary>
        /// Current equipment list. LoadConfiguration replaces it with a fresh list; Watcher_Changed
        /// replaces it with a list built from the old one, minus deletions and plus additions.
        /// </summary>
        private static List<Equipment> m_Equipments;

        /// <summary>
        /// Caps set from outside before loading. LoadConfiguration and Watcher_Changed reject an
        /// equipment once the stored count of its kind reaches the cap. At the default value 0,
        /// every equipment of that kind is rejected, because 0 &gt;= 0 already holds.
        /// </summary>
        public static int MaxNumberOfTelecontrolRTU;
        public static int MaxNumberOfDataLogger;

        /// <summary>
        /// Gate for Watcher_DLConfiguration_Changed: while it is false, folder events and the
        /// initial scan return without scanning or raising anything.
        /// </summary>
        public static bool UploadDLConfiguration = false;

        /// <summary>
        /// A public delegate field rather than an event, invoked on every main-file reload. It
        /// receives null arguments when the reloaded file could not be used and a new EventArgs
        /// otherwise, so a handler can tell the two cases apart by the args.
        /// </summary>
        public static EventHandler m_ConfigDeleted;

        /// <summary>
        /// Returns the stored Parameters object itself. It is null until LoadConfiguration reaches
        /// its parameter section, and it is the same instance whose Endpoints and Clients
        /// LoadConfiguration rewrites afterwards.
        /// </summary>
        public static Parameters GetParameters()
        {
            return m_Parameters;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy. A reload assigns a new list, so a reference
        /// obtained earlier keeps the old contents, while the Equipment objects inside can still
        /// gain a ConfigurationFilePath from the DL scan.
        /// </summary>
        public static List<Equipment> GetEquipments()
        {
            return m_Equipments;
        }

        /// <summary>
        /// Start monitoring the configuration file
        /// </summary>
        public static bool StartWatching()
        {
            // Returns true once the watcher raises events and false if any step throws; the error
            // is only logged. The handler reads m_Equipments, so a LoadConfiguration run should
            // come first.
            try
            {
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Start monitoring the configuration file", "DebugFile", SeverityLevel.Debug);
                //Set a new FileSystemWatcher instance
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + CONFIGURATION_PATH;
                // Each call creates a new watcher and overwrites the field. Watcher_Changed stops
                // the current watcher before it reloads and calls this method again afterwards, so
                // at most one watcher is active through that path.
                m_Watcher = new FileSystemWatcher();

                //Watch for changes in file name, directory name, size and LastWrite time.
                //Notifications on LastAccess are disabled.
                // The watcher takes the path as is (no backslash mapping under Mono), so the
                // separators are made native here.
                m_Watcher.Path = path.Replace('\\', Path.DirectorySeparatorChar);

                // Only name, size and last-write changes are watched, so reading the file raises
                // no event.
                m_Watcher.NotifyFilter = NotifyFilters.FileName
                     | NotifyFilters.DirectoryName
                     | NotifyFilters.Size
                     | NotifyFilters.LastWrite;
                // The filter names a single file, so changes to anything else in the Configuration
                // folder are ignored.
                m_Watcher.Filter = CONFIGURATION_FILENAME;

                //Set event handling (only for changed, renamed and deleted file or folder).
                m_Watcher.Changed += Watcher_Changed;
                // RenamedEventArgs derives from FileSystemEventArgs, so the same handler serves
                // deletes and renames. In those cases the reload usually cannot read the file and
                // takes the null path in Watcher_Changed.
                m_Watcher.Deleted += Watcher_Changed;
                m_Watcher.Renamed += Watcher_Changed;

                // Events are enabled only after all handlers are attached.
                m_Watcher.EnableRaisingEvents = true;

                return true;
            }
            catch (Exception ex)
            {
                // Setting Path to a directory that does not exist throws, so a missing
                // Configuration folder ends here. m_Watcher may then hold an instance that never
                // raises events.
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "StartWatching error: " + ex.Message, "DebugFile", SeverityLevel.High);
                return false;
            }
        }

        /// <summary>
        /// Start monitoring the dataloggers configuration file
        /// </summary>
        /// <returns></returns>
        public static bool StartConfigurationWatching()
        {
            // Follows the same pattern for the DLUpdate folder, also watching creation and access
            // times. After events are enabled, the handler runs once with null arguments so files
            // already present are reported without waiting for a change.
            try
            {
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Start monitoring the dataloggers configuration file", "DebugFile", SeverityLevel.Debug);
                //Create a new FileSystemWatcher and set its properties.
                m_DLConfiguration_Watcher = new FileSystemWatcher();

                //Watch files in DLUpdate folder.
                m_DLConfiguration_Watcher.Path = (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + CONFIGURATION_DL_PATH).Replace('\\', Path.DirectorySeparatorChar);
                // Including subdirectories lets changes in nested folders trigger a scan, but the
                // scan itself lists only the top level of the DLUpdate folder.
                m_DLConfiguration_Watcher.IncludeSubdirectories = true;

                //Watch updated files.
                m_DLConfiguration_Watcher.Filter = CONFIGURATION_DL_FILENAME;
                m_DLConfiguration_Watcher.NotifyFilter = NotifyFilters.FileName |
                                       NotifyFilters.DirectoryName |
                                       NotifyFilters.Size
                                       | NotifyFilters.LastWrite
                                       | NotifyFilters.LastAccess
                                       | NotifyFilters.CreationTime;

                //Add event handlers
                m_DLConfiguration_Watcher.Created += Watcher_DLConfiguration_Changed;
                // Every kind of change, including deletion and rename, triggers a full rescan
                // rather than an update for the one file, so the handler never reads its event
                // arguments.
                m_DLConfiguration_Watcher.Changed += Watcher_DLConfiguration_Changed;
                m_DLConfiguration_Watcher.Deleted += Watcher_DLConfiguration_Changed;
                m_DLConfiguration_Watcher.Renamed += Watcher_DLConfiguration_Changed;

                //Begin watching.
                m_DLConfiguration_Watcher.EnableRaisingEvents = true;

                //Check initial state
                Watcher_DLConfiguration_Changed(null, null);

                return true;
            }
            catch (Exception ex)
            {
                // An exception from the initial scan also lands here. A false result can therefore
                // mean the watcher is already raising events but the first scan failed.
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "StartConfigurationWatching error: " + ex.Message, "DebugFile", SeverityLevel.High);
                return false;
            }
        }

        /// <summary>
        /// Stop monitoring the configuration file
        /// </summary>
        public static void StopWatching()
        {
            LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Stop monitoring the configuration file", "DebugFile", SeverityLevel.Debug);
            // A null field, meaning StartWatching never ran, is skipped. Raising is disabled
            // before the handlers are detached, and the field keeps the disposed instance until
            // StartWatching replaces it.
            if (m_Watcher != null)
            {
                m_Watcher.EnableRaisingEvents = false;

                //Unsubscribe event handling (only for changed, renamed and deleted file or folder).
                m_Watcher.Changed -= Watcher_Changed;
                m_Watcher.Deleted -= Watcher_Changed;
                m_Watcher.Renamed -= Watcher_Changed;

                m_Watcher.Dispose();
            }
        }

        /// <summary>
        /// Stop monitoring the dataloggers configuration file
        /// </summary>
        public static void StopConfigurationDLWatching()
        {
            LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Stop monitoring the dataloggers configuration file", "DebugFile", SeverityLevel.Debug);
            // Mirrors StopWatching for the DLUpdate watcher. UploadDLConfiguration is left
            // unchanged, and the field keeps the disposed instance.
            if (m_DLConfiguration_Watcher != null)
            {
                m_DLConfiguration_Watcher.EnableRaisingEvents = false;

                //Unsubscribe event handling (created, changed, renamed and deleted file or folder).
                m_DLConfiguration_Watcher.Created -= Watcher_DLConfiguration_Changed;
                m_DLConfiguration_Watcher.Changed -= Watcher_DLConfiguration_Changed;
                m_DLConfiguration_Watcher.Deleted -= Watcher_DLConfiguration_Changed;
                m_DLConfiguration_Watcher.Renamed -= Watcher_DLConfiguration_Changed;

                m_DLConfiguration_Watcher.Dispose();
            }
        }

        /// <summary>
        /// Configuration file changed occurs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Delete Configuration log file
            try
            {
                // Configuration.log in the Log folder is removed before the reload writes its
                // messages. Any error from the existence check or the delete is swallowed, so the
                // reload still runs.
                string logDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log\\";
                if (File.Exists(logDirectory + CONFIGURATIONLOGFILE))
                {
                    File.Delete(logDirectory + CONFIGURATIONLOGFILE);
                }
            }
            catch (Exception)
            {
            }
            
            LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Reading updated configuration file.", "Configuration", SeverityLevel.Normal);
            // The watcher is stopped and disposed while the file is read, so events raised during
            // the reload do not start another reload through it. StartWatching builds a new
            // watcher on both return paths below.
            StopWatching();

            // Result lists for ConfigurationChanged. Deleted collects stored equipments whose
            // names vanished, plus reloaded entries whose type changed. Added collects new names
            // that pass the caps and the rename check.
            List<Equipment> m_AddedEquipments = new List<Equipment>();
            List<Equipment> m_ModifiedEquipments = new List<Equipment>();
            List<Equipment> m_DeletedEquipments = new List<Equipment>();

            // ReloadEquipments validates the file again against the stored m_Parameters. It
            // returns null only when an exception escapes its per-equipment handling, for example
            // when the file cannot be read. Equipments it rejects one by one are simply absent, so
            // here they look deleted.
            List<Equipment> equipments = ReloadEquipments();

            //Config is deleted (not valid)
            if (equipments == null)
            {
                // Subscribers of m_ConfigDeleted get null args in this case. The stored list is
                // kept and ConfigurationChanged is not raised, and watching resumes so that a
                // later correction of the file triggers another reload.
                m_ConfigDeleted?.Invoke(null, null);
                StartWatching();
                return;
            }

            // Non-null args tell m_ConfigDeleted subscribers that the file is usable. This fires
            // on every successful reload, before the difference is computed.
            EventArgs args = new EventArgs();
            m_ConfigDeleted?.Invoke(null, args);

            // Names are the identity for the comparison: a stored equipment whose name no longer
            // appears in the reload is reported as deleted, whatever its other fields hold.
            foreach (Equipment e1 in m_Equipments)
            {
                if (!equipments.Any(eq => eq.Name == e1.Name))
                {
                    LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("'{0}'\tThe data of this device have been deleted.", e1.Name), "Configuration", SeverityLevel.Normal);
                    m_DeletedEquipments.Add(e1);
                }
            }

            // Each reloaded entry is classified against the stored list. An entry whose name is
            // already stored with the same type ends up in no list at all.
            foreach (Equipment e1 in equipments)
            {
                //if find an equipment that has the same name but a different type exclude this equipment.
                if (m_Equipments.Any(eq => eq.Name == e1.Name))
                {
                    // On a type change, the reloaded entry goes into the deleted list and is not
                    // added. The final filter removes by name, so the stored entry of that name
                    // goes too, and the equipment is absent until a later reload adds it as new.
                    Equipment old_eq = m_Equipments.FirstOrDefault(eq => eq.Name == e1.Name);
                    if (old_eq != null && e1.Type != old_eq.Type)
                    {
                        m_DeletedEquipments.Add(e1);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Equipment type " + e1.Name + " has changed, it is excluded ", "DebugFile", SeverityLevel.Debug);
                        continue;
                    }
                }

                // Only names not present in the current list are added. Equipments whose fields
                // changed but whose name stayed the same are not reported.
                if (!m_Equipments.Any(eq => eq.Name == e1.Name))
                {
                    //Check for the max Data logger
                    if (e1.Type == EnumEquipmentType.DL)
                    {
                        // The caps count the stored list as it was before this reload, including
                        // entries about to be removed. Entries added earlier in this loop are not
                        // counted.
                        if (m_Equipments.Count(eq => eq.Type == EnumEquipmentType.DL) >= MaxNumberOfDataLogger)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("{0}\tCan't add this Data Logger because the configuration file already contains [{1}] Data Loggers. ", e1.Name, MaxNumberOfDataLogger), "Configuration", SeverityLevel.Error);
                            continue;
                        }
                    }

                    //Check for the max Telecontrol RTU
                    if (e1.Type != EnumEquipmentType.DL)
                    {
                        // Every type other than DL counts as a Telecontrol RTU for this cap.
                        if (m_Equipments.Count(eq => eq.Type != EnumEquipmentType.DL) >= MaxNumberOfTelecontrolRTU)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("{0}\tCan't add this Telecontrol RTU because the configuration file already contains [{1}] Telecontrol RTU.", e1.Name, MaxNumberOfTelecontrolRTU), "Configuration", SeverityLevel.Error);
                            continue;
                        }
                    }

                    // Rename detection: a new name whose SerialNumber and Address both match a
                    // deleted entry is not added. For example, PumpA renamed to PumpB with the
                    // same serial number and address puts PumpA in the deleted list and PumpB in
                    // no list, so after the reload neither name is stored.
                    if (m_DeletedEquipments.Any(eqp => eqp.SerialNumber == e1.SerialNumber && eqp.Address == e1.Address))
                    {
                        Equipment old_Eq = m_DeletedEquipments.FirstOrDefault(eqp => eqp.SerialNumber == e1.SerialNumber && eqp.Address == e1.Address);
                        string oldName = old_Eq != null ? old_Eq.Name : string.Empty;
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Equipment not added because of a change of its name. Before:" + e1.Name + " / After:" + oldName, "DebugFile", SeverityLevel.Debug);
                        continue;
                    }
                    LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Adding equipment " + e1.Name, "DebugFile", SeverityLevel.Debug);
                    m_AddedEquipments.Add(e1);
                }
            }

            //send configuration changed event
            if (ConfigurationChanged != null)
            {
                // Raised even when all three lists are empty. It fires before the stored list is
                // updated, so handlers still see the previous m_Equipments through GetEquipments.
                ConfigurationChanged(sender, new ConfigurationChangedEventArgs { AddedEquipments = m_AddedEquipments, ModifiedEquipments = m_ModifiedEquipments, DeletedEquipments = m_DeletedEquipments });
            }

            // The stored list follows the reload: deleted equipments leave it, added ones join it.
            m_Equipments = m_Equipments.Where(eq => !m_DeletedEquipments.Any(d => d.Name == eq.Name)).Concat(m_AddedEquipments).ToList();

            // The watcher is disposed and recreated on every reload.
            StartWatching();
        }

        /// <summary>
        /// Dataloggers configuration file changed occurs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Watcher_DLConfiguration_Changed(object sender, FileSystemEventArgs e)
        {
            // Every call rebuilds the whole result from a directory scan. The sender is only
            // forwarded to AvailableConfiguration and is null on the initial call from
            // StartConfigurationWatching.
            if (UploadDLConfiguration)
            {
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Reading updated configuration file.", "DebugFile", SeverityLevel.High);

                // Each stored equipment appears at most once. When several files match one
                // equipment, the first file enumerated wins, because the Contains checks below
                // keep later files from being assigned to it.
                List<Equipment> confEquipments = new List<Equipment>();

                // The DLUpdate folder is the first subdirectory of the assembly folder whose path
                // ends with that name, and only its top level is listed. The pattern and the
                // lower-case EndsWith test both filter on the extension.
                foreach (string str in Directory.EnumerateFiles((from x in Directory.EnumerateDirectories(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\")
                                                                 where x.EndsWith(CONFIGURATION_DL_PATH_NAME)
                                                                 select x).FirstOrDefault<string>(), CONFIGURATION_DL_FILENAME, SearchOption.TopDirectoryOnly).Where(x => x.ToLower().EndsWith(CONFIGURATION_DL_FILENAME_EXTENSION)))
                {
                    // Only the bare file name is parsed; the full path is what gets stored on a
                    // matched equipment.
                    string filename = Path.GetFileName(str);
                    // The naming rule for files follows the same IdentifyBySerialNumber setting
                    // that decides which field identifies equipments during validation.
                    if (m_Parameters.IdentifyBySerialNumber == true)
                    {
                        long serialNumber;

                        // The text before the first dot, then before the first space, must parse
                        // as a long and equal a stored SerialNumber parsed the same way. For
                        // example, '12345 backup.lx' gives '12345 backup', then '12345', so it
                        // matches the equipment whose SerialNumber is 12345.
                        if (long.TryParse(filename.Split('.')[0].Split(' ')[0], out serialNumber) && m_Equipments.FirstOrDefault(x => long.Parse(x.SerialNumber) == serialNumber) != null && !confEquipments.Contains(m_Equipments.FirstOrDefault(x => long.Parse(x.SerialNumber) == serialNumber)))
                        {
                            Equipment eq1 = m_Equipments.FirstOrDefault(x => long.Parse(x.SerialNumber) == serialNumber);
                            // The path is written onto the stored Equipment object itself. No scan
                            // clears it, so it stays even after the file disappears, until a
                            // reload replaces the object.
                            eq1.ConfigurationFilePath = str;
                            confEquipments.Add(eq1);
                        }
                    }
                    else
                    {
                        int siteNumber = 0;
                        int code1 = 0;
                        int code2 = 0;
                        bool hasAddress = false;

                        // Without serial identification, the name is read as site-code1-code2 or
                        // as a bare site number. For example, '17-3-4 v2.lx' gives '17-3-4' and
                        // the parts 17, 3 and 4, while '17.lx' gives the single part 17.
                        string[] confPaths = filename.Split('.')[0].Split(' ')[0].Split('-');


                        // A part that does not parse leaves its value at 0, so such a file is
                        // compared as site 0 or code 0.
                        int.TryParse(confPaths[0], out siteNumber);

                        // Exactly three parts enable the address match. Any other count, such as
                        // '17-3', falls back to matching by site alone.
                        if (confPaths.Count() == 3)
                        {
                            hasAddress = true;
                            int.TryParse(confPaths[1], out code1);
                            int.TryParse(confPaths[2], out code2);
                        }

                        if (hasAddress)
                        {
                            // With an address, the site must equal NoSite and the codes must equal
                            // the second and third slash-separated fields of Address. For example,
                            // parts 17, 3 and 4 match an equipment with NoSite 17 and Address
                            // '1/3/4'; the first field of the address is not compared.
                            if (m_Equipments.FirstOrDefault(x => x.NoSite == siteNumber && int.Parse(x.Address.Split('/')[1]) == code1 && int.Parse(x.Address.Split('/')[2]) == code2) != null && !confEquipments.Contains(m_Equipments.FirstOrDefault(x => x.NoSite == siteNumber && int.Parse(x.Address.Split('/')[1]) == code1 && int.Parse(x.Address.Split('/')[2]) == code2)))
                            {
                                Equipment eq1 = m_Equipments.FirstOrDefault(x => x.NoSite == siteNumber && int.Parse(x.Address.Split('/')[1]) == code1 && int.Parse(x.Address.Split('/')[2]) == code2);
                                eq1.ConfigurationFilePath = str;
                                confEquipments.Add(eq1);
                            }
                        }
                        else if (m_Equipments.FirstOrDefault(x => x.NoSite == siteNumber) != null && !confEquipments.Contains(m_Equipments.FirstOrDefault(x => x.NoSite == siteNumber)))
                        {
                            // The site-only match takes the first stored equipment with that
                            // NoSite, so when several equipments share a site, only the first in
                            // list order can receive a file this way.
                            Equipment eq1 = m_Equipments.FirstOrDefault(x => x.NoSite == siteNumber);
                            eq1.ConfigurationFilePath = str;
                            confEquipments.Add(eq1);
                        }
                    }
                }

                //send available configurations event
                if (AvailableConfiguration != null)
                {
                    // The list holds the stored Equipment instances themselves, each now carrying
                    // its ConfigurationFilePath.
                    AvailableConfiguration(sender, new AvailableConfigurationEventArgs { AvailableConfigurations = confEquipments });
                }
            }
        }

        /// <summary>
        /// Verify Equipment Specs
        /// </summary>
        /// <returns> List of equipments</returns>
        private static List<Equipment> ReloadEquipments()
        {
            // Re-reads the file for Watcher_Changed with the per-equipment checks of
            // LoadConfiguration's equipment section, but with no error flag, no type-specific
            // authentication rules, no password check and no caps. It uses m_Parameters from the
            // last LoadConfiguration and does not reload the parameters.
            List<Equipment> eqList = null;

            try
            {
                eqList = new List<Equipment>();
                // owningTag names the field being checked. The catch blocks pass it into the
                // exception's message format as placeholder {0}, with the equipment name as {1}.
                string owningTag = "";

                // A failure here, such as an unreadable or invalid file, reaches the outer catch
                // and makes the method return null.
                ConfigurationRoot equipmentRoot = ConfigurationRoot.Deserialize(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + CONFIGURATION_PATH, CONFIGURATION_FILENAME);

                // Generated addresses for equipments without one: 0xffff is 65535, and the second
                // and third fields count down from 9999. The first such equipment gets
                // '65535/9999/9999', the next '65535/9998/9998'. The counter restarts on each
                // call, so a generated address stays stable only while the equipments before it in
                // the file stay the same.
                int defaultAddress0 = 0xffff;
                int defaultAddress1 = 9999;

                foreach (SerializableEquipment serEqp in equipmentRoot.Equipments)
                {
                    try
                    {
                        // Uniqueness is checked only against equipments already accepted in this
                        // pass. A later entry repeating an accepted name, serial number or address
                        // throws and is handled by the catch blocks below.
                        if (eqList.Any(p => p.Name == serEqp.Name))
                        {
                            throw new DuplicateEquipmentNameException(serEqp.Name);
                        }

                        // The field that must be unique depends on IdentifyBySerialNumber: serial
                        // numbers when it is true, addresses otherwise.
                        if (m_Parameters.IdentifyBySerialNumber == true)
                        {
                            owningTag = "SerialNumber";
                            string SerialNumber = serEqp.SerialNumber;
                            if (eqList.Any(p => p.SerialNumber == SerialNumber))
                            {
                                throw new DuplicateEquipmentSerialNumberException(serEqp.Name,SerialNumber);
                            }
                        }
                        else
                        {
                            owningTag = "Address";
                            string Address = serEqp.Address;
                            if (eqList.Any(p => p.Address == Address))
                            {
                                throw new DuplicateEquipmentAdressException(serEqp.Name, Address);
                            }
                        }

                        if (string.IsNullOrEmpty(serEqp.Address))
                        {
                            serEqp.Address = string.Format("{0}/{1}/{1}", defaultAddress0, defaultAddress1);
                            defaultAddress1--;
                        }

                        // AckAlarm, AuthenticationMethod, PCNumber and SetDateTime each fall back
                        // to the global m_Parameters value when the equipment has none.
                        if (serEqp.AckAlarm == null || !serEqp.AckAlarm.HasValue)
                        {
                            serEqp.AckAlarm = m_Parameters.AckAlarm;
                        }

                        if (serEqp.AuthenticationMethod == null || !serEqp.AuthenticationMethod.HasValue)
                        {
                            serEqp.AuthenticationMethod = m_Parameters.AuthenticationMethod;
                        }

                        if (serEqp.PCNumber == null || !serEqp.PCNumber.HasValue)
                        {
                            serEqp.PCNumber = m_Parameters.PCNumber;
                        }

                        // Set DateTime If Alone 
                        if (serEqp.SetDateTime == null || !serEqp.SetDateTime.HasValue)
                        {
                            serEqp.SetDateTime = m_Parameters.SetDateTime;
                        }

                        // The link count is checked both before and after the property checks.
                        // More than two links throws, and that catch logs without skipping, so the
                        // equipment is still kept and its links go through the link check.
                        if (serEqp.Links != null && serEqp.Links.Count() > 2)
                        {
                            throw new MaxEquipmentLinkException(serEqp.Name);
                        }

                        //handle block parameters missing or out of bound.
                        foreach (PropertyInfo property in serEqp.GetType().GetProperties())
                        {
                            if (property.Name != "Links" && !property.Name.StartsWith("Str"))
                            {
                                owningTag = property.Name;
                                try
                                {
                                    property.GetValue(serEqp);
                                }
                                catch (Exception ex)
                                {
                                    // A wrapper without an inner exception is swallowed, and the
                                    // loop goes on with the next property.
                                    if (ex.InnerException != null)
                                        throw ex.InnerException;
                                }
                            }
                        }
                        owningTag = "none";

                        //handle missing attributes (also required on the OPCU server side !)
                        if (string.IsNullOrEmpty(serEqp.StrAddress)) //if tag : Address is missing.
                        {
                            //1- set value of Address.
                            serEqp.Address = "0/0/0";

                            // A missing address is replaced by '0/0/0' in both modes, but throws
                            // only when addresses identify equipments.
                            if (!(bool)m_Parameters.IdentifyBySerialNumber)//if IdentifyBySerialNumber = 0
                            {
                                //2- throw Missing Exception. (Address)
                                throw new MissingException(serEqp.StrName, "Address");
                            }
                        }
                        // A missing serial number is tolerated unless serial numbers identify
                        // equipments.
                        if (string.IsNullOrEmpty(serEqp.StrSerialNumber)) //if tag : SerialNumber is missing.
                        {
                            if ((bool)m_Parameters.IdentifyBySerialNumber)  //if IdentifyBySerialNumber = 1
                            {
                                //2- Throw Missing Exception. (SerialNumber)
                                throw new MissingException(serEqp.StrName, "SerialNumber");
                            }
                        }

                        if (serEqp.Links != null && serEqp.Links.Count() > 2)
                        {
                            throw new MaxEquipmentLinkException(serEqp.StrName);
                        }
                    }
                    catch (OutOfBoundException ex)
                    {
                        // Out-of-range values of the field not used for identification are reset
                        // and the equipment is kept: a serial number becomes '0', an address
                        // becomes '0/0/0', and a PCNumber takes the global value when one is set.
                        // Since the throw ended the property loop, later properties of this
                        // equipment are not checked. Any other out-of-range value skips the
                        // equipment.
                        if (ex.ParameterName == "SerialNumber" && !(bool)m_Parameters.IdentifyBySerialNumber)
                        {
                            serEqp.SerialNumber = "0";
                        }
                        else if (ex.ParameterName == "Address" && (bool)m_Parameters.IdentifyBySerialNumber)
                        {
                            serEqp.Address = "0/0/0";
                        }
                        else if (ex.ParameterName == "PCNumber" && m_Parameters.PCNumber != null)
                        {
                            serEqp.PCNumber = m_Parameters.PCNumber;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.WarningMessage, ex.ParameterName, ex.ParameterValue, m_Parameters.PCNumber), "Configuration", SeverityLevel.Normal);
                        }
                        else
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.Name), "Configuration", SeverityLevel.Normal);
                            continue;
                        }
                    }
                    catch (MissingException ex)
                    {
                        // The entry is skipped unless the missing field is the one not used for
                        // identification.
                        if (!(ex.ParameterName == "Address" && (bool)m_Parameters.IdentifyBySerialNumber) && !(ex.ParameterName == "SerialNumber" && !(bool)m_Parameters.IdentifyBySerialNumber))
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                            continue;
                        }
                    }
                    catch (DuplicateEquipmentSerialNumberException ex)
                    {
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        continue;
                    }
                    /****************************
                     ******* LINK EXCEPTION *******
                     ****************************/
                    catch (MaxEquipmentLinkException ex)
                    {
                        // Too many links, like a missing link value, is only logged. The equipment
                        // stays and goes through the link check below.
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                    }
                    catch (LinkMissingException ex)
                    {
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                    }
                    catch (LinkOutOfBoundException ex)
                    {
                        // An out-of-range link value reaching this point skips the whole
                        // equipment, unlike the same exception met inside the link loop, which
                        // only drops or resets the link.
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception, including ones rethrown from getters, skips the
                        // equipment. Its message format receives the tag and the raw name.
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        continue;
                    }

                    // Each link is read field by field. An IPAddress that throws drops the link,
                    // while a bad MinimumCommunicationInterval becomes 0 and a bad NbCommTry
                    // becomes 3, and the link is kept. For example, a link with a missing IP
                    // address and a missing retry count is logged twice and left out.
                    List<SerializableLink> goodLinks = new List<SerializableLink>();

                    foreach (SerializableLink l in serEqp.Links)
                    {
                        bool valid = true;

                        try
                        {
                            Object o = l.IPAddress;
                        }
                        catch (LinkOutOfBoundException ex)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, ex.ParamName, ex.ParamValue, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                            l.IPAddress = "";
                            valid = false;
                        }
                        catch (LinkMissingException ex)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, ex.ParameterName, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                            l.IPAddress = "";
                            valid = false;
                        }

                        try
                        {
                            Object o = l.MinimumCommunicationInterval;
                        }
                        catch (LinkOutOfBoundException ex)
                        {
                            // The value is reset before logging, so the last placeholder of the
                            // warning shows the value actually used.
                            l.MinimumCommunicationInterval = 0;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParamName, ex.ParamValue, serEqp.StrName, l.MinimumCommunicationInterval), "Configuration", SeverityLevel.Normal);
                        }
                        catch (LinkMissingException ex)
                        {
                            l.MinimumCommunicationInterval = 0;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParameterName, serEqp.StrName, l.MinimumCommunicationInterval), "Configuration", SeverityLevel.Normal);
                        }

                        try
                        {
                            Object o = l.NbCommTry;
                        }
                        catch (LinkOutOfBoundException ex)
                        {
                            l.NbCommTry = 3;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParamName, ex.ParamValue, serEqp.StrName, l.NbCommTry), "Configuration", SeverityLevel.Debug);
                        }
                        catch (LinkMissingException ex)
                        {
                            l.NbCommTry = 3;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParameterName, serEqp.StrName, l.NbCommTry), "Configuration", SeverityLevel.Debug);
                        }

                        if (valid)
                        {
                            goodLinks.Add(l);
                        }
                    }

                    // Only surviving links are kept before conversion. A ToEquipment failure here
                    // is outside the per-equipment try, so it reaches the outer catch and the
                    // whole reload returns null.
                    serEqp.Links = goodLinks;

                    eqList.Add(serEqp.ToEquipment());
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the per-equipment handling discards the partial list.
                // Watcher_Changed treats the null result as a configuration that cannot be used.
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "ConfigurationBusiness\t" + ex.Message, "Configuration", SeverityLevel.High);
                eqList = null;
            }

            return eqList;
        }

        /// <summary>
        /// Verify Configuration.
        /// </summary>
        /// <returns>true if any configuration problem is detected.</returns>
        public static bool LoadConfiguration()
        {
            // Deserializes the file, then validates and cleans parameters, endpoints, clients and
            // equipments in that order. m_Parameters is stored midway so the later sections can
            // read global defaults. Entries with problems are dropped or defaulted, so a true
            // result still leaves usable state. Failures outside the per-entry handling are logged
            // and rethrown.
            ConfigurationRoot equipementRoot = null;

            #region exceptions
            // Set by each rejection or unresolved value and never cleared, so one problem anywhere
            // makes the result true.
            bool configurationError = false;
            #endregion 

            try
            {

                string owningTag = "";

                #region Parameters

                string confDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + CONFIGURATION_PATH;

                Object oValue = null;

                // A deserialization failure goes straight to the outer catch, which logs and
                // rethrows. m_Parameters and m_Equipments then keep their previous values, since
                // they are assigned later.
                equipementRoot = ConfigurationRoot.Deserialize(confDirectory, CONFIGURATION_FILENAME);

                //Block parameters are missing or out of bound
                foreach (PropertyInfo property in equipementRoot.Parameters.GetType().GetProperties())
                {
                    // Only properties of the listed simple types are checked. The typeof(Array)
                    // test matches only a property declared as System.Array, not a typed array
                    // such as string[], so IPAddresses, Endpoints and Clients are left to their
                    // own sections.
                    if (property.PropertyType != typeof(string) &&
                        property.PropertyType != typeof(bool) && property.PropertyType != typeof(bool?) &&
                        property.PropertyType != typeof(int) && property.PropertyType != typeof(int?) &&
                        property.PropertyType != typeof(short) &&
                        property.PropertyType != typeof(int) &&
                        property.PropertyType != typeof(EnumAuthenticationMethod) &&
                        property.PropertyType != typeof(EnumTraceLevel) &&
                        property.PropertyType != typeof(Array))
                    {
                        continue;
                    }
                    
                    // Str-prefixed properties are skipped here, as in every reflection loop of
                    // this class.
                    if (property.Name.StartsWith("Str"))
                    {
                        continue;
                    }

                    owningTag = property.Name;
                    try
                    {
                        // The getter does the validation. When it throws, the catch expects the
                        // inner exception to carry a default in Data["DefaultValue"], writes that
                        // default through the setter and reads the value again.
                        oValue = property.GetValue(equipementRoot.Parameters);
                    }
                    catch (Exception ex)
                    {
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, ex.InnerException.Message, "Configuration", SeverityLevel.Normal);
                        // Exception.Data returns null for a key that is not present, so an
                        // exception without a default writes null and the read-back decides the
                        // error flag.
                        property.SetValue(equipementRoot.Parameters, ex.InnerException.Data["DefaultValue"]);
                        // Read back through the getter, so the timeouts are in milliseconds as for
                        // a valid value.
                        oValue = property.GetValue(equipementRoot.Parameters);

                        // Only a property without default flags an error; a defaulted value does
                        // not clear an error flagged by a previous property.
                        if (oValue == null)
                        {
                            configurationError = true;
                        }
                    }

                    // Values are logged at Debug level. The format skips placeholder {1}, so the
                    // type name is passed but never shown.
                    if (oValue != null)
                    {
                        if (owningTag == "FrameTimeout" || owningTag == "ConnectionTimeout")
                        {
                            // Cutting the last three characters turns the millisecond text into
                            // seconds for the log only: 5000 is logged as 5 and 2500 as 2, while
                            // the stored value is unchanged.
                            oValue = oValue.ToString().Substring(0, oValue.ToString().Count() - 3);

                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Parameter [{0}] = [{2}] ", owningTag, property.PropertyType.Name, oValue.ToString()), "Configuration", SeverityLevel.Debug);
                        }
                        else
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Parameter [{0}] = [{2}] ", owningTag, property.PropertyType.Name, oValue.ToString()), "Configuration", SeverityLevel.Debug);
                        }

                    }
                }

                /*
		         * Handle specific cases for these parameters
		         */
                //IPAddresses
                if (equipementRoot.Parameters.IPAddresses != null)
                {
                    // count is the position in the file's list, not the number kept, so only the
                    // first four positions can be kept and empty entries count too. For example,
                    // entries A, empty, B, C, D keep A, B and C, with errors logged for the empty
                    // entry and for D.
                    int count = 0;
                    List<string> IPaddresses = new List<string>();

                    foreach (string item in equipementRoot.Parameters.IPAddresses)
                    {
                        count++;
                        if (count > MAX_IP_ADDRESS)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("IPAddresses\tIPAddress\tCan't add this IP address [{0}] because the configuration file already contains 4 IP addresses. ", item), "Configuration", SeverityLevel.Normal);
                            configurationError = true;
                        }
                        else if (string.IsNullOrEmpty(item))
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("IPAddresses\tIPAddress\tCan't add an empty IP address. "), "Configuration", SeverityLevel.Normal);
                            configurationError = true;
                        }
                        else
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, "Adding IP address [" + item + "]", "Configuration", SeverityLevel.Debug);
                            IPaddresses.Add(item);
                        }
                    }
                    // The cleaned array replaces the original on the deserialized parameters,
                    // which become m_Parameters below.
                    equipementRoot.Parameters.IPAddresses = IPaddresses.ToArray();
                }

                //UserIdentityToken
                List<String> userIdentityTokens = new List<String>();
                if (equipementRoot.Parameters.UserIdentityTokens != null)
                {
                    if (equipementRoot.Parameters.UserIdentityTokens.Count() > 0)
                    {
                        foreach (String item in equipementRoot.Parameters.UserIdentityTokens)
                        {
                            // Once four tokens are kept, the loop stops without logging or
                            // flagging the remaining entries.
                            if (userIdentityTokens.Count() >= MAX_IP_ADDRESS)
                            {
                                break;
                            }

                            if (!string.IsNullOrEmpty(item))
                            {
                                EnumIdentityToken eToken;
                                if (Enum.TryParse<EnumIdentityToken>(item, out eToken))
                                {
                                    // A repeated token is logged and dropped but does not set
                                    // configurationError, unlike an unknown or empty token.
                                    if (userIdentityTokens.Any(t => t == eToken.ToString()))
                                    {
                                        string logMsg = string.Format("UserIdentityToken\tType\tThis parameter's value [{0}] already exists, so the userIdentityToken is rejected.", eToken.ToString());
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, logMsg, "Configuration", SeverityLevel.Normal);
                                        continue;
                                    }
                                    userIdentityTokens.Add(eToken.ToString());
                                }
                                else
                                {
                                    configurationError = true;
                                    UserIdentityTokenException uitEx = new UserIdentityTokenException(item, "Type");
                                    LogHandler.Write(0, IDCONFIGURATIONMANAGER, uitEx.Message, "Configuration", SeverityLevel.Normal);
                                    continue;
                                }
                            }
                            else
                            {
                                configurationError = true;
                                UserIdentityTokenException uitEx = new UserIdentityTokenException(item, "Type");
                                LogHandler.Write(0, IDCONFIGURATIONMANAGER, uitEx.Message, "Configuration", SeverityLevel.Normal);
                            }
                        }
                    }
                }
                // An empty result, whether from no entries or from all entries rejected, falls
                // back to UserName.
                if (userIdentityTokens.Count() == 0)
                {
                    LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("UserIdentityToken\tUserName identification method has been added because none was configured."), "Configuration", SeverityLevel.Debug);
                    userIdentityTokens.Add(EnumIdentityToken.UserName.ToString());
                }
                equipementRoot.Parameters.UserIdentityTokens = userIdentityTokens.ToArray();

                // Stored here, before the sections below, because clients read Redundancy and
                // MaxClientConnection and equipments read global defaults from m_Parameters.
                // Endpoints and Clients are written into this same object afterwards.
                m_Parameters = equipementRoot.Parameters;
                #endregion
                #region Endpoints

                List<EndPoint> endPoints = new List<EndPoint>();
                if (equipementRoot.Parameters.Endpoints != null)
                {
                    //Block parameters are missing or out of bound
                    bool BadConfig = false;
                    foreach (EndPoint equip in equipementRoot.Parameters.Endpoints)
                    {
                        // BadConfig is reset for each endpoint. Any property that throws rejects
                        // the endpoint, but every property is still read, so each problem gets its
                        // own log line.
                        BadConfig = false;
                        #region test OPC endpoints

                        foreach (PropertyInfo property in equip.GetType().GetProperties())
                        {
                            if (property.Name.StartsWith("Str"))
                            {
                                continue;
                            }
                            owningTag = property.Name;
                            try
                            {
                                oValue = property.GetValue(equip);
                            }
                            catch (EndpointOutOfBoundException ex)
                            {
                                LogHandler.Write(0, IDCONFIGURATIONMANAGER, ex.Message, "Configuration", SeverityLevel.Normal);
                                BadConfig = true;
                                configurationError = true;
                            }
                            catch (Exception ex)
                            {
                                LogHandler.Write(0, IDCONFIGURATIONMANAGER, ex.InnerException.Message, "Configuration", SeverityLevel.Normal);
                                BadConfig = true;
                                configurationError = true;
                            }

                        }
                        #endregion
                        #region Add OPC endpoint
                        if (!BadConfig)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Endpoint [{0}][{1}][{2}] added ", equip.MessageSecurityMode.ToString(), equip.SecurityPolicy.ToString(), equip.TransportProfile.ToString()), "Configuration", SeverityLevel.Debug);
                            endPoints.Add(equip);
                        }
                        #endregion
                    }
                }
                // When no endpoint survives, a single default SignAndEncrypt, Basic256, UABinary
                // endpoint is used. This is logged at Debug level only and does not set
                // configurationError.
                if (endPoints.Count == 0)
                {
                    endPoints.Add(new EndPoint() { MessageSecurityMode = EnumSecurityMode.SignAndEncrypt, SecurityPolicy = EnumSecurityPolicy.Basic256, TransportProfile = EnumTransportProfil.UABinary });
                    LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Endpoint Missing\tNo Endpoint was configured, so a default endpoint has been added."), "Configuration", SeverityLevel.Debug);
                }
                m_Parameters.Endpoints = endPoints.ToArray();

                #endregion

                #region Clients

                List<ClientId> goodClients = new List<ClientId>();
                if (equipementRoot.Parameters.Clients != null)
                {
                    // count holds the number of clients accepted so far and is compared with
                    // MaxClientConnection from the parameters stored above.
                    ClientId[] tableClients = equipementRoot.Parameters.Clients;
                    int count = 0;
                    bool badConfig ;
                    foreach (ClientId client in tableClients)
                    {
                        // Each client is checked with the same type filter as the parameters. A
                        // failing Redundancy takes the global value and the client stays; any
                        // other failure rejects the client and ends its property loop.
                        badConfig = false;
                        //Block parameters are missing or out of bound
                        foreach (PropertyInfo property in client.GetType().GetProperties())
                        {
                            if (property.PropertyType != typeof(string) &&
                                property.PropertyType != typeof(bool) && property.PropertyType != typeof(bool?) &&
                                property.PropertyType != typeof(int) && property.PropertyType != typeof(int?) &&
                                property.PropertyType != typeof(short) &&
                                property.PropertyType != typeof(int) &&
                                property.PropertyType != typeof(EnumAuthenticationMethod) &&
                                property.PropertyType != typeof(EnumTraceLevel) &&
                                property.PropertyType != typeof(Array))
                            {
                                continue;
                            }

                            if (property.Name.StartsWith("Str"))
                            {
                                continue;
                            }

                            owningTag = property.Name;
                            try
                            {
                                oValue = property.GetValue(client);
                            }
                            catch (Exception ex)
                            {
                                if (owningTag == "Redundancy")
                                {
                                    // The warning is logged only when the raw Redundancy text is
                                    // present, so a value that is simply absent is defaulted
                                    // silently.
                                    if (!string.IsNullOrEmpty(client.StrRedundancy))
                                    {
                                        string logWarning = string.Format("ClientId\t{0}\tThis parameter's value [{1}] is out of bound, so the default value [{2}] is used for this parameter.", owningTag, client.StrRedundancy, m_Parameters.Redundancy);
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, logWarning, "Configuration", SeverityLevel.Normal);
                                    }
                                    client.Redundancy = m_Parameters.Redundancy;
                                }
                                else
                                {
                                    LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.InnerException.Message), "Configuration", SeverityLevel.Normal);
                                    badConfig = true;
                                    configurationError = true;
                                    break;
                                }
                            }
                        }
                        // These checks run in this order whatever badConfig holds, so a client
                        // over the limit or with a repeated name or user name is logged for that
                        // reason even when a property already failed. Name uniqueness compares
                        // accepted Name values with the candidate's raw StrName.
                        if (count >= m_Parameters.MaxClientConnection)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("ClientId\t{0}\tCan't add this client because the configuration file already contains {1} clients", client.Name, m_Parameters.MaxClientConnection), "Configuration", SeverityLevel.Normal);
                            configurationError = true;
                            badConfig = true;
                        }
                        else if (goodClients.Any(cl => cl.Name == client.StrName))
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("ClientId\tName\tThis parameter’s value [{0}] is not unique, so the client is rejected. ", client.StrName), "Configuration", SeverityLevel.Normal);
                            configurationError = true;
                            badConfig = true;
                        }
                        else if (goodClients.Any(cl => cl.UserName == client.UserName))
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("ClientId\tUserName\tThis parameter’s value [{0}] is not unique, so the client is rejected. ", client.StrUserName), "Configuration", SeverityLevel.Normal);
                            configurationError = true;
                            badConfig = true;
                        }
                        else if (!badConfig)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Configuration\tConfigurationBusiness\tClient [{0}] added", client.Name), "Configuration", SeverityLevel.Debug);
                            goodClients.Add(client);
                            count++;
                        }
                    }
                }
                // Rejected clients are removed; with no Clients entry in the file, the result is
                // an empty array.
                m_Parameters.Clients = goodClients.ToArray();

                #endregion
                #region Equipments


                // A new list replaces m_Equipments before validation starts, so GetEquipments
                // returns a partly filled list while this section runs.
                m_Equipments = new List<Equipment>();
                // A name is recorded as soon as it is first seen, before any other check, so an
                // entry rejected later still makes later entries with the same name count as
                // duplicates.
                HashSet<string> equipmentName = new HashSet<string>();

            
                // Same address scheme as in ReloadEquipments: '65535/9999/9999', then
                // '65535/9998/9998', counting down for each equipment without an address.
                int defaultAddress0 = 0xffff;
                int defaultAddress1 = 9999;

                foreach (SerializableEquipment serEqp in equipementRoot.Equipments)
                {

                    #region exceptions block

                    try
                    {
                        if (equipmentName.Contains(serEqp.Name))
                        {
                            throw new DuplicateEquipmentNameException(serEqp.StrName);
                        }
                        equipmentName.Add(serEqp.Name);

                        #region Doublons

                        // Serial number or address uniqueness is checked against equipments
                        // actually stored, so a rejected entry does not block a later one with the
                        // same value.
                        if (m_Parameters.IdentifyBySerialNumber == true)
                        {
                            owningTag = "SerialNumber";

                            string SerialNumber = serEqp.SerialNumber;

                            if (m_Equipments.Any(p => p.SerialNumber == SerialNumber))
                            {

                                throw new DuplicateEquipmentSerialNumberException(serEqp.StrName, SerialNumber);
                            }
                        }
                        else
                        {
                            owningTag = "Address";
              
                            string Address = serEqp.Address;
                            if (m_Equipments.Any(p => p.Address == Address))
                            {
                                throw new DuplicateEquipmentAdressException(serEqp.StrName, Address);
                            }
                        }

                        #endregion




                        if (string.IsNullOrEmpty(serEqp.Address))
                        {
                            serEqp.Address = string.Format("{0}/{1}/{1}", defaultAddress0, defaultAddress1);
                            defaultAddress1--;
                        }

                        if (serEqp.AckAlarm == null || !serEqp.AckAlarm.HasValue)
                        {
                            // An AckAlarm without value takes the global one. The Debug warning is
                            // written only when the raw StrAckAlarm text is not empty.
                            if (!String.IsNullOrEmpty(serEqp.StrAckAlarm))
                            {
                                string logWarning = string.Format("AckAlarm\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter.", serEqp.StrAckAlarm, m_Parameters.AckAlarm);
                                LogHandler.Write(0, IDCONFIGURATIONMANAGER, logWarning, "Configuration", SeverityLevel.Debug);
                            }
                            serEqp.AckAlarm = m_Parameters.AckAlarm;
                        }

                        // Test if authentication parameters equals defaut with  S4
                        if (serEqp.AuthenticationMethod == null || !serEqp.AuthenticationMethod.HasValue)
                        {

                            // Without an equipment value, the global method is used only if the
                            // type accepts it: S4 accepts Authority or None; S500 and AS accept
                            // Challenge, None or Password; otherwise None is used, and DL always
                            // gets None. For example, a global Challenge gives None for an S4 and
                            // Challenge for an S500. Types are compared through the StrType text.
                            if ((serEqp.StrType == EnumEquipmentType.S4.ToString()))
                            {
                                if (m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Authority || m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.None)
                                {
                                    serEqp.AuthenticationMethod = m_Parameters.AuthenticationMethod;
                                }
                                else
                                {
                                    serEqp.AuthenticationMethod = EnumAuthenticationMethod.None;                                   
                                }
                            }
                            // S500 and AS accept challenge, password or none
                            if (serEqp.StrType == EnumEquipmentType.S500.ToString() || serEqp.StrType == EnumEquipmentType.AS.ToString())
                            {
                                if (m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Challenge || m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.None || m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Password)
                                {
                                    serEqp.AuthenticationMethod = m_Parameters.AuthenticationMethod;
                                }
                                else
                                {
                                    serEqp.AuthenticationMethod = EnumAuthenticationMethod.None;                                   
                                }
                            }
                            if (serEqp.StrType == EnumEquipmentType.DL.ToString())
                            {
                                serEqp.AuthenticationMethod = EnumAuthenticationMethod.None;                               
                            }
                        }
                        else
                        {
                            // ConfigNicat For S4
                            if (serEqp.StrType == EnumEquipmentType.S4.ToString())
                            {
                                //Incorrect Parameter in configuration
                                if ((serEqp.AuthenticationMethod != EnumAuthenticationMethod.Authority) && (serEqp.AuthenticationMethod != EnumAuthenticationMethod.None))
                                {
                                    // A configured method that the type does not accept is
                                    // replaced in the same way: the global method if the type
                                    // accepts it, otherwise None, with a Debug warning. A DL
                                    // equipment keeps whatever method it was given.
                                    if (m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Authority || m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.None)
                                    {
                                        string logWarning = string.Format("AuthenticationMethod\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter.", serEqp.StrAuthenticationMethod, m_Parameters.AuthenticationMethod);
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, logWarning, "Configuration", SeverityLevel.Debug);
                                        serEqp.AuthenticationMethod = m_Parameters.AuthenticationMethod;
                                    }
                                    else
                                    {
                                        string logWarning = string.Format("AuthenticationMethod\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter.", serEqp.StrAuthenticationMethod, EnumAuthenticationMethod.None);
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, logWarning, "Configuration", SeverityLevel.Debug);
                                        serEqp.AuthenticationMethod = EnumAuthenticationMethod.None;                                       
                                    }
                                }
                            }
                            // ConfigNicat For S500
                            if (serEqp.StrType == EnumEquipmentType.S500.ToString() || serEqp.StrType == EnumEquipmentType.AS.ToString())
                            {
                                //Incorrect Parameter in configuration
                                if ((serEqp.AuthenticationMethod != EnumAuthenticationMethod.Challenge) && (serEqp.AuthenticationMethod != EnumAuthenticationMethod.None) && (serEqp.AuthenticationMethod != EnumAuthenticationMethod.Password))
                                {
                                    if (m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Challenge || m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.None || m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Password)
                                    {
                                        string logWarning = string.Format("AuthenticationMethod\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter.", serEqp.StrAuthenticationMethod, m_Parameters.AuthenticationMethod);
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, logWarning, "Configuration", SeverityLevel.Debug);
                                        serEqp.AuthenticationMethod = m_Parameters.AuthenticationMethod;
                                    }
                                    else
                                    {
                                        string logWarning = string.Format("AuthenticationMethod\tThis parameter's value [{0}] is out of bound, so the default value [{1}] is used for this parameter.", serEqp.StrAuthenticationMethod, EnumAuthenticationMethod.None);
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, logWarning, "Configuration", SeverityLevel.Debug);
                                        serEqp.AuthenticationMethod = EnumAuthenticationMethod.None;                                       
                                    }
                                }
                            }
                        }

                        // PCNumber and SetDateTime inherit the global values, as in
                        // ReloadEquipments.
                        if (serEqp.PCNumber == null || !serEqp.PCNumber.HasValue)
                        {
                            serEqp.PCNumber = m_Parameters.PCNumber;
                        }

                        // Set DateTime If Alone 
                        if (serEqp.SetDateTime == null || !serEqp.SetDateTime.HasValue)
                        {
                            serEqp.SetDateTime = m_Parameters.SetDateTime;
                        }

                        //handle block parameters equipments parameter missing or out of bound.
                        foreach (PropertyInfo property in serEqp.GetType().GetProperties())
                        {
                            // Password is skipped here along with Links and Str properties, unlike
                            // in ReloadEquipments. A missing password is checked further down: it
                            // rejects a non-DL equipment whose method is Password or Challenge.
                            if (property.Name == "Links" || property.Name == "Password" || property.Name.StartsWith("Str"))
                            {
                                continue;
                            }
                            owningTag = property.Name;
                            try
                            {
                                property.GetValue(serEqp);
                            }
                            catch (Exception ex)
                            {
                                if (ex.InnerException != null)
                                {
                                    // A bad serial number is fatal only when serial numbers
                                    // identify equipments. Otherwise it is replaced by '1' and the
                                    // loop continues with the next property.
                                    if (property.Name == "SerialNumber")
                                    {
                                        if (m_Parameters.IdentifyBySerialNumber == true)
                                            throw ex.InnerException;

                                        string portValueOld = serEqp.SerialNumber;
                                        serEqp.SerialNumber = "1";
                                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("SerialNumber\tThis parameter's value [{0}] is out of bound, so the default value [1] is used for this parameter.", portValueOld), "Configuration", SeverityLevel.Debug);
                                    }
                                    else
                                    {
                                        throw ex.InnerException;
                                    }
                                }
                            }
                        }
                        
                        //handle missing attributes (also required on the OPCU server side !)
                        owningTag = "none";

                        if (string.IsNullOrEmpty(serEqp.StrAddress)) //if tag : Address is missing.
                        {
                            //1- set value of Address.
                            serEqp.Address = "0/0/0";

                            if (!(bool)m_Parameters.IdentifyBySerialNumber)   //if IdentifyBySerialNumber = 0
                            {
                                //2- throw Missing Exception. (Address)
                                throw new MissingException(serEqp.StrName, "Address");
                            }
                        }

                        //Only applied on Equipment Password = null and Nicat define with AuthenticationMethod = Password or Challenge
                        if (string.IsNullOrEmpty(serEqp.StrPassword))
                        {
                            // Apply behavior for DataLogger (Password is required but not managed)
                            if (serEqp.StrType != EnumEquipmentType.DL.ToString())
                            {
                                // If Required authentication 
                                if ((m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Password && serEqp.AuthenticationMethod == null) || (serEqp.AuthenticationMethod != null && serEqp.AuthenticationMethod == EnumAuthenticationMethod.Password) || (m_Parameters.AuthenticationMethod == EnumAuthenticationMethod.Challenge && serEqp.AuthenticationMethod == null) || (serEqp.AuthenticationMethod != null && serEqp.AuthenticationMethod == EnumAuthenticationMethod.Challenge))
                                {
                                    //3- throw Missing Exception. (Password)
                                    throw new MissingException(serEqp.StrName, "Password");
                                }
                            }
                        }

                        // A missing serial number under serial identification throws and rejects
                        // the equipment, in the same way as the missing password checked just
                        // above.
                        if (string.IsNullOrEmpty(serEqp.StrSerialNumber))  //if tag : SerialNumber is missing.
                        {
                            if ((bool)m_Parameters.IdentifyBySerialNumber)  //if IdentifyBySerialNumber = 1
                            {
                                //4- Throw Missing Exception.
                                throw new MissingException(serEqp.StrName, "SerialNumber");
                            }
                        }



                        // The link limit is checked as the last step. The catch below keeps the
                        // equipment and only flags the error.
                        if (serEqp.Links != null && serEqp.Links.Count() > 2)
                        {
                            throw new MaxEquipmentLinkException(serEqp.StrName);
                        }
                    }
                    catch (OutOfBoundException ex)
                    {
                        // As in ReloadEquipments, the field not used for identification is reset
                        // and the equipment is kept; here the serial reset is also logged. Any
                        // other out-of-range value skips the equipment and sets the error flag.
                        if (ex.ParameterName == "SerialNumber" && !(bool)m_Parameters.IdentifyBySerialNumber)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.WarningMessage, ex.ParameterName, ex.ParameterValue, 0), "Configuration", SeverityLevel.Normal);
                            serEqp.SerialNumber = "0";
                        }
                        else if (ex.ParameterName == "Address" && (bool)m_Parameters.IdentifyBySerialNumber)
                        {
                            serEqp.Address = "0/0/0";
                        }
                        else if (ex.ParameterName == "PCNumber" && m_Parameters.PCNumber != null)
                        {
                            serEqp.PCNumber = m_Parameters.PCNumber;
                        }
                        else
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                            configurationError = true;
                            continue;
                        }
                    }
                    catch (MissingException ex)
                    {
                        // A missing address under serial identification is answered by writing
                        // '0/0/0' into StrAddress, and the equipment is kept. A missing serial
                        // number without serial identification is kept unchanged. Every other
                        // missing field, Password included, rejects the equipment.
                        if (ex.ParameterName == "Address" && (bool)m_Parameters.IdentifyBySerialNumber)
                        {
                            serEqp.StrAddress = "0/0/0";
                        }
                        else if (!(ex.ParameterName == "SerialNumber" && !(bool)m_Parameters.IdentifyBySerialNumber))
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, ex.ParameterName, serEqp.StrName), "Configuration", SeverityLevel.Error);
                            configurationError = true;
                            continue;
                        }
                    }
                    catch (DuplicateEquipmentSerialNumberException ex)
                    {
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Error);
                        configurationError = true;
                        continue;
                    }
                    /****************************
                     ******* LINK EXCEPTION *******
                     ****************************/
                    catch (MaxEquipmentLinkException ex)
                    {
                        // This catch and the LinkMissingException catch below flag an error but
                        // keep the equipment; only LinkOutOfBoundException skips it.
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        configurationError = true;
                    }
                    catch (LinkMissingException ex)
                    {
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, ex.ParameterName, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        configurationError = true;
                    }
                    catch (LinkOutOfBoundException ex)
                    {
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        configurationError = true;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any exception not caught above rejects the equipment and sets the flag.
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, owningTag, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                        configurationError = true;
                        continue;
                    }
                    #endregion

                    #region check Links
                    // Same link rules as in ReloadEquipments, except that a dropped link also sets
                    // configurationError. Resetting the interval to 0 or the retry count to 3 does
                    // not set it.
                    List<SerializableLink> goodLinks = new List<SerializableLink>();

                    foreach (SerializableLink l in serEqp.Links)
                    {
                        bool valid = true;

                        try
                        {
                            Object o = l.IPAddress;
                        }
                        catch (LinkOutOfBoundException ex)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, ex.ParamName, ex.ParamValue, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                            l.IPAddress = "";
                            configurationError = true;
                            valid = false;
                        }
                        catch (LinkMissingException ex)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.Message, ex.ParameterName, serEqp.StrName), "Configuration", SeverityLevel.Normal);
                            l.IPAddress = "";
                            configurationError = true;
                            valid = false;
                        }

                        try
                        {
                            Object o = l.MinimumCommunicationInterval;
                        }
                        catch (LinkOutOfBoundException ex)
                        { 
                            l.MinimumCommunicationInterval = 0;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParamName, ex.ParamValue, serEqp.StrName, l.MinimumCommunicationInterval), "Configuration", SeverityLevel.Normal);
                        }
                        catch (LinkMissingException ex)
                        {
                            l.MinimumCommunicationInterval = 0;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParameterName, serEqp.StrName, l.MinimumCommunicationInterval), "Configuration", SeverityLevel.Normal);
                        }

                        try
                        {
                            Object o = l.NbCommTry;
                        }
                        catch (LinkOutOfBoundException ex)
                        {
                            l.NbCommTry = 3;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParamName, ex.ParamValue, serEqp.StrName, l.NbCommTry), "Configuration", SeverityLevel.Debug);
                        }
                        catch (LinkMissingException ex)
                        {
                            l.NbCommTry = 3;
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format(ex.MessageWarning, ex.ParameterName, serEqp.StrName, l.NbCommTry), "Configuration", SeverityLevel.Debug);
                        }

                        if (valid)
                        {
                            goodLinks.Add(l);
                        }
                    }

                    serEqp.Links = goodLinks;

                    #endregion
                    try
                    {

                        // Conversion and the caps share one try, and only
                        // ProhibitedCharactersException is handled for each equipment. Any other
                        // exception from ToEquipment reaches the outer catch and aborts the whole
                        // load.
                        Equipment tmpEq = serEqp.ToEquipment();

                        if (tmpEq.Type == EnumEquipmentType.DL)
                        {
                            // The caps count equipments already stored in this load, so the first
                            // MaxNumberOfDataLogger loggers and the first
                            // MaxNumberOfTelecontrolRTU other equipments in file order are kept.
                            // With a cap of 2 and loggers L1, L2, L3, only L3 is rejected.
                            if (m_Equipments.Where(e => e.Type == EnumEquipmentType.DL).Count() >= MaxNumberOfDataLogger)
                            {
                                LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("{0}\tCan't add this Data Logger because the configuration file already contains [{1}] Data Loggers. ", tmpEq.Name, MaxNumberOfDataLogger), "Configuration", SeverityLevel.Error);
                                configurationError = true;
                                continue;
                            }
                        }

                        if (tmpEq.Type != EnumEquipmentType.DL)
                        {
                            if (m_Equipments.Where(e => e.Type != EnumEquipmentType.DL).Count() >= MaxNumberOfTelecontrolRTU)
                            {
                                LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("{0}\tCan't add this Telecontrol RTU because the configuration file already contains [{1}] Telecontrol RTU", tmpEq.Name, MaxNumberOfTelecontrolRTU), "Configuration", SeverityLevel.Error);
                                configurationError = true;
                                continue;
                            }
                        }
                        // Each field of an accepted equipment is logged at Debug level, with the
                        // password masked.
                        m_Equipments.Add(tmpEq);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "AckAlarm", tmpEq.AckAlarm), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "Address", tmpEq.Address), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "AuthenticationMethod", tmpEq.AuthenticationMethod), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "Name", tmpEq.Name), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "NoSite", tmpEq.NoSite), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "Password", "******"), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "PCNumber", tmpEq.PCNumber), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "SerialNumber", tmpEq.SerialNumber), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "SetDateTime", tmpEq.SetDateTime), "Configuration", SeverityLevel.Debug);
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Parameter [{1}]=[{2}] ", tmpEq.Name, "Type", tmpEq.Type), "Configuration", SeverityLevel.Debug);

                        foreach (Link l in tmpEq.Links)
                        {
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Link - Parameter [{1}]=[{2}] ", tmpEq.Name, "IPAddress", l.IPAddress), "Configuration", SeverityLevel.Debug);
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Link - Parameter [{1}]=[{2}] ", tmpEq.Name, "MinimumCommunicationInterval", l.MinimumCommunicationInterval), "Configuration", SeverityLevel.Debug);
                            LogHandler.Write(0, IDCONFIGURATIONMANAGER, string.Format("Equipment {0} - Link - Parameter [{1}]=[{2}] ", tmpEq.Name, "NbCommTry", l.NbCommTry), "Configuration", SeverityLevel.Debug);
                        }
                    }
                    catch (ProhibitedCharactersException ex)
                    {
                        // When the exception comes from ToEquipment, Add has not run yet, so the
                        // equipment is not stored.
                        LogHandler.Write(0, IDCONFIGURATIONMANAGER, ex.Message, "Configuration", SeverityLevel.Error);
                        configurationError = true;
                    }
                }

                #endregion

            }
            catch (Exception ex)
            {
                // The outer catch logs twice and rethrows, so the caller gets the exception
                // instead of a result. State assigned before the failure, such as m_Parameters, is
                // kept.
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "All\tFailed to read configuration file.", "Configuration", SeverityLevel.Error);
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, ex.Message, "Configuration", SeverityLevel.Error);
                throw ex;
            }

            if (!configurationError)
            {
                LogHandler.Write(0, IDCONFIGURATIONMANAGER, "All\tNo error detected in the configuration file.", "Configuration", SeverityLevel.Normal);
            }

            // true means at least one problem was logged above; false means none was.
            return configurationError;
        }


        /// <summary>
        /// Reads the file again, separately from LoadConfiguration and without validation, and
        /// returns the TraceLevel name from the parameters; a null root yields 'Information'.
        /// Exceptions from reading are rethrown to the caller.
        /// </summary>
        public static string LoadLogsLevel()
        {
            ConfigurationRoot equipementRoot = null;
            string tracelevel = string.Empty;

            try
            {
                equipementRoot = ConfigurationRoot.Deserialize(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + CONFIGURATION_PATH, CONFIGURATION_FILENAME);

                if (equipementRoot != null)
                {
                    tracelevel = equipementRoot.Parameters.TraceLevel.ToString();
                }
                else
                {
                    tracelevel = "Information";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return tracelevel;
        }
    }
}
