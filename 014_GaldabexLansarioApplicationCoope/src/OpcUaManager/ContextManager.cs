/*
 * Keeps an in-memory cache of saved state for each station, split into properties, channels, time
 * periods and universal periods, and keeps it in step with files in the assembly's directory. A
 * station is read from disk the first time it is looked up or updated. After that, reads and
 * writes work on the cached object. Every static method goes through the singleton's dictionary
 * under the one shared lock. LoadEquipmentContext is called from methods that already hold that
 * lock, which works because C# monitors are re-entrant on the same thread. UpdateEquipmentContext
 * raises isModified, and SerializeAllContext writes to disk only while that flag is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public class ContextManager
    {
        /// <summary>
        /// Although this is an instance field, every static method reaches it through Instance, so
        /// all callers share this single lock.
        /// </summary>
        public readonly object EqContextLock = new object();
        /// <summary>
        /// UpdateEquipmentContext sets this and SerializeAllContext clears it after writing. The
        /// two delete methods leave it unchanged, so a deletion alone does not make
        /// SerializeAllContext write.
        /// </summary>
        public static bool isModified = false;

        /// <summary>
        /// Directory of the executing assembly. It is the folder passed to
        /// EquipmentContext.Serialize and Deserialize.
        /// </summary>
        public static string CONTEXT_FILEPATH = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string CONTEXT_FULLFILEPATH = CONTEXT_FILEPATH + @"\Context";


        /// <summary>
        /// Keyed by station name; each value holds all saved state for one station.
        /// </summary>
        private ConcurrentDictionary<string, EquipmentContext> _EquipmentContext;

        public ConcurrentDictionary<string, EquipmentContext> Context => _EquipmentContext;


        /// <summary>
        /// Private so that the only instance is the one created through Instance.
        /// </summary>
        private ContextManager()
        {
            lock (EqContextLock)
            {
                _EquipmentContext = new ConcurrentDictionary<string, EquipmentContext>();
            }
        }


        #region instance
        private static ContextManager instance;
        /// <summary>
        /// Created on the first access and reused afterwards.
        /// </summary>
        public static ContextManager Instance
        {
            get
            {
                if(instance == null)
                {
                    instance = new ContextManager();
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Drops every cached station. A later lookup or update for a station loads it from its
        /// file again.
        /// </summary>
        public static void Clear() {
            lock (Instance.EqContextLock)
            {
                Instance.Context.Clear();
            }
        }

        /// <summary>
        /// Loads the station from disk if it is not cached, and returns null if it still cannot be
        /// found. IdChannel 0 always searches Properties, whatever the flags say. Otherwise
        /// isTimePeriod is checked before isUniversalPeriod, and Channels is the fallback. For
        /// example, (channel 0, isTimePeriod true) searches Properties, and (channel 3, both flags
        /// true) searches TimePeriods.
        /// </summary>
        public static CurrentState GetSavedContext(string p_StationName, int p_IdChannel, string p_PropertyName, bool isTimePeriod, bool isUniversalPeriod)
        {
            lock (Instance.EqContextLock)
            {
                if (Instance.Context == null)
                    return null;

                if (!Instance.Context.ContainsKey(p_StationName))
                {
                    LoadEquipmentContext(p_StationName);
                    if (!Instance.Context.ContainsKey(p_StationName))
                        return null;
                }

                string stationName = p_StationName;
                var eqContext = Instance.Context[stationName];

                if (p_IdChannel == 0)
                {
                    return eqContext.Properties.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == p_PropertyName);
                }

                if (isTimePeriod)
                {
                    return eqContext.TimePeriods.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == p_PropertyName);
                }

                if (isUniversalPeriod)
                {
                    return eqContext.UniversalPeriods.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == p_PropertyName);
                }

                return eqContext.Channels.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == p_PropertyName);
            }
        }


        /// <summary>
        /// Station properties are stored with IdChannel 0, under the name of their node.
        /// </summary>
        public static CurrentState GetSavedContextForProperties(string p_StationName, string p_PropertyName)
        {
            return GetSavedContext(p_StationName, 0, EquipmentPropertyNodes.NodeName(p_PropertyName), false, false);
        }



        /// <summary>
        /// Reads from disk only when the station is absent, so an entry already in memory is never
        /// replaced by the file's contents. If Deserialize yields null, the cache is left as it
        /// was.
        /// </summary>
        public static void LoadEquipmentContext(string equipmentName)
        {
            lock (Instance.EqContextLock)
            {
                if (Instance.Context == null)
                    return;

                if (!Instance.Context.ContainsKey(equipmentName))
                {
                    var eqContext = EquipmentContext.Deserialize(CONTEXT_FILEPATH, equipmentName);
                    if (eqContext == null)
                        return;

                    // If the key already exists when adding, the loaded lists are assigned onto
                    // the existing object. Anyone holding that object then sees the loaded data.
                    if (!Instance.Context.TryAdd(equipmentName, eqContext))
                    {
                        var existingContext = Instance.Context[equipmentName];
                        existingContext.Properties = eqContext.Properties;
                        existingContext.Channels = eqContext.Channels;
                        existingContext.TimePeriods = eqContext.TimePeriods;
                        existingContext.UniversalPeriods = eqContext.UniversalPeriods;
                    }
                }
            }
        }



        /// <summary>
        /// Inserts or updates one saved value, choosing the list with the same precedence as
        /// GetSavedContext. A null or empty station name does nothing.
        /// </summary>
        public static void UpdateEquipmentContext(string p_StationName, int p_IdChannel, string p_PropertyName, object p_Value, DateTime p_SourceTimeStamp, DateTime p_ServerTimeStamp, bool isTimePeriod, bool isUniversalPeriod)
        {
            EquipmentContext eqContext = null;
            if (string.IsNullOrEmpty(p_StationName))
            {
                return;
            }
            else
            {
                lock (Instance.EqContextLock)
                {

                    // A station that is not yet in memory is first loaded from the saved file. If
                    // nothing can be loaded, it starts here from a new, empty context.
                    LoadEquipmentContext(p_StationName);
                    // Returns the cached or freshly loaded context, or stores an empty one if
                    // loading failed. The new EquipmentContext argument is constructed on every
                    // call, even when it is not used.
                    eqContext = Instance.Context.GetOrAdd(p_StationName, new EquipmentContext());

                    // Properties are matched by name alone and are always stored with IdChannel 0.
                    if (p_IdChannel == 0)
                    {
                        var propertyCtx = eqContext.Properties.FirstOrDefault(p => p.PropertyName == p_PropertyName);
                        if (propertyCtx == null)
                        {
                            // New entries start with Quality "GOOD". The update branches below
                            // change only Value and the two timestamps, so Quality is left as it
                            // was.
                            eqContext.Properties.Add(new CurrentState
                            {
                                IdChannel = 0,
                                Value = p_Value,
                                PropertyName = p_PropertyName,
                                ServerTimeStamp = p_ServerTimeStamp,
                                SourceTimeStamp = p_SourceTimeStamp,
                                Quality= "GOOD"
                            });
                        }
                        else
                        {
                            propertyCtx.Value = p_Value;
                            propertyCtx.ServerTimeStamp = p_ServerTimeStamp;
                            propertyCtx.SourceTimeStamp = p_SourceTimeStamp;
                        }
                    }
                    else if (isTimePeriod)
                    {
                        // Time periods ignore p_PropertyName and are stored under the fixed name
                        // "Value", giving one entry per index. For example, an update for channel
                        // 3 with property "X" finds or creates (3, "Value").
                        var timePeriodCtx = eqContext.TimePeriods.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == "Value");
                        if (timePeriodCtx == null)
                        {
                            eqContext.TimePeriods.Add(new CurrentState
                            {
                                IdChannel = p_IdChannel,
                                Value = p_Value,
                                PropertyName = "Value",
                                ServerTimeStamp = p_ServerTimeStamp,
                                SourceTimeStamp = p_SourceTimeStamp,
                                Quality = "GOOD"
                            });
                        }
                        else
                        {
                            timePeriodCtx.Value = p_Value;
                            timePeriodCtx.ServerTimeStamp = p_ServerTimeStamp;
                            timePeriodCtx.SourceTimeStamp = p_SourceTimeStamp;
                        }

                    }
                    else if (isUniversalPeriod)
                    {
                        // Reached only when isTimePeriod is false, so a call with both flags set
                        // is stored as a time period. Like time periods, entries use the fixed
                        // name "Value".
                        var universalPeriodCtx = eqContext.UniversalPeriods.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == "Value");
                        if(universalPeriodCtx == null)
                        {
                            eqContext.UniversalPeriods.Add(new CurrentState
                            {
                                IdChannel = p_IdChannel,
                                Value = p_Value,
                                PropertyName = "Value",
                                ServerTimeStamp = p_ServerTimeStamp,
                                SourceTimeStamp = p_SourceTimeStamp,
                                Quality = "GOOD"
                            });
                        }
                        else
                        {
                            universalPeriodCtx.Value = p_Value;
                            universalPeriodCtx.ServerTimeStamp = p_ServerTimeStamp;
                            universalPeriodCtx.SourceTimeStamp = p_SourceTimeStamp;
                        }
                    }
                    else
                    {
                        // Ordinary channels are keyed by both index and property name, so one
                        // channel can hold several named values.
                        var channelCtx = eqContext.Channels.FirstOrDefault(c => c.IdChannel == p_IdChannel && c.PropertyName == p_PropertyName);
                        if (channelCtx == null)
                        {
                            eqContext.Channels.Add(new CurrentState
                            {
                                IdChannel = p_IdChannel,
                                Value = p_Value,
                                PropertyName = p_PropertyName,
                                ServerTimeStamp = p_ServerTimeStamp,
                                SourceTimeStamp = p_SourceTimeStamp,
                                Quality = "GOOD"
                            });
                        }
                        else
                        {
                            channelCtx.Value = p_Value;
                            channelCtx.ServerTimeStamp = p_ServerTimeStamp;
                            channelCtx.SourceTimeStamp = p_SourceTimeStamp;
                        }
                    }

                    // Stamped on every update, so a context created empty by GetOrAdd also carries
                    // its station name.
                    eqContext.EquipmentName = p_StationName;
                    isModified = true;

                }
            }
        }

        /// <summary>
        /// Removes the "HValue" entry for one channel. It acts only on stations already in memory
        /// and does not load the file.
        /// </summary>
        public static void DeleteHValueContext(string stationName, int channelIndex) {
            if (string.IsNullOrEmpty(stationName))
                return;
            lock(Instance.EqContextLock)
            {
                if(Instance.Context.TryGetValue(stationName, out var eqContext))
                {
                    var elemToRemove = eqContext.Channels.FirstOrDefault(c => c.IdChannel == channelIndex && c.PropertyName == "HValue");
                    if(elemToRemove != null)
                        eqContext.Channels.Remove(eqContext.Channels.First(c => c.IdChannel == channelIndex && c.PropertyName == "HValue"));
                }
            }
        }

        /// <summary>
        /// Compares the cached context with the equipment's current configuration. Channel, time
        /// period and universal period entries are dropped when no configured item has an Index
        /// equal to their IdChannel. Properties are not touched. A station that is not cached is
        /// skipped.
        /// </summary>
        public static void DeleteChannelContext(string p_StationName, OpcEquipment eqpt)
        {
            if (string.IsNullOrEmpty(p_StationName))
                return;

            lock (Instance.EqContextLock)
            {
                if (!Instance.Context.TryGetValue(p_StationName, out var Context))
                    return;

                // Iterates over a snapshot copy because removing from a list while enumerating
                // that same list throws.
                foreach (var channelContext in Context.Channels.ToList())
                {
                    var newChannel = eqpt.Channels.FirstOrDefault(x => x.Index == channelContext.IdChannel);
                    if (newChannel == null)
                    {
                        Context.Channels.Remove(channelContext);
                    }
                }
                foreach (var timePeriodsContext in Context.TimePeriods.ToList())
                {
                    var newTimePeriod = eqpt.TimePeriods.FirstOrDefault(x => x.Index == timePeriodsContext.IdChannel);
                    if (newTimePeriod == null)
                    {
                        Context.TimePeriods.Remove(timePeriodsContext);
                    }
                }
                foreach (var universalPeriodsContext in Context.UniversalPeriods.ToList())
                {
                    var newUniversalPeriod = eqpt.UniversalPeriods.FirstOrDefault(x => x.Index == universalPeriodsContext.IdChannel);
                    if (newUniversalPeriod == null)
                    {
                        Context.UniversalPeriods.Remove(universalPeriodsContext);
                    }
                }
                Context.EquipmentName = p_StationName;
            }
        }

        /// <summary>
        /// Writes every cached station only if an update happened since the last write. The flag is
        /// cleared after the lock is released.
        /// </summary>
        public static void SerializeAllContext()
        {
            if (isModified)
            {
                lock (Instance.EqContextLock)
                {
                    foreach (var eqContext in Instance.Context)
                    {
                        eqContext.Value.Serialize(CONTEXT_FILEPATH);
                    }
                }
                isModified = false;
            }
        }

        /// <summary>
        /// Writes one cached station regardless of isModified and leaves the flag unchanged. An
        /// unknown or empty name does nothing.
        /// </summary>
        public static void SerializeCtx(string stationName)
        {
            if (!string.IsNullOrEmpty(stationName))
            {
                lock (Instance.EqContextLock)
                {
                    if (Instance.Context.TryGetValue(stationName, out var eqContext))
                    {
                        eqContext.Serialize(CONTEXT_FILEPATH);
                    }
                }
            }
        }



    }
}
