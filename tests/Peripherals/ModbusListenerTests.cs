/*
 * Checks that the listener polls the IO controller at slave 10 over the shared Modbus link and
 * raises the callbacks registered with it. Each callback is made by Record and only appends
 * "name=state" to _calls. WaitFor then takes entries until one with the wanted prefix arrives or
 * the time runs out. The test sets registers on the device-side bus, registers the flag, meter,
 * current and trip callbacks, then calls InitializationComplete and Start, and changes registers
 * to drive each case.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    [Collection("Modbus")]
    public class ModbusListenerTests
    {
        private readonly ModbusLink _link;
        /// <summary>
        /// Callbacks run on the listener's threads, so a thread-safe BlockingCollection hands their
        /// records over to the test thread.
        /// </summary>
        private readonly BlockingCollection<string> _calls = new BlockingCollection<string>();

        public ModbusListenerTests(ModbusLink link)
        {
            _link = link;
        }

        private WaitCallback Record(string name)
        {
            // For example, Record("Trip0") called with state 1 adds "Trip0=1".
            return state => _calls.Add(name + "=" + state);
        }

        private void WaitFor(string call, int ms)
        {
            string seen;
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // The time left is recomputed before each take and kept at zero or above. A negative
            // timeout other than -1 makes TryTake throw, and -1 would wait forever. Entries with
            // another prefix are dropped.
            while (_calls.TryTake(out seen, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if (seen.StartsWith(call))
                    return;
            Assert.True(false, call + " did not come");
        }

        [Fact]
        public void Listener_polls_the_IO_controller_and_raises_its_callbacks()
        {
            Devices.ModbusBus bus = _link.Bus;
            // Slave 1 gets its version registers, and the IO controller (slave 10) gets a cleared
            // status register and a current float of 10.5 A at register 7.
            bus.SetRegister(1, 10, 0x0102);
            bus.SetRegister(1, 11, 0x0300);
            bus.SetRegister(10, 3, 0);
            bus.SetFloat(10, 7, 10.5f, false);
            ModbusListener listener = ModbusListener.Create(_link.Modbus);
            ChStatSettings.ChSpotSettings spot = new ChStatSettings.ChSpotSettings();
            spot.SocketCode = "1";
            spot.MeterSlaveNumber = 2;
            listener.AddIECFlag(0, ModbusListener.IECFlagType.CarReady, Record("CarReady"));
            listener.AddIECFlag(0, ModbusListener.IECFlagType.PluggedInCar, Record("PluggedInCar"));
            listener.AddMeterReadingManager(new MeterReadingManagerDrs202m(spot, _link.Modbus), "1", 0,
                Record("TooHigh"), Record("MeterError"), true, 0f, 1, false, false, new SocketControllerStates());
            for (int i = 0; i < 2; i++)
            {
                // Only socket 0 recalculates its current when the input limit changes.
                listener.AddSetCurrentMethodsCalls(i, Record("SinglePhase" + i), i == 0 ? Record("InputLimit0") : null);
                listener.AddRCDAndTripAutoreclosureCall(i, Record("Trip" + i));
            }
            bool powerLoss = false;
            listener.PowerLossDetected += (s, e) => powerLoss = true;
            // All the registrations come before InitializationComplete and Start.
            listener.InitializationComplete();
            Assert.False(listener.IsFeedbackRepresentedAsOneFlag);   // hardware 3.0
            listener.Start();
            listener.SetMaximumAllowedCurrent("1", 16);
            try
            {
                // Gives the listener time to poll the cleared state before the status register
                // changes.
                Thread.Sleep(1500);
                bus.SetRegister(10, 3, 0x0007);   // socket 0: plugged in station and car, car ready
                WaitFor("CarReady=True", 4000);
                Assert.True(listener.GetCarReady(0));
                Assert.True(listener.GetIsCableInCar(0));
                Assert.True(listener.IsCableInStation(0));
                Assert.Equal(10.5f, listener.GetCurrent("1"));
                Assert.Equal(CarPhasesEnum.One, listener.GetCarPhases(0));
                Assert.Equal(23, listener.Temperature);

                bus.SetRegister(10, 2, 0x0001);   // input 1: power decrease and protection trip
                WaitFor("Trip0=1", 4000);
                Assert.True(listener.IsTripping(0, true));
                listener.SetRCDAutoreclosure(0, true);
                // Register 2 goes from 1 to 5, so turning on autoreclosure adds the bit of value 4
                // beside the trip bit.
                Assert.Equal(5, bus.GetRegister(10, 2));

                bus.SetFloat(10, 7, 20f, false);   // 125 % of 16 A for more than 8 s
                // The 12 s wait leaves room above the 8 s that the current must stay high before
                // TooHigh is raised.
                WaitFor("TooHigh=Current was more than 120 percent over the allowed maximum (16)", 12000);

                // With the bus dropping its replies, polling of the IO controller fails and the
                // listener raises PowerLossDetected. The test waits for it up to 100 times 100 ms.
                bus.SkipReplies = 1000;
                for (int i = 0; i < 100 && !powerLoss; i++)
                    Thread.Sleep(100);
                Assert.True(powerLoss);
                Assert.Contains("<td>1</td>", listener.IOControllerStatisticsToWebPage());
            }
            finally
            {
                // SkipReplies is reset here because the bus is shared with every later test in the
                // "Modbus" collection.
                listener.Stop();
                bus.SkipReplies = 0;
            }
        }
    }
}
