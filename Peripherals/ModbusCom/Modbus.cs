/*
 * Acts as a Modbus RTU master on one serial port. It builds request frames with a CRC-16, writes
 * them, reads the expected-length reply byte by byte, and checks the reply's slave address,
 * exception flag and CRC before handing back register bytes. One instance exists per process:
 * Create makes it and Get fetches it, and the constructor opens the port from the station settings
 * or else schedules a recurring restart alert. ReadRegisters, PresetSingleRegister and SendBytes
 * each hold one lock for a whole exchange, so requests never interleave on the bus, and Write
 * waits until MinCallDelay has passed since the last GetResponse ended. Per-slave attempt, timeout
 * and CRC-error counts feed the log and an HTML table, and BeginStopping makes the read and write
 * paths return early at their next check.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// All bus state lives in this one object: port, lock, stopwatches, counters and restart timer.
    /// Dispose does not clear the static _instance slot, so a second Create still throws after
    /// Dispose.
    /// </summary>
    public class Modbus : IDisposable
    {
        /// <summary>
        /// GetResponse compares a whole reply's elapsed time against this after each byte. It also
        /// warns when a completed reply took more than this plus 300 ms, which is 800 ms.
        /// </summary>
        private const int MessageTimeoutMs = 500; //typically 1 or 2 message timeouts are required between messages

        /// <summary>
        /// Handed to the port settings by the constructor. GetResponse treats the resulting
        /// TimeoutException from a byte read as a failed attempt.
        /// </summary>
        private const int ReadTimeoutMs = 400; //max timeout for a SINGLE character - perfect should be 1.5char

        /// <summary>
        /// Handed to the port settings by the constructor, alongside the read timeout.
        /// </summary>
        private const int WriteTimeoutMs = 300; //must be large enough so the slaves read their transmission buffers

        /// <summary>
        /// Write sleeps off whatever is left of this many milliseconds since the last GetResponse
        /// finished. For example, 30 ms elapsed gives a 70 ms sleep.
        /// </summary>
        private const int MinCallDelay = 100; //this is the minimum between 2 reads

        /// <summary>
        /// Modbus function codes sent by name.
        /// </summary>
        public enum FunctionCodes : byte
        {
            Read_Holding_Registers = 3
        }

        /// <summary>
        /// Function code 4, read input registers.
        /// </summary>
        public const byte MBFUNC_READ_INPUT_REGISTERS = 4;

        /// <summary>
        /// Counters for one slave, updated by the read or write path while it holds _lockReadWrite.
        /// </summary>
        class Stats {
            public int Attempts = 0;
            public int Timeouts = 0;
            public int CrcErrors = 0;
        }
        /// <summary>
        /// Indexed by the slave address byte, so addresses 0 to 10 have a slot: ReadRegisters uses
        /// message[0] and PresetSingleRegister uses slaveAddress. The statistics loops index
        /// _writeStats with the read array's counter, so both arrays must keep the same length.
        /// </summary>
        private Stats[] _readStats; //one stat per register
        private Stats[] _writeStats; //one stat per register

        //singleton
        private static Modbus _instance;

        /// <summary>
        /// Must run once before any Get. A second call throws instead of returning the existing
        /// object, and the port is opened inside the constructor while the static lock is held.
        /// </summary>
        public static Modbus Create()
        {
            lock (_lockInstance) //singletone for Modbus
            {
                if (_instance == null)
                {
                    _instance = new Modbus();
                }
                else
                    throw new ApplicationException("Modbus instance already exists");
            }
            return _instance;
        }

        /// <summary>
        /// Throws until Create has succeeded; every caller then shares this one instance and its
        /// port.
        /// </summary>
        public static Modbus Get()
        {
            lock (_lockInstance)
            {
                if (_instance == null)
                {
                    throw new ApplicationException("Modbus instance doesn't exist");
                }
                return _instance;
            }
        }

        /// <summary>
        /// When on, each exchange logs its frames and timings. When off, ReadRegisters sleeps 10 ms
        /// in place of several of those log lines, so switching it changes the pacing of reads.
        /// </summary>
        public bool MakeVerboseLogs
        {
            get { return _makeVerboseLogs; }
            set { _makeVerboseLogs = value; }
        }

        /// <summary>
        /// This flag only gates the error and timeout messages in the request methods; the
        /// port-open, port-close and GetResponse messages are logged regardless.
        /// </summary>
        public bool EnableLogging
        {
            get { return _enableLogging; }
            set { 
                // The notice is written before the flag changes, so it still appears at the moment
                // logging is turned off.
                if (_enableLogging && !value)
                    _log.Info("Modbus logging is turned off. Error messages will be supressed.");
                _enableLogging = value; 
            }
        }
        
        /// <summary>
        /// Attempts per request in ReadRegisters and PresetSingleRegister. Values outside 1 to 9
        /// are ignored without error, leaving the previous value, 2 by default.
        /// </summary>
        public int MaxTries
        {
            get { return _maxTries; }
            set { if (value>0 && value < 10) _maxTries = value; }
        }

        public PortWrapper Port = new PortWrapper();

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static Object _lockInstance = new Object();
        /// <summary>
        /// Started at the end of each GetResponse and read by Write to enforce MinCallDelay. It is
        /// not running before the first response, so the first write goes out without a wait.
        /// </summary>
        private Stopwatch _callDelayWatch = new Stopwatch();
        /// <summary>
        /// Serialises complete request and response exchanges across threads.
        /// </summary>
        private object _lockReadWrite = new object();
        bool _isReadWriteLocked = false;
        /// <summary>
        /// Created only when the port could not be opened; Dispose releases it.
        /// </summary>
        private Timer _restartTimer = null;
        private int _maxTries = 2;
        /// <summary>
        /// Totals across all slaves for LogStatistics. They are plain increments, made only while
        /// _lockReadWrite is held.
        /// </summary>
        private int _totalReadRegistersAttempts = 0;
        private int _readRegistersTimeouts = 0;
        private int _readRegistersCrcErrors = 0;
        private int _presetRegisterTimeouts = 0;
        private int _presetRegisterCrcErrors = 0;
        private int _totalPresetRegisterAttempts = 0;
        /// <summary>
        /// Set by BeginStopping and never cleared. It is read without a lock, so each path notices
        /// it at its next check.
        /// </summary>
        private Boolean _beginStopping = false;
        private Boolean _makeVerboseLogs = false;
        private Boolean _enableLogging = true;
        /// <summary>
        /// Times a single reply in GetResponse and is reset at the start of each call.
        /// </summary>
        private Stopwatch _messageWatch = new Stopwatch();
        private bool _disposed = false;

        /// <summary>
        /// Reads the port settings and makes two open attempts with RTS handshake, logging each
        /// failure before trying again. On success both buffers are cleared, so no stale bytes
        /// precede the first request.
        /// </summary>
        private Modbus()
        {
            // Open the modbus port
            Boolean opened = false;

            ChStatSettings cs = ChStatSettings.Current;
            for (int i = 0; i < 2; i++)
            {
                // Open the modbus port
                _log.Info("Port: {0} Baudrate: {1} Databits: {2} Parity: {3} StopBits: {4}",
                    cs.ModbusPort, cs.ModbusBaudrate, cs.ModbusDatabits, cs.ModbusParity, cs.ModbusStopBits);

                opened = this.Open(cs.ModbusPort, cs.ModbusBaudrate, cs.ModbusDatabits, cs.ModbusParity, cs.ModbusStopBits, Handshake.RequestToSend, ReadTimeoutMs, WriteTimeoutMs);
                if (opened)
                {
                    Port.DiscardOutBuffer();
                    Port.DiscardInBuffer();
                    break;
                }
                _log.Error("Could not open port " + cs.ModbusPort + " for Modbus using " + Port.ClassInUse);
            }
            // Reached only when both normal attempts failed; the wrapper's alternative open
            // reports its own success.
            if (!opened)
            {
                // try alternative way to open Port
                opened = Port.SwitchToOpenNetCfPort();
            }
            // With no open port, a monitoring event is sent and the timer calls Restart first
            // after 60 s, then every 60 s until disposed. Requests made meanwhile fail with the
            // not-open log message.
            if(!opened) 
            {
                MonitoringHelper.SendEvent(EventType.ModbusException, "", "Could not open port " + ChStatSettings.Current.ModbusPort + " for Modbus using " + Port.ClassInUse);
                _restartTimer = new Timer(Restart, null, 60000, 60000);
            }

            // Eleven slots per array cover slave addresses 0 to 10. The arrays are filled even
            // when the port failed to open, so the statistics methods still work.
            _readStats = new Stats[11];
            for (int i = 0; i < _readStats.Length; i++)
            {
                _readStats[i] = new Stats();
            }
            _writeStats = new Stats[11];
            for (int i = 0; i < _writeStats.Length; i++)
            {
                _writeStats[i] = new Stats();
            }
        }

        /// <summary>
        /// Timer callback that raises a restart alert; its state argument is ignored.
        /// </summary>
        private void Restart(Object notUsed)
        {
            _log.Debug("Restart timer");
            Alerter.Instance.SendAlert(Alerter.AlertEnum.RestartDuringStartup, "Modbus COM port could not be opened", _log);
        }
               
        /// <summary>
        /// Returns false without touching the settings when stopping has begun or the port is
        /// already open. Otherwise it applies the settings, opens the port, and returns false only
        /// if Open threw.
        /// </summary>
        public Boolean Open(String portName, Int32 baudRate, Int32 databits, Parity parity,
            StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            if (_beginStopping)
                return false;

            if (Port.IsOpen == false)
            {
                Port.SetSettings(portName, baudRate, databits, parity, stopBits, handshake, readTimeout, writeTimeout);
                try
                {
                    Port.Open();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Error opening " + portName, ex);
                    return false;
                }
                _log.Info("Modbus: " + portName + " opened successfully");
                return true;
            }
            else
            {
                _log.Error(portName + " already opened");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when an open port was closed without an exception; a port that was
        /// already closed yields false.
        /// </summary>
        public Boolean Close()
        {
            if (Port.IsOpen)
            {
                try
                {
                    Port.Close();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Error closing " + Port.PortName + ": ", ex);
                    return false;
                }
                _log.Debug(Port.PortName + " closed successfully");
                return true;
            }

            _log.Debug("Closing " + Port.PortName + "... Port is not open");
            return false;
        }

        /// <summary>
        /// Standard Modbus CRC-16: start at 0xFFFF, XOR each byte into the low end, then shift
        /// right eight times, XORing 0xA001 whenever the bit shifted out was 1. The buffer's last
        /// two bytes are skipped because they are the CRC slots, so for an 8-byte request bytes 0
        /// to 5 are covered. The low byte goes to CRC[0] and is sent first.
        /// </summary>
        private void ComputeCRC(byte[] message, ref byte[] CRC)
        {
            UInt16 crc = 0xFFFF;
            Byte j;
            Char lsb;
            for (int i = 0; i < message.Length - 2; i++)
            {
                crc ^= message[i];
                for (j = 0; j < 8; j++)
                {
                    lsb = (Char)(crc & 0x01);
                    crc = (UInt16)((crc >> 1) & 0x7FFF);
                    if (lsb == 1)
                        crc ^= 0xA001;
                }
            }
            CRC[1] = (Byte)((crc >> 8) & 0xFF);
            CRC[0] = (Byte)(crc & 0xFF);
        }

        /// <summary>
        /// Fills the six header bytes of a request and puts the CRC in the buffer's last two slots,
        /// so message must be at least 8 bytes. For address 1, function 3, start 10 and count 2 the
        /// header is 01 03 00 0A 00 02. The fourth argument is a register count for reads but the
        /// data word for function 6.
        /// </summary>
        public void BuildMessage(Byte address, Byte functionCode, UInt16 start,
            UInt16 registers, ref Byte[] message)
        {
            Byte[] CRC = new Byte[2];

            message[0] = address;
            message[1] = functionCode;
            message[2] = (Byte)(start >> 8);
            message[3] = (Byte)start;
            message[4] = (Byte)(registers >> 8);
            message[5] = (Byte)registers;

            ComputeCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }

        /// <summary>
        /// Returns an empty string when stopping and "unknown" when the version registers could not
        /// be read, so callers get text in every case.
        /// </summary>
        public String GetFormattedVersionOfSlave(byte slaveAddress)
        {
            if (_beginStopping)
                return "";

            byte softwareMajor, softwareMinor, hardwareMajor, hardwareMinor;
            Boolean found = GetRawVersionOfSlave(slaveAddress, out softwareMajor, out softwareMinor, out hardwareMajor, out hardwareMinor);
            if (found)
                return String.Format("Software: {0}.{1}  Hardware: {2}.{3}", softwareMajor, softwareMinor, hardwareMajor, hardwareMinor);
            else
                return "unknown";
        }

        /// <summary>
        /// Recomputes the CRC over all but the last two bytes and compares it with them in
        /// low-byte-first order.
        /// </summary>
        private Boolean CheckCRC(Byte[] response) //response must contain address, type, number of data bytes, data bytes, 2 bytes of CRC
        {          
            Byte[] CRC = new Byte[2];

            ComputeCRC(response, ref CRC);

            if (CRC[0] == response[response.Length - 2] && CRC[1] == response[response.Length - 1])
                return true;
            return false;
        }

        /// <summary>
        /// Reads exactly response.Length bytes, so the caller must size the buffer to the exact
        /// reply length; an exception reply ends after its 5 bytes. A shorter reply ends in a byte
        /// read timeout and a longer one leaves bytes behind, which the next Write discards.
        /// </summary>
        private Boolean GetResponse(Byte slave, ref Byte[] response, ref int readBytes)
        {
            if (_beginStopping)
                return false;

            // Reset before the first read, so callers that log readBytes after a failure see how
            // far the reply got.
            readBytes = 0;

            _messageWatch.Reset ();
			_messageWatch.Start ();
            
            try
            {
                for (int i = 0; i < response.Length; i++)
                {
                    if (_beginStopping)
                        return false;

                    // Each byte read is bounded by the port's read timeout. A silent slave ends
                    // here with a TimeoutException, which is caught below.
                    response[i] = (Byte)Port.ReadByte();
                    readBytes = i + 1;
                    // An exception reply (function code with the high bit set) is 5 bytes long.
                    if (readBytes == 5 && response[1] > 0x7f)
                        break;
                    // This is checked only after a byte arrives, so a slow reply can overrun the
                    // 500 ms budget by up to one byte's wait before it fails.
                    if (_messageWatch.ElapsedMilliseconds > MessageTimeoutMs)
                    {
                        _log.Error("TimeoutException on message read: GetResponse failed for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + "ms");
                        return false;
                    }
                }
                // A reply that completed but took over 800 ms is still accepted, with only a
                // warning.
                if (_messageWatch.ElapsedMilliseconds > MessageTimeoutMs + 300)
                {
                    _log.Warn("LONG READ TIME! GetResponse for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                }
                else if (_makeVerboseLogs)
                {
                    _log.Info("GetResponse for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                }
                return true;
            }
            catch (TimeoutException) // this exception has high overhead in vertexcom. I.e. writing a loop that tries to catch this when we know it will time out will make the app very sluggish.
            {
                // Timeouts from slave 3 are logged at info level instead of error; the return
                // value is the same.
                if (slave == 3)
                {
                    _log.Info("TimeoutException on byte read: GetResponse failed for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + "ms");
                }
                else
                {
                    _log.Error("TimeoutException on byte read: GetResponse failed for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + "ms");
                }
                return false;
            }
            catch (Exception ex) // other expections that I don't know what they are yet. They don't occur frequently, so we can log them 
            {
                _log.ErrorException("", ex);
                return false;
            }
            finally
            {
                // Runs on every exit, success or failure, so the MinCallDelay gap in Write is
                // measured from the end of the last read attempt.
                _callDelayWatch.Reset();
                _callDelayWatch.Start();
            }
        }

        /// <summary>
        /// Callers hold _lockReadWrite. Exceptions from the port write reach the caller's catch
        /// block.
        /// </summary>
        private void Write(byte[] message, int start, int length)
        {
            if (_beginStopping)
                return;

            // Waits only while the watch is running, that is, after at least one GetResponse.
            if (this._callDelayWatch.IsRunning && this._callDelayWatch.ElapsedMilliseconds < MinCallDelay)
            {
                int delay = MinCallDelay - (int)_callDelayWatch.ElapsedMilliseconds;
                if (delay > 0)
                {
                    Thread.Sleep(delay);
                }
            }
            // Clearing the input drops late or surplus bytes from a previous reply, so they cannot
            // be read as the start of the next one.
            this.Port.DiscardOutBuffer();
            this.Port.DiscardInBuffer();

            // Checked again because the sleep above can last up to MinCallDelay.
            if (_beginStopping)
                return;

            Port.Write(message, start, length);
        }

        /// <summary>
        /// Sends a prebuilt request, with the address in message[0], and expects a normal reply of
        /// 5 + 2·nrOfRegisters bytes. Timeouts and CRC errors are retried up to MaxTries times,
        /// while a reply from another address or an exception reply returns false at once. values
        /// is always assigned and holds zeros unless true is returned.
        /// </summary>
        public Boolean ReadRegisters(Byte[] message, UInt16 nrOfRegisters, out Byte[] values)
        {
            if (_beginStopping)
            {
                values = new Byte[nrOfRegisters * 2];
                return false;
            }

            lock (_lockReadWrite)
            {
                try
                {
                    _isReadWriteLocked = true;
                    if (_makeVerboseLogs)
                        _log.Info("Started Modbus.ReadRegisters --------------------");
                    else
                        Thread.Sleep(10);
                    int j;
                    // Also used as the statistics index, so the address must be 0 to 10.
                    int slaveId = message[0];
                    values = new Byte[nrOfRegisters * 2];

                    if (Port.IsOpen)
                    {
                        for (j = 0; j < this._maxTries; j++)
                        {
                            if (this._beginStopping)
                                return false;
                            // Address, function, byte count, two bytes per register and two CRC
                            // bytes, so two registers give 9 bytes. A fresh buffer for each try
                            // keeps bytes from a failed try out of the next.
                            Byte[] response = new Byte[5 + 2 * nrOfRegisters];
                            if (_makeVerboseLogs)
                                 _log.Info("Modbus.ReadRegisters try {0} sent {1}, expected length of response: {2}", j, BitConverter.ToString(message), response.Length);
                            else
                                Thread.Sleep(10);
                            int readBytes = 0;
                            try
                            {
                                _totalReadRegistersAttempts++;
 
                                _readStats[slaveId].Attempts++;
                                Write(message, 0, message.Length);
                                if (!GetResponse(message[0], ref response, ref readBytes))
                                {
                                    _readRegistersTimeouts++;
                                    _readStats[slaveId].Timeouts++;
                                    if (_enableLogging)
                                    {
                                        if (message[0] == 3)
                                            _log.Info("Timeout error! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}", 
                                                       message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(response));
                                        else
                                            _log.Error("Timeout error! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}", 
                                                       message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(response));
                                    }
                                    // A timeout moves on to the next try; after the last try the
                                    // loop falls through to return false.
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                // Any exception from Write or GetResponse, such as a failed port
                                // write, is counted as a timeout and retried.
                                _readRegistersTimeouts++;
                                _readStats[slaveId].Timeouts++;
                                if (_enableLogging)
                                    _log.Error("Timeout exception! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}", 
                                               message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(response));
                                continue;
                            }

                            // Checked before the exception flag and the CRC, so a mismatched
                            // address fails even when the frame itself is intact.
                            if (response[0] != message[0])
                            {
                                if (_enableLogging)
                                {
                                    Utils.Error(_log, "Response came from the wrong slave! Request: {0} Response: {1}",
                                        BitConverter.ToString(message),
                                        BitConverter.ToString(response));
                                }
                                return false;
                            }

                            // A set high bit in the function byte marks a Modbus exception reply.
                            // GetResponse stopped after its 5 bytes, so the rest of response is
                            // still zero.
                            if (response[1] > 0x7f)
                            {

                                if (_enableLogging)
                                {
                                    _log.Error("Device returned exception message: {0} Request was: {1}",
                                        BitConverter.ToString(response),
                                        BitConverter.ToString(message));
                                }
                                return false;
                            }

                            // Data bytes start at index 3, after address, function and byte count,
                            // and are copied only once the CRC matches.
                            if (this.CheckCRC(response))
                            {
                                for (int i = 0; i < nrOfRegisters * 2; i++)
                                {
                                    values[i] = response[3 + i];
                                }
                                if (_makeVerboseLogs)
                                    _log.Info("Successful read: " + BitConverter.ToString(response));
                                else
                                    Thread.Sleep(10);
                                return true;
                            }
                            else
                            {
                                // A CRC failure falls to the end of the loop body, so it is
                                // retried like a timeout.
                                _readRegistersCrcErrors++;
                                _readStats[slaveId].CrcErrors++;
                                if (_enableLogging)
                                    _log.Error("CRC error! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}", 
                                               message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(response));
                            }
                        }
                    }
                    else
                    {
                        if (_enableLogging)
                            _log.Error("Modbus: Serial port not open");
                        return false;
                    }
                }
                finally
                {
                    if (_makeVerboseLogs)
                        _log.Info("Ended Modbus.ReadRegisters --------------------");
                    else
                        Thread.Sleep(10);
                    _isReadWriteLocked = false;
                }
                // Reached when every try timed out or failed its CRC.
                return false;
            }
        }

        /// <summary>
        /// Joins byte pairs big-endian into signed 16-bit values: 0x01,0x02 gives 258, and
        /// 0xFF,0xFE gives -2 because the shift wraps into the sign bit. An odd trailing byte is
        /// ignored, and null or empty input returns null.
        /// </summary>
        public static Int16[] BytesToShorts(byte[] values)
        {
            if(values != null && values.Length > 0)
            {
                Int16[] ret = new Int16[values.Length / 2];
                for(int i=0; i< values.Length / 2; i++)
                {
                    ret[i] = values[2 * i];
                    ret[i] <<= 8;
                    ret[i] += values[2 * i + 1];
                }
                return ret;
            } 
            return null;
        }

        /// <summary>
        /// Uses the same big-endian pairing over rawLength bytes from startIdx. It returns null
        /// when the length is not positive, the start is negative or the range runs past the array;
        /// for example, startIdx 4 and rawLength 4 give two values.
        /// </summary>
        public static Int16[] BytesToShorts(byte[] values, int startIdx, int rawLength)
        {
            if (values != null && rawLength > 0 && startIdx >= 0 && (startIdx + rawLength) <= values.Length)
            {
                Int16[] ret = new Int16[rawLength / 2];
                for (int i = 0; i < rawLength; i += 2)
                {
                    int baseIdx = startIdx + i;
                    int retIdx = i / 2;
                    ret[retIdx] = values[baseIdx];
                    ret[retIdx] <<= 8;
                    ret[retIdx] += values[baseIdx + 1];
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Takes four bytes at a time in the order received and passes them to BitConverter, which
        /// uses the host's byte order with no swapping, unlike the big-endian pairing in
        /// BytesToShorts. NaN becomes null, so callers can tell a missing reading from a number.
        /// Bytes left over past a multiple of four are ignored.
        /// </summary>
        public static Nullable<Single>[] BytesToSingles(byte[] values)
        {
            if (values != null && values.Length > 0)
            {
                Nullable<Single>[] ret = new Nullable<Single>[values.Length / 4];
                for (int i = 0; i < values.Length / 4; i++)
                {
                    byte[] floatBytes = new byte[4];
                    floatBytes[0] = values[i * 4];
                    floatBytes[1] = values[i * 4 + 1];
                    floatBytes[2] = values[i * 4 + 2];
                    floatBytes[3] = values[i * 4 + 3];
                    Single value = BitConverter.ToSingle(floatBytes, 0);

                    if (Single.IsNaN(value))
                    {
                        ret[i] = null;
                    }
                    else
                    {
                        ret[i] = value;
                    }
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Builds a function-3 request for the given range and runs it through ReadRegisters, so
        /// the same retry and validation rules apply.
        /// </summary>
        public Boolean ReadRegistersSlower(Byte slaveAddress, UInt16 startingRegister, UInt16 nrOfRegisters, out Byte[] values)
        {
            Byte[] message = new Byte[8];
            this.BuildMessage(slaveAddress, (byte)FunctionCodes.Read_Holding_Registers, startingRegister, nrOfRegisters, ref message);
            return this.ReadRegisters(message, nrOfRegisters, out values);
        }

        /// <summary>
        /// Logs the overall counters, then one tab-separated row for each slave that saw any read
        /// or write attempt. The errors columns are timeouts plus CRC errors; wrong-slave and
        /// exception replies are not counted there.
        /// </summary>
        public void LogStatistics()
        {
            _log.Info("Modbus.ReadRegisters statistics: {0}/{1} failed reads, {2} due to timeout, {3} due to CRC error.",
                _readRegistersCrcErrors + _readRegistersTimeouts, _totalReadRegistersAttempts, _readRegistersTimeouts,
                _readRegistersCrcErrors);
            _log.Info("Modbus.PresetSingleRegister statistics: {0}/{1} failed reads, {2} due to timeout, {3} due to CRC error.",
                _presetRegisterCrcErrors + _presetRegisterTimeouts, _totalPresetRegisterAttempts, _presetRegisterTimeouts,
                _presetRegisterCrcErrors);

            _log.Info("\tSlave\tRTotal\tRErrors\tRTimeout\tRCRC Errors\tWTotal\tWErrors\tWTimeout\tWCRC Errors");
            for (int i = 0; i < _readStats.Length; i++)
            {
                if (_readStats[i].Attempts + _writeStats[i].Attempts > 0)
                    _log.Info("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}",
                        i, _readStats[i].Attempts, _readStats[i].CrcErrors + _readStats[i].Timeouts, _readStats[i].Timeouts, _readStats[i].CrcErrors,
                        _writeStats[i].Attempts, _writeStats[i].CrcErrors + _writeStats[i].Timeouts, _writeStats[i].Timeouts, _writeStats[i].CrcErrors
                        );
            }
        }

        /// <summary>
        /// Builds the same per-slave rows as LogStatistics as an HTML table string: each row is
        /// formatted tab-separated, then the tabs become cell boundaries. Slaves with no attempts
        /// are left out, so an idle bus gives a table with headers only.
        /// </summary>
        public String LogStatisticsToWebPage()
        {
            String stats = "";
            stats += "<table border=1><thead style='color:#00a'>";
            stats += "<tr><th></th><th colspan=4>Read</th><th colspan=4>Write</th></tr>";
            stats += "<tr><th>Slave</th><th>Total</th><th>Errors</th><th>Tout</th><th>CRC Errors</th><th>Total</th><th>Errors</th><th>Tout</th><th>CRC Errors</th></tr>";
            stats += "</thead><tbody>";
            for (int i = 0; i < _readStats.Length; i++)
            {
                if (_readStats[i].Attempts + _writeStats[i].Attempts > 0)
                {
                    String line = String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}",
                        i, _readStats[i].Attempts, _readStats[i].CrcErrors + _readStats[i].Timeouts, _readStats[i].Timeouts, _readStats[i].CrcErrors,
                        _writeStats[i].Attempts, _writeStats[i].CrcErrors + _writeStats[i].Timeouts, _writeStats[i].Timeouts, _writeStats[i].CrcErrors
                        );
                    line = "<tr align='right'><td>" + line.Replace("\t","</td><td>") + "</td></tr>";
                    stats += line;
                }
            }
            stats += "</tbody>";
            stats += "</table>";
            return stats;
        }

        /// <summary>
        /// Sends the raw bytes without reading a reply; true when the write succeeded.
        /// </summary>
        public Boolean SendBytes(Byte[] message)
        {
            
            // Holds the same lock as the request methods, so these bytes never land in the middle
            // of another exchange.
            lock (_lockReadWrite)
            {
                try
                {
                    _isReadWriteLocked = true;
                    if (_makeVerboseLogs)
                        Utils.Info(_log, "Started Modbus.SendBytes ++++++++++++++++++++");
                    if (Port.IsOpen)
                    {
                        if (_makeVerboseLogs)
                        {
                            Utils.Info(_log, "SendBytes " + BitConverter.ToString(message));
                        }
                       
                        try
                        {
                            Write(message, 0, message.Length);
                            return true;
                        }
                        catch (Exception)
                        {
                            // A failed write is logged and falls through to the final return
                            // false.
                            if (_enableLogging)
                                _log.Error("SendByte Timeout exception!");
                            
                        }
                    }
                    else
                    {
                        if (_enableLogging)
                            _log.Error("Modbus: Serial port not open");
                        return false;
                    }
                    
                }
                finally
                {
                    _isReadWriteLocked = false;
                }
                
                return false;
            }
        }
        /// <summary>
        /// Sends function 6 to write one 16-bit value and expects the 8-byte echo of the request.
        /// Timeouts, exceptions and CRC errors are retried up to MaxTries times, while a reply from
        /// another address or an exception reply returns false at once. An echo that passes the CRC
        /// but differs from the request is only logged, and the method still returns true.
        /// </summary>
        public Boolean PresetSingleRegister(byte slaveAddress, UInt16 registerAddress, UInt16 data)
        {
            if (_beginStopping)
                return false;
            
            lock (_lockReadWrite)
            {
                try
                {
                    _isReadWriteLocked = true;
                    if (_makeVerboseLogs)
                        Utils.Info(_log, "Started Modbus.PresetSingleRegister ++++++++++++++++++++");
                    if (Port.IsOpen)
                    {
                        Byte[] message = new Byte[8];
                        // The data word travels in the field BuildMessage fills as a register
                        // count, giving address, 06, register high and low, data high and low,
                        // then the CRC.
                        this.BuildMessage(slaveAddress, 6, registerAddress, data, ref message);
                        if (_makeVerboseLogs)
                        {
                            Utils.Info(_log, "PresetSingleRegister " + BitConverter.ToString(message));
                        }
                        for (int j = 0; j < this._maxTries; j++)
                        {
                            if (this._beginStopping)
                                return false;
                            Byte[] response = new Byte[8];
                            if (_makeVerboseLogs)
                                Utils.Info(_log, "Modbus.PresetSingleRegister try {0} sent {1}, expected length of response: {2}", j, BitConverter.ToString(message), response.Length);

                            int readBytes = 0;
                            Boolean pinWatchFailed = false;
                            try
                            {
                                _totalPresetRegisterAttempts++;
                                // Uses slaveAddress as the statistics index, so it must be 0 to
                                // 10.
                                _writeStats[slaveAddress].Attempts++;
                                Write(message, 0, message.Length);
                                if (!GetResponse(slaveAddress, ref response, ref readBytes))
                                {
                                    _presetRegisterTimeouts++;
                                    _writeStats[slaveAddress].Timeouts++;
                                    if (_enableLogging)
                                        _log.Error("Timeout! Modbus.PresetSingleRegister on slave {0} read {1} bytes. Command: {2} Buffer: {3} pinWatchFailed: {4} ", slaveAddress, readBytes, BitConverter.ToString(message), BitConverter.ToString(response), pinWatchFailed);
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                _presetRegisterTimeouts++;
                                _writeStats[slaveAddress].Timeouts++;
                                if (_enableLogging)
                                    _log.Error("Timeout exception! Modbus.PresetSingleRegister on slave {0} read {1} bytes. Command: {2} Buffer: {3} pinWatchFailed: {4} ", slaveAddress, readBytes, BitConverter.ToString(message), BitConverter.ToString(response), pinWatchFailed);
                                continue;
                            }

                            if (response[0] != message[0])
                            {
                                if (_enableLogging)
                                    _log.Error("Response came from a wrong slave! Request: {0} Response: {1}",
                                        BitConverter.ToString(message),
                                        BitConverter.ToString(response));
                                return false;
                            }

                            if (response[1] > 0x7f)
                            {

                                if (_enableLogging)
                                {
                                    _log.Error("Device returned exception message: {0} Request was: {1}",
                                        BitConverter.ToString(response),
                                        BitConverter.ToString(message));
                                }
                                return false;
                            }

                            if (this.CheckCRC(response))
                            {
                                // Each differing byte logs its own message, so one bad echo can
                                // produce several identical lines.
                                for (int i = 0; i < message.Length; i++)
                                {
                                    if (message[i] != response[i])
                                    {
                                        if (_enableLogging)
                                            _log.Error("Modbus slave " + slaveAddress + ": Reponse to function 6 should be the same as message. Request was: {0} Response: {1}",
                                                BitConverter.ToString(message), BitConverter.ToString(response));
                                    }
                                }
                                return true; //no need to bother if the response in the right format...
                            }
                            else
                            {
                                _presetRegisterCrcErrors++;
                                _writeStats[slaveAddress].CrcErrors++;
                                if (_enableLogging)
                                    _log.Error("Modbus.PresetSingleRegister on slave " + slaveAddress + ": CRC error (" + BitConverter.ToString(response) + "). pinWatchFailed = " + pinWatchFailed);
                                continue; //continue and try again
                            }
                        }
                    }
                    else
                    {
                        if (_enableLogging)
                            _log.Error("Modbus: Serial port not open");
                        return false;
                    }
                    
                    // Reached when every try timed out or failed its CRC.
                    return false;
                }
                finally
                {
                    if (_makeVerboseLogs)
                        Utils.Info(_log, "Ended Modbus.PresetSingleRegister ++++++++++++++++++++");
                    _isReadWriteLocked = false;
                }
            }
        }

        /// <summary>
        /// Reads two registers starting at register 10 and splits the four data bytes into software
        /// major, software minor, hardware major and hardware minor. It makes up to three
        /// ReadRegisters calls, each with its own MaxTries attempts, so the default of 2 allows six
        /// requests. All outputs are zero when it returns false.
        /// </summary>
        public Boolean GetRawVersionOfSlave(byte slaveAddress, out byte softwareMajor, out byte softwareMinor,
            out byte hardwareMajor, out byte hardwareMinor)
        {
            softwareMajor = softwareMinor = hardwareMajor = hardwareMinor = 0;

            if (_beginStopping)
                return false;

            Byte[] message = new Byte[8];
            BuildMessage(slaveAddress, (byte)FunctionCodes.Read_Holding_Registers, 10, 2, ref message); // 2 registers at 0x0a
            Byte[] values = new Byte[4];
            Boolean result = false;
            try
            {
                for (int tries = 0; tries < 3; tries++)
                {
                    // A false result caused by a wrong slave or an exception reply is retried here
                    // too, unlike inside ReadRegisters.
                    result = ReadRegisters(message, 2, out values);
                    if (result)
                    {
                        softwareMajor = values[0];
                        softwareMinor = values[1];
                        hardwareMajor = values[2];
                        hardwareMinor = values[3];
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            return result;
        }

        #region Dispose
        /// <summary>
        /// Does not clear the singleton slot, so Get still returns this instance after disposal.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        ~Modbus()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// The port and the restart alert timer are disposed only once, on the finalizer path too.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                this.Port.Dispose();
                if (_restartTimer != null)
                    _restartTimer.Dispose();
                _disposed = true;
            }
            if (disposing)
            {
                // After an explicit Dispose the finalizer has nothing left to do, so it is
                // suppressed.
                GC.SuppressFinalize(this);
                
            }
        }
        #endregion

        /// <summary>
        /// Cannot be undone. Once set, Open, the request methods, GetResponse and Write return
        /// early at their next check, and ReadRegisters, PresetSingleRegister and GetResponse
        /// report false. An exchange in progress releases its lock as it unwinds.
        /// </summary>
        public void BeginStopping()
        {
            _beginStopping = true;
        }
    }
}
