/*
 * Exception carrying a caller-supplied message about a COM port that is already open.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    class ComPortAlreadyOpenException : ApplicationException
    {
        public ComPortAlreadyOpenException(string message)
            : base(message)
        {
        }
    }
}
