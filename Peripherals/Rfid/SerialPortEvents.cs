using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// Mono's SerialPort has the DataReceived event but never raises it. Under Mono, every port
    /// handed to Watch gets the event raised from one background thread while bytes wait to be read
    /// (checked every 10 ms), so the readers' handlers run as they do on Windows; a closed port is
    /// dropped. Elsewhere Watch does nothing.
    /// </summary>
    internal static class SerialPortEvents
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static readonly MethodInfo _raise = Type.GetType("Mono.Runtime") == null ? null
            : typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
        private static readonly List<SerialPort> _ports = new List<SerialPort>();
        private static Thread _thread = null;

        public static void Watch(SerialPort port)
        {
            if (_raise == null) return;
            lock (_ports)
            {
                if (!_ports.Contains(port)) _ports.Add(port);
                if (_thread == null)
                {
                    _thread = new Thread(RaiseDataReceived);
                    _thread.IsBackground = true;
                    _thread.Start();
                }
            }
        }

        private static void RaiseDataReceived()
        {
            object[] args = { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null) };
            while (true)
            {
                SerialPort[] ports;
                lock (_ports) ports = _ports.ToArray();
                foreach (SerialPort port in ports)
                {
                    if (!port.IsOpen)
                    {
                        lock (_ports) _ports.Remove(port); // Watch adds it again when it reopens
                        continue;
                    }
                    try
                    {
                        if (port.BytesToRead > 0)
                            _raise.Invoke(port, args);
                    }
                    catch (InvalidOperationException) { } // closed meanwhile
                    catch (Exception ex)
                    {
                        _log.ErrorException("SerialPortEvents: DataReceived handler failed", ex);
                    }
                }
                Thread.Sleep(10);
            }
        }
    }
}
