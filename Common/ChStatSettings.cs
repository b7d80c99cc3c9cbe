using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation
{
    /// <summary>
    /// The charging station's settings, read from NANDFlash\Zenvibex\ChargingStationSettings.xml on
    /// first use. Current throws when the file cannot be read.
    /// </summary>
    public class ChStatSettings
    {
        /// <summary>
        /// The spot settings under the name the DRS202M readers use; the same members.
        /// </summary>
        public class ChSpotSettings : Common.BE.ChStatSettings.ChSpotSettings
        {
        }

        /// <summary>
        /// Path of the settings file, relative to the working folder.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.Combine("NANDFlash", "Zenvibex"), "ChargingStationSettings.xml");

        private static readonly object _sync = new object();
        private static ChStatSettings _current;

        public static ChStatSettings Current
        {
            get
            {
                lock (_sync)
                {
                    if (_current == null)
                    {
                        using (FileStream file = File.OpenRead(FilePath))
                            _current = (ChStatSettings)new XmlSerializer(typeof(ChStatSettings)).Deserialize(file);
                    }
                    return _current;
                }
            }
        }

        #region Modbus
        public string ModbusPort { get; set; }
        public int ModbusBaudrate { get; set; }
        public int ModbusDatabits { get; set; }
        public Parity ModbusParity { get; set; }
        public StopBits ModbusStopBits { get; set; }
        public byte IOControllerSlaveNumber { get; set; }
        public byte IEC61851SlaveNumber { get; set; }
        #endregion

        #region Peripherals
        public DigitalIOParameters DigitalIO { get; set; }
        public bool UseDriverToSetLights { get; set; }
        public int DefaultLightIntensity { get; set; }
        public byte LightDriverSlaveAddress { get; set; }
        public ushort LightSettingsRegister { get; set; }
        public RfidCardType SupportedRfidCardType { get; set; }
        #endregion

        #region Network
        public string MyIP { get; set; }
        public string DNS { get; set; }
        public string DefaultGateway { get; set; }
        public string Subnetmask { get; set; }
        public bool EnableDHCP { get; set; }
        #endregion

        /// <summary>
        /// The station's services, in the order ServiceStarter starts them.
        /// </summary>
        public ServiceInfo[] Services { get; set; }
    }
}
