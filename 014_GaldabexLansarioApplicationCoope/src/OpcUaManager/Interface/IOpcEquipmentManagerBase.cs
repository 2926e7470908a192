/*
 * Registration and data source add operations, inherited by the contract keyed by integer station
 * id.
 */
using System.Collections.Generic;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager.Interface
{
	public interface IOpcEquipmentManagerBase
	{
		void AddDataSourceList(List<ValueDataSource> values, OpcEquipment equipment);
		void AddNewDataSource(ValueDataSource dataSource);
		void CreateNewEntry(OpcEquipment equipment);
	}
}
