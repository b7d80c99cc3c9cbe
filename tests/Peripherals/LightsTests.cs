namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    using System.IO;
    using System.Reflection;
    using Xunit;
    using Zenvibex.ObraNia.ChargingStation.Common.BE;
    using Zenvibex.ObraNia.ChargingStation.Peripherals;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.Lights;

    /// <summary>The status lights: by GPIO pins, by the light driver's register, and the socket controller's lights.</summary>
    [Collection("Modbus")]
    public class LightsTests
    {
        private readonly ModbusLink _link;

        public LightsTests(ModbusLink link)
        {
            _link = link;
        }

        /// <summary>A new LightSignal (a process-wide singleton) in the given mode.</summary>
        private LightSignal NewLightSignal(bool useDriver)
        {
            typeof(LightSignal).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            _link.Bus.SetRegister(ChStatSettings.Current.LightDriverSlaveAddress, 10, 0x0100); // its version
            bool was = ChStatSettings.Current.UseDriverToSetLights;
            ChStatSettings.Current.UseDriverToSetLights = useDriver;
            try
            {
                return LightSignal.Create(_link.Modbus);
            }
            finally
            {
                ChStatSettings.Current.UseDriverToSetLights = was;
            }
        }

        private static string Pins()
        {
            string pins = "";
            foreach (string pin in new[] { "E1", "H9", "B15", "B12", "B13", "D2" })
                pins += File.ReadAllText(Path.Combine("gpio", pin));
            return pins;
        }

        [Fact]
        public void LightSignal_drives_ring_and_lines_by_GPIO()
        {
            using (LightSignal lights = NewLightSignal(false))
            {
                lights.SetUpChargingSpots(new[] { "L", "R" });
                // ring E1 H9 | left green B15, red B12 | right green B13, red D2
                Assert.Equal("10" + "10" + "10", Pins());
                lights.UpdateStatus("L", ChargingStatusEnum.Charging);
                Assert.Equal("01" + "01" + "10", Pins());
                lights.UpdateStatus("L", ChargingStatusEnum.OutOfService);
                lights.UpdateStatus("R", ChargingStatusEnum.ConnectorLocked);
                Assert.Equal("11" + "01" + "01", Pins());
            }
        }

        [Fact]
        public void LightSignal_writes_intensity_and_light_bits_to_the_driver()
        {
            ChStatSettings settings = ChStatSettings.Current;
            using (LightSignal lights = NewLightSignal(true))
            {
                lights.SetUpChargingSpots(new[] { "L", "R" });
                int intensity = settings.DefaultLightIntensity << 8;
                // left green 0x01, right green 0x02, green flashing ring 0x10
                Assert.Equal(intensity | 0x13, _link.Bus.GetRegister(settings.LightDriverSlaveAddress, settings.LightSettingsRegister));
                lights.UpdateStatus("R", ChargingStatusEnum.Charging);
                // left green 0x01, right red 0x08, green circling ring 0x20
                Assert.Equal(intensity | 0x29, _link.Bus.GetRegister(settings.LightDriverSlaveAddress, settings.LightSettingsRegister));
            }
        }

        [Theory]
        [InlineData(ChargingStatusEnum.Available, 2, 0)]
        [InlineData(ChargingStatusEnum.Charging, 1, 0)]
        [InlineData(ChargingStatusEnum.Faulted, 4, 0)]
        [InlineData(ChargingStatusEnum.OutOfService, 6, 0)]
        [InlineData(ChargingStatusEnum.Reserved, 4, 2)] // the first write (both its tries) unanswered: written again
        public void BalsSocketLights_write_the_colour_to_the_socket_controller(ChargingStatusEnum status, int colour, int unanswered)
        {
            byte slave = ChStatSettings.Current.IEC61851SlaveNumber;
            _link.Bus.SetRegister(slave, 20, 0);
            _link.Bus.SkipReplies = unanswered;
            new BalsSocketLights("L", 20, _link.Modbus).UpdateStatus(status);
            Assert.Equal(colour, _link.Bus.GetRegister(slave, 20));
        }
    }
}
