/*
 * Exercises the Modbus master and the IOController against slaves on the shared device-side bus,
 * and the PortWrapper's OpenNETCF path against a bus of its own. The master tests build frames
 * with BuildMessage, read and write registers, and check both the bytes returned and the registers
 * the bus then holds. Retries are driven by the bus's SkipReplies and CorruptReplies counters, and
 * the statistics web page is checked for the slaves used.
 */
using System;
using System.IO.Ports;
using Devices;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    [Collection("Modbus")]
    public class ModbusTests
    {
        private readonly ModbusLink _link;

        public ModbusTests(ModbusLink link)
        {
            _link = link;
        }

        [Fact]
        public void Master_reads_writes_and_reads_a_slave_version()
        {
            Modbus modbus = _link.Modbus;
            byte[] message = new byte[8];
            // Slave 1, function 3, start 0 and count 10 give the eight-byte frame: address,
            // function, start and count as two bytes each, and then the two CRC bytes.
            modbus.BuildMessage(1, 3, 0, 10, ref message);
            Assert.Equal("01-03-00-00-00-0A-C5-CD", BitConverter.ToString(message));

            _link.Bus.SetRegister(5, 100, 0x1234);
            _link.Bus.SetRegister(5, 101, 0xABCD);
            byte[] values;
            // Each register comes back as two bytes, high byte first, so 0x1234 and 0xABCD give 12
            // 34 AB CD.
            Assert.True(modbus.ReadRegistersSlower(5, 100, 2, out values));
            Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, values);
            // The same message buffer is rebuilt in place to read input register 101.
            // ReadRegisters takes the built frame and the register count.
            modbus.BuildMessage(5, Modbus.MBFUNC_READ_INPUT_REGISTERS, 101, 1, ref message);
            Assert.True(modbus.ReadRegisters(message, 1, out values));
            Assert.Equal(new byte[] { 0xAB, 0xCD }, values);

            Assert.True(modbus.PresetSingleRegister(5, 7, 4321));
            Assert.Equal(4321, _link.Bus.GetRegister(5, 7));

            _link.Bus.SetRegister(1, 10, 0x0102);
            _link.Bus.SetRegister(1, 11, 0x0300);
            // Each version register holds the major number in its high byte and the minor number
            // in its low byte, so 0x0102 gives 1.2 and 0x0300 gives 3.0.
            Assert.Equal("Software: 1.2  Hardware: 3.0", modbus.GetFormattedVersionOfSlave(1));
            Assert.Contains("<td>5</td>", modbus.LogStatisticsToWebPage());
        }

        [Fact]
        public void Timeouts_and_CRC_errors_are_retried_up_to_MaxTries()
        {
            Modbus modbus = _link.Modbus;
            byte[] values;
            _link.Bus.SetRegister(6, 1, 77);
            // With one dropped reply, the first try times out and the retry reads 77. Below, one
            // corrupted reply is retried in the same way, but two in a row make the read fail.
            _link.Bus.SkipReplies = 1;
            Assert.True(modbus.ReadRegistersSlower(6, 1, 1, out values));
            _link.Bus.CorruptReplies = 1;
            Assert.True(modbus.PresetSingleRegister(6, 2, 5));
            _link.Bus.CorruptReplies = 2;
            Assert.False(modbus.ReadRegistersSlower(6, 1, 1, out values));
            Assert.False(modbus.PresetSingleRegister(9, 2, 5));   // no such slave
            Assert.Contains("<td>6</td><td>4</td><td>3</td><td>1</td><td>2</td><td>2</td><td>1</td><td>0</td><td>1</td>",
                modbus.LogStatisticsToWebPage());
        }

        [Fact]
        public void SendBytes_writes_and_reports_success()
        {
            byte[] message = new byte[8];
            _link.Bus.SetRegister(6, 3, 1);
            // Function 6 writes 99 into register 3 of slave 6. The sleep gives the bus time to
            // apply the write before the register is read back.
            _link.Modbus.BuildMessage(6, 6, 3, 99, ref message);
            Assert.True(_link.Modbus.SendBytes(message));
            System.Threading.Thread.Sleep(200);
            Assert.Equal(99, _link.Bus.GetRegister(6, 3));
        }

        [Fact]
        public void IOController_configures_commands_and_reports_its_configuration()
        {
            ModbusBus bus = _link.Bus;
            // The IO controller is slave 10, the slave the bus was created for.
            IOController io = new IOController(_link.Modbus, 10);
            Assert.True(io.Configure(IOController.StationTypeEnum.Public, IOController.MeterTypeEnum.ForLong_3phase,
                IOController.MeterTypeEnum.Algodue, 3));
            // The configuration read back must match the values just written. The software version
            // is whatever the bus reports.
            IOController.IOConfiguration config = io.GetConfiguration();
            Assert.Equal(IOController.StationTypeEnum.Public, config.StationType);
            Assert.Equal(IOController.MeterTypeEnum.ForLong_3phase, config.Meter1Type);
            Assert.Equal(IOController.MeterTypeEnum.Algodue, config.Meter2Type);
            Assert.Equal(3, config.ExpectedIecHardwareVersion);
            Assert.Equal("1.0", config.SoftwareVersion);
            bus.SetRegister(10, 30, 0);   // an unchanged configuration is not written again
            Assert.True(io.Configure(IOController.StationTypeEnum.Public, IOController.MeterTypeEnum.ForLong_3phase,
                IOController.MeterTypeEnum.Algodue, 3));
            Assert.Equal(0, bus.GetRegister(10, 30));

            // The watchdog block is register 43: it holds 1 while blocked and 0 after unblocking.
            io.BlockWatchdog();
            Assert.Equal(1, bus.GetRegister(10, 43));
            io.UnblockWatchdog();
            Assert.Equal(0, bus.GetRegister(10, 43));
            // The reset command leaves 1 in register 41, 10 in register 44 and 1 in register 40.
            Assert.True(io.SendResetSystemCommand());
            Assert.Equal(1, bus.GetRegister(10, 41));
            Assert.Equal(10, bus.GetRegister(10, 44));
            Assert.Equal(1, bus.GetRegister(10, 40));
        }

        [Fact]
        public void IOController_configuration_of_an_absent_controller_is_null()
        {
            // Nothing answers as slave 8, so reading the configuration gives null and configuring
            // gives false.
            IOController io = new IOController(_link.Modbus, 8);
            Assert.Null(io.GetConfiguration());
            Assert.False(io.Configure(IOController.StationTypeEnum.Home, IOController.MeterTypeEnum.None,
                IOController.MeterTypeEnum.None, 0));
        }
    }

    public class PortWrapperTests
    {
        [Fact]
        public void OpenNETCF_fallback_port_exchanges_a_Modbus_frame()
        {
            // This test uses its own pseudo-terminal and bus on COM7, so the class needs no
            // "Modbus" collection.
            using (PtyPair pty = new PtyPair("COM7"))
            using (ModbusBus bus = new ModbusBus(pty.DeviceEnd, 10))
            {
                PortWrapper port = new PortWrapper();
                // The switch to the OpenNETCF port comes after the settings are given.
                port.SetSettings(pty.Link, 19200, 8, Parity.None, StopBits.One, Handshake.RequestToSend, 400, 300);
                Assert.True(port.SwitchToOpenNetCfPort());
                Assert.Equal("OpenNETCF.IO.Serial.Port", port.ClassInUse);
                byte[] request = { 10, 3, 0, 1, 0, 1, 0, 0 };
                // The frame reads one register starting at register 1 of slave 10. The CRC over
                // the first six bytes is stored low byte first, as Modbus RTU frames carry it.
                int crc = ModbusBus.Crc(request, 6);
                request[6] = (byte)crc;
                request[7] = (byte)(crc >> 8);
                byte[] buffer = new byte[16];   // the frame twice: only the second copy is sent
                request.CopyTo(buffer, 0);
                request.CopyTo(buffer, 8);
                // If all 16 bytes went out, the bus would answer twice, and the last ReadByte
                // would get a byte instead of timing out.
                port.Write(buffer, 8, 8);
                byte[] reply = new byte[7];
                // A reply to a one-register read is seven bytes: address, function, byte count 2,
                // two data bytes and two CRC bytes. Only the first five are compared.
                for (int i = 0; i < reply.Length; i++)
                    reply[i] = (byte)port.ReadByte();
                Assert.Equal("0A-03-02-04-96", BitConverter.ToString(reply, 0, 5));
                Assert.Throws<TimeoutException>(() => port.ReadByte());   // no second reply came
                port.Dispose();
            }
        }
    }
}
