using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// Izpeljan exception, ki se sproža kadar RFID bralnik vrne neočakovan odgovor!
    /// </summary>
    class RfidReaderUnexpectedValueException : ApplicationException
    {
        /// <summary>
        /// The default message is kept in Slovenian, to match the messages elsewhere in the log.
        /// </summary>
        public RfidReaderUnexpectedValueException()
            : base("RfidReader je vrnil nepričakovano vrednost.")
        {
        }
        public RfidReaderUnexpectedValueException(string message) : base(message) { }
    }
    
}
