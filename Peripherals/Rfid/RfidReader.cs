/*
 * Drives an RFID reader on serial port COM2 as a process-wide singleton. StartListening opens the
 * port and starts a background thread that runs ReadCycle, which keeps sending a poll command and
 * validates each reply with the additive checksum in GetCRC. When a reply reports a card, the
 * thread waits for the card frame through the DataReceived event and an AutoResetEvent, then
 * raises CardSwiped with the UID, plus a number from ReadPetrolCardNumber when petrol cards are
 * configured. The IsListening flag is shared by all paths: clearing it wakes the waiting thread
 * and makes the read and send helpers give up. WriteKeyToEprom needs the port to itself, so it
 * stops listening, talks to the reader directly and restarts listening afterwards.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Communications;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Sound;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    public class RfidReader : IRfidReader
    {
        #region singleton
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Static fields initialize in textual order, so _log above is already set when this
        /// constructor runs and logs; moving this line above _log would leave _log null there.
        /// </summary>
        private static RfidReader _instance = new RfidReader();
        public static RfidReader Instance
        {
            get { return _instance; }
        }
        #endregion
        /// <summary>
        /// Guards the IsListening setter so the flag change and the wake-up of the waiting thread
        /// happen together.
        /// </summary>
        private object _lockThis = new object();
        /// <summary>
        /// timer interval in ms
        /// </summary>
        private const int TimerInterval = 1000;
        /// <summary>
        /// maximum number of false reads (CRC errors or wrong message length) to tollerate
        /// </summary>
        private const int MaximumErrorTolerance = 10;
        /// <summary>
        /// The only port used; StartListening and WriteKeyToEprom both open it at 19200 baud, 8
        /// data bits, no parity and one stop bit.
        /// </summary>
        private const string ComPort = "COM2";
        public SerialPort _port = new SerialPort();

        /// <summary>
        /// Set by Port_DataReceived when card bytes arrive and by the IsListening setter when
        /// listening stops. ReadCycle blocks on it with no timeout, so one of these must happen
        /// before the thread can move on.
        /// </summary>
        private AutoResetEvent _dataReceivedHandle = new AutoResetEvent(false);

        private System.Threading.Thread _readCycleThread = null;

        /// <summary>
        /// Mifare stays in force when the constructor cannot read the settings; only PetrolCard
        /// changes what a swipe reports.
        /// </summary>
        private RfidCardType _supportedCardType = RfidCardType.Mifare;
        #region Error event and handler
        public event EventHandler<ErrorEventArgs> ErrorOccurred;
        /// <summary>
        /// ThreadAbortException is swallowed so that aborting the read thread is not reported as a
        /// reader fault. Handlers run synchronously on whichever thread reports the error,
        /// including the read thread and serial port event threads.
        /// </summary>
        private void OnErrorOccurred(Exception ex)
        {
            if (ex is System.Threading.ThreadAbortException)
                return;
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new ErrorEventArgs { Exception = ex });
            }
        }
        #endregion

        #region CardSwiped event and hadler
        public void CleanError()
        {
        }


        public event EventHandler<CardSwipedArgs> CardSwiped;
        /// <summary>
        /// Runs synchronously on the read thread, so a slow handler delays the next poll.
        /// </summary>
        private void OnCardSwiped(string cardIdentifier)
        {
            if (CardSwiped != null)
            {
                CardSwiped(this, new CardSwipedArgs { CardIdentifier = cardIdentifier });
            }
        }
        #endregion
        #region constructor
        /// <summary>
        /// Private so that Instance is the only object; a failure to read the settings is logged
        /// and the Mifare default is kept.
        /// </summary>
        RfidReader()
        {
            try
            {
                _supportedCardType = ChStatSettings.Current.SupportedRfidCardType;
            }
            catch (Exception exc)
            {
                _log.ErrorException("Can't read SupportedRfidCardType", exc);
            }
        }
        #endregion
        #region port open/close
        /// <summary>
        /// Throws ComPortAlreadyOpenException instead of reconfiguring an open port; both callers
        /// catch it, close the port and call again. Returns true or throws, wrapping any failure to
        /// open in CannotOpenComPortException.
        /// </summary>
        private bool Open(string portName, int baudRate, int databits,
            Parity parity, StopBits stopBits)
        {

            if (_port.IsOpen) throw new ComPortAlreadyOpenException(portName);

            _port.PortName = portName;
            _port.BaudRate = baudRate;
            _port.DataBits = databits;
            _port.Parity = parity;
            _port.StopBits = stopBits;
            // Bounds each ReadByte in the frame readers at 2 s, so a stalled reader raises a
            // TimeoutException instead of hanging the thread.
            _port.ReadTimeout = 2000;
            _port.WriteTimeout = TimerInterval;
            try
            {

                _port.Open();
                SerialPortEvents.Watch(_port);
                // Removing before adding keeps exactly one subscription of each handler when the
                // port is reopened, so a pin change or error is not reported twice.
                _port.ErrorReceived -= new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                _port.PinChanged -= new SerialPinChangedEventHandler(_port_PinChanged);
                _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                _port.PinChanged += new SerialPinChangedEventHandler(_port_PinChanged);
                // Dropping stale bytes keeps an old partial reply from being taken as the header
                // of the next one.
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
            }
            catch
            {
                throw new CannotOpenComPortException("Porta " + portName + " ni bilo mogoče odpreti.");
            }
            return true;
        }

        void _port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            // Every pin change is reported through ErrorOccurred as an error, whatever its type.
            OnErrorOccurred(new ApplicationException(_port.PortName + " had a pin change. Type: " + e.EventType));
        }

        void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            OnErrorOccurred(new ApplicationException(_port.PortName + " has an error of type " + e.EventType));
        }

        /// <summary>
        /// Returns false only when Close throws; a port that is already closed counts as success.
        /// </summary>
        private bool Close()
        {
            if (_port.IsOpen)
            {
                Utils.Debug(_log, "RFID: Closing COM port");
                try
                {
                    _port.Close();
                }
                catch
                {
                    Utils.Debug(_log, "RFID: COM port could not be closed");
                    return false;
                }
            }
            else
                Utils.Debug(_log, "RFID: No need to close COM port - it is not open");

            return true;
        }
        #endregion

        #region starting/stopping listening        

        private object _lockStartListening = new object();
        /// <summary>
        /// IsListening is set before the port opens, so a repeated or concurrent call returns true
        /// at once. Failures after that point are reported through ErrorOccurred, clear
        /// IsListening and return false.
        /// </summary>
        public bool StartListening(string reason)
        {
            lock (_lockStartListening)
            {
                if (IsListening) return true;

                try
                {
                    Utils.Debug(_log, "RfidReader.StartListening reason: " + reason);

                    try
                    {
                        IsListening = true;

                        bool successOpenPort = false;
                        try
                        {
                            successOpenPort = Open(ComPort, 19200, 8, Parity.None, StopBits.One);
                        }
                        catch (ComPortAlreadyOpenException)
                        {
                            // The port may still be open from an earlier session, so it is closed
                            // and opened once more; a second ComPortAlreadyOpenException reaches
                            // the catch below.
                            Close();
                            successOpenPort = Open(ComPort, 19200, 8, Parity.None, StopBits.One);
                        }

                        if (!successOpenPort)
                        {
                            Exception excPort = new CannotOpenComPortException("Could not open port COM2");
                            OnErrorOccurred(excPort);
                            return false;
                        }
                        _log.Debug("Creating thread for ReadCycle");
                        ThreadStart ts = new ThreadStart(ReadCycle);
                        _readCycleThread = new Thread(ts);
                        // A background thread does not keep the process alive at shutdown.
                        _readCycleThread.IsBackground = true;
                        _readCycleThread.Start();
                    }
                    catch (Exception exc)
                    {
                        // Clearing the flag through the setter also sets _dataReceivedHandle.
                        IsListening = false;

                        OnErrorOccurred(exc);
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    _log.ErrorException("", exc);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clearing IsListening first wakes ReadCycle if it is waiting for card data, and it makes
        /// WaitForResponse and SendMessage give up.
        /// </summary>
        public void StopListening(string reason)
        {
            _log.Info("RfidReader.StopListening reason: " + reason);
            IsListening = false;
            // The pause gives the read thread a chance to see the cleared flag before the port
            // closes under it.
            Thread.Sleep(200);
            Close();
            try
            {
                // The handler is removed and disabled here as well, in case ReadCycle was waiting
                // with it attached. The Reset drops the signal the setter just raised, so the next
                // session does not wake at once.
                _port.DataReceived -= new SerialDataReceivedEventHandler(Port_DataReceived);
                _enableDataReceived = false;
                _dataReceivedHandle.Reset();
            }
            catch (Exception exc)
            {
                _log.ErrorException("Exception during _port.DataReceived -= ? ", exc);
            }
        }
        #endregion

        #region Cycle

        /// <summary>
        /// _readCycleLock makes a second ReadCycle wait until the first one returns;
        /// _isReadCycleRunning only serves to log that overlap.
        /// </summary>
        private object _readCycleLock = new object();
        private bool _isReadCycleRunning = false;
        /// <summary>
        /// Each pass sends the poll command, reads one reply, checks its checksum and the command
        /// byte at index 3, and on a card reply waits for and reads the card frame. Six checksum
        /// errors in a row, six non-card replies in a row, a closed port or a stopped listen end
        /// the loop. An exception inside one pass is reported and the loop goes on.
        /// </summary>
        private void ReadCycle()
        {
            if (_isReadCycleRunning)
            {
                _log.Error("ReadCycle was called while ReadCycle was already running");
            }
            lock (_readCycleLock)
            {
                _isReadCycleRunning = true;
                Utils.Info(_log, "ReadCycle - start");
                try
                {
                    try
                    {
                        int crcErrors = 0;
                        int formatErrors = 0;

                        // Clears anything left from before the thread started so the first reply
                        // lines up with the first poll.
                        _port.DiscardOutBuffer();
                        _port.DiscardInBuffer();
                        while (_isListening)
                        {
                            if (!_port.IsOpen)
                            {
                                OnErrorOccurred(new ComPortNotOpenException());
                                return;
                            }

                            byte[] message = new byte[]{ 255, 0x00, 0x01, 0x82, 0x83 };

                            try
                            {
                                _port.Write(message, 0, message.Length);

                                // WaitForResponse also returns null on its 1 s timeout or on a
                                // read error, so those cases simply repeat the poll.
                                byte[] buffer = WaitForResponse(1000, true);

                                if (buffer == null)
                                {
                                    //operation was probably canceled
                                    continue;
                                }

                                // Checked after the reply arrives, so a poll answered during
                                // StopListening is dropped.
                                if (!_isListening) return;//if StopListening was called
                                if (CheckResponse(buffer))
                                    crcErrors = 0;
                                else
                                {
                                    string err = "CRC napaka v odgovoru na ukaz: " + BitConverter.ToString(buffer);
                                    _log.Error(err);
                                    crcErrors++;
                                    // The counter resets on any reply with a good checksum, so
                                    // this fires on the sixth error in a row.
                                    if (crcErrors > 5)
                                    {
                                        OnErrorOccurred(new ApplicationException(crcErrors + " zaporednih CRC napak"));
                                        return;
                                    }
                                    continue;
                                }

                                if (buffer[3] == 0x82 || buffer[3] == 0x83)//82-ISO14443A UID, 83-NDEF
                                {
                                    formatErrors = 0;
                                    if (_isListening)//if StopListening was called
                                    {
                                        // Card bytes may already be waiting. Otherwise the thread
                                        // blocks until Port_DataReceived or a stop sets the
                                        // handle; the wait has no timeout. Bytes that came before
                                        // the handler was added are taken by calling it once.
                                        if (_port.BytesToRead == 0)
                                        {
                                            _enableDataReceived = true;
                                            _port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);

                                            Utils.Debug(_log, "_port.DataReceived event handler added");
                                            Port_DataReceived(_port, null);
                                            _dataReceivedHandle.WaitOne();
                                            // Disabled again whichever signal woke the thread.
                                            _enableDataReceived = false;

                                            if (_isListening)
                                            {
                                                Utils.Debug(_log, "_dataReceivedHandle was activated! _port.BytesToRead:" + _port.BytesToRead);
                                            }
                                            else
                                            {
                                                //StopListening was called or port was closed
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            Utils.Debug(_log, "Card data is already available");
                                        }

                                        if (_isListening)
                                        {
                                            // Stays empty when the frame is shorter than 7 bytes,
                                            // which suppresses the beep and the CardSwiped event.
                                            string cardData = "";

                                            try
                                            {
                                                // The card frame has the same layout, so it is
                                                // header[2] + 4 bytes long.
                                                byte[] header = ReadFirstThreeBytes("After Port_DataReceived");

                                                byte totalLength = (byte)(header[2] + 4);

                                                byte[] frame = new byte[totalLength];

                                                Array.Copy(header, frame, 3);

                                                for (int j = 3; j < totalLength; j++)
                                                {
                                                    // Each ReadByte may block for up to the 2 s
                                                    // ReadTimeout; a timeout lands in the catch below
                                                    // and ends ReadCycle.
                                                    frame[j] = (byte)_port.ReadByte();
                                                }

                                                Utils.Info(_log, "Everything read: " + BitConverter.ToString(frame));

                                                if (totalLength < 7)
                                                {
                                                    Utils.Debug(_log, "RfidReader.ReadCycle: totalLength < 7");
                                                }
                                                else
                                                {
                                                    Utils.Debug(_log, "Everything OK: TotalLength = " + totalLength);

                                                    // Card data starts at index 5 and stops before the
                                                    // last byte, hence totalLength - 6 bytes. A 12-byte
                                                    // frame gives frame[5..10], six bytes, which
                                                    // BitConverter shows as six hex pairs joined by
                                                    // hyphens.
                                                    byte[] uid_or_content = new byte[totalLength - 6];
                                                    for (int j = 0; j < uid_or_content.Length; j++)
                                                    {
                                                        uid_or_content[j] = frame[5 + j];
                                                    }

                                                    string uid = BitConverter.ToString(uid_or_content);

                                                    // The petrol number is read with further commands on
                                                    // the same port right after the UID. A failed read
                                                    // returns an empty string, so cardData then ends in
                                                    // a bare "|".
                                                    if (_supportedCardType == RfidCardType.PetrolCard)
                                                    {
                                                        _petrolReadingTime.Reset();
                                                        _petrolReadingTime.Start();
                                                        string petrolCardNumber = ReadPetrolCardNumber();
                                                        cardData = uid + "|" + petrolCardNumber;
                                                    }
                                                    else
                                                    {
                                                        cardData = uid;
                                                    }

                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                _log.ErrorException("", exc);
                                                OnErrorOccurred(exc);
                                                return;
                                            }

                                            if (!string.IsNullOrEmpty(cardData))
                                            {
                                                SoundHelper.ShortBeep(1);
                                                // Pauses one second after a reported card before the
                                                // next poll; the pause is skipped when listening has
                                                // already stopped.
                                                OnCardSwiped(cardData);
                                                if (_isListening)
                                                    System.Threading.Thread.Sleep(TimerInterval);
                                            }

                                        }

                                    }

                                }
                                else
                                {
                                    // Reset only by a card reply and never by a failed checksum,
                                    // so this fires on the sixth non-card reply with a good
                                    // checksum since the last card reply.
                                    formatErrors++;
                                    string err2 = "Wrong fromat of RFID response: " + BitConverter.ToString(buffer);
                                    _log.Error(err2);
                                    if (formatErrors > 5)
                                    {
                                        OnErrorOccurred(new ApplicationException(formatErrors + " zaporednih odgovorov v napačnem formatu (RFID)"));
                                        return;
                                    }
                                    continue;
                                }
                            }
                            catch (Exception exc)
                            {
                                // Errors within one pass, such as a write timeout, are reported
                                // but keep the loop running.
                                _log.ErrorException("Napaka v branju.", exc);
                                OnErrorOccurred(exc);
                            }
                        }//while _isListening
                    }
                    catch (Exception exc)
                    {
                        _log.ErrorException("Napaka v branju.", exc);
                        OnErrorOccurred(exc);
                        return;
                    }
                }
                finally
                {
                    // Cleared on every exit path, including the early returns above.
                    _isReadCycleRunning = false;
                    Utils.Info(_log, "ReadCycle - end");
                }
            }
        }

        private object _lockDataReceived = new object();
        private bool _enableDataReceived = false;
        /// <summary>
        /// Runs on a serial event thread and once directly from ReadCycle. The lock and the enable
        /// flag let only the first caller that sees bytes send the signal, and that caller also
        /// detaches the handler, so later DataReceived events do nothing.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_lockDataReceived)
            {
                if (_enableDataReceived && _port.BytesToRead > 0)
                {
                    _enableDataReceived = false;

                    Utils.Info(_log, "Port_DataReceived. BytesToRead: " + _port.BytesToRead);
                    _port.DataReceived -= new SerialDataReceivedEventHandler(Port_DataReceived);

                    Utils.Debug(_log, "_port.DataReceived event handler removed");
                    _dataReceivedHandle.Set();
                }
            }
        }

        private bool _isListening = false;
        /// <summary>
        /// Setting it to false signals _dataReceivedHandle, so a ReadCycle blocked in WaitOne
        /// wakes, sees the cleared flag and returns.
        /// </summary>
        public bool IsListening
        {
            get { return _isListening; }
            private set
            {
                lock (_lockThis)
                {
                    _isListening = value;
                    if (!_isListening) _dataReceivedHandle.Set();
                }
            }
        }
        #endregion

        /// <summary>
        /// Spins on BytesToRead without sleeping until a byte arrives, then reads the three-byte
        /// header and the rest of a frame of header[2] + 4 bytes. Returns null when listening stops
        /// while onlyWaitIfListening is set, on timeout, or on any read error; errors are logged
        /// here and not thrown. The timeout is in milliseconds, and zero or less means no timeout.
        /// </summary>
        private byte[] WaitForResponse(double timeout, bool onlyWaitIfListening)
        {
            byte[] res = null;
            int idx = 0;
            try
            {

                Stopwatch swTimeout = new Stopwatch();
                swTimeout.Start();
                //wait incoming message
                int nBytesInBuffer = 0;
                while (nBytesInBuffer == 0)
                {
                    if (!IsListening && onlyWaitIfListening)
                        return null;

                    if (timeout > 0)
                    {
                        if (swTimeout.ElapsedMilliseconds > timeout)
                        {
                            swTimeout.Stop();
                            throw new ApplicationException("Branje RFID: čas za odgovor je potekel.");
                        }
                    }

                    nBytesInBuffer = this._port.BytesToRead;
                }

                swTimeout.Stop();
                byte[] header = ReadFirstThreeBytes("WaitForResponse");
                // Example: a header of FF 00 01 gives 5 bytes, so two more bytes are read after
                // the header.
                byte totalLength = (byte)(header[2] + 4);
                res = new byte[totalLength];
                Array.Copy(header, res, 3);
                idx = 3;
                for (; idx < totalLength; idx++)
                {
                    res[idx] = (byte)_port.ReadByte();
                }
                return res;

            }
            catch (Exception exc)
            {
                _log.ErrorException("IsListening = " + IsListening + ", onlyWaitIfListening = " + onlyWaitIfListening, exc);
                return null;
            }
            finally
            {
                if (res != null)
                    Utils.Debug(_log, "RFID buffer: " + BitConverter.ToString(res));
                Utils.Debug(_log, "RFID buffer idx: " + idx);
            }
        }

        private Stopwatch _petrolReadingTime = new Stopwatch();
        /// <summary>
        /// Sends four commands in turn and each must succeed: a 0x85 command checked by SendMessage
        /// as authentication, then a 0x86 block read, then the same pair with different block
        /// arguments. 16 bytes from the first read and 3 from the second, both taken from index 5,
        /// fill a 19-byte buffer that is cut at its first zero byte and decoded as ASCII. Any
        /// failed step gives an empty string; an exception also gives an empty string and is raised
        /// through ErrorOccurred.
        /// </summary>
        public string ReadPetrolCardNumber()
        {

            byte[] buffer = new byte[] { 0xFF, 0x00, 0x03, 0x85, 0x01, 0x10, 0x99 };

            byte[] res1 = null;

            byte[] SerialNumber = new byte[19];

            bool OK = true;

            try
            {
                // The expected lengths are 6 for 0x85 replies and 22 for block reads, so a read
                // reply holds 16 data bytes between its 5-byte head and the checksum.
                res1 = SendMessage(buffer, 6, true);
                if (res1 == null)
                    OK = false;
                else
                {

                    buffer = new byte[] { 0xFF, 0x00, 0x02, 0x86, 0x01, 137 };

                    byte[] res2 = SendMessage(buffer, 22, true);

                    if (res2 == null)
                        OK = false;
                    else
                    {

                        Array.Copy(res2, 5, SerialNumber, 0, 16);

                        buffer = new byte[] { 0xFF, 0x00, 0x03, 0x85, 0x02, 0x10, 0x9A };
                        byte[] res3 = SendMessage(buffer, 6, true);
                        if (res3 == null)
                            OK = false;
                        else
                        {
                            buffer = new byte[] { 0xFF, 0x00, 0x02, 0x86, 0x02, 138 };

                            byte[] res4 = SendMessage(buffer, 22, true);
                            if (res4 == null)
                                OK = false;
                            else
                                Array.Copy(res4, 5, SerialNumber, 16, 3);

                        }
                    }
                }

            }
            catch (Exception exc)
            {
                _log.ErrorException("Napaka v branju.", exc);
                OnErrorOccurred(exc);
            }


            if (OK)
            {
                _petrolReadingTime.Stop();
                int stringLength = 0;
                // stringLength ends at the index of the first zero byte, or at 19 if there is
                // none. Example: the bytes of "1234" followed by zeros give 4.
                for (int i = 0; i < SerialNumber.Length; i++)
                {
                    stringLength = i + 1;
                    if (SerialNumber[i] == 0)
                    {
                        stringLength = i;
                        break;
                    }
                }

                return Encoding.ASCII.GetString(SerialNumber, 0, stringLength);
            }
            else
                return "";
        }

        /// <summary>
        /// Returns the reply only if it has the required length, a valid checksum and the same
        /// command byte at index 3 as the message, and, for 0x85 commands, status 0x4C at index 4.
        /// Otherwise it returns null and logs the reason. With onlyWhileListening set, it gives up
        /// once listening stops.
        /// </summary>
        private byte[] SendMessage(byte[] message, int requiredResponseLength, bool onlyWhileListening)
        {
            byte[] response = null;
            try
            {
                _port.Write(message, 0, message.Length);
                response = WaitForResponse(1000, onlyWhileListening);

                if (response == null)
                    return null;

                if (response.Length != requiredResponseLength)
                {
                    // A 6-byte reply to a 0x86 command is treated as an error reply, and its
                    // status byte at index 4 is logged.
                    if (message[3] == 0x86 && response.Length == 6)
                    {
                        switch (response[4])
                        {
                            case 0x4E:
                                _log.Error("RfidReader error after Read Block command: No Tag Present");
                                break;
                            case 0x46:
                                _log.Error("RfidReader error after Read Block command: Read Failed");
                                break;
                            default:
                                _log.Error("Unknown RfidReader error after Read Block command. Response was " + BitConverter.ToString(response));
                                break;
                        }
                    }
                    else
                    {
                        _log.Error("RfidReader error: response to command " + BitConverter.ToString(message) + " was of wrong length. Response was " + BitConverter.ToString(response));
                    }
                    return null;
                }

                // Checked after the length, so a reply that arrived just as listening stopped is
                // dropped instead of returned.
                if (!_isListening && onlyWhileListening)
                    return null;

                if (CheckResponse(response))
                {
                }
                else
                {
                    string err = "CRC napaka v odgovoru na ukaz: " + BitConverter.ToString(response);
                    _log.Error(err);
                    return null;
                }

                // A reply that answers a different command than the one just sent is dropped.
                if (response[3] != message[3])
                    return null;

                if (message[3] == 0x85)
                {
                    bool result = false;
                    switch (response[4])
                    { 
                        case 0x4C:
                            result = true;
                            break;
                        case 0x4E:
                            _log.Error("RfidReader Authentication error: No Tag present or Login Failed");
                            break;
                        case 0x55:
                            _log.Error("RfidReader Authentication error: Login Failed");
                            break;
                        case 0x45:
                            _log.Error("RfidReader Authentication error: Invalid key format in E2PROM");
                            break;
                        case 0x4D:
                        default:
                            _log.Error("RfidReader Authentication error: Unknown error. Response was " + BitConverter.ToString(response));
                            break;
                    }
                    if (!result)
                        return null;
                }




            }
            catch (Exception exc)
            {
                _log.ErrorException("Napaka v branju.", exc);
                return null;
            }

            return response;

        }

        /// <summary>
        /// Raises ErrorOccurred with a fixed test exception so subscribers can be exercised without
        /// a real fault.
        /// </summary>
        public void TestOnErrorOccurred()
        {
            OnErrorOccurred(new ApplicationException("Testing OnErrorOccurred"));
        }

        private object _lockWritingToEprom = new object();
        /// <summary>
        /// Returns true only when one of two attempts gets a reply that passes SendMessage.
        /// Listening is stopped first so ReadCycle stops using the port. In finally, whatever the
        /// outcome, the port is closed and listening is restarted if it was on before.
        /// </summary>
        public bool WriteKeyToEprom(byte sector, bool isTypeA, byte[] key)
        {
            lock (_lockWritingToEprom)
            {
                bool stopAndStartListening = IsListening;

                if (stopAndStartListening) StopListening("We're about to WriteKeyToEprom");

                byte[] response = null;
                try
                {

                    bool successOpenPort = false;
                    try
                    {
                        successOpenPort = Open(ComPort, 19200, 8, Parity.None, StopBits.One);
                    }
                    catch (ComPortAlreadyOpenException)
                    {
                        Close();
                        successOpenPort = Open(ComPort, 19200, 8, Parity.None, StopBits.One);
                    }

                    if (!successOpenPort)
                    {
                        Exception excPort = new CannotOpenComPortException("Porta COM2 ni bilo mogoče odpreti.");
                        OnErrorOccurred(excPort);
                        return false;
                    }

                    // The message carries the sector at index 4, the key type byte at 5, the six
                    // key bytes at 6 to 11 and the checksum last.
                    byte keytype = isTypeA ? (byte)0xAA : (byte)0xBB;
                    byte[] message = new byte[] { 255, 0x00, 0x09, 0x8C, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    message[4] = sector;
                    message[5] = keytype;

                    // Checked after the port is opened; returning here still closes the port and
                    // restarts listening in finally.
                    if (key == null || key.Length != 6) return false;
                    Array.Copy(key, 0, message, 6, 6);

                    message[message.Length - 1] = GetCRC(message);

                    // onlyWhileListening is false because listening was just stopped; with true,
                    // WaitForResponse would return null at once.
                    response = SendMessage(message, 6, false);
                    if (response == null)
                        response = SendMessage(message, 6, false);//second chance

                }
                catch (Exception exc)
                {
                    _log.ErrorException("", exc);
                }
                finally
                {
                    Close();
                    if (stopAndStartListening)
                        StartListening("Write key to EPROM");
                }

                if (response == null)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Reads exactly three bytes, each bounded by the port's ReadTimeout; a timeout propagates
        /// to the caller after the elapsed time is logged.
        /// </summary>
        private byte[] ReadFirstThreeBytes(string debugSource)
        {
            byte[] buffer = new byte[3];
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    buffer[i] = (byte)_port.ReadByte();
                }
            }
            finally
            {
                sw.Stop();
                Utils.Debug(_log, "RFID three-byte reading time: " + sw.ElapsedMilliseconds);
            }
            return buffer;
        }

        /// <summary>
        /// Sums every byte except the first and the last, modulo 256. Example: FF 01 02 03 xx sums
        /// 1 + 2 + 3 = 6, so a valid frame ends in 06.
        /// </summary>
        private byte GetCRC(byte[] message)
        {
            byte crc;
            int adder = 0;
            for (int i = 1; i < message.Length - 1; i++)
            {
                adder += message[i];
            }
            crc = (byte)(adder % 256);
            return crc;
        }

        /// <summary>
        /// A reply is accepted only when its last byte equals GetCRC computed over the same array.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            byte crc = GetCRC(response);
            if (crc == response[response.Length - 1])
                return true;
            else
                return false;
        }
    }
}
