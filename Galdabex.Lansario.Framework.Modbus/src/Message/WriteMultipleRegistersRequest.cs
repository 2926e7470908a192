using System;
using Galdabex.Lansario.Framework.Modbus.Data;

namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Requête d'écriture de registres (FC16) : [unit][16][adresse 2][nombre 2][nombre d'octets][données]
    /// </summary>
    public class WriteMultipleRegistersRequest : ModbusMessage
    {
        /// <summary>
        /// Constructeur (trame à fixer par la fabrique)
        /// </summary>
        public WriteMultipleRegistersRequest()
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

        /// <summary>
        /// Nombre d'octets annoncé
        /// </summary>
        public byte ByteCount
        {
            get { return MessageFrame[6]; }
        }

        /// <summary>
        /// Registres écrits
        /// </summary>
        public RegisterCollection Data
        {
            get
            {
                byte[] frame = MessageFrame;
                byte[] data = new byte[Math.Max(0, frame.Length - 7)];
                Array.Copy(frame, frame.Length - data.Length, data, 0, data.Length);
                return new RegisterCollection(data);
            }
        }
    }
}
