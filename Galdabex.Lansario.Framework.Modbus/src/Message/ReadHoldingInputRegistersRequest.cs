namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Requête de lecture de registres (FC03 maintien / FC04 entrées) :
    /// [unit][fc][adresse 2][nombre 2]
    /// </summary>
    public class ReadHoldingInputRegistersRequest : ModbusMessage
    {
        /// <summary>
        /// Constructeur (trame à fixer par la fabrique)
        /// </summary>
        public ReadHoldingInputRegistersRequest()
        {
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        public ReadHoldingInputRegistersRequest(byte functionCode, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            : base(BuildFrame(slaveAddress, functionCode, NetworkBytes(startAddress), NetworkBytes(numberOfPoints)))
        {
        }

        /// <summary>
        /// Première adresse lue
        /// </summary>
        public ushort StartAddress
        {
            get { return ReadUInt16(2); }
        }

        /// <summary>
        /// Nombre de registres lus
        /// </summary>
        public ushort NumberOfPoints
        {
            get { return ReadUInt16(4); }
        }
    }
}
