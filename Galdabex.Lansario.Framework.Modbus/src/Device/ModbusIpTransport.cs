using System;
using System.IO;
using Galdabex.Lansario.Framework.Modbus.Message;

namespace Galdabex.Lansario.Framework.Modbus.Device
{
    /// <summary>
    /// Transport Modbus TCP : entête MBAP [transaction 2][protocole 0 2][longueur 2] puis unit id + PDU
    /// </summary>
    public class ModbusIpTransport
    {
        /// <summary>
        /// Flux de la connexion (TCP ou TLS)
        /// </summary>
        private readonly Stream m_Stream;

        /// <summary>
        /// Verrou d'un échange requête / réponse
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Dernier identifiant de transaction utilisé ; l'appelant le garde d'un appel à l'autre
        /// </summary>
        public ushort transactionId;

        /// <summary>
        /// Constructeur
        /// </summary>
        internal ModbusIpTransport(Stream stream)
        {
            m_Stream = stream;
        }

        /// <summary>
        /// Nombre de renvois d'une requête restée sans réponse
        /// </summary>
        public int Retries { get; set; }

        /// <summary>
        /// Envoie la requête et attend sa réponse. Une réponse d'exception lève SlaveException,
        /// une réponse absente (délai du flux dépassé) ou une liaison coupée lève IOException
        /// une fois les renvois épuisés.
        /// </summary>
        internal T UnicastMessage<T>(IModbusMessage request, int retries, string context) where T : ModbusMessage, new()
        {
            lock (m_Lock)
            {
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        unchecked { transactionId++; }
                        request.TransactionId = transactionId;
                        WriteFrame(m_Stream, request);

                        while (true)
                        {
                            ushort receivedId;
                            byte[] frame = ReadFrame(m_Stream, out receivedId);
                            if (frame == null)
                            {
                                throw new IOException("Connection closed by the remote" + context);
                            }
                            // Une réponse à une requête précédente (arrivée après son délai) est ignorée
                            if (receivedId != request.TransactionId)
                            {
                                continue;
                            }
                            byte functionCode = frame[1];
                            if (functionCode == (request.FunctionCode | ModbusConstants.EXCEPTION_OFFSET))
                            {
                                throw new SlaveException((byte)request.FunctionCode, frame.Length > 2 ? frame[2] : (byte)0);
                            }
                            if (functionCode != request.FunctionCode)
                            {
                                throw new IOException(string.Format("Unexpected function code {0} in the response to function {1}{2}", functionCode, request.FunctionCode, context));
                            }
                            T response = ModbusMessageFactory.CreateModbusMessage<T>(frame);
                            response.TransactionId = receivedId;
                            return response;
                        }
                    }
                    catch (IOException)
                    {
                        if (attempt++ >= retries)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ecrit une trame précédée de son entête MBAP
        /// </summary>
        internal static void WriteFrame(Stream stream, IModbusMessage message)
        {
            byte[] frame = message.MessageFrame;
            byte[] adu = new byte[ModbusConstants.MBAP_HEADER_SIZE + frame.Length];
            adu[0] = (byte)(message.TransactionId >> 8);
            adu[1] = (byte)message.TransactionId;
            adu[4] = (byte)(frame.Length >> 8);
            adu[5] = (byte)frame.Length;
            Array.Copy(frame, 0, adu, ModbusConstants.MBAP_HEADER_SIZE, frame.Length);
            stream.Write(adu, 0, adu.Length);
            stream.Flush();
        }

        /// <summary>
        /// Lit une trame (unit id + PDU) ; null si la liaison est fermée avant son début. Les trames
        /// d'un autre protocole que Modbus (identifiant de protocole non nul) sont sautées.
        /// </summary>
        internal static byte[] ReadFrame(Stream stream, out ushort transactionId)
        {
            while (true)
            {
                transactionId = 0;
                byte[] header = new byte[ModbusConstants.MBAP_HEADER_SIZE];
                if (!ReadAll(stream, header, true))
                {
                    return null;
                }
                transactionId = (ushort)((header[0] << 8) | header[1]);
                int length = (header[4] << 8) | header[5];
                byte[] frame = new byte[length];
                ReadAll(stream, frame, false);
                if (header[2] == 0 && header[3] == 0 && length >= 2)
                {
                    return frame;
                }
            }
        }

        /// <summary>
        /// Lit exactement buffer.Length octets ; false si la liaison est fermée avant le premier
        /// octet et que cela est permis
        /// </summary>
        private static bool ReadAll(Stream stream, byte[] buffer, bool closeAllowed)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    if (read == 0 && closeAllowed)
                    {
                        return false;
                    }
                    throw new IOException("Connection closed in the middle of a Modbus frame");
                }
                read += n;
            }
            return true;
        }
    }
}
