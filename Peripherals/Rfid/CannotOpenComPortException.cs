/*
 * Exception type that carries only a message, for a COM port that could not be opened.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    public class CannotOpenComPortException :ApplicationException
    {
        public CannotOpenComPortException(string message)
            : base(message)
        { }
    }
}
