// Stand-in for the station's GPIO device driver (namespaces Zenvibex.WinCE.GPIO and
// Zenvibex.WinCE.ZenvibexGpio): each pin is a file holding 0 or 1 in the working folder's gpio/
// folder (gpio/E1, gpio/B15 ...; the buzzer is gpio/buzzer). Outputs are written to their file,
// inputs are read from it on every Value get, so a run or a test flips an input by writing its file.
// The buzzer, which a run cannot hear, also records each switch in gpio/buzzer.log ("ms 1" or "ms 0").
using System;
using System.IO;

namespace Zenvibex.WinCE.GPIO
{
    /// <summary>GPIO bank.</summary>
    public enum Port { B, D, E, H }

    /// <summary>Direction of a pin.</summary>
    public enum PinConfiguration { In, Output }

    /// <summary>Level of a pin.</summary>
    public enum PinValue { Low = 0, High = 1 }

    /// <summary>Names one pin.</summary>
    public class PinName
    {
        private Port _port;
        private int _number;

        public PinName(Port port, int number)
        {
            _port = port;
            _number = number;
        }

        public Port Port { get { return _port; } }
        public int Number { get { return _number; } }
    }

    /// <summary>One GPIO pin, kept in the file gpio/PORTNUMBER of the working folder.</summary>
    public class Pin : IDisposable
    {
        private Port _port;
        private int _number;
        private string _file;

        /// <summary>Opens the pin as an input; a pin file not there yet is made, reading 0.</summary>
        public Pin(Port port, int number, PinConfiguration configuration)
        {
            _port = port;
            _number = number;
            _file = PinFile.PathOf(port.ToString() + number);
            if (!File.Exists(_file))
                PinFile.Write(_file, PinValue.Low);
        }

        /// <summary>Opens the pin as an output and drives the initial level.</summary>
        public Pin(Port port, int number, PinConfiguration configuration, PinValue initialValue)
            : this(port, number, configuration)
        {
            PinFile.Write(_file, initialValue);
        }

        public Port Port { get { return _port; } }
        public int Number { get { return _number; } }

        /// <summary>Reads the pin file on every get; a set writes it.</summary>
        public PinValue Value
        {
            get { return PinFile.Read(_file); }
            set { PinFile.Write(_file, value); }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The pin files: one byte, '0' or '1', rewritten in place so a reader never sees it empty.</summary>
    internal static class PinFile
    {
        public static string PathOf(string name)
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "gpio");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        public static void Write(string file, PinValue value)
        {
            using (FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.WriteByte(value == PinValue.High ? (byte)'1' : (byte)'0');
                fs.SetLength(1);
            }
        }

        public static PinValue Read(string file)
        {
            // A writer that truncates first (echo 1 > gpio/B1) can leave the file empty for a moment.
            for (int i = 0; ; i++)
            {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int b = fs.ReadByte();
                    if (b >= 0 || i == 10)
                        return b == '1' ? PinValue.High : PinValue.Low;
                }
                System.Threading.Thread.Sleep(1);
            }
        }
    }
}

namespace Zenvibex.WinCE.ZenvibexGpio
{
    /// <summary>Buzzer outputs: Ao5 switches the tone on, Ao4 switches it off.</summary>
    public enum ZenvibexGpioPinEnum { Ao4, Ao5 }

    /// <summary>
    /// The buzzer driver; the tone's state is the pin file gpio/buzzer (1 = sounding), and each switch
    /// is recorded in gpio/buzzer.log with its time in milliseconds.
    /// </summary>
    public static class ZenvibexGpioDriverV1
    {
        public static void WriteOutputValueToDevice(ZenvibexGpioPinEnum pin)
        {
            string buzzer = Zenvibex.WinCE.GPIO.PinFile.PathOf("buzzer");
            bool on = pin == ZenvibexGpioPinEnum.Ao5;
            Zenvibex.WinCE.GPIO.PinFile.Write(buzzer, on ? Zenvibex.WinCE.GPIO.PinValue.High : Zenvibex.WinCE.GPIO.PinValue.Low);
            System.IO.File.AppendAllText(buzzer + ".log", (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) + (on ? " 1\n" : " 0\n"));
        }
    }
}
