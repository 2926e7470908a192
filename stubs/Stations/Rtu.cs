// Stand-in for a remote RTU (device) that the kernel calls over Modbus TCP. It serves, from the data
// file it is given, its control table (FC04 at 32000/32100, shifted by 200 per PC number) and its
// message areas I, K, H and P; it clears a table entry once its area has been read (or announces the
// next message of that area), accepts FC16 writes at 3000 (UI C setpoints, UI F end of call) and at
// the authentication registers, and prints/records every write. The data file is read again at each
// new connection. Like an RTU whose configuration is known, it announces its configuration (P) only
// once the kernel has asked for it (UI C with functional action 01), until the kernel has read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdabex.Lansario.Framework.Modbus;
using Galdabex.Lansario.Framework.Modbus.Data;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Modbus.Message;

namespace Lansario.Stubs.Stations
{
    public class Rtu
    {
        public const ushort REGISTER_TABLE_ADDRESS = 32000;
        public const ushort INPUTS_TABLE_ADDRESS = 32100;
        public const ushort PC_TABLE_STEP = 200;
        public const ushort TABLE_SIZE = 16;
        public const ushort UI_ADDRESS = 3000;
        public const ushort PASSWORD_ADDRESS = 0xF295;
        public const ushort CHALLENGE_ADDRESS = 0xF2F9;
        public const ushort CHALLENGE_SIZE = 33;
        public const ushort CHALLENGE_ANSWER_ADDRESS = 0xF32B;
        public const byte CONFIGURATION_ACTION = 0x01;

        /// <summary>
        /// Byte offset of each area's (address, count) in the control table
        /// </summary>
        private static readonly Dictionary<char, int> TABLE_OFFSETS = new Dictionary<char, int> { { 'I', 2 }, { 'K', 6 }, { 'H', 10 }, { 'P', 16 } };

        private class Area
        {
            public ushort Address;
            public byte[] Ui;
            public ushort Count { get { return (ushort)((Ui.Length + 1) / 2); } }
        }

        private readonly string m_DataFilePath;
        private readonly string m_RecordPath;
        private readonly object m_Lock = new object();
        private TcpListener m_Listener;
        private ModbusTcpSlave m_Slave;
        private Thread m_Thread;

        private ushort m_Site;
        private ushort m_Region;
        private ushort m_Agency;
        private uint m_Serial;
        private int m_Pc;
        private byte m_Protocol;
        private byte[] m_Challenge;
        private Dictionary<char, Queue<Area>> m_Pending;
        private Dictionary<char, Area> m_Current;
        private bool m_ConfigurationAsked;

        public Rtu(string dataFilePath, string recordPath)
        {
            m_DataFilePath = dataFilePath;
            m_RecordPath = recordPath;
            // A bad file is reported at start rather than at the first call
            Load(new DataStore());
        }

        /// <summary>
        /// Listening port (the one given, or the one the system chose for 0)
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public void Start(int port)
        {
            // The listener is bound to loopback, so only masters on this machine can connect,
            // unlike a device on the network.
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Slave = ModbusTcpSlave.CreateTcp((byte)m_Site, m_Listener);
            m_Slave.MasterConnected += OnMasterConnected;
            m_Slave.MasterDisconnected += (s, e) => Print(string.Format("{0} disconnected", e.EndPoint));
            m_Slave.ModbusSlaveRequestReceived += OnRequest;
            m_Listener.Start();
            m_Thread = new Thread(m_Slave.Listen) { IsBackground = true };
            m_Thread.Start();
        }

        public void Stop()
        {
            m_Slave.Dispose();
            m_Thread.Join();
        }

        private void OnMasterConnected(object sender, TcpConnectionEventArgs e)
        {
            lock (m_Lock)
            {
                Load(m_Slave.DataStore);
            }
            Print(string.Format("{0} connected, data file {1} loaded", e.EndPoint, m_DataFilePath));
        }

        private void OnRequest(object sender, ReceiveDataEventArgs e)
        {
            lock (m_Lock)
            {
                IModbusMessage request = e.ModbusRTUMessage;
                IModbusMessage response;
                string line;
                switch (request.FunctionCode)
                {
                    case ModbusConstants.FN_RINPUT_REGISTERS:
                        {
                            var read = (ReadHoldingInputRegistersRequest)request;
                            line = string.Format("{0} read @{1} x{2}", e.EndPoint, read.StartAddress, read.NumberOfPoints);
                            response = IsServed(read.StartAddress, read.NumberOfPoints)
                                ? m_Slave.ApplyRequest(request)
                                : m_Slave.GetErrorModbusMessage(request.FunctionCode, ModbusConstants.ERR_ILLEGAL_DATA_ADDRESS);
                            break;
                        }
                    case ModbusConstants.FN_WMULTIPLE_REGISTERS:
                        {
                            var write = (WriteMultipleRegistersRequest)request;
                            byte[] data = write.Data.NetworkBytes;
                            line = string.Format("{0} write @{1} x{2}: {3} ({4})", e.EndPoint, write.StartAddress, write.NumberOfPoints, DataFile.ToHex(data), Describe(write.StartAddress, data));
                            bool accepted = write.StartAddress == UI_ADDRESS || write.StartAddress == PASSWORD_ADDRESS || write.StartAddress == CHALLENGE_ANSWER_ADDRESS;
                            response = accepted
                                ? m_Slave.ApplyRequest(request)
                                : m_Slave.GetErrorModbusMessage(request.FunctionCode, ModbusConstants.ERR_ILLEGAL_DATA_ADDRESS);
                            Record(line + (accepted ? string.Empty : " refused"));
                            if (accepted && write.StartAddress == UI_ADDRESS && IsConfigurationAsked(data))
                            {
                                m_ConfigurationAsked = true;
                                Announce('P');
                            }
                            break;
                        }
                    default:
                        line = string.Format("{0} function {1}", e.EndPoint, request.FunctionCode);
                        response = m_Slave.GetErrorModbusMessage(request.FunctionCode, ModbusConstants.ERR_ILLEGAL_FUNCTION);
                        break;
                }
                response.TransactionId = request.TransactionId;
                m_Slave.SendResponse(e.EndPoint, response);
                if (request.FunctionCode != ModbusConstants.FN_WMULTIPLE_REGISTERS)
                {
                    Print(line + ((response.FunctionCode & ModbusConstants.EXCEPTION_OFFSET) != 0 ? " refused" : string.Empty));
                }
                if (request.FunctionCode == ModbusConstants.FN_RINPUT_REGISTERS && (response.FunctionCode & ModbusConstants.EXCEPTION_OFFSET) == 0)
                {
                    var read = (ReadHoldingInputRegistersRequest)request;
                    AdvanceAreas(read.StartAddress, read.NumberOfPoints);
                }
            }
        }

        /// <summary>
        /// Reads the data file into the registers: control tables, first message of each area, challenge
        /// </summary>
        private void Load(DataStore store)
        {
            m_Site = 0;
            m_Region = 0;
            m_Agency = 0;
            m_Serial = 0;
            m_Pc = 1;
            m_Protocol = 1;
            m_Challenge = null;
            m_Pending = TABLE_OFFSETS.Keys.ToDictionary(k => k, k => new Queue<Area>());
            foreach (string[] entry in DataFile.Read(m_DataFilePath))
            {
                string key = entry[0];
                if (entry.Length < 2)
                {
                    throw new FormatException("No value for " + key + " in " + m_DataFilePath);
                }
                switch (key.ToLowerInvariant())
                {
                    case "site": m_Site = (ushort)DataFile.Number(entry[1]); break;
                    case "region": m_Region = (ushort)DataFile.Number(entry[1]); break;
                    case "agency": m_Agency = (ushort)DataFile.Number(entry[1]); break;
                    case "serial": m_Serial = DataFile.Number(entry[1]); break;
                    case "pc": m_Pc = (int)DataFile.Number(entry[1]); break;
                    case "protocol": m_Protocol = (byte)DataFile.Number(entry[1]); break;
                    case "challenge": m_Challenge = DataFile.Hex(entry.Skip(1)); break;
                    default:
                        if (key.Length != 1 || !TABLE_OFFSETS.ContainsKey(char.ToUpperInvariant(key[0])) || entry.Length < 3)
                        {
                            throw new FormatException("Unknown entry '" + key + "' in " + m_DataFilePath);
                        }
                        m_Pending[char.ToUpperInvariant(key[0])].Enqueue(new Area { Address = (ushort)DataFile.Number(entry[1]), Ui = DataFile.Hex(entry.Skip(2)) });
                        break;
                }
            }
            if (m_Challenge != null && m_Challenge.Length > 2 * CHALLENGE_SIZE - 2)
            {
                throw new FormatException("The challenge holds at most " + (2 * CHALLENGE_SIZE - 2) + " bytes");
            }
            m_Current = TABLE_OFFSETS.Keys.ToDictionary(k => k, k => (k != 'P' || m_ConfigurationAsked) && m_Pending[k].Count > 0 ? m_Pending[k].Dequeue() : null);

            lock (store.SyncRoot)
            {
                Array.Clear(store.InputRegisters, 0, store.InputRegisters.Length);
                foreach (Area area in m_Current.Values.Where(a => a != null))
                {
                    Put(store, area.Address, area.Ui);
                }
                if (m_Challenge != null)
                {
                    Put(store, CHALLENGE_ADDRESS, new byte[] { 0, (byte)m_Challenge.Length }.Concat(m_Challenge).ToArray());
                }
            }
            PutTable(store);
        }

        /// <summary>
        /// An area read up to its end is replaced by the next message of the same letter, or its table
        /// entry is cleared
        /// </summary>
        private void AdvanceAreas(ushort start, ushort count)
        {
            foreach (char letter in TABLE_OFFSETS.Keys)
            {
                Area area = m_Current[letter];
                if (area != null && start >= area.Address && start < area.Address + area.Count && start + count >= area.Address + area.Count)
                {
                    Area next = m_Pending[letter].Count > 0 ? m_Pending[letter].Dequeue() : null;
                    m_Current[letter] = next;
                    m_ConfigurationAsked &= letter != 'P' || next != null;
                    if (next != null)
                    {
                        lock (m_Slave.DataStore.SyncRoot)
                        {
                            Put(m_Slave.DataStore, next.Address, next.Ui);
                        }
                    }
                    PutTable(m_Slave.DataStore);
                    Print(string.Format("area {0} read, {1}", letter, next == null ? "entry cleared" : "next message announced"));
                }
            }
        }

        /// <summary>
        /// UI C whose bloc A carries the functional action 01 (the kernel asks for the configuration)
        /// </summary>
        private static bool IsConfigurationAsked(byte[] data)
        {
            return data.Length >= 12 && data[4] == 'C' && data[8] == 'A' && data[11] == CONFIGURATION_ACTION;
        }

        /// <summary>
        /// Announces the first message of an area that is not announced yet
        /// </summary>
        private void Announce(char letter)
        {
            if (m_Current[letter] == null && m_Pending[letter].Count > 0)
            {
                Area area = m_Current[letter] = m_Pending[letter].Dequeue();
                lock (m_Slave.DataStore.SyncRoot)
                {
                    Put(m_Slave.DataStore, area.Address, area.Ui);
                }
                PutTable(m_Slave.DataStore);
                Print(string.Format("area {0} announced", letter));
            }
        }

        private bool IsServed(ushort start, ushort count)
        {
            var ranges = new List<KeyValuePair<int, int>>
            {
                new KeyValuePair<int, int>(TableAddress(REGISTER_TABLE_ADDRESS), TABLE_SIZE),
                new KeyValuePair<int, int>(TableAddress(INPUTS_TABLE_ADDRESS), TABLE_SIZE)
            };
            if (m_Challenge != null)
            {
                ranges.Add(new KeyValuePair<int, int>(CHALLENGE_ADDRESS, CHALLENGE_SIZE));
            }
            ranges.AddRange(m_Current.Values.Where(a => a != null).Select(a => new KeyValuePair<int, int>(a.Address, a.Count)));
            return count > 0 && ranges.Any(r => start >= r.Key && start + count <= r.Key + r.Value);
        }

        private int TableAddress(ushort pc1Address)
        {
            return pc1Address + PC_TABLE_STEP * (m_Pc - 1);
        }

        /// <summary>
        /// Control table (32 bytes, big-endian): site, I/K/H (address, count), protocol byte, P (address,
        /// count), serial, region, agency; written at both table addresses of the PC number
        /// </summary>
        private void PutTable(DataStore store)
        {
            byte[] table = new byte[2 * TABLE_SIZE];
            Put16(table, 0, m_Site);
            foreach (KeyValuePair<char, int> entry in TABLE_OFFSETS)
            {
                Area area = m_Current[entry.Key];
                Put16(table, entry.Value, area == null ? (ushort)0 : area.Address);
                Put16(table, entry.Value + 2, area == null ? (ushort)0 : area.Count);
            }
            table[14] = m_Protocol;
            Put16(table, 21, (ushort)(m_Serial >> 16));
            Put16(table, 23, (ushort)m_Serial);
            Put16(table, 26, m_Region);
            Put16(table, 28, m_Agency);
            lock (store.SyncRoot)
            {
                Put(store, TableAddress(REGISTER_TABLE_ADDRESS), table);
                Put(store, TableAddress(INPUTS_TABLE_ADDRESS), table);
            }
        }

        private static void Put(DataStore store, int address, byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i += 2)
            {
                store.InputRegisters[address + i / 2] = (ushort)((bytes[i] << 8) | (i + 1 < bytes.Length ? bytes[i + 1] : 0));
            }
        }

        private static void Put16(byte[] bytes, int index, ushort value)
        {
            bytes[index] = (byte)(value >> 8);
            bytes[index + 1] = (byte)value;
        }

        private static string Describe(ushort address, byte[] data)
        {
            switch (address)
            {
                case UI_ADDRESS:
                    char letter = data.Length > 4 ? (char)data[4] : '?';
                    return letter == 'C' ? "UI C, setpoints" : letter == 'F' ? "UI F, end of call" : "UI " + letter;
                case PASSWORD_ADDRESS:
                    return "password";
                case CHALLENGE_ANSWER_ADDRESS:
                    return "challenge answer";
                default:
                    return "unknown address";
            }
        }

        private void Record(string line)
        {
            Print(line);
            if (!string.IsNullOrEmpty(m_RecordPath))
            {
                File.AppendAllText(m_RecordPath, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }

        private static void Print(string line)
        {
            Console.WriteLine("{0:HH:mm:ss} {1}", DateTime.Now, line);
        }
    }
}
