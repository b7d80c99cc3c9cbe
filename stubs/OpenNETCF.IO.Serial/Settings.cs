// Replacement for the outside library OpenNETCF.IO.Serial: the settings types its Port takes,
// with the members PortWrapper sets.
using System.IO.Ports;

namespace OpenNETCF.IO.Serial
{
    public enum BaudRates
    {
        CBR_110 = 110, CBR_300 = 300, CBR_600 = 600, CBR_1200 = 1200, CBR_2400 = 2400, CBR_4800 = 4800,
        CBR_9600 = 9600, CBR_14400 = 14400, CBR_19200 = 19200, CBR_38400 = 38400, CBR_56000 = 56000,
        CBR_57600 = 57600, CBR_115200 = 115200, CBR_128000 = 128000, CBR_230400 = 230400,
        CBR_256000 = 256000, CBR_460800 = 460800, CBR_921600 = 921600
    }

    /// <summary>Same order as System.IO.Ports.Parity.</summary>
    public enum Parity { None, Odd, Even, Mark, Space }

    public enum StopBits { One, OnePointFive, Two }

    public enum DTRControlFlows { Disable }

    public class BasicPortSettings
    {
        public BaudRates BaudRate = BaudRates.CBR_19200;
        public byte ByteSize = 8;
        public Parity Parity = Parity.None;
        public StopBits StopBits = StopBits.One;
    }

    /// <summary>
    /// Line settings applied at Open. Timeouts are in ms; a value above int.MaxValue waits forever.
    /// The XOFF and special-character settings are kept only: SerialPort under Mono has none.
    /// </summary>
    public class DetailedPortSettings
    {
        public DTRControlFlows DTRControl = DTRControlFlows.Disable;
        public bool TxContinueOnXOff;
        public bool ReplaceErrorChar;
        public char EOFChar;
        public char ErrorChar;
        public char EVTChar;
        public uint ReadTimeout = 1000;
        public uint WriteTimeout = 1000;

        internal Handshake Handshake = Handshake.None;
    }

    public class HandshakeNone : DetailedPortSettings
    {
    }

    public class HandshakeCtsRts : DetailedPortSettings
    {
        public HandshakeCtsRts() { Handshake = Handshake.RequestToSend; }
    }

    public class HandshakeXonXoff : DetailedPortSettings
    {
        public HandshakeXonXoff() { Handshake = Handshake.XOnXOff; }
    }

    /// <summary>Device control block of an open port, as GetAllSettings fills it.</summary>
    public class DCB
    {
        public int BaudRate;
        public byte ByteSize;
        public Parity Parity;
        public StopBits StopBits;
    }

    public class CommCapabilities
    {
        public int MaxRxQueue;
        public int MaxTxQueue;
    }
}
