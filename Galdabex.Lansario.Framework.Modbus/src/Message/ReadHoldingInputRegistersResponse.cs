using System;
using Galdabex.Lansario.Framework.Modbus.Data;

namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Réponse à une lecture de registres : [unit][fc][nombre d'octets][données]
    /// </summary>
    public class ReadHoldingInputRegistersResponse : ModbusMessage
    {
        /// <summary>
        /// Constructeur (trame à fixer par la fabrique)
        /// </summary>
        public ReadHoldingInputRegistersResponse()
        {
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        public ReadHoldingInputRegistersResponse(byte functionCode, byte slaveAddress, RegisterCollection data)
            : base(BuildFrame(slaveAddress, functionCode, new byte[] { (byte)data.NetworkBytes.Length }, data.NetworkBytes))
        {
        }

        /// <summary>
        /// Nombre d'octets annoncé
        /// </summary>
        public byte ByteCount
        {
            get { return MessageFrame[2]; }
        }

        /// <summary>
        /// Registres lus : tout ce qui suit le nombre d'octets (une réponse recomposée de plusieurs
        /// lectures garde le nombre d'octets de la première)
        /// </summary>
        public RegisterCollection Data
        {
            get
            {
                byte[] frame = MessageFrame;
                byte[] data = new byte[Math.Max(0, frame.Length - 3)];
                Array.Copy(frame, frame.Length - data.Length, data, 0, data.Length);
                return new RegisterCollection(data);
            }
        }
    }
}
