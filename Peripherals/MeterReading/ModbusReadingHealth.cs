namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Specific Health register to monitor how meters are doing 
    /// </summary>
    public class ModbusReadingHealth
    {
        public byte Readings = 0;
        public byte Errors = 0;

        /// <summary>
        /// register is 1-based, and each register holds the count of readings followed by the count
        /// of errors. For example, register 3 reads bytes 4 and 5.
        /// </summary>
        public ModbusReadingHealth(byte[] rawData, int register)
        {
            try
            {
                // register starts at 1 and 2 bytes per register
                int idx = (register - 1) * 2;
                Readings = rawData[idx];
                Errors = rawData[idx + 1];
            }
            catch (System.Exception ex)
            {
                int len = rawData.Length;
            }
        }

        public bool NoSuccessfulReadings => (Readings == 0 || Errors >= Readings);
        public bool AllErrors => (Readings != 0 && Errors >= Readings);
        public bool AtLeastOneSuccessfulReading => (Readings > 0 && Errors < Readings);
    }
}
