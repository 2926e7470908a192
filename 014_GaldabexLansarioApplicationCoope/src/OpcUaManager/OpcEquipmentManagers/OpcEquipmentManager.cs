/*
 * Keeps an in-memory list of stations behind one lock, each station holding the value data sources
 * registered for it. A station must first be registered by CreateNewEntry, keyed by equipment
 * name; the add methods find it by that name and silently drop data sources for an unregistered
 * station. Lookups find a station by serial number or address, taking the first match, and then a
 * data source by channel index with a variable or node name; they return null when either is
 * missing. Removals find the station the same way and delete its data sources that match a station
 * name and index. RemoveMonitoredItemsForClient strips one session's monitored items from every
 * data source.
 */
using System.Collections.Generic;
using System.Linq;

using Galdabex.Lansario.Application.Cooperate.OpcUaManager.Interface;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager.OpcEquipmentManagers
{
	/// <summary>
	/// One registered station: its identifying keys and the data sources added to it. Only the
	/// constructor assigns the list; the manager changes its contents.
	/// </summary>
	public class OpcValueDataSource //NOSONAR
	{
		public List<ValueDataSource> DataSources { get; private set; }
		public string SerialNumber;		
		public int IdStation;
		public string StationAddress;
		public string StationName;

		public OpcValueDataSource(string stationName, string serialNumber, string stationAddress, int idStation)
		{
			StationName = stationName;	
			StationAddress = stationAddress;
			SerialNumber = serialNumber;			
			IdStation = idStation;
			DataSources = new List<ValueDataSource>();
		}
	}

	public class OpcEquipmentManager : IOpcEquipmentManager //NOSONAR
	{		
		/// <summary>
		/// Registered stations in CreateNewEntry order; every lookup takes the first match, so this
		/// order settles ties.
		/// </summary>
		List<OpcValueDataSource> opcValueDataSourceList = new List<OpcValueDataSource>();

		/// <summary>
		/// Guards opcValueDataSourceList and every station's DataSources list; each public method
		/// holds it for its whole body.
		/// </summary>
		private object locker = new object();

		/// <summary>
		/// Exposes the stored list itself rather than a copy; access through this property does not
		/// take locker.
		/// </summary>
		public List<OpcValueDataSource> OpcValueDataSourceList
		{
			get
			{
				return opcValueDataSourceList;
			}
		}

		/// <summary>
		/// Adds a batch to the station whose name equals equipment.Name; nothing happens if
		/// CreateNewEntry has not registered that name.
		/// </summary>
		public void AddDataSourceList(List<ValueDataSource> values, OpcEquipment equipment)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(opcVds => opcVds.StationName == equipment.Name);
				if (ieq != null)
				{
					// An empty station takes the whole batch at once without the duplicate check,
					// so duplicates within the batch are kept.
					if (ieq.DataSources.Count == 0)
						ieq.DataSources.AddRange(values);
					else
						foreach (ValueDataSource dataSource in values)
						{
							// Otherwise an item is added only if no stored data source has the
							// same Index, NodeName and VariableName, which includes items added
							// earlier from this batch; e.g. a second (3, "A", "Value") is skipped
							// while (4, "A", "Value") is added.
							if (!ieq.DataSources.Any(o => (o.Index == dataSource.Index) && (o.NodeName == dataSource.NodeName) && (o.VariableName == dataSource.VariableName)))
							{
								ieq.DataSources.Add(dataSource);
							}
						}
				}
			}
		}

		public void AddNewDataSource(ValueDataSource dataSource)
		{
			lock (locker)
			{
				// The station is found by the data source's own StationName, so that name must
				// equal the equipment name given to CreateNewEntry.
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(opcVds => opcVds.StationName == dataSource.StationName);

				if ((ieq != null) && (!ieq.DataSources.Any(o => (o.Index == dataSource.Index) && (o.NodeName == dataSource.NodeName) && (o.VariableName == dataSource.VariableName))))
					ieq.DataSources.Add(dataSource);
			}
		}
		
		/// <summary>
		/// Registration is idempotent per name: a later call with an existing name keeps the first
		/// entry with its serial number, address and id.
		/// </summary>
		public void CreateNewEntry(OpcEquipment equipment)
		{
			lock (locker)
			{
				if (!opcValueDataSourceList.Any(o => o.StationName == equipment.Name))
				{
					// The equipment's SiteNumber is stored as IdStation.
					OpcValueDataSource opcValueDataSource = new OpcValueDataSource(equipment.Name, equipment.General_SerialNumber, equipment.General_Address, equipment.SiteNumber);					
					opcValueDataSourceList.Add(opcValueDataSource);
				}
			}
		}

		/// <summary>
		/// Matches on Index and VariableName but not NodeName, so among nodes of one station that
		/// share both, the first one added is returned.
		/// </summary>
		public ValueDataSource GetDataSourcesFromSerialNumber(string serialNumber, string propertyName, int idChannel)
		{
			lock (locker)
			{
				// Serial numbers are compared exactly; if several stations share one, only the
				// first registered is searched.
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.SerialNumber == serialNumber);

				if (ieq != null)				
					return ieq.DataSources.FirstOrDefault(s => s.Index == idChannel && s.VariableName == propertyName);

				return null;
			}
		}

		public ValueDataSource GetDataSourceFromAddress(string stationAddress, string propertyName, int idChannel)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)					
					return ieq.DataSources.FirstOrDefault(s => s.Index == idChannel && s.VariableName == propertyName);

				return null;
			}
		}
		
		/// <summary>
		/// Like GetDataSourceFromAddress, but NodeName must also start with nodeName; e.g. "Ab"
		/// accepts nodes named "Ab" and "Abc", and an empty nodeName accepts every node.
		/// </summary>
		public ValueDataSource GetPeriodDataSourceFromAddress(string stationAddress, int idChannel, string propertyName, string nodeName)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)
					return ieq.DataSources.FirstOrDefault(s => (s.Index == idChannel) && (s.VariableName == propertyName) && (s.NodeName.StartsWith(nodeName)));

				return null;
			}
		}

		public ValueDataSource GetPeriodDataSourceFromSerialNumber(string serialNumber, int idChannel, string propertyName, string nodeName)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.SerialNumber == serialNumber);

				if (ieq != null)
					return ieq.DataSources.FirstOrDefault(s => (s.Index == idChannel) && (s.VariableName == propertyName) && (s.NodeName.StartsWith(nodeName)));

				return null;
			}
		}

		/// <summary>
		/// Matches NodeName exactly and ignores VariableName, unlike the other lookups.
		/// </summary>
		public ValueDataSource GetSpecificNodeWithNameAndIndexFromAddress(string stationAddress, string name, int index)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)
					return ieq.DataSources.FirstOrDefault(s => s.Index == index && s.NodeName == name);
				
				return null;
			}
		}

		/// <summary>
		/// The filter is on the data source's StationName, not on its node or variable name, so
		/// every data source of the chosen station that carries that name is removed.
		/// </summary>
		public void RemoveDataSourceFromSerialNumberAndName(string serialNumber, string name)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.SerialNumber == serialNumber);

				if (ieq != null)
					ieq.DataSources.RemoveAll(s => s.StationName == name);
			}
		}

		public void RemoveDataSourceFromAddressAndName(string stationAddress, string name)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)
					ieq.DataSources.RemoveAll(s => s.StationName == name);
			}
		}

		/// <summary>
		/// Removes every data source of the station that has that StationName and channel index,
		/// whatever its node.
		/// </summary>
		public void RemoveDataSourceFromAddressAndChannel(string stationAddress, string name, int channel)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)				
					ieq.DataSources.RemoveAll(x => x.StationName == name && x.Index == channel);
			}			
		}

		public void RemoveDataSourceFromSerialNumberAndChannel(string serialNumber, string name, int channel)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.SerialNumber == serialNumber);

				if (ieq != null)
					ieq.DataSources.RemoveAll(x => x.StationName == name && x.Index == channel);
			}
		}

		/// <summary>
		/// The period removals use the same StationName and Index filter as the channel removals,
		/// with no node test, so a period index also removes channel data sources that have the
		/// same index.
		/// </summary>
		public void RemoveDataSourceFromSerialNumberAndTimePeriod(string serialNumber, string equipmentName, int indexPeriod)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.SerialNumber == serialNumber);

				if (ieq != null)
					ieq.DataSources.RemoveAll(x => x.StationName == equipmentName && x.Index == indexPeriod);
			}
		}

		public void RemoveDataSourceFromAddressAndTimePeriod(string stationAddress, string equipmentName, int indexPeriod)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)
					ieq.DataSources.RemoveAll(x => x.StationName == equipmentName && x.Index == indexPeriod);
			}
		}

		public void RemoveDataSourceFromSerialNumberAndUniversalPeriod(string serialNumber, string equipmentName, int indexPeriod)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.SerialNumber == serialNumber);

				if (ieq != null)
					ieq.DataSources.RemoveAll(x => x.StationName == equipmentName && x.Index == indexPeriod);
			}
		}

		public void RemoveDataSourceFromAddressAndUniversalPeriod(string stationAddress, string equipmentName, int indexPeriod)
		{
			lock (locker)
			{
				OpcValueDataSource ieq = opcValueDataSourceList.FirstOrDefault(o => o.StationAddress == stationAddress);

				if (ieq != null)
					ieq.DataSources.RemoveAll(x => x.StationName == equipmentName && x.Index == indexPeriod);
			}
		}

		/// <summary>
		/// Walks every data source of every station and drops the monitored items whose SessionId
		/// equals sSessionId, rebuilding the array one removal at a time; an array left empty
		/// becomes null.
		/// </summary>
		public void RemoveMonitoredItemsForClient(string sSessionId)
		{
			lock (locker)
			{
				foreach (OpcValueDataSource eq in opcValueDataSourceList)
				{
					foreach (ValueDataSource i in eq.DataSources)
					{
						if (i.MonitoredItems != null)
						{
							// Length is read again on each pass, so the loop follows the shorter
							// array after a removal.
							for (int j = 0; j < i.MonitoredItems.Length; j++)
							{
								if (i.MonitoredItems[j].SessionId == sSessionId)
								{
									DataSourceMonitoredItem[] tmp_mi = null;
									// Copies everything except position j into an array one
									// shorter; e.g. with length 3 and j = 1, item 0 goes to slot 0
									// and item 2 goes to slot 1.
									if (i.MonitoredItems.Length > 1)
									{
										tmp_mi = new DataSourceMonitoredItem[i.MonitoredItems.Length - 1];
										if (j > 0)
											System.Array.Copy(i.MonitoredItems, 0, tmp_mi, 0, j);
										if (j < i.MonitoredItems.Length - 1)
											System.Array.Copy(i.MonitoredItems, j + 1, tmp_mi, j, tmp_mi.Length - j);
									}
									i.MonitoredItems = tmp_mi;

									// A null array means the last item was removed, so the loop
									// stops. Otherwise j-- makes the next pass recheck slot j,
									// which now holds the item that followed.
									if (i.MonitoredItems == null)
										break;
									else
										j--;
								}
							}
						}
					}
				}
			}
		}
	}
}
