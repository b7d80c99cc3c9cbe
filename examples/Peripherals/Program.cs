/*
 * Exercises the station's peripherals over one Modbus connection, which the IO controller, the
 * meter reader and the lights all share. The connection is closed in the finally block on every
 * path. The steps run in order: IO configuration, meter readings, light status, then a timed RFID
 * listen. The first exception skips the remaining steps and gives exit code 1.
 */
namespace Zenvibex.ObraNia.ChargingStation.Examples.Peripherals
{
    #region Namespaces
    using System;
    using System.Threading;
    using Zenvibex.ObraNia.ChargingStation.Common.BE;
    using Zenvibex.ObraNia.ChargingStation.Peripherals;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid;
    #endregion

    /// <summary>
    /// Example: opens the Modbus bus the settings name, reads the IO controller's configuration and
    /// a DRS202M meter, sets the status lights, and listens for an RFID card on COM2 for a while.
    /// Run in the station's folder (NANDFlash/Zenvibex/ChargingStationSettings.xml).
    /// Usage: PeripheralsExample [METER_SLAVE (2)] [LISTEN_SECONDS (5)]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both parses run before the try. A bad value, or a slave number above 255, therefore
            // throws out of Main uncaught, and so does a failing Modbus.Create.
            byte meterSlave = args.Length > 0 ? byte.Parse(args[0]) : (byte)2;
            int listenSeconds = args.Length > 1 ? int.Parse(args[1]) : 5;
            Modbus modbus = Modbus.Create();
            try
            {
                // The IO controller's slave number comes from the settings file. Only the meter's
                // slave number comes from the command line.
                IOController io = new IOController(modbus, ChStatSettings.Current.IOControllerSlaveNumber);
                IOController.IOConfiguration config = io.GetConfiguration();
                // A null configuration is printed as no answer instead of being thrown, so the run
                // goes on to the meter.
                if (config == null)
                    Console.WriteLine("IO controller: no answer");
                else
                    Console.WriteLine("IO controller: software {0}, hardware {1}, station type {2}, meters {3}/{4}",
                        config.SoftwareVersion, config.HardwareVersion, config.StationType, config.Meter1Type, config.Meter2Type);

                // These spot settings are built here, not loaded, and carry only a socket code and
                // the meter slave number.
                ChStatSettings.ChSpotSettings spot = new ChStatSettings.ChSpotSettings();
                spot.SocketCode = "1";
                spot.MeterSlaveNumber = meterSlave;
                IMeterReadingManager meter = new MeterReadingManagerDrs202m(spot, modbus);
                Console.WriteLine("Meter (slave {0}): {1} kWh, {2} A, {3} kW", meterSlave,
                    meter.ReadMeterValue(TaskPriority.High), meter.ReadCurrent(TaskPriority.High, true, null, null),
                    meter.ReadCurrentPower(TaskPriority.High));

                // The using block disposes the lights before the finally block closes modbus, so
                // they are released while the bus is still open.
                using (LightSignal lights = LightSignal.Create(modbus))
                {
                    lights.SetUpChargingSpots(new[] { "1" });
                    lights.UpdateStatus("1", ChargingStatusEnum.Available);
                    Console.WriteLine("Lights: socket 1 shows Available");

                    RfidReader reader = RfidReader.Instance;
                    reader.CardSwiped += (sender, e) => Console.WriteLine("Card: " + e.CardIdentifier);
                    Console.WriteLine("RFID: listening {0} s: {1}", listenSeconds, reader.StartListening("example"));
                    // The main thread only sleeps here. Cards swiped during this time are printed
                    // by the CardSwiped handler on whatever thread raises it.
                    Thread.Sleep(listenSeconds * 1000);
                    reader.StopListening("example done");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Peripherals failed: {0}: {1}", ex.GetType().Name, ex.Message);
                return 1;
            }
            finally
            {
                // This also runs after a caught exception, once the return value has already been
                // chosen.
                modbus.Close();
            }
        }
    }
}
