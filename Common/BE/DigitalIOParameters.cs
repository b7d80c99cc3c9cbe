namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Which digital inputs of the IO controller the station uses, and their polarity.
    /// </summary>
    public class DigitalIOParameters
    {
        /// <summary>An input asks for a decrease of the station's power.</summary>
        public bool DecreasePower { get; set; }
        public bool DecreasePowerNormallyOff { get; set; }
        /// <summary>The decrease-power signal is on input 1 (else on input 2).</summary>
        public bool DecreasePowerInput1 { get; set; }
        /// <summary>An input reports the protection (RCD) tripping.</summary>
        public bool ProtectionTripping { get; set; }
        public bool ProtectionTrippingNormallyOff { get; set; }
        /// <summary>Inputs report the parking spots occupied.</summary>
        public bool ParkingOccupied { get; set; }
        public bool ParkingOccupiedNormallyOff { get; set; }
    }
}
