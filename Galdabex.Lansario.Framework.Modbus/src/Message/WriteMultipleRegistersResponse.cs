namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Réponse à une écriture de registres : [unit][16][adresse 2][nombre 2]
    /// </summary>
    public class WriteMultipleRegistersResponse : ModbusMessage
    {
        /// <summary>
        /// Constructeur (trame à fixer par la fabrique)
        /// </summary>
        public WriteMultipleRegistersResponse()
        {
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        public WriteMultipleRegistersResponse(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            : base(BuildFrame(slaveAddress, ModbusConstants.FN_WMULTIPLE_REGISTERS, NetworkBytes(startAddress), NetworkBytes(numberOfPoints)))
        {
        }

        /// <summary>
        /// Première adresse écrite
        /// </summary>
        public ushort StartAddress
        {
            get { return ReadUInt16(2); }
        }

        /// <summary>
        /// Nombre de registres écrits
        /// </summary>
        public ushort NumberOfPoints
        {
            get { return ReadUInt16(4); }
        }
    }
}
