/*
 * Plain holder of serial port parameters; each field keeps its type's default until it is
 * assigned.
 */
using System.IO.Ports;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    class SerialPortSettings
    {
        public string PortName;
        public int BaudRate;
        public int Databits;
        public Parity Parity;
        public StopBits StopBits;

        public SerialPortSettings()
        {
        }
    }
}
