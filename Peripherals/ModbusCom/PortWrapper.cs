/*
 * Presents one serial-port surface that drives either a System.IO.Ports SerialPort or an OpenNETCF
 * Port, chosen by the _useNetPort flag. SetSettings only stores the line parameters, and Open
 * copies them onto whichever backend is active, translating enums and baud rates for OpenNETCF.
 * SwitchToOpenNetCfPort retires the SerialPort, flips the flag, then builds and opens the
 * OpenNETCF port, after which the routed members go to it. Reads, writes, buffer counts and the
 * unified DataReceived event are forwarded to the active backend, with OpenNETCF's whole-array
 * Input and Output adapted to offset-and-count calls.
 */
using System;
using Zenvibex.WinCE.GPIO;
using System.IO.Ports;
using OpenNETCF.IO.Serial;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using Parity = System.IO.Ports.Parity;
using StopBits = System.IO.Ports.StopBits;
using Port = OpenNETCF.IO.Serial.Port;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// This class wraps around different Port implementations to see if the functionality works.
    /// It creates an instance of .NET CF SerialPort class and if it's good return that instance, otherwise use OpenNETCF class (http://www.opennetcf.org/).
    /// Client Class in this case can use this public class as a normal SerialPort class.
    /// </summary>
    public partial class PortWrapper
    {
        /// <summary>
        /// Here for now...http://wiki.opennetcf.org/w/Serial_Port_Receiving
        /// </summary>
        private const int ReadBufferSize = 2560;
        /// <summary>
        /// Here for now...http://wiki.opennetcf.org/w/Serial_Port_Receiving
        /// </summary>
        private const int WriteBufferSize = 1024 * 10;

        /// <summary>
        /// Active backend while _useNetPort is true. SwitchToOpenNetCfPort sets it to null, so
        /// GetNetSerialPort returns null afterwards.
        /// </summary>
        private SerialPort _netPort;
        /// <summary>
        /// Created only by SwitchToOpenNetCfPort, so members that route here while _useNetPort is
        /// false rely on that call having run.
        /// </summary>
        private OpenNETCF.IO.Serial.Port _openNetCfPort;

        /// <summary>
        /// Stored by SetSettings and applied to a backend only in Open, so changes take effect at
        /// the next Open.
        /// </summary>
        private string _portName;
        private int _baudRate;
        private int _databits;
        private Parity _parity;
        private StopBits _stopBits;
        private Handshake _handshake;

        /// <summary>
        /// Starts true, and only SwitchToOpenNetCfPort sets it to false; nothing here sets it back.
        /// </summary>
        private bool _useNetPort = true;

        /// <summary>
        /// Millisecond defaults, used if Open runs before SetSettings replaces them.
        /// </summary>
        private int _readTimeout = 1000;
        private int _writeTimeout = 1000;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Subscribers get SerialDataReceivedEventArgs as e from the SerialPort backend and null
        /// from the OpenNETCF backend, so they must not rely on e.
        /// </summary>
        public delegate void DataReceivedEventHandler(object sender, object e); //Both NetPort and OpenNetCf will be converted to this event to support unified DataReceived event.
        public event DataReceivedEventHandler DataReceived;

        public PortWrapper()
        {
            // The SerialPort is built unconfigured; its port name and line settings wait for
            // SetSettings and Open. ClassInUse records the active backend's type name for
            // reporting.
            _netPort = new SerialPort();

            _netPort.ReadBufferSize = ReadBufferSize;
            _netPort.WriteBufferSize = WriteBufferSize;

            ClassInUse = typeof(SerialPort).ToString();            
        }

        /// <summary>
        /// Only stores the values; nothing is checked or applied until Open.
        /// </summary>
        public void SetSettings(string portName, int baudRate, int databits, Parity parity, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            _portName = portName;
            _baudRate = baudRate;
            _databits = databits;
            _parity = parity;
            _stopBits = stopBits;
            _handshake = handshake;
            _readTimeout = readTimeout;
            _writeTimeout = writeTimeout;
        }

        public bool IsOpen
        {
            get
            {
                // Routes to the active backend, so with _useNetPort false this reads the OpenNETCF
                // port.
                if (_useNetPort)
                    return _netPort.IsOpen;
                else
                    return _openNetCfPort.IsOpen;
            }
        }

        public void Open()
        {            
            if (_useNetPort)
            {
                // Every setting is reapplied on each Open, so the port always opens with the
                // latest SetSettings values.
                _netPort.PortName = _portName;
                _netPort.BaudRate = _baudRate;
                _netPort.DataBits = _databits;
                _netPort.Parity = _parity;
                _netPort.StopBits = _stopBits;
                _netPort.Handshake = _handshake;
                _netPort.ReadTimeout = _readTimeout;
                _netPort.WriteTimeout = _writeTimeout;

                // The handler is removed before it is added, so a reopened port raises
                // DataReceived once per event.
                _netPort.DataReceived -= new SerialDataReceivedEventHandler(_netPort_DataReceived);
                _netPort.DataReceived += new SerialDataReceivedEventHandler(_netPort_DataReceived); 

                // Exceptions from SerialPort.Open reach the caller directly. The OpenNETCF branch
                // gets failure as a false return and turns it into an ApplicationException.
                _netPort.Open();                
            }
            else
            {
                _openNetCfPort.PortName = _portName;                                
                // Assigning DetailedSettings replaces the whole object with a handshake-specific
                // one. The detailed fields below must therefore be set after it, or they would
                // land on the discarded object.
                _openNetCfPort.DetailedSettings = ConvertToPortSettings(_handshake);
                _openNetCfPort.DetailedSettings.DTRControl = OpenNETCF.IO.Serial.DTRControlFlows.Disable; //Some modules need it
                _openNetCfPort.DetailedSettings.TxContinueOnXOff = false; //requirement for supporting a full size ModBus packet.
                _openNetCfPort.DetailedSettings.ReplaceErrorChar = true;    //"When replacement of characters on error with a character specified by the application is desired", 26 = invalid char
                _openNetCfPort.DetailedSettings.EOFChar = (char)0x1A; //If this character is received, indicates no more data will be transmitted so it is return to the application (Should be ignored?)
                _openNetCfPort.DetailedSettings.ErrorChar = (char)0x3F; //Character to then application when _openNetCfPort.DetailedSettings.ReplaceErrorChar is true
                _openNetCfPort.DetailedSettings.EVTChar = (char)0x1A; //When the received character match the end of message, we will get a signal if application asks for EVCChar events. (Check OpenNetCFPort.eventmask)

                // Values are translated to OpenNETCF types. For example, 250000 baud has no case
                // in ConvertToBaudRates and opens at 9600, and data bits are cast to byte.
                _openNetCfPort.Settings.BaudRate = ConvertToBaudRates(_baudRate);
                _openNetCfPort.Settings.Parity = ConvertToParity(_parity);
                _openNetCfPort.Settings.ByteSize = (byte)_databits;
                _openNetCfPort.Settings.StopBits = ConvertToStopBits(_stopBits);
                
                // Timeouts are cast to uint, so a value of -1 becomes uint.MaxValue.
                _openNetCfPort.DetailedSettings.ReadTimeout = (uint)_readTimeout;
                _openNetCfPort.DetailedSettings.WriteTimeout = (uint)_writeTimeout;

                _openNetCfPort.DataReceived -= new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_DataReceived);
                _openNetCfPort.DataReceived += new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_DataReceived); 

                // This Open reports failure by return value rather than by exception; the throw
                // below lets the catch in SwitchToOpenNetCfPort see it.
                bool opened = _openNetCfPort.Open();
                if (!opened)
                {
                    throw new ApplicationException("Could not open OpenNetCfPort");
                }
            }
        }

        /// <summary>
        /// Forwards the SerialPort event with its original args, but with this wrapper as the
        /// sender.
        /// </summary>
        private void _netPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {           
            if (DataReceived != null)
                DataReceived(this, e);
        }


        /// <summary>
        /// The OpenNETCF event carries no args, so null is passed as e.
        /// </summary>
        private void _openNetCfPort_DataReceived()
        {
            if (DataReceived != null)
            {
                DataReceived(this, null);
            }
        }

        /// <summary>
        /// RequestToSend maps to RTS/CTS flow control. RequestToSendXOnXOff falls back to no
        /// handshake with a warning, and unknown values fall back to no handshake silently.
        /// </summary>
        private DetailedPortSettings ConvertToPortSettings(Handshake handshake)
        {
            DetailedPortSettings returnValue;
            switch (handshake)
            {
                case Handshake.None:
                    returnValue = new HandshakeNone();
                    break;
                case Handshake.RequestToSend:
                    returnValue = new HandshakeCtsRts();
                    break;
                case Handshake.RequestToSendXOnXOff:
                    returnValue = new HandshakeNone();
                    _log.Warn("OpenNetCF class Port doesn't recognize Handshake.RequestToSendXOnXOff. HandshakeNone will be used instead.");
                    break;
                case Handshake.XOnXOff:
                    returnValue = new HandshakeXonXoff();
                    break;
                default:
                    returnValue = new HandshakeNone();
                    break;
            }
            return returnValue;
        }
        /// <summary>
        /// Only StopBits.None is remapped, to One with a warning. Unknown values also become One,
        /// without a warning.
        /// </summary>
        private OpenNETCF.IO.Serial.StopBits ConvertToStopBits(StopBits stopBits)
        {
            OpenNETCF.IO.Serial.StopBits returnValue;
            switch (stopBits)
            {
                case StopBits.None:
                    returnValue = OpenNETCF.IO.Serial.StopBits.One; //Actually, OpenNetCF Port doesn't support None stopbits...
                    _log.Warn("OpenNetCF class Port does not support StopBits.None! StopBits.One will be used instead.");
                    break;
                case StopBits.One:
                    returnValue = OpenNETCF.IO.Serial.StopBits.One;
                    break;
                case StopBits.OnePointFive:
                    returnValue = OpenNETCF.IO.Serial.StopBits.OnePointFive;
                    break;
                case StopBits.Two:
                    returnValue = OpenNETCF.IO.Serial.StopBits.Two;
                    break;
                default:
                    returnValue = OpenNETCF.IO.Serial.StopBits.One;
                    break;
            }
            return returnValue;
        }        

        /// <summary>
        /// Maps only the listed exact rates. Any other value, including 0 or a negative, becomes
        /// 9600 without a warning. The CBR_110 initializer is always overwritten by the switch.
        /// </summary>
        private BaudRates ConvertToBaudRates(int baudRate)
        {
            BaudRates returnValue = BaudRates.CBR_110;
            switch (baudRate)
            {
                case 110:
                    returnValue = BaudRates.CBR_110;
                    break;
                case 300:
                    returnValue = BaudRates.CBR_300;
                    break;
                case 600:
                    returnValue = BaudRates.CBR_600;
                    break;
                case 1200:
                    returnValue = BaudRates.CBR_1200;
                    break;
                case 2400:
                    returnValue = BaudRates.CBR_2400;
                    break;
                case 4800:
                    returnValue = BaudRates.CBR_4800;
                    break;
                case 9600:
                    returnValue = BaudRates.CBR_9600;
                    break;
                case 14400:
                    returnValue = BaudRates.CBR_14400;
                    break;
                case 19200:
                    returnValue = BaudRates.CBR_19200;
                    break;
                case 38400:
                    returnValue = BaudRates.CBR_38400;
                    break;
                case 56000:
                    returnValue = BaudRates.CBR_56000;
                    break;
                case 57600:
                    returnValue = BaudRates.CBR_57600;
                    break;
                case 115200:
                    returnValue = BaudRates.CBR_115200;
                    break;
                case 128000:
                    returnValue = BaudRates.CBR_128000;
                    break;
                case 230400:
                    returnValue = BaudRates.CBR_230400;
                    break;
                case 256000:
                    returnValue = BaudRates.CBR_256000;
                    break;
                case 460800:
                    returnValue = BaudRates.CBR_460800;
                    break;
                case 921600:
                    returnValue = BaudRates.CBR_921600;
                    break;
                default:
                    returnValue = BaudRates.CBR_9600;
                    break;
            }
            return returnValue;
        }


        /// <summary>
        /// All five System.IO.Ports parity values map one to one, and anything else becomes None.
        /// </summary>
        private OpenNETCF.IO.Serial.Parity ConvertToParity(System.IO.Ports.Parity parity)
        {
            OpenNETCF.IO.Serial.Parity returnValue;
            switch (parity)
            {
                case System.IO.Ports.Parity.Even:
                    returnValue = OpenNETCF.IO.Serial.Parity.Even;
                    break;
                case System.IO.Ports.Parity.Mark:
                    returnValue = OpenNETCF.IO.Serial.Parity.Mark;
                    break;
                case System.IO.Ports.Parity.None:
                    returnValue = OpenNETCF.IO.Serial.Parity.None;
                    break;
                case System.IO.Ports.Parity.Odd:
                    returnValue = OpenNETCF.IO.Serial.Parity.Odd;
                    break;
                case System.IO.Ports.Parity.Space:
                    returnValue = OpenNETCF.IO.Serial.Parity.Space;
                    break;
                default:
                    returnValue = OpenNETCF.IO.Serial.Parity.None;
                    break;
            }
            return returnValue;
        }

        private string _classInUse;
        public string ClassInUse
        {
            get { return _classInUse; }
            set { _classInUse = value; }
        }

        /// <summary>
        /// Returns true only when the OpenNETCF port was created and opened. Any exception along
        /// the way is logged and yields false.
        /// </summary>
        public bool SwitchToOpenNetCfPort()
        {                        
            _log.Info("Switching to OpenNetCF Port...");
            try
            {                
                // The SerialPort is closed and disposed only if it was open; in both cases the
                // reference is dropped.
                if (_netPort != null)
                {
                    if (_netPort.IsOpen)
                    {
                        _netPort.Close(); //At this point, it won't be needed anymore. Deactivate.
                        _netPort.Dispose();
                    }
                    _netPort = null;                
                }


                ClassInUse = typeof(OpenNETCF.IO.Serial.Port).ToString();

                // The flag flips before the new port is created and opened, so if Open throws, the
                // wrapper still routes to the OpenNETCF port.
                _useNetPort = false;


                // Uses the name stored by SetSettings, so SetSettings must have run before
                // switching.
                _openNetCfPort = new OpenNETCF.IO.Serial.Port(_portName, ReadBufferSize, WriteBufferSize);
                // These handlers are attached once, at construction, unlike DataReceived, which
                // Open detaches and re-attaches each time.
                _openNetCfPort.OnError += new Port.CommErrorEvent(_openNetCfPort_OnError);
                _openNetCfPort.CTSChange += new Port.CommChangeEvent(_openNetCfPort_CTSChange);
                _openNetCfPort.DSRChange += new Port.CommChangeEvent(_openNetCfPort_DSRChange);
                _openNetCfPort.FlagCharReceived += new Port.CommEvent( _openNetCfPort_FlagCharReceived);
                _openNetCfPort.HighWater += new Port.CommEvent(_openNetCfPort_HighWater);
                _openNetCfPort.PowerEvent += new Port.CommEvent(_openNetCfPort_PowerEvent);
                _openNetCfPort.RingChange += new Port.CommChangeEvent(_openNetCfPort_RingChange);
                _openNetCfPort.RLSDChange += new Port.CommChangeEvent(_openNetCfPort_RLSDChange);
                _openNetCfPort.TxDone += new Port.CommEvent(_openNetCfPort_TxDone);
                       
                // Open takes the OpenNETCF branch now that the flag is false, and applies the
                // stored settings.
                Open();
                _log.Info("OpenNetCF Port opened successfuly.");
                return true;
            }
            catch (Exception e)
            {
                _log.ErrorException("OpenNetCF Port could not open: ", e);
                return false;
            }
        }

        /// <summary>
        /// Backend errors are only logged; they do not close the port or reach DataReceived
        /// subscribers.
        /// </summary>
        void _openNetCfPort_OnError(string Description)
        {
            _log.Error(Description);
        }

        public void DiscardOutBuffer()
        {
            if (_useNetPort)
                _netPort.DiscardOutBuffer();
            else
            {
                // On the OpenNETCF backend, pending output is left in place and a nonzero count is
                // only logged.
                int bytesInPortOutBuffer = _openNetCfPort.OutBufferCount;
                if(_openNetCfPort.OutBufferCount > 0)
                    _log.Warn("Found " + bytesInPortOutBuffer + " bytes in OpenNetCF's Port OutBuffer and I don't know how to discard them");
            }
        }

        public void DiscardInBuffer()
        {
            if (_useNetPort)
                _netPort.DiscardInBuffer();
            else
            {
                // Clears input by reading every buffered byte: InputLen is set to the current
                // count, and the bytes read through Input are dropped.
                _openNetCfPort.InputLen = _openNetCfPort.InBufferCount;
                byte[] bytes = _openNetCfPort.Input;
            }
        }

        public void Close()
        {
            if (_useNetPort)
                _netPort.Close();
            else
                _openNetCfPort.Close();
        }

        public string PortName
        {
            get
            {
                return _portName;
            }
        }

        /// <summary>
        /// Returns null after SwitchToOpenNetCfPort.
        /// </summary>
        public SerialPort GetNetSerialPort()
        {
            return _netPort;
        }


        public int BytesToRead
        {
            get
            {
                // Both branches report the bytes already received and waiting to be read.
                if (_useNetPort)
                    return _netPort.BytesToRead;
                else
                    return _openNetCfPort.InBufferCount;
            }
        }        
        

        public int Read(byte[] buffer, int offset, int count)
        {
            if (_useNetPort)
                return _netPort.Read(buffer, offset, count);
            else
            {
                // InputLen sets how many bytes Input returns, and the copy is capped at count. For
                // example, count 8 with 5 bytes returned copies 5 and returns 5; with 10 returned
                // it copies 8.
                _openNetCfPort.InputLen = count;
                int returnValue = 0;
                byte[] wrapperBytes = _openNetCfPort.Input;
                if (wrapperBytes.Length > count)
                    returnValue = count;
                else
                    returnValue = wrapperBytes.Length;
                System.Array.Copy(wrapperBytes, 0, buffer, offset, returnValue);
                return returnValue;
            }
        }

        public int ReadByte()
        {
            if (_useNetPort)
                return _netPort.ReadByte();
            else
            {                
                // Asks for a single byte. A different length is logged, and the first byte is
                // returned as an int from 0 to 255.
                _openNetCfPort.InputLen = 1;
                byte[] bytes = _openNetCfPort.Input;
                if (bytes.Length != 1) _log.Warn("_openNetCfPort.Input returned " + bytes.Length + " bytes instead of expected 1 byte");
                // An empty read times out as SerialPort.ReadByte does, so it is not taken for a
                // received zero byte.
                if (bytes.Length > 0)
                    return bytes[0];
                else
                    throw new TimeoutException("No byte arrived on " + _portName);
            }
        }

        /// <summary>
        /// Both branches send count bytes starting at offset, so offset plus count must stay within
        /// buffer.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (_useNetPort)
                _netPort.Write(buffer, offset, count);
            else
            {
                // This backend writes whole arrays, so the count bytes from offset are copied out.
                byte[] bytes = new byte[count];
                System.Array.Copy(buffer, offset, bytes, 0, count);
                _openNetCfPort.Output = bytes;
            }
        }

        /// <summary>
        /// Fills the Win32 DCB and capabilities for the port by passing its raw handle to
        /// OpenNETCF's static GetAllSettings.
        /// </summary>
        public void GetAllSettings(out DCB currentDcb, out CommCapabilities capabilities)
        {
            IntPtr hFile = IntPtr.Zero;
            if (_useNetPort)
            {
                
                // SerialPort exposes no handle, so reflection reads its nonpublic
                // internalSerialStream field and then that stream's _handle SafeFileHandle. If the
                // field holds null, the GetType call throws NullReferenceException.
                object internalSerialStream = typeof(SerialPort).GetField("internalSerialStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_netPort);

                object portHandle = internalSerialStream.GetType().GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(internalSerialStream);
                hFile = ((SafeFileHandle)portHandle).DangerousGetHandle();
            }
            else
            {
                // The OpenNETCF port exposes its handle directly through PortHandle.
                hFile = _openNetCfPort.PortHandle;
            }
            OpenNETCF.IO.Serial.Port.GetAllSettings(hFile, out currentDcb, out capabilities);
        }

        #region IDisposable Members

        /// <summary>
        /// Public dispose path, which also suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);            
        }

        ~PortWrapper()
        {
            this.Dispose(false);
        }

        private bool _disposed = false;
        /// <summary>
        /// Disposes whichever backends are still referenced, on both the explicit and the finalizer
        /// path. _disposed makes later calls skip that step.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (_netPort != null)
                    _netPort.Dispose();
                if (_openNetCfPort != null)
                    _openNetCfPort.Dispose();
                _disposed = true;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
