namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Message Modbus (requête ou réponse)
    /// </summary>
    public interface IModbusMessage
    {
        /// <summary>
        /// Function code (exception responses carry it with bit 0x80 set)
        /// </summary>
        ushort FunctionCode { get; }

        /// <summary>
        /// Unit id
        /// </summary>
        byte SlaveAddress { get; }

        /// <summary>
        /// MBAP transaction identifier
        /// </summary>
        ushort TransactionId { get; set; }

        /// <summary>
        /// Unit id followed by the protocol data unit (the MBAP header is not part of it)
        /// </summary>
        byte[] MessageFrame { get; }

        /// <summary>
        /// Function code followed by the data
        /// </summary>
        byte[] ProtocolDataUnit { get; }
    }
}
