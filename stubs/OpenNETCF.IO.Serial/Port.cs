// Replacement for the outside library OpenNETCF.IO.Serial (its serial Port class), which is not
// to be had here. Only the members PortWrapper calls, written from that caller; the real work is
// handed to System.IO.Ports.SerialPort.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace OpenNETCF.IO.Serial
{
    /// <summary>
    /// A serial port. Settings are applied at Open; Open and Close report failure by returning false.
    /// </summary>
    public class Port : IDisposable
    {
        public delegate void CommEvent();
        public delegate void CommChangeEvent(bool NewState);
        public delegate void CommErrorEvent(string Description);

        public event CommEvent DataReceived;
        public event CommEvent FlagCharReceived;
        public event CommEvent HighWater;
        /// <summary>No power notices reach a serial port on this machine; never raised.</summary>
#pragma warning disable 0067
        public event CommEvent PowerEvent;
#pragma warning restore 0067
        public event CommEvent TxDone;
        public event CommChangeEvent CTSChange;
        public event CommChangeEvent DSRChange;
        public event CommChangeEvent RingChange;
        public event CommChangeEvent RLSDChange;
        public event CommErrorEvent OnError;

        #region Variables
        private static readonly Dictionary<IntPtr, Port> _handles = new Dictionary<IntPtr, Port>();
        private static int _lastHandle = 0;

        private readonly SerialPort _port = new SerialPort();
        private readonly int _rxBufferSize;
        private readonly int _txBufferSize;
        private string _portName;
        private DetailedPortSettings _detailedSettings = new HandshakeNone();
        private readonly BasicPortSettings _settings = new BasicPortSettings();
        private int _inputLen = 0;
        private IntPtr _handle = IntPtr.Zero;
        #endregion

        /// <summary>
        /// Creates the port, not opened.
        /// </summary>
        public Port(string portName, int rxBufferSize, int txBufferSize)
        {
            _portName = portName;
            _rxBufferSize = rxBufferSize;
            _txBufferSize = txBufferSize;
            _port.DataReceived += delegate(object sender, SerialDataReceivedEventArgs e)
            {
                // FlagCharReceived fires when SerialPort reports its own end-of-file character,
                // which System.IO.Ports fixes itself; the EVTChar setting is never applied in this
                // stub, whereas the library raises this event for the event character set in the
                // port's device control block.
                if (e.EventType == SerialData.Eof)
                {
                    if (FlagCharReceived != null) FlagCharReceived();
                }
                else if (DataReceived != null)
                    DataReceived();
                if (HighWater != null && _port.IsOpen && _port.BytesToRead >= _rxBufferSize * 3 / 4)
                    HighWater();
            };
            _port.PinChanged += delegate(object sender, SerialPinChangedEventArgs e)
            {
                try
                {
                    switch (e.EventType)
                    {
                        case SerialPinChange.CtsChanged: if (CTSChange != null) CTSChange(_port.CtsHolding); break;
                        case SerialPinChange.DsrChanged: if (DSRChange != null) DSRChange(_port.DsrHolding); break;
                        case SerialPinChange.CDChanged: if (RLSDChange != null) RLSDChange(_port.CDHolding); break;
                        case SerialPinChange.Ring: if (RingChange != null) RingChange(true); break;
                    }
                }
                catch (Exception ex)
                {
                    RaiseError(ex.Message);
                }
            };
            _port.ErrorReceived += delegate(object sender, SerialErrorReceivedEventArgs e)
            {
                RaiseError("Serial error: " + e.EventType);
            };
        }

        #region Properties
        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        /// <summary>Replaced as a whole by the caller; read at Open.</summary>
        public DetailedPortSettings DetailedSettings
        {
            get { return _detailedSettings; }
            set { _detailedSettings = value; }
        }

        public BasicPortSettings Settings
        {
            get { return _settings; }
        }

        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        /// <summary>How many bytes Input returns at most; 0 means all that are waiting.</summary>
        public int InputLen
        {
            get { return _inputLen; }
            set { _inputLen = value; }
        }

        /// <summary>
        /// With InputLen 0: every byte waiting, at once. Otherwise it waits up to ReadTimeout for the
        /// first byte and returns at most InputLen bytes (none when the wait runs out).
        /// </summary>
        public byte[] Input
        {
            get
            {
                int count = _inputLen > 0 ? _inputLen : _port.BytesToRead;
                byte[] buffer = new byte[count];
                int read = 0;
                if (count > 0)
                {
                    try
                    {
                        read = _port.Read(buffer, 0, count);
                    }
                    catch (TimeoutException)
                    {
                        read = 0;
                    }
                }
                if (read == count)
                    return buffer;
                byte[] result = new byte[read];
                Array.Copy(buffer, result, read);
                return result;
            }
        }

        public int InBufferCount
        {
            get { return _port.BytesToRead; }
        }

        public int OutBufferCount
        {
            get { return _port.BytesToWrite; }
        }

        /// <summary>Writes the whole array.</summary>
        public byte[] Output
        {
            set
            {
                _port.Write(value, 0, value.Length);
                if (TxDone != null) TxDone();
            }
        }

        /// <summary>A handle of the opened port, known to GetAllSettings; zero when closed.</summary>
        public IntPtr PortHandle
        {
            get { return _handle; }
        }
        #endregion

        #region Open, Close
        public bool Open()
        {
            try
            {
                _port.PortName = _portName;
                _port.ReadBufferSize = _rxBufferSize;
                _port.WriteBufferSize = _txBufferSize;
                _port.BaudRate = (int)_settings.BaudRate;
                _port.DataBits = _settings.ByteSize;
                _port.Parity = (System.IO.Ports.Parity)(int)_settings.Parity;
                _port.StopBits = _settings.StopBits == StopBits.Two ? System.IO.Ports.StopBits.Two
                    : _settings.StopBits == StopBits.OnePointFive ? System.IO.Ports.StopBits.OnePointFive
                    : System.IO.Ports.StopBits.One;
                _port.Handshake = _detailedSettings.Handshake;
                // This stub's DTRControlFlows has only Disable, so DTR is always off after Open;
                // the library's enum also has enable and handshake modes, following the Win32 DTR
                // settings.
                _port.DtrEnable = _detailedSettings.DTRControl != DTRControlFlows.Disable;
                _port.ReadTimeout = ToTimeout(_detailedSettings.ReadTimeout);
                _port.WriteTimeout = ToTimeout(_detailedSettings.WriteTimeout);
                _port.Open();
                lock (_handles)
                {
                    _handle = new IntPtr(++_lastHandle);
                    _handles[_handle] = this;
                }
                return true;
            }
            catch (Exception ex)
            {
                RaiseError("Could not open " + _portName + ": " + ex.Message);
                return false;
            }
        }

        public bool Close()
        {
            lock (_handles)
            {
                _handles.Remove(_handle);
                _handle = IntPtr.Zero;
            }
            if (!_port.IsOpen)
                return false;
            _port.Close();
            return true;
        }

        public void Dispose()
        {
            Close();
            _port.Dispose();
        }
        #endregion

        /// <summary>
        /// The device control block and capabilities of the opened port with this handle.
        /// </summary>
        public static void GetAllSettings(IntPtr hPort, out DCB dcb, out CommCapabilities capabilities)
        {
            Port port;
            lock (_handles)
            {
                if (!_handles.TryGetValue(hPort, out port))
                    throw new ArgumentException("No open port has handle " + hPort);
            }
            dcb = new DCB();
            dcb.BaudRate = (int)port._settings.BaudRate;
            dcb.ByteSize = port._settings.ByteSize;
            dcb.Parity = port._settings.Parity;
            dcb.StopBits = port._settings.StopBits;
            capabilities = new CommCapabilities();
            capabilities.MaxRxQueue = port._rxBufferSize;
            capabilities.MaxTxQueue = port._txBufferSize;
        }

        private static int ToTimeout(uint ms)
        {
            return ms > int.MaxValue ? SerialPort.InfiniteTimeout : (int)ms;
        }

        private void RaiseError(string description)
        {
            if (OnError != null) OnError(description);
        }
    }
}
