using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galdabex.Lansario.Framework.Modbus;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Modbus.Message;
using Xunit;

namespace Lansario.Tests.Modbus
{
    public class ModbusTcpTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which is read back from LocalEndpoint once the
        /// listener has started.
        /// </summary>
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ModbusTcpSlave m_Slave;
        private readonly TcpClient m_Client = new TcpClient();
        private readonly ModbusIpMaster m_Master;

        public ModbusTcpTests()
        {
            m_Slave = ModbusTcpSlave.CreateTcp(1, m_Listener);
            // The listener must be started before Connect. Listen runs on a background thread so
            // it cannot keep the test process alive.
            m_Listener.Start();
            new Thread(m_Slave.Listen) { IsBackground = true }.Start();
            m_Client.Connect(IPAddress.Loopback, ((IPEndPoint)m_Listener.LocalEndpoint).Port);
            // Bounds each read so that a missing answer raises instead of blocking.
            m_Client.ReceiveTimeout = 2000;
            m_Master = ModbusIpMaster.CreateIp(m_Client, null);
        }

        public void Dispose()
        {
            m_Client.Close();
            m_Slave.Dispose();
        }

        // The slave answers through the application, as the kernel does: request event, ApplyRequest, SendResponse.
        private void AnswerThroughDataStore()
        {
            // Without this handler the slave never answers. Silent_slave relies on that.
            m_Slave.ModbusSlaveRequestReceived += (s, e) => m_Slave.SendResponse(e.EndPoint, m_Slave.ApplyRequest(e.ModbusRTUMessage));
        }

        [Fact]
        public void Master_reads_input_and_holding_registers_and_writes_registers()
        {
            AnswerThroughDataStore();
            m_Slave.DataStore.InputRegisters[32000] = 0x1234;
            m_Slave.DataStore.InputRegisters[32001] = 0xABCD;

            ReadHoldingInputRegistersResponse input = m_Master.ReadHoldingInputRegisters(1, 32000, 2, 0, "I", 0, 0, 12, "test");
            Assert.Equal(ModbusConstants.FN_RINPUT_REGISTERS, input.FunctionCode);
            Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, input.Data.NetworkBytes);
            Assert.Equal(0xABCD, input.Data[1]);

            // 0x0BB8 is the start address 3000 with a count of 2. The second word, 0x4600, is the
            // value checked at 3001.
            var write = ModbusMessageFactory.CreateModbusRequest(new byte[] { 1, 16, 0x0B, 0xB8, 0, 2, 4, 0, 7, 0x46, 0 });
            WriteMultipleRegistersResponse written = m_Master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(write);
            Assert.Equal(3000, written.StartAddress);
            Assert.Equal(2, written.NumberOfPoints);
            Assert.Equal(0x4600, m_Slave.DataStore.HoldingRegisters[3001]);

            var readHolding = ModbusMessageFactory.CreateModbusRequest(new byte[] { 1, 3, 0x0B, 0xB8, 0, 2 });
            var holding = m_Master.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(readHolding);
            Assert.Equal(new byte[] { 0, 7, 0x46, 0 }, holding.Data.NetworkBytes);
            // Each exchange takes the next transaction id, which the caller keeps between calls.
            Assert.Equal(3, m_Master.Transport.transactionId);
        }

        [Fact]
        public void Unknown_function_gets_an_exception_response()
        {
            AnswerThroughDataStore();
            // The slave answers function 6 with an exception response, and the master raises it as
            // SlaveException.
            var request = ModbusMessageFactory.CreateModbusRequest(new byte[] { 1, 6, 0, 1, 0, 3 });
            SlaveException ex = Assert.Throws<SlaveException>(() => m_Master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(request));
            Assert.Equal(ModbusConstants.ERR_ILLEGAL_FUNCTION, ex.SlaveExceptionCode);
        }

        [Fact]
        public void Silent_slave_gives_an_IOException_after_the_retries()
        {
            int received = 0;
            m_Slave.ModbusSlaveRequestReceived += (s, e) => Interlocked.Increment(ref received);
            // A short timeout keeps the retries fast.
            m_Client.ReceiveTimeout = 200;
            Assert.Throws<IOException>(() => m_Master.ReadHoldingInputRegisters(1, 32100, 16, 1, string.Empty, 0, 0, 12, "test"));
            // Two requests reach the slave: the first and one retry, each timing out.
            Assert.Equal(2, received);
        }
    }
}
