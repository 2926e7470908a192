/*
 * Holds the live values of OPC UA variables fed by acquisition stations and answers the server's
 * read, write and subscription calls on them. The abstract base keeps station identity, status,
 * two timestamps, an array of monitored-item subscriptions and a lazily created thread-safe queue
 * of historical values. Each subclass adds a nullable value of one type. Station input arrives
 * through SetValue, which converts or rejects the object and sets status and timestamps; Write
 * stores a client Variant with the caller's status; Read packs value, status and timestamps into a
 * DataValue, answering BadNoDataAvailable while the value is null. A static switch makes
 * consecutive good updates alternate between Good and GoodMoreData, and small holder types for
 * monitored items, queued samples and endpoint settings complete the code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaServer;
using Galdabex.Lansario.Framework.Common.Queue;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Represents a variable in an address space.
    /// </summary>
    public abstract class ValueDataSource : Node
    {
        //---------------------
        // Acquisition station data
        //---------------------

        /// <summary>
        /// Default constructor
        /// </summary>
        protected ValueDataSource()
        {
        }

        /// <summary>
        /// Grants the data source object to behavior exercized by the standard services on a variable.
        /// </summary>
        public object Lock
        {
            get
            {
                // Returns the instance itself, so locking on Lock and locking on the data source
                // object take the same monitor.
                return this;
            }
        }
        /// <summary>
        /// Shared by every data source of every subclass. While true, a good SetValue turns a Good
        /// status into GoodMoreData and any other status into Good, so consecutive good updates
        /// alternate: Bad, then Good, GoodMoreData, Good, GoodMoreData. While false, every good
        /// update sets plain Good.
        /// </summary>
        public static bool SendGoodMoreData = true;

        /// <summary>
        /// Channel number; ToMessage prints it as the channel id.
        /// </summary>
        public int Index;
        public string SerialNumber;
        /// <summary>
        /// Station number printed by ToMessage.
        /// </summary>
        public int IdStation;
        public string StationAddress;
        public string StationName;

        public string uid;

        public string NodeName = "";
        public string VariableName = "";
        /// <summary>
        /// Status returned by Read together with the value. SetValue and Write overwrite it, and
        /// the good-value branch of SetValue reads it first to choose between Good and
        /// GoodMoreData.
        /// </summary>
        public StatusCode Status;
        public bool SemanticsHaveChanged;
        /// <summary>
        /// Stays null until the first EnqueueHistoricalValue, so DequeueHistoricalValue,
        /// ConstainsHistoricalValue and ToMessage each treat null as an empty queue.
        /// </summary>
        QueueThreadSafe<HistoricalValue> historicalValueQueue;
        public DateTime SourceTimestamp;
        public DateTime ServerTimestamp;
        public TypeInfo TypeInfo;
        public byte AccessLevel;
        /// <summary>
        /// StartMonitoring and StopMonitoring replace this array rather than resizing it, and keep
        /// it either null or non-empty: removing the last item sets null, not a zero-length array.
        /// Entries are class instances, so a change made through one array is seen by every holder
        /// of the same entry.
        /// </summary>
        public DataSourceMonitoredItem[] MonitoredItems;
        public int[] TriggersValueChange;
        public int[] TriggeredByValueChange;

        /// <summary>
        /// Sets the value in the data source.
        /// </summary>
        /// <param name="NewValue">The NewValue.</param>
        /// <param name="TimeStamp">The TimeStamp</param>
        public virtual void SetValue(object NewValue, DateTime TimeStamp)
        {
        }

        /// <summary>
        /// True for a boxed integer or floating-point number.
        /// </summary>
        protected static bool IsNumber(object value)
        {
            // Type codes from SByte to Decimal are contiguous and cover the eight integer types
            // plus Single, Double and Decimal. Boolean and Char lie below the range and DateTime
            // and String above it, so they are rejected. A null value short-circuits to false
            // before GetType is called.
            return value != null && Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal;
        }

        /// <summary>
        /// Read data from the data source object.
        /// </summary>
        /// <returns>the DataValue.</returns>
        public virtual DataValue Read()
        {
            // Base answer for a variable whose subclass does not override Read; every typed
            // subclass here replaces it.
            return new DataValue(StatusCodes.BadNotReadable);
        }

        /// <summary>
        /// Write data to the data source object.
        /// </summary>
        /// <param name="value">the Value.</param>
        /// <param name="status">the Status.</param>
        /// <param name="timestamp">the Timestamp.</param>
        /// <returns>the StatusCode.</returns>
        public virtual StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // Base refusal; every typed subclass here overrides Write and accepts whatever its
            // Variant conversion produces.
            return StatusCodes.BadNotWritable;
        }
        public bool ItemAlreadyMonitored(string itemId, string clientName, string sessionId)
        {
            // With no subscriptions, nothing can match.
            if (MonitoredItems == null)
                return false;
            // A match needs all three: client name, session id and the node id compared through
            // its string form. The same node watched from another session or by another client
            // counts as not monitored.
            return MonitoredItems.Any(mi => (mi.ClientName == clientName) && (mi.ItemHandle.NodeId.ToString() == itemId) && (mi.SessionId == sessionId));
        }
        public void EnqueueHistoricalValue(HistoricalValue value)
        {
            // The queue is created on first use; before that the variable holds no history.
            if (historicalValueQueue == null)
                historicalValueQueue = new QueueThreadSafe<HistoricalValue>();
            historicalValueQueue.Enqueue(value);
        }
        public HistoricalValue DequeueHistoricalValue()
        {
            if (historicalValueQueue != null)
                return historicalValueQueue.Dequeue();
            // Returned when no value was ever enqueued, because the queue does not exist yet.
            return null;
        }
        public bool ConstainsHistoricalValue()
        {
            // False both before the queue exists and once it has been drained.
            return (historicalValueQueue != null) && (historicalValueQueue.Count > 0);
        }
        public virtual void StartMonitoring(string clientName, MonitoredItemHandle itemHandle, string indexRange,
            QualifiedName dataEncoding, MonitoringMode monitoringMode, DataChangeEventHandler callback, string sessionId)
        {
            // No duplicate check is made here, so calling twice for one item adds two entries;
            // ItemAlreadyMonitored is the test to run first.
            DataSourceMonitoredItem item = new DataSourceMonitoredItem { ClientName = clientName, ItemHandle = itemHandle,IndexRange = indexRange,DataEncoding=dataEncoding, MonitoringMode = monitoringMode, Callback = callback, SessionId = sessionId };
            DataSourceMonitoredItem[] itemsCollection = null;
            if(MonitoredItems == null)
            {
                itemsCollection = new DataSourceMonitoredItem[1];
            }
            else
            {
                // Copy into a new array one longer, put the new item last, then swap the field in
                // one assignment, so code holding the previous array still sees its old contents
                // unchanged. Example: two items give a new array of three with the new item at
                // index 2.
                itemsCollection = new DataSourceMonitoredItem[MonitoredItems.Length + 1];
                MonitoredItems.CopyTo(itemsCollection, 0);
            }
            itemsCollection[itemsCollection.Length - 1] = item;
            MonitoredItems = itemsCollection;
        }
        public virtual void SetMonitoringMode(uint monitoredItemId, MonitoringMode monitoringMode)
        {
            if (MonitoredItems != null)
            {
                for (int i = 0; i < MonitoredItems.Length; i++)
                {
                    // Matches on the monitored item id rather than on the node id used by
                    // ItemAlreadyMonitored. Only the first match changes, and an unknown id is
                    // ignored.
                    if (MonitoredItems[i].ItemHandle.MonitoredItemId == monitoredItemId)
                    {
                        // The entry is a class instance, so the mode changes on the object shared
                        // with any older copy of the array.
                        MonitoredItems[i].MonitoringMode = monitoringMode;
                        break;
                    }
                }
            }
        }
        public virtual void StopMonitoring(uint monitoredItemId)
        {
            if (MonitoredItems != null)
            {
                for (int i = 0; i < MonitoredItems.Length; i++)
                {
                    // Only the first entry with this id is removed; an unknown id leaves the array
                    // as it was.
                    if (MonitoredItems[i].ItemHandle.MonitoredItemId == monitoredItemId)
                    {
                        DataSourceMonitoredItem[] itemsCollection = null;
                        // Removing the only entry leaves itemsCollection null, so the field goes
                        // back to null rather than to an empty array.
                        if (MonitoredItems.Length > 1)
                        {
                            itemsCollection = new DataSourceMonitoredItem[MonitoredItems.Length - 1];
                            // Copy the entries before the match; skipped when the match is first.
                            if (i > 0)
                                Array.Copy(MonitoredItems, 0, itemsCollection, 0, i);
                            // Copy the entries after the match down by one; skipped when the match
                            // is last. Example: with length 4 and i = 1, one entry is copied
                            // first, then itemsCollection.Length - i = 3 - 1 = 2 entries move from
                            // indexes 2 and 3 into positions 1 and 2.
                            if (i < (MonitoredItems.Length - 1))
                                Array.Copy(MonitoredItems, (i + 1), itemsCollection, i, itemsCollection.Length - i);
                        }
                        // Replace the field in one assignment, as StartMonitoring does.
                        MonitoredItems = itemsCollection;
                        break;
                    }
                }
            }
        }
        

        /// <summary>
        /// Get a string decription of the variable content
        /// </summary>
        /// <returns></returns>
        public string ToMessage()
        {
            // The element count is 0 while the history queue has not been created yet.
            return string.Format(@" Time-stamped value Station id {0} Channel Id {1} EltCount {2}",IdStation,Index,historicalValueQueue == null ? 0 : historicalValueQueue.Count);
        }
    }

    /// <summary>
    /// A integer data source object.
    /// </summary>
    public class IntDataSource : ValueDataSource
    {
        /// <summary>
        /// Leaves InternalValue null, so Read answers BadNoDataAvailable until a value arrives.
        /// </summary>
        public IntDataSource() { }

        /// <summary>
        /// Sets only the value; status and timestamps keep their defaults until SetValue or Write
        /// runs.
        /// </summary>
        public IntDataSource(int DefaultValue)
        {
            InternalValue = DefaultValue;
        }

        public int? InternalValue;

        /// <summary>
        /// Read data from the data source object.
        /// </summary>
        /// <returns>the DataValue.</returns>
        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;
                    // When no value exists, this Read also stamps the object's own timestamps with
                    // the current time, so every read of an empty int variable moves both of them.
                    // The other subclasses leave their timestamps as they were.
                    this.SourceTimestamp = DateTime.UtcNow;
                    this.ServerTimestamp = DateTime.UtcNow;
                }
                else
                {
                    // A non-null value goes out with the stored status, so after SetValue(null)
                    // Read returns 0 together with BadNoDataAvailable.
                    oValue.WrappedValue = new Variant(InternalValue.Value);
                    oValue.StatusCode = this.Status;
                }
                oValue.SourceTimestamp = this.SourceTimestamp;
                oValue.ServerTimestamp = this.ServerTimestamp;
            }
            catch
            {
                // Any exception while building the answer is reported as BadConfigurationError
                // instead of reaching the caller.
                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }

        /// <summary>
        /// Write data to the data source object.
        /// </summary>
        /// <param name="value">the Value.</param>
        /// <param name="status">the Status.</param>
        /// <param name="timestamp">the Timestamp.</param>
        /// <returns>the StatusCode.</returns>
        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // The Variant is converted to int as is. The caller's status is stored and returned
            // unchanged, so a client write can pair a value with a bad status. The source time
            // comes from the caller and the server time is now.
            this.InternalValue = value.ToInt32();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            // A null input stores 0 with BadNoDataAvailable and the fixed fallback server
            // timestamp, then falls through. Null is not an int, so the code below only sets the
            // source timestamp.
            if (NewValue == null)
            {
                InternalValue = 0;
                Status = StatusCodes.BadNoDataAvailable;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }
            // Only a boxed int is accepted. Any other type, for example a boxed long, leaves the
            // value and status as they were but still moves the source timestamp. A good value
            // updates Status as the other types do.
            int? val = NewValue as int?;
            if (val.HasValue)
            {
                InternalValue = val.Value;
                if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
                {
                    Status = StatusCodes.GoodMoreData;
                }
                else
                {
                    this.Status = StatusCodes.Good;
                }
                this.ServerTimestamp = DateTime.UtcNow;
            }
            // Also runs after the null branch, so a null input takes the caller's time as its
            // source timestamp.
            this.SourceTimestamp = TimeStamp;
        }
    }

    /// <summary>
    /// Holds a 16-bit unsigned value. Unlike the int and double sources, SetValue goes through
    /// Convert, so strings and other numeric types are accepted, and anything that fails to convert
    /// resets the value.
    /// </summary>
    public class UInt16DataSource : ValueDataSource
    {
        /// <summary>
        /// Without a value, both timestamps start at the fixed fallback time.
        /// </summary>
        public UInt16DataSource()
        {
            this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
            this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);

        }
        /// <summary>
        /// Status is not set here, so Read returns the value with the default status until SetValue
        /// or Write runs.
        /// </summary>
        public UInt16DataSource(UInt16 DefaultValue)
        {
            InternalValue = DefaultValue;
            this.SourceTimestamp = DateTime.UtcNow;
            this.ServerTimestamp = DateTime.UtcNow;

        }

        public UInt16? InternalValue;

        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    oValue.Value = null;
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;

                }
                else
                {
                    oValue.Value = new Variant(InternalValue.Value);
                    oValue.WrappedValue = new Variant(InternalValue.Value);
                    oValue.StatusCode = this.Status;
                }
                oValue.SourceTimestamp = this.SourceTimestamp;
                oValue.ServerTimestamp = this.ServerTimestamp;
            }
            catch
            {
                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }
        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // The Variant does the conversion to UInt16; the caller's status is stored and
            // returned.
            this.InternalValue = value.ToUInt16();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            try
            {
                // Convert accepts any IConvertible: 3.6 becomes 4, 2.5 becomes 2 (round half to
                // even), the string "12" becomes 12, and null becomes 0 and is stored as a good
                // value. Values outside 0 to 65535, such as -1 or 70000, and text that does not
                // parse all throw and reach the catch.
                UInt16 val = Convert.ToUInt16(NewValue);
                InternalValue = val;

                if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
                {
                    Status = StatusCodes.GoodMoreData;
                }
                else
                {
                    this.Status = StatusCodes.Good;
                }
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = DateTime.UtcNow;
            }
            catch
            {
                // A failed conversion stores 0 with BadNoDataAvailable and the fixed fallback
                // server time, while the source time still comes from the caller.
                InternalValue = 0;
                Status = StatusCodes.BadNoDataAvailable;
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }
        }
    }


    /// <summary>
    /// Same pattern as the 16-bit source, holding a 64-bit unsigned value.
    /// </summary>
    public class UInt64DataSource : ValueDataSource
    {
        public UInt64DataSource()
        {
            this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
            this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);

        }
        public UInt64DataSource(UInt64 DefaultValue)
        {
            InternalValue = DefaultValue;
            this.SourceTimestamp = DateTime.UtcNow;
            this.ServerTimestamp = DateTime.UtcNow;
        }

        public UInt64? InternalValue;

        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    oValue.Value = null;
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;

                }
                else
                {
                    oValue.Value = new Variant(InternalValue.Value);
                    oValue.WrappedValue = new Variant(InternalValue.Value);
                    oValue.StatusCode = this.Status;
                }
                oValue.SourceTimestamp = this.SourceTimestamp;
                oValue.ServerTimestamp = this.ServerTimestamp;
            }
            catch
            {
                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }
        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            this.InternalValue = value.ToUInt64();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            try
            {
                // Negative numbers such as -1 throw OverflowException here and fall to the catch.
                // A double like 7.5 rounds to 8 (half to even), and null converts to 0 and is
                // stored as good.
                UInt64 val = Convert.ToUInt64(NewValue);
                InternalValue = val;

                if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
                {
                    Status = StatusCodes.GoodMoreData;
                }
                else
                {
                    this.Status = StatusCodes.Good;
                }
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = DateTime.UtcNow;
            }
            catch
            {
                // Same reset as the 16-bit source: 0, BadNoDataAvailable and the fixed fallback
                // server time.
                InternalValue = 0;
                Status = StatusCodes.BadNoDataAvailable;
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// A double data source object.
    /// </summary>
    public class NumericalDataSource : ValueDataSource
    {
        /// <summary>
        /// Starts with no value and the fixed fallback timestamps; status keeps its default.
        /// </summary>
        public NumericalDataSource()
        {
            this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
            this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
        }
        public NumericalDataSource(double DefaultValue)
        {
            InternalValue = DefaultValue;
            this.SourceTimestamp = DateTime.UtcNow;
            this.ServerTimestamp = DateTime.UtcNow;
        }
        public double? InternalValue;

        /// <summary>
        /// Read data from the data source object.
        /// </summary>
        /// <returns>the DataValue.</returns>
        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    oValue.Value = null;
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;
                    
                }
                else
                {
                    oValue.Value = new Variant(InternalValue.Value);
                    oValue.WrappedValue = new Variant(InternalValue.Value);
                    oValue.StatusCode = this.Status;
                }
                oValue.SourceTimestamp = this.SourceTimestamp;
                oValue.ServerTimestamp = this.ServerTimestamp;
            }
            catch
            {
                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }

        /// <summary>
        /// Write data to the data source object.
        /// </summary>
        /// <param name="value">the Value.</param>
        /// <param name="status">the Status.</param>
        /// <param name="timestamp">the Timestamp.</param>
        /// <returns>the StatusCode.</returns>
        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // The Variant is converted to double; the caller's status is stored and returned.
            this.InternalValue = value.ToDouble();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            // Null stores 0 with BadNoDataAvailable and the fallback server time. IsNumber(null)
            // is false, so the rest of the method only moves the source timestamp.
            if (NewValue == null)
            {
                InternalValue = 0;
                Status = StatusCodes.BadNoDataAvailable;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }
            // Any boxed number is accepted (a station may give an int or a float); other types
            // leave the value and status unchanged and only the source timestamp moves.
            double? val = IsNumber(NewValue) ? Convert.ToDouble(NewValue) : (double?)null;
            // Example: a boxed long 7 becomes 7.0 and a decimal 2.5m becomes 2.5, while the string
            // "7" is ignored.
            if (val.HasValue)
            {
                InternalValue = val.Value;
                if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
                {
                    Status = StatusCodes.GoodMoreData;
                }
                else
                {
                    this.Status = StatusCodes.Good;
                }
                this.ServerTimestamp = DateTime.UtcNow;

            }
            this.SourceTimestamp = TimeStamp;
        }
    }

    /// <summary>
    /// A logical data source object.
    /// </summary>
    public class LogicalDataSource : ValueDataSource
    {
        /// <summary>
        /// Starts with no value, Bad status and the fixed fallback timestamps.
        /// </summary>
        public LogicalDataSource()
        {
            this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
            this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            this.Status = StatusCodes.Bad;

        }
        /// <summary>
        /// A non-null default sets the value and the current timestamps but leaves the status at
        /// its default. Null gives the same state as the parameterless constructor.
        /// </summary>
        public LogicalDataSource(bool? DefaultValue)
        {
            if (DefaultValue != null)
            {
                InternalValue = DefaultValue.Value;
                this.SourceTimestamp = DateTime.UtcNow;
                this.ServerTimestamp = DateTime.UtcNow;


            }

            else
            {
                this.InternalValue = null;

                this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
                this.Status = StatusCodes.Bad;
            }
        }

        public bool? InternalValue;

        /// <summary>
        /// Read data from the data source object.
        /// </summary>
        /// <returns>the DataValue.</returns>
        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;
                    

                }
                else
                {
                    oValue.Value = new Variant(InternalValue.Value);
                    oValue.WrappedValue = new Variant(InternalValue.Value);
                    oValue.StatusCode = this.Status;
                }
                oValue.ServerTimestamp = this.ServerTimestamp;
                oValue.SourceTimestamp = this.SourceTimestamp;
            }
            catch
            {
                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }
        /// <summary>
        /// Write data to the data source object.
        /// </summary>
        /// <param name="value">the Value.</param>
        /// <param name="status">the Status.</param>
        /// <param name="timestamp">the Timestamp.</param>
        /// <returns>the StatusCode.</returns>
        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // The Variant is converted to bool; the caller's status is stored and returned.
            this.InternalValue = value.ToBoolean();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            // Null stores false with BadNoDataAvailable and updates the timestamps. Neither test
            // below then yields a value, so nothing else changes.
            if (NewValue == null)
            {
                InternalValue = false;
                Status = StatusCodes.BadNoDataAvailable;
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }
            // A boxed bool, or a number (0 is false), is accepted. Any other type leaves the
            // value, status and timestamps untouched.
            bool? val = IsNumber(NewValue) ? Convert.ToBoolean(NewValue) : NewValue as bool?;
            // Convert.ToBoolean gives true for any non-zero number, such as 2 or -0.5, and false
            // only for zero.
            if (val.HasValue)
            {
                InternalValue = val.Value;
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = DateTime.UtcNow;
                if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
                {
                    Status = StatusCodes.GoodMoreData;
                }
                else
                {
                    this.Status = StatusCodes.Good;
                }
            }
        }
    }

    /// <summary>
    /// A string data source object.
    /// </summary>
    public class StringDataSource : ValueDataSource
    {

        /// <summary>
        /// InternalValue starts as the empty string from its initializer, not null. Read therefore
        /// returns an empty string with Bad status rather than BadNoDataAvailable.
        /// </summary>
        public StringDataSource()
        {
            this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
            this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            this.Status = StatusCodes.Bad;
        }
        public StringDataSource(string DefaultValue)
        {
            // A null or empty default leaves the empty-string initializer in place, with Bad
            // status and fallback timestamps. A non-empty default sets the value and current
            // timestamps but not the status.
            if ((DefaultValue != null) && (DefaultValue != ""))
            {
                InternalValue = DefaultValue;
                this.SourceTimestamp = DateTime.UtcNow;
                this.ServerTimestamp = DateTime.UtcNow;

            }

            else
            {
                this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
                this.Status = StatusCodes.Bad;
            }
        }


        /// <summary>
        /// SetValue and the constructors never store null here, so Read's BadNoDataAvailable branch
        /// is reached only when the field is set to null directly.
        /// </summary>
        public string InternalValue = "";
        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;
                    

                }
                else
                {
                    oValue.Value = new Variant(InternalValue);
                    oValue.WrappedValue = new Variant(InternalValue);

                    oValue.StatusCode = this.Status;

                }
                oValue.SourceTimestamp = this.SourceTimestamp;
                oValue.ServerTimestamp = this.ServerTimestamp;
            }
            catch
            {
                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }

        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // Variant.ToString supplies the text; the caller's status is stored and returned.
            this.InternalValue = value.ToString();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            // Null clears the value to the empty string, sets BadNoDataAvailable and resets both
            // timestamps to the fallback time, ignoring the caller's timestamp. It then returns
            // before the good-status logic.
            if (NewValue == null)
            {
                InternalValue = "";
                this.Status = StatusCodes.BadNoDataAvailable;

                this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0); ;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);

                return;
            }

            // Any other object is accepted through its ToString, so the int 42 is stored as "42";
            // no input type is rejected.
            this.InternalValue = NewValue.ToString();
            this.SourceTimestamp = TimeStamp;
            this.ServerTimestamp = DateTime.UtcNow;
            if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
            {
                Status = StatusCodes.GoodMoreData;
            }
            else
            {
                this.Status = StatusCodes.Good;
            }

        }
    }

    /// <summary>
    /// A datetime data source object.
    /// </summary>
    public class DateTimeDataSource : ValueDataSource
    {
        /// <summary>
        /// Starts with no value, Bad status and the fallback timestamps.
        /// </summary>
        public DateTimeDataSource()
        {
            this.Status = StatusCodes.Bad;
            this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
        }
        /// <summary>
        /// Unlike the other typed constructors, a non-null default also sets Good status. Null sets
        /// BadNoDataAvailable.
        /// </summary>
        public DateTimeDataSource(DateTime? DefaultValue)
        {
            if (DefaultValue != null)
            {
                InternalValue = DefaultValue;
                this.Status = StatusCodes.Good;
                this.SourceTimestamp = DateTime.UtcNow;
                this.ServerTimestamp = DateTime.UtcNow;
            }
            else
            {
                this.Status = StatusCodes.BadNoDataAvailable;
                this.SourceTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }
        }

        public DateTime? InternalValue;
        public override DataValue Read()
        {
            DataValue oValue = new DataValue();
            try
            {
                if (InternalValue == null)
                {
                    // Without a value, the fixed fallback time is still placed in Value, paired
                    // with BadNoDataAvailable, so the client receives a date value marked bad
                    // rather than an empty one.
                    oValue.Value = new DateTime(2000, 1, 1, 0, 0, 0);
                    oValue.StatusCode = StatusCodes.BadNoDataAvailable;
                }
                else
                {
                    oValue.Value = new Variant(InternalValue.Value);
                    oValue.WrappedValue = new Variant(InternalValue.Value);
                    oValue.StatusCode = this.Status;
                }
                oValue.SourceTimestamp = this.SourceTimestamp;
                oValue.ServerTimestamp = this.ServerTimestamp;
            }
            catch
            {

                oValue.StatusCode = StatusCodes.BadConfigurationError;
            }
            return oValue;
        }

        public override StatusCode Write(Variant value, StatusCode status, DateTime timestamp)
        {
            // The Variant is converted to DateTime; the caller's status is stored and returned.
            this.InternalValue = value.ToDateTime();
            this.SourceTimestamp = timestamp;
            this.ServerTimestamp = DateTime.UtcNow;
            this.Status = status;
            return status;
        }

        public override void SetValue(object NewValue, DateTime TimeStamp)
        {
            // Null clears the value to null, where the other sources store a zero, false or empty
            // value, so Read takes its no-data branch.
            if (NewValue == null)
            {
                InternalValue = null;
                Status = StatusCodes.BadNoDataAvailable;
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
            }

            // Only a boxed DateTime is accepted. A date given as a string or a number is ignored
            // and, unlike in the int and double sources, leaves the timestamps untouched as well.
            DateTime? val = NewValue as DateTime?;
            if (val.HasValue)
            {
                InternalValue = val.Value;
                this.SourceTimestamp = TimeStamp;
                this.ServerTimestamp = DateTime.UtcNow;
                if (ValueDataSource.SendGoodMoreData && Status == StatusCodes.Good)
                {
                    Status = StatusCodes.GoodMoreData;
                }
                else
                {
                    this.Status = StatusCodes.Good;
                }
            }
        }
    }

    ////---------------------------
    // OPC UA Server engine classes definition.
    //-------------------------------

    /// <summary>
    /// A monitored item on a data source object.
    /// </summary>
    public class DataSourceMonitoredItem
    {
        /// <summary>
        /// Client and session identify the subscriber for ItemAlreadyMonitored. ItemHandle supplies
        /// the node id for that check and the monitored item id for SetMonitoringMode and
        /// StopMonitoring.
        /// </summary>
        public string ClientName;
        public string SessionId;
        public MonitoredItemHandle ItemHandle;
        public string IndexRange;
        public QualifiedName DataEncoding;
        /// <summary>
        /// Changed in place by SetMonitoringMode.
        /// </summary>
        public MonitoringMode MonitoringMode;
        public DataChangeEventHandler Callback;
    }
    /// <summary>
    /// One timestamped sample queued on a ValueDataSource through EnqueueHistoricalValue. It
    /// carries address, equipment, serial number and channel fields alongside the raw value and its
    /// time.
    /// </summary>
    public class HistoricalValue
    {
        public static DataValue ToDataValue(HistoricalValue source)
        {
            // The sample's own time becomes the source timestamp and the moment of conversion
            // becomes the server timestamp; the status is left at DataValue's default. A null
            // source throws NullReferenceException on the first property read.
            return new DataValue
            {
                Value = source.HValue,
                SourceTimestamp = source.TimeStamp,
                ServerTimestamp = DateTime.UtcNow,
            };
        }
        public string Adress { get; set; }
        public string EquipmentName { get; set; }
        public string SerialNumber { get; set; }
        public int IdChannel { get; set; }
        /// <summary>
        /// The raw object as received; ToDataValue places it in DataValue.Value.
        /// </summary>
        public object HValue { get; set; }
        public DateTime TimeStamp { get; set; }
    }
    /// <summary>
    /// Plain holder of one identity token kind.
    /// </summary>
    public sealed class OpcUserIdentityToken
    {
        public EnumOpcIdentityToken UserEntityToken { get; set; }
    }
    /// <summary>
    /// Plain holder pairing a message security mode and a security policy with an integer transport
    /// profile.
    /// </summary>
    public sealed class OpcEndPoint
    {
        public EnumOpcSecurityMode MessageSecurityMode { get; set; }
        public EnumOpcSecurityPolicy SecurityPolicy { get; set; }

        public int TransportProfile { get; set; }
    }
}
