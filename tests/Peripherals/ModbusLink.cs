using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Devices;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    /// <summary>
    /// A pseudo-terminal pair made by socat: Link is the station's end (a port name), Link + "-dev"
    /// the device stand-in's end. Mono's SerialPort needs the ptyshim (LD_PRELOAD) to open it.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        public readonly string Link;
        private readonly Process _socat;

        public PtyPair(string link)
        {
            Link = link;
            File.Delete(link);
            File.Delete(DeviceEnd);
            ProcessStartInfo info = new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + link + " pty,raw,echo=0,link=" + DeviceEnd);
            info.UseShellExecute = false;
            _socat = Process.Start(info);
            Stopwatch watch = Stopwatch.StartNew();
            while (!(File.Exists(link) && File.Exists(DeviceEnd)) && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
        }

        public string DeviceEnd { get { return Link + "-dev"; } }

        public void Dispose()
        {
            if (!_socat.HasExited)
                _socat.Kill();
            _socat.WaitForExit();
        }
    }

    /// <summary>
    /// The station's Modbus master (a process-wide singleton) on COM1 as the shipped settings
    /// name it, with the bus stand-in (IO controller slave 10) on the other end.
    /// </summary>
    public sealed class ModbusLink : IDisposable
    {
        public readonly PtyPair Pty;
        public readonly ModbusBus Bus;
        public readonly Modbus Modbus;

        public ModbusLink()
        {
            if (!File.Exists(ChStatSettings.FilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ChStatSettings.FilePath));
                File.Copy(Path.Combine(ServiceStarter.StationRun.Top, "ServiceStarter", ChStatSettings.FilePath), ChStatSettings.FilePath);
            }
            Pty = new PtyPair(ChStatSettings.Current.ModbusPort);
            Bus = new ModbusBus(Pty.DeviceEnd, ChStatSettings.Current.IOControllerSlaveNumber);
            Bus.Log = TextWriter.Null;
            Modbus = Modbus.Create();
        }

        public void Dispose()
        {
            Modbus.Close();
            Bus.Dispose();
            Pty.Dispose();
        }
    }

    [CollectionDefinition("Modbus")]
    public class ModbusCollection : ICollectionFixture<ModbusLink>
    {
    }
}
