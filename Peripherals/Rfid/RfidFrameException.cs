/*
 * Exception carrying a caller-supplied message about an RFID frame.
 */
using System;


namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    public class RfidFrameException : ApplicationException
    {
        public RfidFrameException(string message)
            : base(message)
        {
        }
    }
}
