/*
 * Station store contract keyed by an integer station id rather than a string address, with the add
 * operations inherited from IOpcEquipmentManagerBase plus lookups and removals by channel, name or
 * time period.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager.Interface
{
	public interface IOpcEquipmentByAddressManager : IOpcEquipmentManagerBase
	{
		ValueDataSource GetDataSourceFromAddress(int idStation, string propertyName, int idChannel);
		ValueDataSource GetPeriodDataSourceFromAddress(int idStation, int idChannel, string propertyName, string nodeName);
		ValueDataSource GetSpecificNodeWithNameAndIndexFromAddress(int idStation, string name, int index);
		void RemoveDataSourceFromAddressAndName(int idStation, string name);
		void RemoveDataSourceFromAddressAndChannel(int idStation, string name, int channel);
		void RemoveDataSourceFromAddressAndTimePeriod(int idStation, string equipmentName, int indexPeriod);
	}
}
