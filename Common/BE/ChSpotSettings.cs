namespace Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings
{
    /// <summary>
    /// The settings of one charging spot (socket) and its meter.
    /// </summary>
    public class ChSpotSettings
    {
        public string SocketCode { get; set; }
        /// <summary>Modbus slave number of the spot's meter.</summary>
        public byte MeterSlaveNumber { get; set; }
        public bool TurnOnMeterLogging { get; set; }
        public bool UseOnePhaseMeter { get; set; }
        /// <summary>Address, port and serial number of a DLMS meter read over TCP.</summary>
        public string MeterIP { get; set; }
        public int MeterPort { get; set; }
        public string MeterSerial { get; set; }
    }
}
