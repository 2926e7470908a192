/*
 * Holds the connection state, network address and data sources of one OPC UA equipment, and pushes
 * its property values into those sources. SetDataSource takes a list of ValueDataSource objects.
 * For each source it writes the value of the same-named property of this object, then files the
 * source either in the equipment-level Properties or under a Channel keyed by the source's Index.
 * SetValue later writes new values into those sources, either by reference or by node name.
 * SiteNumber and the two identification codes are parsed from the slash-separated General_Address.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using NormeTra.UaBase;
using NormeTra.UaServer;
using System.Reflection;



namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public sealed class OpcEquipment
    {
        #region Membres
        /// <summary>
        /// OpcType is a public field rather than a property, so the reflection lookup in
        /// SetDataSource never matches it. The same holds for the lists below.
        /// </summary>
        public uint OpcType = new uint();
        public string General_Address { get; set; }
        


        /// <summary>
        /// Filled by SetDataSource with one Channel per distinct nonzero source Index, in the order
        /// each Index first appears.
        /// </summary>
        public List<Channel> Channels = new List<Channel>();
        public List<TimePeriod> TimePeriods = new List<TimePeriod>();
        public List<UniversalPeriod> UniversalPeriods = new List<UniversalPeriod>();

        public DateTime Connection_ConfigurationDate { get; set; }

        public DateTime Connection_Date { get; set; }
        public bool Connection_Failed { get; set; }
        /// <summary>
        /// Holds the sources with Index 0. It is the only list that SetValue(string, ...) searches.
        /// </summary>
        public List<ValueDataSource> Properties = new List<ValueDataSource>();
        public string General_SerialNumber { get; set; }
        public bool Connection_AskedPrimary { get; set; }
        public bool Connection_AskedSecondary { get; set; }
        public bool Connection_FailedPrimary { get; set; }
        public bool Connection_FailedSecondary { get; set; }
        public bool Connection_OperatingParametersRead { get; set; }
        public bool Connection_ConfigurationRead { get; set; }
        public ushort Connection_MaxConnection { get; set; }
        public bool Connection_Established { get; set; }

        #endregion
        #region Constructeur

        /// <summary>
        /// Starts in a disconnected state: all failure flags are true, nothing is asked, read or
        /// established, and both dates are midnight on 1 January 2000.
        /// </summary>
        public OpcEquipment()
        {
            Connection_ConfigurationDate = new DateTime(2000, 1, 1, 0, 0, 0);
            Connection_Failed = true;
            Connection_Date = new DateTime(2000, 1, 1, 0, 0, 0);
            Connection_MaxConnection = 0;
            Connection_OperatingParametersRead = false;
            Connection_ConfigurationRead = false;
            Connection_AskedPrimary = false;
            Connection_AskedSecondary = false;
            Connection_Established = false;
            Connection_FailedPrimary = true;
            Connection_FailedSecondary = true;
        }

        #endregion

        #region specific
        private void SetDataSource(ValueDataSource sourcevalueDTSource)
        {
            // Looks for a public instance property whose name exactly equals the source's
            // NodeName. With no match the write is skipped, but the source is still filed below.
            PropertyInfo IsProperty = this.GetType().GetProperty(sourcevalueDTSource.NodeName);

            if (IsProperty != null)
            {
                // For a DateTime property, the source's own current value is read instead of this
                // object's property. For every other type, the property's current value is used.
                object src = IsProperty.PropertyType == typeof(DateTime) ?
                sourcevalueDTSource.Read().Value :
                IsProperty.GetValue(this);
                
                // The boxed value's runtime type picks the Variant constructor; for example,
                // Connection_MaxConnection (ushort 0) matches only UInt16. A null value or an
                // unlisted type leaves the default Variant.
                Variant val = new Variant();
                if (src is String) { val = new Variant((src as String)); }
                if (src is Int32?) { val = new Variant((Int32)(src as Int32?)); }
                if (src is Boolean?) { val = new Variant((Boolean)(src as Boolean?)); }
                if (src is DateTime?) { val = new Variant((DateTime)(src as DateTime?)); }
                if (src is UInt16?) { val = new Variant((UInt16)(src as UInt16?)); }
                if (src is UInt64?) { val = new Variant((UInt64)(src as UInt64?)); }
                if (src is UInt32?) { val = new Variant((UInt32)(src as UInt32?)); }
                // Written with status Good and the source's existing SourceTimestamp.
                this.SetValue(sourcevalueDTSource, val, sourcevalueDTSource.SourceTimestamp);
            }
            //c'est une property
            if (sourcevalueDTSource.Index == 0)
            {
                // Index 0 marks a source that belongs to the equipment as a whole.
                this.Properties.Add(sourcevalueDTSource);
            }//c'est une voie
            else
            {
                // Sources that share an Index are grouped together. The first one seen names the
                // new channel, which is typed Numeric.
                Channel cha = this.Channels.FirstOrDefault(c => c.Index == sourcevalueDTSource.Index);
                if (cha == null)
                {
                    cha = new Channel() {
                        Index = sourcevalueDTSource.Index,
                        ChannelType = EnumChannelType.Numeric,
                        Name = sourcevalueDTSource.NodeName,
                        Properties = new List<ValueDataSource>()
                    };
                    this.Channels.Add(cha);
                }
                cha.Properties.Add(sourcevalueDTSource);
            }
        }
        /// <summary>
        /// Processes sources in list order. Nothing checks for duplicates, so passing the same
        /// source twice files it twice.
        /// </summary>
        public void SetDataSource(List<ValueDataSource> Sources)
        {
            foreach (ValueDataSource sourcevalueDTSource in Sources)
            {
                this.SetDataSource(sourcevalueDTSource);
            }
        }
        public void SetValue(ValueDataSource Source, Variant value, DateTime SourceTimeStamp)
        {            
            Source.Write(value, StatusCodes.Good, SourceTimeStamp);
        }
        /// <summary>
        /// Writes only to the first equipment-level source with that node name. Channel sources are
        /// not searched, and an unknown name does nothing.
        /// </summary>
        public void SetValue(string ValueName, Variant value, DateTime SourceTimeStamp)
        {
            if (Properties.Any(p => p.NodeName == ValueName))
            {
                Properties.First(p => p.NodeName == ValueName).Write(value, StatusCodes.Good, SourceTimeStamp);
            }
        }
        //adresse de l'appareil sur le réseau:
        //type CMR:   num_site/num_Ident1e1/num_Ident2e2
        public int SiteNumber
        {
            get
            {
                // A null or empty address gives 0. Otherwise the first segment is parsed:
                // "12/345/6" gives 12, and a non-integer segment gives 0 because TryParse leaves
                // 0.
                if (string.IsNullOrEmpty(this.General_Address)){return 0;}                
                var tempVal = 0;
                Int32.TryParse(this.General_Address.Split('/')[0], out tempVal);
                return tempVal;
            }
        }
        public int CodeIdentification1
        {
            get
            {
                if (string.IsNullOrEmpty(this.General_Address)) { return 0; }
                var tempVal = 0;
                // Reads the second segment, so "12/345/6" gives 345.
                Int32.TryParse(this.General_Address.Split('/')[1], out tempVal);
                return tempVal;
            }
        }
        public int CodeIdentification2
        {
            get
            {
                if (string.IsNullOrEmpty(this.General_Address)) { return 0; }
                var tempVal = 0;
                // Reads the third segment, so "12/345/6" gives 6.
                Int32.TryParse(this.General_Address.Split('/')[2], out tempVal);
                return tempVal;
            }
        }
        public string General_Type { get; set; }

        public string Name { get; set; }
        #endregion
    }

    public class TimePeriod
    {
        public int Index { get; set; }
    }

    public class UniversalPeriod
    {
        public int Index { get; set; }
    }


    public class Channel
    {
        /// <summary>
        /// Ensures Properties is never null for a channel built with this constructor.
        /// </summary>
        public Channel()
        {
            Properties = new List<ValueDataSource>();
        }

        public int Index { get; set; }
        public string Name { get; set; }
        public bool ReadOnly { get; set; }
        public bool Archiving { get; set; }
        public EnumChannelType ChannelType { get; set; }
        public List<ValueDataSource> Properties { get; set; }
    }
}
