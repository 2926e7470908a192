/*
 * Contract of the station store that OpcEquipmentManager implements: registering equipment and
 * adding its value data sources, then finding or removing data sources by station serial number or
 * station address, together with a channel, name or period index.
 */
using System.Collections.Generic;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager.Interface
{
	public interface IOpcEquipmentManager
	{
		void AddDataSourceList(List<ValueDataSource> values, OpcEquipment equipment);
		void AddNewDataSource(ValueDataSource dataSource);
		/// <summary>
		/// Registers a station; in OpcEquipmentManager, data sources added for an unregistered
		/// station are dropped.
		/// </summary>
		void CreateNewEntry(OpcEquipment equipment);

		ValueDataSource GetDataSourcesFromSerialNumber(string serialNumber, string propertyName, int idChannel);
		ValueDataSource GetDataSourceFromAddress(string stationAddress, string propertyName, int idChannel);
		/// <summary>
		/// The period lookups match the node name by prefix rather than exactly.
		/// </summary>
		ValueDataSource GetPeriodDataSourceFromAddress(string stationAddress, int idChannel, string propertyName, string nodeName);

		ValueDataSource GetPeriodDataSourceFromSerialNumber(string serialNumber, int idChannel, string propertyName, string nodeName);
		ValueDataSource GetSpecificNodeWithNameAndIndexFromAddress(string stationAddress, string name, int index);
		void RemoveDataSourceFromSerialNumberAndName(string serialNumber, string name);
		void RemoveDataSourceFromAddressAndName(string stationAddress, string name);
		void RemoveDataSourceFromAddressAndChannel(string stationAddress, string name, int channel);

		void RemoveDataSourceFromSerialNumberAndChannel(string serialNumber, string name, int channel);
		/// <summary>
		/// Time and universal period removals filter on station name and index only, the same way
		/// the channel removals do.
		/// </summary>
		void RemoveDataSourceFromSerialNumberAndTimePeriod(string serialNumber, string equipmentName, int indexPeriod);
		void RemoveDataSourceFromAddressAndTimePeriod(string stationAddress, string equipmentName, int indexPeriod);
		void RemoveDataSourceFromSerialNumberAndUniversalPeriod(string serialNumber, string equipmentName, int indexPeriod);
		void RemoveDataSourceFromAddressAndUniversalPeriod(string stationAddress, string equipmentName, int indexPeriod);
	}
}
