namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Fabrique des messages Modbus à partir d'une trame unit id + PDU
    /// </summary>
    public static class ModbusMessageFactory
    {
        /// <summary>
        /// Message du type demandé sur la trame donnée
        /// </summary>
        public static T CreateModbusMessage<T>(byte[] frame) where T : ModbusMessage, new()
        {
            T message = new T();
            message.Initialize(frame);
            return message;
        }

        /// <summary>
        /// Requête typée selon le code fonction ; un code non géré donne un message simple, que
        /// l'application refuse elle-même
        /// </summary>
        public static IModbusMessage CreateModbusRequest(byte[] frame)
        {
            switch (frame != null && frame.Length > 1 ? frame[1] : 0)
            {
                case ModbusConstants.FN_RHOLDING_REGISTERS:
                case ModbusConstants.FN_RINPUT_REGISTERS:
                    return CreateModbusMessage<ReadHoldingInputRegistersRequest>(frame);
                case ModbusConstants.FN_WMULTIPLE_REGISTERS:
                    return CreateModbusMessage<WriteMultipleRegistersRequest>(frame);
                default:
                    return new ModbusMessage(frame);
            }
        }
    }
}
