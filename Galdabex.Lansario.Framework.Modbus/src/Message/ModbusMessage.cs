using System;

namespace Galdabex.Lansario.Framework.Modbus.Message
{
    /// <summary>
    /// Message Modbus : la trame (unit id + PDU) telle qu'elle passe sur la liaison.
    /// Les classes dérivées lisent leurs champs dans cette trame.
    /// </summary>
    public class ModbusMessage : IModbusMessage
    {
        /// <summary>
        /// Unit id + PDU
        /// </summary>
        private byte[] m_Frame = new byte[2];

        /// <summary>
        /// Constructeur (trame vide)
        /// </summary>
        public ModbusMessage()
        {
        }

        /// <summary>
        /// Constructeur à partir d'une trame unit id + PDU
        /// </summary>
        public ModbusMessage(byte[] frame)
        {
            Initialize(frame);
        }

        /// <summary>
        /// Unit id
        /// </summary>
        public byte SlaveAddress
        {
            get { return m_Frame[0]; }
        }

        /// <summary>
        /// Function code
        /// </summary>
        public byte FunctionCode
        {
            get { return m_Frame[1]; }
        }

        ushort IModbusMessage.FunctionCode
        {
            get { return m_Frame[1]; }
        }

        /// <summary>
        /// MBAP transaction identifier
        /// </summary>
        public ushort TransactionId { get; set; }

        /// <summary>
        /// Unit id + PDU
        /// </summary>
        public byte[] MessageFrame
        {
            get { return (byte[])m_Frame.Clone(); }
        }

        /// <summary>
        /// Function code + data
        /// </summary>
        public byte[] ProtocolDataUnit
        {
            get
            {
                byte[] pdu = new byte[m_Frame.Length - 1];
                Array.Copy(m_Frame, 1, pdu, 0, pdu.Length);
                return pdu;
            }
        }

        /// <summary>
        /// Exception code of an exception response, 0 otherwise
        /// </summary>
        public byte ExceptionCode
        {
            get { return (FunctionCode & ModbusConstants.EXCEPTION_OFFSET) != 0 && m_Frame.Length > 2 ? m_Frame[2] : (byte)0; }
        }

        /// <summary>
        /// Reads a big-endian 16-bit value of the frame
        /// </summary>
        protected ushort ReadUInt16(int index)
        {
            return (ushort)((m_Frame[index] << 8) | m_Frame[index + 1]);
        }

        /// <summary>
        /// Sets the frame (unit id + PDU)
        /// </summary>
        internal void Initialize(byte[] frame)
        {
            if (frame == null || frame.Length < 2)
            {
                throw new FormatException("A Modbus frame holds at least a unit id and a function code");
            }
            m_Frame = (byte[])frame.Clone();
        }

        /// <summary>
        /// Builds a frame: unit id, function code, then the parts given
        /// </summary>
        internal static byte[] BuildFrame(byte slaveAddress, byte functionCode, params byte[][] parts)
        {
            int length = 2;
            foreach (byte[] part in parts)
            {
                length += part.Length;
            }
            byte[] frame = new byte[length];
            frame[0] = slaveAddress;
            frame[1] = functionCode;
            int pos = 2;
            foreach (byte[] part in parts)
            {
                Array.Copy(part, 0, frame, pos, part.Length);
                pos += part.Length;
            }
            return frame;
        }

        /// <summary>
        /// Big-endian bytes of a 16-bit value
        /// </summary>
        internal static byte[] NetworkBytes(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }
    }
}
