// Stand-in: the station's devices and servers for this machine (Modbus bus, RFID reader, DLMS meter,
// OCPP central system, an ISO 15118 car). Each mode is one device; it answers from its own tables and
// from the requests, and binds or connects to 127.0.0.1 only.
using System;

namespace Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            string[] rest = new string[Math.Max(0, args.Length - 1)];
            Array.Copy(args, 1, rest, 0, rest.Length);
            switch (mode)
            {
                case "modbus": return ModbusBus.Run(rest);
                case "rfid": return RfidReaderDevice.Run(rest);
                case "dlms": return DlmsMeter.Run(rest);
                case "centralsystem": return CentralSystem.Run(rest);
                case "ev": return ElectricVehicle.Run(rest);
                default:
                    Console.Error.WriteLine("usage: Devices.exe modbus|rfid|dlms|centralsystem|ev ARGS");
                    return 2;
            }
        }
    }
}
