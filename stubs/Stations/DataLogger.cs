// Stand-in for a remote data logger (device) that calls the kernel's Modbus TCP listener: it runs the
// steps of the data file it is given on one connection, writing message frames at 3000 (UI V values,
// P configuration request, G call-me-back, T report) and doing the reads the kernel answers (PC
// control table 6000/6100, clock 850, configuration >= 10000), and prints every answer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdabex.Lansario.Framework.Modbus;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Modbus.Message;

namespace Lansario.Stubs.Stations
{
    public class DataLogger
    {
        private readonly string m_DataFilePath;

        public DataLogger(string dataFilePath)
        {
            m_DataFilePath = dataFilePath;
        }

        /// <summary>
        /// Runs the steps; false when the kernel refused one or the link failed
        /// </summary>
        public bool Run(int port)
        {
            var steps = DataFile.Read(m_DataFilePath);
            bool allAccepted = true;
            byte unitId = 1;
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                ModbusIpMaster master = ModbusIpMaster.CreateIp(client, null);
                Console.WriteLine("Connected to 127.0.0.1:{0} from {1}", port, client.Client.LocalEndPoint);
                foreach (string[] step in steps)
                {
                    string key = step[0].ToLowerInvariant();
                    try
                    {
                        switch (key)
                        {
                            case "unit":
                                unitId = (byte)DataFile.Number(step[1]);
                                break;
                            case "timeout":
                                client.ReceiveTimeout = (int)DataFile.Number(step[1]);
                                break;
                            case "wait":
                                Thread.Sleep((int)DataFile.Number(step[1]));
                                break;
                            case "write":
                                Write(master, unitId, (ushort)DataFile.Number(step[1]), DataFile.Hex(step.Skip(2)));
                                break;
                            case "read":
                                ushort address = (ushort)DataFile.Number(step[1]);
                                ushort count = (ushort)DataFile.Number(step[2]);
                                ReadHoldingInputRegistersResponse response = master.ReadHoldingInputRegisters(unitId, address, count, 0, string.Empty, 0, 0, unitId, "data logger");
                                Console.WriteLine("read @{0} x{1}: {2}", address, count, DataFile.ToHex(response.Data.NetworkBytes));
                                break;
                            default:
                                throw new FormatException("Unknown step '" + step[0] + "' in " + m_DataFilePath);
                        }
                    }
                    catch (SlaveException ex)
                    {
                        allAccepted = false;
                        Console.WriteLine("{0} {1}: refused by the kernel, exception code {2}", key, step.Length > 1 ? step[1] : string.Empty, ex.SlaveExceptionCode);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("{0} {1}: {2}", key, step.Length > 1 ? step[1] : string.Empty, ex.Message);
                        return false;
                    }
                }
            }
            return allAccepted;
        }

        /// <summary>
        /// FC16 of the frame (padded to whole registers) at the address
        /// </summary>
        private static void Write(ModbusIpMaster master, byte unitId, ushort address, byte[] data)
        {
            if (data.Length % 2 != 0)
            {
                data = data.Concat(new byte[] { 0 }).ToArray();
            }
            ushort count = (ushort)(data.Length / 2);
            byte[] header = { unitId, ModbusConstants.FN_WMULTIPLE_REGISTERS, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count, (byte)data.Length };
            IModbusMessage request = ModbusMessageFactory.CreateModbusRequest(header.Concat(data).ToArray());
            WriteMultipleRegistersResponse response = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(request);
            Console.WriteLine("write @{0} x{1} ({2}): accepted, answer {3}", address, count, data.Length > 4 ? "UI " + (char)data[4] : "data", DataFile.ToHex(response.MessageFrame));
        }
    }
}
