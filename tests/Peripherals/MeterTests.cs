/*
 * Drives the meter reading managers over the shared Modbus link, and a DLMS meter over TCP, and
 * checks the values they return. The Modbus tests write floats into the device-side bus registers
 * with Floats, build a manager for that slave with Spot, and read through the IMeterReadingManager
 * calls. Both Modbus classes share the one ModbusLink fixture through the "Modbus" collection. The
 * DLMS tests start their own meter on a loopback port. Every manager they create is stopped with
 * Stop, so its queue thread ends before the test does.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Devices;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using SpotSettings = Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings.ChSpotSettings;

namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    /// <summary>
    /// Every class in the "Modbus" collection gets the same ModbusLink instance, and xUnit runs
    /// them one after another, so register values written here can still be on the bus for later
    /// tests.
    /// </summary>
    [Collection("Modbus")]
    public class MeterTests
    {
        private const TaskPriority High = TaskPriority.High;
        private readonly ModbusLink _link;

        public MeterTests(ModbusLink link)
        {
            _link = link;
        }

        /// <summary>
        /// The socket code and the meter slave number both come from one byte, so Spot(4) gives
        /// socket code "4" on slave 4.
        /// </summary>
        private static ChStatSettings.ChSpotSettings Spot(byte slave)
        {
            ChStatSettings.ChSpotSettings spot = new ChStatSettings.ChSpotSettings();
            spot.SocketCode = slave.ToString();
            spot.MeterSlaveNumber = slave;
            return spot;
        }

        /// <summary>
        /// Each float takes two 16-bit registers, so value i goes to register + 2 * i. For example,
        /// Floats(4, 80, false, 16f, 12f, 8f) puts 16 at 80, 12 at 82 and 8 at 84. littleEndian is
        /// passed to SetFloat unchanged.
        /// </summary>
        private void Floats(byte slave, ushort register, bool littleEndian, params float[] values)
        {
            for (int i = 0; i < values.Length; i++)
                _link.Bus.SetFloat(slave, (ushort)(register + 2 * i), values[i], littleEndian);
        }

        [Fact]
        public void Modbus_meters_read_through_IMeterReadingManager()
        {
            Modbus modbus = _link.Modbus;
            // The DRS202m is on slave 2: 230 goes to register 16, 10 to register 82 and the meter
            // reading to register 352.
            Floats(2, 16, false, 230f);
            Floats(2, 82, false, 10f);
            Floats(2, 352, false, 1234.5f);
            IMeterReadingManager drs = new MeterReadingManagerDrs202m(Spot(2), modbus);
            // An own usage of 2 A is taken off the 10 A read, which gives 8. The expected power
            // 2.3 matches 230 times 10 divided by 1000, and it is compared as a double to three
            // decimals.
            Assert.Equal(8f, drs.ReadCurrent(High, true, 2f, 1));
            Assert.Equal(1234.5f, drs.ReadMeterValue(High));
            Assert.Equal(2.3, (double)drs.ReadCurrentPower(High), 3);

            // The DRT301cII is on slave 4, with phase currents 16, 12 and 8 at registers 80, 82
            // and 84.
            Floats(4, 80, false, 16f, 12f, 8f);
            Floats(4, 150, false, 7.5f);
            Floats(4, 1560, false, 500f);
            IMeterReadingManager drt = new MeterReadingManagerDrt301cII(Spot(4), modbus);
            // With 2 A of own usage on phase 1, L1 becomes 16 - 2 = 14, which is still above 12
            // and 8, so 14 is the result.
            Assert.Equal(14f, drt.ReadCurrent(High, true, 2f, 1));
            Assert.Equal(500f, drt.ReadMeterValue(High));
            Assert.Equal(7.5f, drt.ReadCurrentPower(High));

            // Ten floats are written from 0x1000: voltages 230, 231 and 232 at 0x1000 to 0x1004,
            // four zeros up to 0x100C, then currents 16, 12 and 8 at 0x100E, 0x1010 and 0x1012.
            Floats(5, 0x1000, false, 230f, 231f, 232f, 0, 0, 0, 0, 16f, 12f, 8f);
            Floats(5, 0x1026, false, 7500f);
            Floats(5, 0x1106, false, 500000f);
            IMeterReadingManager algodue = new MeterReadingManagerAlgodue(Spot(5), modbus);
            Assert.Equal(new float?[] { 230f, 231f, 232f }, algodue.ReadVoltageThreePhase(High));
            // Taking 6 A from phase 1 leaves 16 - 6 = 10, so L2's 12 becomes the highest phase and
            // is returned.
            Assert.Equal(12f, algodue.ReadCurrent(High, true, 6f, 1));
            // The energy written as 500000 and the power written as 7500 come back as 500 and 7.5,
            // a factor of 1000 in both.
            Assert.Equal(500f, algodue.ReadMeterValue(High));
            Assert.Equal(7.5f, algodue.ReadCurrentPower(High));

            // The optical meter's values are little-endian and packed from register 101: currents
            // 12, 16 and 8, then 700 at 107, 1.5 at 109 and 3.2 at 111.
            Floats(7, 101, true, 12f, 16f, 8f, 700f, 1.5f, 3.2f);
            IMeterReadingManager optical = new OpticalMeterReadingManager(Spot(7), modbus);
            // With no own usage given, the highest phase current, L2's 16, is returned unchanged.
            Assert.Equal(16f, optical.ReadCurrent(High, true, null, null));
            Assert.Equal(16f, optical.ReadCurrent(High, false, null, null));   // the highest phase, cached too
            Assert.Equal(700f, optical.ReadMeterValue(High));
            Assert.Equal(1.5f, optical.ReadEnergyActive(High));
            Assert.Equal(3.2f, optical.ReadCurrentPower(High));
        }

        [Fact]
        public void LoadProfileWorker_keeps_the_quarter_hour_meter_value_in_the_station_state()
        {
            // Only the meter reading register is set here, because the energy comes from the
            // difference to the saved quarter-hour value.
            Floats(2, 352, false, 1234.5f);
            MeterReadingManagerDrs202m drs = new MeterReadingManagerDrs202m(Spot(2), _link.Modbus);
            LoadProfileData saved = new LoadProfileData();
            saved.MeterValueForLoadProfile = 1200f;
            // The saved reading is 1200, timestamped fifteen minutes before now.
            saved.MeterValueTimestampUTC = DateTime.UtcNow.AddMinutes(-15);
            // The worker is disposed by the using block at the end of the test.
            using (LoadProfileWorker worker = new LoadProfileWorker(drs, saved, "lp"))
            {
                // The worker is attached after the manager is constructed, and ReadEnergyActive on
                // drs then goes through it.
                drs.LoadProfileWorker = worker;
                // The energy since the saved reading is 1234.5 - 1200 = 34.5. Afterwards, 1234.5
                // must be stored as the new value for socket "lp", both in the station state in
                // memory and in its file.
                Assert.Equal(34.5, (double)drs.ReadEnergyActive(High), 3);
                Assert.Equal(1234.5f, StationState.Current.LoadProfileData.Find(d => d.SocketCode == "lp").MeterValueForLoadProfile);
                Assert.Contains("1234.5", File.ReadAllText(StationState.FilePath));
            }
        }
    }

    /// <summary>
    /// This class is not in the "Modbus" collection, because these tests use TCP meters on loopback
    /// and need no serial link.
    /// </summary>
    public class DlmsMeterTests
    {
        private static SpotSettings Spot(int port)
        {
            SpotSettings spot = new SpotSettings();
            spot.SocketCode = "D" + port;
            spot.MeterIP = "127.0.0.1";
            spot.MeterPort = port;
            return spot;
        }

        /// <summary>Ends the queue's thread (a stop before the thread runs is overridden by it).</summary>
        private static void Stop(DlmsMeterReadingManager manager)
        {
            // Blocks until the queue reports it has shut down. There is no time limit, so a queue
            // that never stops keeps the test waiting.
            while (!manager.ReadingQueue.HasShutDown)
            {
                manager.ReadingQueue.StopProcessingTasks();
                System.Threading.Thread.Sleep(50);
            }
        }

        [Fact]
        public void Dlms_meter_is_read_through_the_task_queue()
        {
            using (DlmsMeter meter = new DlmsMeter(0))
            {
                meter.Log = TextWriter.Null;
                // Meter values are set under their code strings. The value 123456 is read back as
                // 123.456, and the phase currents 1600, 1200 and 800 are read back as 16, 12 and
                // 8.
                meter.Set("1-1:1.8.0", 123456);
                meter.Set("1-0:31.7.0", 1600);
                meter.Set("1-0:51.7.0", 1200);
                meter.Set("1-0:71.7.0", 800);
                DlmsMeterReadingManager manager = new DlmsMeterReadingManager(Spot(meter.Port), null);
                try
                {
                    Assert.True(manager.IsInWorkingOrder);
                    Assert.Equal(123.456f, manager.ReadMeterValue(TaskPriority.High));
                    // own usage of 2 A on phase 1: L1 16 - 2 = 14 A is the highest phase
                    Assert.Equal(14f, manager.ReadCurrent(TaskPriority.High, true, 2f, 1));
                    // All three phase currents are nonzero, and the manager reports three phases
                    // used.
                    Assert.Equal(CarPhasesEnum.Three, manager.CarActualPhasesUsed);

                    // Energy is read once a quarter hour: a second call in it keeps the first value.
                    while (DateTime.Now.Minute % 15 == 14 && DateTime.Now.Second >= 50)
                        System.Threading.Thread.Sleep(1000);
                    // The loop above waits out the last 10 seconds of a quarter hour (for example,
                    // from 10:14:52 until 10:15:00), so both reads fall in the same quarter. The
                    // first read sees 2500; then 9999 is set, and the second read must still
                    // return the first value.
                    meter.Set("1-1:1.4.0", 2500);
                    float? energy = manager.ReadEnergyActive(TaskPriority.High);
                    meter.Set("1-1:1.4.0", 9999);
                    Assert.NotNull(energy);
                    Assert.Equal(energy, manager.ReadEnergyActive(TaskPriority.High));
                }
                finally
                {
                    // The queue thread is stopped even when an assertion fails; the meter is
                    // disposed by the using block afterwards.
                    Stop(manager);
                }
            }
        }

        [Fact]
        public void Absent_dlms_meter_sends_MeterOFF()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped again,
            // so nothing answers on that port when the manager connects.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            DlmsMeterReadingManager manager = new DlmsMeterReadingManager(Spot(port), null);
            // The checks below run only after the manager's queue has shut down.
            Stop(manager);
            Assert.False(manager.IsInWorkingOrder);
            Assert.Contains("MeterOFF", File.ReadAllText(MonitoringHelper.FilePath));
        }
    }
}
