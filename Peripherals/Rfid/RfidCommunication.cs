/*
 * Drives a card reader over a serial port, using request and reply frames that end in an additive
 * checksum byte. Open applies the stored settings and subscribes to port error and pin events,
 * which are forwarded as exceptions through ErrorOccurred. SendMessage writes a request and gets
 * the reply from ReadMessage. ReadMessage reads a three-byte header, takes the frame length from
 * the header's third byte and reads the rest through GetResponse. SendMessage then checks the
 * reply's checksum, function byte and status byte. ListenForTag arms a one-shot DataReceived
 * handler that reads one frame and passes it to the tag callback. Open, Close, SendMessage and
 * ReadMessage all serialize on one lock object.
 */
using System;
using System.IO.Ports;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.BE.Meter;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// Glavni razred v knjižnici RfId (Radio Frequency IDentification) bralnika polnilnih kartic.
    /// Metodam v tem razredu je pri klicanju potrebno posredovati pravilno sporočilo,
    /// ki zajema tudi CRC za preverjanje pravilnosti transakcije.
    /// </summary>
    internal class RfidCommunication
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        #region Event ErrorOccurred

        /// <summary>
        /// Carries the exception that describes a serial error or pin change reported by the port.
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            private Exception exception;

            public Exception Exception
            {
                get { return exception; }
                set { exception = value; }
            }
        }

        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Raises ErrorOccurred only when a handler is attached. The port events call it from the
        /// serial port's own event thread, so subscribers run on that thread.
        /// </summary>
        private void OnErrorOccurred(Exception ex)
        {
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new ErrorEventArgs() { Exception = ex });
            }
        }

        #endregion

        //Serial port
        private SerialPort _port = new SerialPort();

        //Serial port connection settings
        private SerialPortSettings _settings;
       
        //Delegate for read tag
        public delegate void TagReceivedMethod(byte[] message);

        /// <summary>
        /// Callback that gets the frame read after a DataReceived event; it receives null when that
        /// read fails.
        /// </summary>
        private TagReceivedMethod _tagReceivedMethod = null;

        //Lock object
        private object _lockThis = new object();

        /// <summary>
        /// Times a single GetResponse call. It is one shared instance, so it depends on its callers
        /// holding _lockThis.
        /// </summary>
        private Stopwatch _messageWatch = new Stopwatch();

        /// <summary>
        /// Time budget for one GetResponse call, checked after each byte. A call fails once more
        /// than 500 ms have passed since it started, even if bytes are still arriving.
        /// </summary>
        private const int MessageTimeoutMs = 500;

        #region Constructor

        /// <summary>
        /// Konstruktor RfidCommunication
        /// </summary>
        /// <param name="serialPortSettings">Nastavitve komunikacije</param>
        /// <param name="tagReceivedMethod"></param>
        public RfidCommunication(SerialPortSettings serialPortSettings, TagReceivedMethod tagReceivedMethod)
        {
            // A null settings object is not reported to the caller: it is logged and replaced with
            // fixed fallback settings of COM2, 19200 baud, 8 data bits, no parity and one stop
            // bit.
            if (serialPortSettings == null)
            {
                _log.Error("RfidCommunication: serialPortSettings was null!");
                serialPortSettings = new SerialPortSettings()
                {
                    PortName = "COM2",
                    BaudRate = 19200,
                    Databits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One
                };
            }
            _settings = serialPortSettings;
            _tagReceivedMethod = tagReceivedMethod;
        }
        #endregion

        /// <summary>
        /// Lastnost za pridobivanje stanja VRATA COM PORT (omogoča branje iz priključkov)
        /// </summary>
        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        /// <summary>
        /// Metoda za inicializacijo VRATA COM PORT (omogoča branje iz priključkov)
        /// </summary>
        public bool Open()
        {
            lock (_lockThis)
            {
                // Opening twice throws ComPortAlreadyOpenException instead of returning false, so
                // the method either returns true or throws.
                if (_port.IsOpen) throw new ComPortAlreadyOpenException(_settings.PortName);


                //nastavimo osnovne paramatre
                _port.PortName = _settings.PortName;
                _port.BaudRate = _settings.BaudRate;
                _port.DataBits = _settings.Databits;
                _port.Parity = _settings.Parity;
                _port.StopBits = _settings.StopBits;

                // Each ReadByte or Write blocks for at most 1000 ms before the port throws
                // TimeoutException, which GetResponse catches.
                _port.ReadTimeout = 1000;
                _port.WriteTimeout = 1000;

                try
                {
                    _port.Open();
                    SerialPortEvents.Watch(_port);

                    // Bytes left from before the open are dropped, so the first reply read starts
                    // at a real header.
                    _port.DiscardInBuffer();
                    _port.DiscardOutBuffer();

                    // The handlers are attached only after a successful Open, each removed first,
                    // so a reopen of this object keeps one subscription.
                    _port.ErrorReceived -= new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                    _port.PinChanged -= new SerialPinChangedEventHandler(_port_PinChanged);
                    _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                    _port.PinChanged += new SerialPinChangedEventHandler(_port_PinChanged);
                }
                catch
                {
                    // Any failure inside the try block, including in the event subscription, is
                    // rethrown as CannotOpenComPortException naming the port.
                    throw new CannotOpenComPortException("RfidCommunication: Port " + _settings.PortName + " couldn't be opened.");
                }

                _log.Debug("RfidCommunication: {0} opened.", _settings.PortName);

                return true;

            }
        }

        void _port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            // Every pin change, whatever its type, is reported as an error.
            OnErrorOccurred(new ApplicationException("RfidCommunication: " + _port.PortName + " had a pin change. Type: " + e.EventType));
        }

        void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            string msg = "RfidCommunication: " + this._port.PortName + " has an error of type " + e.EventType;
            // Framing errors get their own exception type, so subscribers can tell them apart from
            // other serial errors.
            if (e.EventType == SerialError.Frame)
                OnErrorOccurred(new RfidFrameException(msg));
            else
                OnErrorOccurred(new ApplicationException(msg));
        }

        /// <summary>
        /// Metoda za zapiranje VRATA COM PORT (omogoča branje iz priključkov)
        /// </summary>
        public bool Close()
        {
            lock (_lockThis)
            {
                // Closing a port that is not open counts as success; false comes back only when
                // Close itself throws.
                if (_port.IsOpen == true)
                {
                    Utils.Debug(_log, "RfidCommunication: Closing COM port");
                    try
                    {
                        _port.Close();
                    }
                    catch
                    {
                        Utils.Debug(_log, "RfidCommunication: COM port could not be closed");
                        return false;
                    }
                }
                else
                    Utils.Debug(_log, "RfidCommunication: No need to close COM port - it is not open");

                return true;
            }
        }

        /// <summary>
        /// Metoda za pošiljanje ukazov na bralnik RfId kartic
        /// </summary>
        /// <param name="message">Tabela bajtov, ki predstavlja sporočilo</param>
        /// <returns>Tabela bajtov ki predstavlja odgovor bralnika na sporočilo</returns>
        public byte[] SendMessage(byte[] message)
        {
            // Holding the lock for the whole exchange keeps another thread's request from slipping
            // between this write and its reply. ReadMessage takes the same lock again, which
            // Monitor allows on the same thread.
            lock (_lockThis)
            {
                byte[] response = null;

                try
                {
                    // Clearing both buffers first stops a leftover reply from an earlier exchange
                    // being read as the answer to this one.
                    _port.DiscardOutBuffer();
                    _port.DiscardInBuffer();

                    _port.Write(message, 0, message.Length);

                    // A null reply means ReadMessage has already logged a failed header or body
                    // read.
                    response = ReadMessage();
                    if (response == null) return null;

                    // Five bytes is the least that allows response[4], the status byte checked
                    // below, to be read.
                    if (response.Length < 5)
                    {
                        _log.Error("RfidCommunication: Response was too short ({0} bytes)", response.Length);
                        return null;
                    }

                    // Command failed error message received with Read Block command
                    if (message[3] == 0x86 && response.Length == 6)
                    {
                        // A six-byte reply to request function 0x86 is treated as an error frame;
                        // it is logged by its status byte and rejected before any checksum check.
                        // message[3] is the request function byte, so a request shorter than four
                        // bytes throws here and ends in the catch with null.
                        switch (response[4])
                        {
                            case 0x4E:
                                _log.Error("RfidCommunication error after Read Block command: No Tag Present");
                                break;
                            case 0x46:
                                _log.Error("RfidCommunication error after Read Block command: Read Failed");
                                break;
                            default:
                                _log.Error("Unknown RfidCommunication error after Read Block command. Response was " + BitConverter.ToString(response));
                                break;
                        }
                        return null;
                    }

                    if (_port.IsOpen == false) return null;

                    //Check message
                    if (CheckResponse(response))
                    {
                    }
                    else
                    {
                        // A checksum mismatch rejects the whole reply, and the bytes are logged in
                        // hex.
                        string msg = "RfidCommunication: CRC napaka v odgovoru na ukaz: " + BitConverter.ToString(response);
                        _log.Error(msg);
                        return null;
                    }

                    //Check answer header
                    if (message[3] == 0x82 && response[3] == 0x83) { }
                    else if (response[3] != message[3])
                    {
                        // Apart from the one accepted pairing of request 0x82 with reply 0x83, the
                        // reply's function byte at index 3 must equal the request's.
                        _log.Error("RfidCommunication: request function was {0} but response function is {1}",
                            message[3],
                            response[3]);
                        return null;
                    }

                    //Check response
                    if (message[3] == 0x85)
                    {
                        bool ok = false;
                        // For request function 0x85, only status 0x4C counts as success. Every
                        // other status, including 0x4D, which shares the default branch, is logged
                        // and yields null.
                        switch (response[4])
                        {
                            case 0x4C:
                                ok = true;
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
                        if (ok == false)
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorException("RfidCommunication error", ex);
                    return null;
                }

                // A non-null return has passed the length, checksum and function checks, plus the
                // status check for 0x85. Every failure returns null instead of throwing.
                return response;
            }
        }

        /// <summary>
        /// Fills the buffer from index 0 to its end one byte at a time and reports in readBytes how
        /// many bytes arrived. It returns true only when the whole buffer is filled within the time
        /// budget.
        /// </summary>
        private bool GetResponse(ref byte[] response, ref int readBytes)
        {
            if(!_port.IsOpen)
                return false;

            // readBytes is reset before any read, so after a failure it counts only the bytes from
            // this call.
            readBytes = 0;
            _messageWatch.Reset();
            _messageWatch.Start();

            try
            {
                for (int i = 0; i < response.Length; i++)
                {
                    if (!_port.IsOpen)
                        return false;

                    // ReadByte blocks until a byte arrives or ReadTimeout passes; a timeout
                    // surfaces as TimeoutException in the catch below.
                    response[i] = (byte)_port.ReadByte();
                    readBytes = i + 1;
                    
                    // Elapsed time is checked after the byte is stored, so a late byte still
                    // counts in readBytes while the call fails.
                    if (_messageWatch.ElapsedMilliseconds > MessageTimeoutMs)
                    {
                        _log.Error("RfidCommunication.GetResponse time-out: read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                        return false;
                    }
                }

                if (_messageWatch.ElapsedMilliseconds > (MessageTimeoutMs+300))
                    _log.Warn("RfidCommunication LONG READ TIME! GetResponse read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");

                return true;
            }
            catch (TimeoutException)
            {
                // readBytes shows how far the read got, for example 2 of the 3 header bytes.
                _log.Error("RfidCommunication.GetResponse TimeoutException: read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                return false;
            }

            catch (Exception e)
            {
                _log.ErrorException("", e);
                return false;
            }
        }

        /// <summary>
        /// Reads one reply frame in two phases, so that the frame's own length byte decides how
        /// much to read after the header.
        /// </summary>
        private byte[] ReadMessage()
        {
            lock (_lockThis)
            {
                byte[] msg = null;

                try
                {
                    byte[] head = new byte[3];
                    int readBytes = 0;
                    bool isRead = GetResponse(ref head, ref readBytes);
                    if (!isRead)
                    {
                        _log.Error("RfidCommunication: cannot read RFID header");
                        return null;
                    }

                    // The third header byte plus 4 gives the full frame size. For example, head[2]
                    // = 3 gives 7 bytes: the 3 header bytes already read plus 4 more read next.
                    byte totalLength = (byte)(head[2] + 4);
                    byte[] payload = new byte[totalLength - 3];
                    int payloadBytesRead = 0;
                    isRead = GetResponse(ref payload, ref payloadBytesRead);

                    if (!isRead)
                    {
                        _log.Error("RfidCommunication: cannot read RFID response");
                        return null;
                    }

                    // After a successful GetResponse, payloadBytesRead equals the payload length,
                    // so the frame is filled completely.
                    msg = new byte[totalLength];
                    Array.Copy(head, msg, 3);
                    Array.Copy(payload, 0, msg, 3, payloadBytesRead);

                    return msg;
                }
                catch (Exception e)
                {
                    // Exceptions here are logged with the port state and turn into a null frame,
                    // the same as the read failures above.
                    _log.ErrorException("_port.IsOpen = " + _port.IsOpen, e);
                    return null;
                }
                finally
                {
                    if (msg != null)
                        _log.Debug("RfidCommunication.ReadMessage got: " + BitConverter.ToString(msg));
                }
            }
        }


        #region Read Tag

        /// <summary>
        /// Metoda za vklop posluška na bralniku RfId kartic
        /// </summary>
        public void ListenForTag()
        {
            // The handler removes itself on its first event, so one listen covers one frame, and
            // ListenForTag must be called again for the next tag.
            _port.DataReceived += new SerialDataReceivedEventHandler(_port_DataReceived);
        }

        /// <summary>
        /// Metoda za izklop posluška na bralniku RfId kartic
        /// </summary>
        public void StopListeningForTag()
        {
            try
            {
                // Removing a handler that was never added has no effect on the event, so this can
                // be called when not listening.
                _port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Metoda za poslušanje dogodkov na bralniku RfId kartic
        /// </summary>
        /// <param name="sender">Serijska vrata</param>
        /// <param name="e">Informacije vezane na dogodek</param>
        void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Unsubscribing first stops further DataReceived events from starting overlapping
            // reads while this frame is read.
            _port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);


            if (_tagReceivedMethod == null)
                _log.Error("RfidCommunication: _port_DataReceived event was received, but _tagReceivedMethod is null");
            else
            {
                _log.Debug("RfidCommunication: _port_DataReceived was activated");
                // ReadMessage takes _lockThis, so this read waits for any SendMessage in progress,
                // and a failed read passes null to the callback.
                byte[] data = ReadMessage();

                _tagReceivedMethod(data);
            }
        }

        #endregion

        #region Checksum

        /// <summary>
        /// Metoda ki izračuna CRC bajt poslanega paketa
        /// </summary>
        /// <param name="message">Tabela bajtov</param>
        /// <returns>CRC bajt</returns>
        public byte GetCRC(byte[] message)
        {
            // Sums every byte except the first and the last (the checksum slot) and keeps the low
            // eight bits. For example, bytes {x, 0x10, 0xF5, 0x03, crc} sum to 0x108, giving 0x08.
            // A message built for sending therefore needs a last byte reserved for this value.
            byte crc;

            int sum = 0;
            for (int i = 1; i < message.Length - 1; i++)
            {
                sum = sum + message[i];
            }

            crc = (byte)(sum % 256);

            return crc;
        }

        /// <summary>
        /// Preveri CRC responsa
        /// </summary>
        /// <param name="response">Odgovor bralnika kartic</param>
        /// <returns>Resničnostna vrednost preverjanja CRC</returns>
        private bool CheckResponse(byte[] response)
        {
            // The reply is valid when its last byte equals the checksum computed over its middle
            // bytes.
            byte CRC;
            CRC = GetCRC(response);
            if (CRC == response[response.Length - 1]) return true;
            else return false;
        }


        #endregion
    }
}
