namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// UserData d'une variable du serveur : la datasource qui la sert et la station à laquelle elle
    /// appartient (adresse, nom, index de la voie, numéro de série).
    /// </summary>
    public class DataSourceAddress
    {
        public DataSourceAddress(ValueDataSource source, string address, string stationName, int index, string serialNumber)
        {
            Source = source;
            Address = address;
            StationName = stationName;
            Index = index;
            SerialNumber = serialNumber;
        }

        public ValueDataSource Source { get; private set; }
        public string Address { get; private set; }
        public string StationName { get; private set; }
        public int Index { get; private set; }
        public string SerialNumber { get; private set; }
    }
}
