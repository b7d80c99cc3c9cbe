/*
 * Exception with a fixed message for use of a COM port that is not open.
 */
using System;


namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    class ComPortNotOpenException : ApplicationException
    {
        public ComPortNotOpenException() : base("COM port ni odprt.")
        {
        }
    }
}
