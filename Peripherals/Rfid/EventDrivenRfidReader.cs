/*
 * Drives an RFID reader on serial port COM2 and turns tag messages into CardSwiped events carrying
 * a card identifier. StartListening, StopListening and the timer-driven RetryStartListening share
 * _lockThis and move _myState from NotListening through StartingListening to Listening and back.
 * Incoming tags arrive through TagReceived, which RfidCommunication calls back, and the reader is
 * re-armed after each tag. Any failure moves the state to ProcessingError and raises
 * ErrorOccurred. From that state only CleanError resets the device and returns to NotListening, so
 * a caller must call CleanError before StartListening can succeed again.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Sound;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
	public class EventDrivenRfidReader : IRfidReader
	{
		/// <summary>
		/// Only NotListening lets StartListeningPrivate open the port, only Listening lets tags and
		/// errors through, and ProcessingError is left only by CleanError.
		/// </summary>
		public enum RfidReaderState
		{
			NotListening = 0,
			StartingListening = 1,
			Listening = 2,
			StoppingListening = 3,
			ProcessingError = 4,
		}
		RfidReaderState _myState = RfidReaderState.NotListening;

		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
		/// <summary>
		/// Used as both the first delay and the period of the retry timer, so a failed start is
		/// retried every 60 seconds.
		/// </summary>
		const int RetryIntervalMs = 60 * 1000;
		
		object _lockIsListening = new object();
		/// <summary>
		/// Guards StartListening, StopListening, RetryStartListening and WriteKeyToEprom. Because
		/// C# locks are re-entrant, WriteKeyToEprom can call StopListening and StartListening while
		/// already holding it.
		/// </summary>
		object _lockThis = new object();

        public event EventHandler<ErrorEventArgs> ErrorOccurred;
        /// <summary>
        /// Acts only in Listening, so one failure raises ErrorOccurred once. Moving to
        /// ProcessingError blocks further tags and errors until CleanError runs, and the shared
        /// error counter is reset for the next session.
        /// </summary>
        void OnErrorOccurred(Exception ex)
        {
            if (_myState != RfidReaderState.Listening)
            {
                _log.ErrorException("EventDrivenRfidReader.OnErrorOccurred - won't do anything because _myState is " + _myState, ex);
                return;
            }

            _myState = RfidReaderState.ProcessingError;
            _log.Error("EventDrivenRfidReader.OnErrorOccurred: " + ex.ToString());
            _errorCount = 0;
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new ErrorEventArgs() { Exception = ex });
            }
        }

        public event EventHandler<CardSwipedArgs> CardSwiped;
        /// <summary>
        /// Unlike TagReceived, the event is still raised when the state is no longer Listening, for
        /// example after a petrol read error changed it; only a warning is logged.
        /// </summary>
        void OnCardSwiped(string cardNumber)
        {
            if (_myState != RfidReaderState.Listening)
            {
                _log.Warn("EventDrivenRfidReader.OnCardSwiped - ignoring because _myState = " + _myState + ". Card number: " + cardNumber);
                // Don't return here
            }

            EventHandler<CardSwipedArgs> handler = CardSwiped;
            if (handler != null)
            {
                handler(this, new CardSwipedArgs() { CardIdentifier = cardNumber });
            }
        }

        private RfidCardType _supportedCardType = RfidCardType.RFID;
        private RfidCommunication _rfidPort;
        private const string ComPort = "COM2";
        
        /// <summary>
        /// Counts consecutive null replies across ListenForCardSwipe, ResetRfidDevice and
        /// TagReceived. Any non-null reply resets it, and reaching MaximumErrorTolerance throws.
        /// </summary>
        private int _errorCount = 0;
        private const int MaximumErrorTolerance = 5;
        
        /// <summary>
        /// Restarted when a petrol read begins and stopped only on a successful read, so the
        /// printed time covers the whole command exchange.
        /// </summary>
        private Stopwatch _petrolReadingTime = new Stopwatch();

		System.Threading.Timer _restartListeningTimer = null;

		bool _isListening = false;
		/// <summary>
		/// Reports the state machine, not the backing field the setter writes.
		/// </summary>
		public bool IsListening
		{
			get
			{
				return (_myState == RfidReaderState.Listening);
			}
			private set
			{
				lock (_lockIsListening)
				{
					_isListening = value;
				}
			}
		}

		/// <summary>
		/// If building the port fails, the exception is only logged and _supportedCardType keeps
		/// its RFID default, because the assignment comes after the port is created.
		/// </summary>
		public EventDrivenRfidReader(RfidCardType supportedCardType)
        {
            try
            {
                SerialPortSettings portSettings = new SerialPortSettings
                {
                    PortName = ComPort,
                    BaudRate = 19200,
                    Databits = 8,
                    Parity = System.IO.Ports.Parity.None,
                    StopBits = System.IO.Ports.StopBits.One
                };
                // RFid event
                _rfidPort = new RfidCommunication(portSettings, new RfidCommunication.TagReceivedMethod(this.TagReceived));
                _rfidPort.ErrorOccurred += RfidPort_ErrorOccurred;
                _supportedCardType = supportedCardType;                
            }
            catch (Exception ex)
            {
                _log.ErrorException("Can't read SupportedRfidCardType", ex);
            }
        }

        /// <summary>
        /// Ignored unless the state is ProcessingError. The final state is NotListening even when
        /// the device reset throws, for example because ResetRfidDevice finds the port closed, so a
        /// later StartListening is allowed to try again.
        /// </summary>
        public void CleanError()
        {
            if (_myState != RfidReaderState.ProcessingError)
            {
                _log.Error("EventDrivenRfidReader.CleanError was called while _myState = " + _myState);
                return; // No need for _myState = RfidReaderState.NotListening;  - still in good state
            }

            _log.Info("EventDrivenRfidReader.CleanError - stopping listening and resetting.");
            try
            {
                _rfidPort.StopListeningForTag();
                ResetRfidDevice("CleanError");
            }
            catch (Exception ex)
            {
                _log.ErrorException("Exception while trying to reset RFID device: ", ex);
            }
            finally
            {
                _myState = RfidReaderState.NotListening;
            }
        }    

        private void RfidPort_ErrorOccurred(object sender, RfidCommunication.ErrorEventArgs e)
        {
            OnErrorOccurred(e.Exception);
        }

        public bool StartListening(string reason)
        {
			lock (_lockThis)
			{
				bool retry = false;

				if (_myState != RfidReaderState.NotListening)
				{
					_log.Warn("EventDrivenRfidReader.StartListening was called, but it's state is " + _myState);

					retry = true;
				}

				// The outcome depends only on StartListeningPrivate, which itself refuses any
				// state other than NotListening. The earlier check just logs and presets the flag.
				if (StartListeningPrivate(reason))
					retry = false;
				else
					retry = true;

				if (retry)
				{
					_log.Debug("EventDrivenRfidReader: scheduled RetryStartListening in {0} ms", RetryIntervalMs);

					// The timer is created once and re-armed afterwards. A false return means the
					// start failed and a retry is pending, not that listening is impossible.
					if (_restartListeningTimer == null)
						_restartListeningTimer = new Timer(RetryStartListening, null, RetryIntervalMs, RetryIntervalMs);
					else
						_restartListeningTimer.Change(RetryIntervalMs, RetryIntervalMs);

					return false;
				}
				else
				{
					return true;
				}
			}
        }
			
		/// <summary>
		/// Stops the timer first so that only one retry runs at a time; it is re-armed only when it
		/// is still needed.
		/// </summary>
		void RetryStartListening(object notUsed)
		{
			// Under the same lock as StartListening and StopListening, so a retry never runs
			// between their steps.
			lock (_lockThis)
			{
				try
				{
					_restartListeningTimer.Change(Timeout.Infinite, Timeout.Infinite);

					bool retry = false;

					// In this method the flag means "no further retry": it is true after a
					// successful start or when the reader is already listening. In ProcessingError
					// or StoppingListening it stays false, so the timer is re-armed and the retry
					// is postponed.
					if (_myState == RfidReaderState.NotListening)
						retry = StartListeningPrivate("Retrying...");
					else if (_myState == RfidReaderState.Listening)
						retry = true;
					else
						_log.Warn("EventDrivenRfidReader.RetryStartListening is postponed due to " + _myState);

					if (!retry) _restartListeningTimer.Change(RetryIntervalMs, RetryIntervalMs);
				}
				catch (Exception ex)
				{
					_log.ErrorException("", ex);
				}
			}
		}

		int _startListeningPrivateCounter = 0;
		/// <summary>
		/// Opens the port if needed and arms the reader. It returns true only when the state
		/// reaches Listening. Every failure path puts the state back to NotListening so that a
		/// later retry can run.
		/// </summary>
		bool StartListeningPrivate(string reason)
        {
			// Numbers each attempt so that the entry and exit debug lines of one call can be
			// matched in the log.
			int localCounter = _startListeningPrivateCounter++;
			try
			{
				_log.Debug("EventDrivenRfidReader.StartListeningPrivate #{0} reason: {1}", localCounter, reason);

				if (_myState != RfidReaderState.NotListening)
				{
					_log.Error("EventDrivenRfidReader.StartListeningPrivate was called, but it's state is " + _myState);
					return false;
				}

				_myState = RfidReaderState.StartingListening;

				bool portOpen = _rfidPort.IsOpen;
				try
				{
					if (!portOpen) portOpen = _rfidPort.Open();
				}
				catch (ComPortAlreadyOpenException)
				{
					// When the port reports that it is already open, it is closed and opened once
					// more, and the second Open decides the result.
					_rfidPort.Close();
					portOpen = _rfidPort.Open();
				}

				if (!portOpen)
				{
					_log.Error("Could not open port COM2");
					// Back to NotListening, so a later RetryStartListening tries again.
					_myState = RfidReaderState.NotListening;
					return false;
				}

				// List for swipe
				ListenForCardSwipe();

				_myState = RfidReaderState.Listening;
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
				_myState = RfidReaderState.NotListening;
				return false;
			}
			finally
			{
				_log.Debug("Exiting StartListeningPrivate #{0} with _myState: {1}", localCounter, _myState);
			}
			return true;
		}


        public void StopListening(string reason)
        {
			lock (_lockThis)
			{
				_log.Info("EventDrivenRfidReader.StopListening reason: {0} with _myState: {1}", reason, _myState);

				// StoppingListening while the port closes, then NotListening, so StartListening
				// can listen again; a pending retry is cancelled.
				_myState = RfidReaderState.StoppingListening;
				if (_restartListeningTimer != null)
					_restartListeningTimer.Change(Timeout.Infinite, Timeout.Infinite);

				_rfidPort.StopListeningForTag();
                _rfidPort.Close();
				_myState = RfidReaderState.NotListening;

				_log.Info("EventDrivenRfidReader.StopListening complete.");
			}
		}

        /// <summary>
        /// Sends the arming command up to five times and stops at the first non-null reply. Only a
        /// reply starts ListenForTag. If all replies are null without reaching the tolerance, the
        /// method returns with the reader not armed.
        /// </summary>
        private void ListenForCardSwipe()
        {
            _log.Debug("EventDrivenRfidReader Seek For Tag");
            if (!_rfidPort.IsOpen)
            {
                throw new ComPortNotOpenException();
            }

            byte[] rfidMessage = { 0xFF, 0x00, 0x01, 0x82, 0x83 };
            byte[] response = null;

            // The counter carries over from earlier calls. If it already stands at 2, the third
            // null reply here raises it to 5 and the method throws before the fifth attempt.
            for (int i = 0; i < 5; i++)
            {
                response = _rfidPort.SendMessage(rfidMessage);
                if (response != null)
                {
                    _errorCount = 0;
                    break;
                }
                _errorCount++;
                if (_errorCount >= MaximumErrorTolerance)
                {
                    ApplicationException ex = new ApplicationException("Error count was: " + _errorCount);
                    _errorCount = 0;
                    throw ex;
                }
            }

            if (response != null)
            {
                _rfidPort.ListenForTag();
            }
        }

        /// <summary>
        /// Sends the reset command up to three times and shares the error counter and threshold
        /// with ListenForCardSwipe. It returns whether any reply arrived and throws if the port is
        /// closed.
        /// </summary>
        private bool ResetRfidDevice(string reason)
        {
            _log.Warn("EventDriverRfidReader.ResetRfidDevice reason: " + reason);

            if (!_rfidPort.IsOpen)
            {
                throw new ComPortNotOpenException();
            }

            byte[] rfidMessage = { 0xFF, 0x00, 0x01, 0x80, 0x81 };
            byte[] response = null;

            for (int i = 0; i < 3; i++)
            {
                response = _rfidPort.SendMessage(rfidMessage);
                if (response != null)
                {
                    _errorCount = 0;
                    break;
                }
                _errorCount++;
                if (_errorCount >= MaximumErrorTolerance)
                {
                    ApplicationException ex = new ApplicationException("ResetRfidDevice Error count was: " + _errorCount);
                    _errorCount = 0;
                    throw ex;
                }
            }

            if (response != null) return true;
            else return false;
        }

        /// <summary>
        /// Runs only while the state is Listening. It builds the card number for the configured
        /// card type, raises CardSwiped when the number is non-empty, and re-arms the reader after
        /// one second.
        /// </summary>
        public void TagReceived(byte[] message)
        {
			if (_myState != RfidReaderState.Listening)
			{
				_log.Warn("TagReceived discarded because _myState = " + _myState);
				return;
			}

			string cardNumber = "";
            try  
            {
                if (message == null)
                {
                    _log.Error("EventDrivenRfidReader: Received null instead of card number. This can happen if RFID reader looses power.");
                    // Below the tolerance a null message is only logged: the card number stays
                    // empty, no event is raised, and the reader is re-armed further down.
                    if (_errorCount >= MaximumErrorTolerance)
                    {
                        OnErrorOccurred(new ApplicationException("Error count was: " + _errorCount));
                        return;
                    }
                }
                else 
                {
                    _errorCount = 0;
                    if (_supportedCardType == RfidCardType.Petrol)
                    {
                        _petrolReadingTime.Reset();
                        _petrolReadingTime.Start();

                        cardNumber = ReadPetrolCardNumber();                       
                    }
                    else if (_supportedCardType == RfidCardType.RFID)
                    {
                        _log.Debug("EventDrivenRfidReader Everything OK: message length = " + message.Length);

                        // Drops the first five bytes and the last byte. A 12-byte message gives
                        // the six bytes at indexes 5 to 10, formatted as hyphen-separated hex
                        // pairs, for example "0A-1B-2C-3D-4E-5F". A message shorter than six bytes
                        // makes the length negative, and the resulting exception reaches
                        // OnErrorOccurred.
                        byte[] bytes = new byte[message.Length - 6];
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            bytes[i] = message[5 + i];
                        }

                        cardNumber = BitConverter.ToString(bytes);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                OnErrorOccurred(ex);
                return;
            }

			// An empty number, from a null message or a failed petrol read, gives neither a beep
			// nor an event.
			if (!String.IsNullOrEmpty(cardNumber))
			{
				// Play NFC beep
				SoundHelper.ShortBeep(1);
				OnCardSwiped(cardNumber);
			}

			// Restart listening after a while
			if (_myState == RfidReaderState.Listening) 
			{
				// Skipped when processing has moved the state away from Listening, for example
				// after a petrol read error, so the reader is then not re-armed.
				Thread.Sleep(1000);
				try
				{
					ListenForCardSwipe();
				}
				catch (Exception ex)
				{
					OnErrorOccurred(ex);
				}
			}
        }

        /// <summary>
        /// Builds a 19-character number from two select-and-read exchanges: 16 bytes from the first
        /// reply and 3 from the second, each copied from offset 5 of a reply that must be 22 bytes
        /// long. Any reply with an unexpected length gives an empty string.
        /// </summary>
        public string ReadPetrolCardNumber()
        {
            byte[] selectPetrolApplicationFileCommand = { 0xFF, 0x00, 0x03, 0x85, 0x01, 0x10, 0x99 };
            byte[] response;
            byte[] cardNumberBytes = new byte[19];
            bool readOK = true;

            try
            {
                response = _rfidPort.SendMessage(selectPetrolApplicationFileCommand);
                // A select reply is accepted only when it is exactly 6 bytes long. Any other
                // length skips all remaining commands.
                if (response == null || response.Length != 6) readOK = false;
                else
                {
                    byte[] petrolFileReadingFirstSixteenBytesCommand = { 0xFF, 0x00, 0x02, 0x86, 0x01, 0x89 };

                    byte[] responsePart = _rfidPort.SendMessage(petrolFileReadingFirstSixteenBytesCommand);
                    if (responsePart == null || responsePart.Length != 22) readOK = false;
                    else
                    {
                        Array.Copy(responsePart, 5, cardNumberBytes, 0, 16);
                        byte[] selectPetrolApplicationFileCommandSecond = { 0xFF, 0x00, 0x03, 0x85, 0x02, 0x10, 0x9A };
                        byte[] responseSecond = _rfidPort.SendMessage(selectPetrolApplicationFileCommandSecond);

                        if (responseSecond == null || responseSecond.Length != 6) readOK = false;
                        else
                        {
                            byte[] petrolFileReadingNextThreeBytesCommand = { 0xFF, 0x00, 0x02, 0x86, 0x02, 0x8A };

                            byte[] responseNextPart = _rfidPort.SendMessage(petrolFileReadingNextThreeBytesCommand);
                            if (responseNextPart == null || responseNextPart.Length != 22) readOK = false;
                            else Array.Copy(responseNextPart, 5, cardNumberBytes, 16, 3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                readOK = false;
                _log.ErrorException("Error in reading Petrol Card Number.", ex);
                OnErrorOccurred(ex);
            }

            if (readOK)
            {
                _petrolReadingTime.Stop();
                Console.WriteLine("Reading time: " + _petrolReadingTime.ElapsedMilliseconds);

                // Each of the 19 bytes becomes one character. Bytes that are never filled because
                // a read was skipped cannot reach this point, since readOK is then false.
                return System.Text.Encoding.ASCII.GetString(cardNumberBytes, 0, cardNumberBytes.Length);
            }
            else return "";
        }

        public void TestOnErrorOccurred()
        {
            OnErrorOccurred(new ApplicationException("Testing OnErrorOccurred"));
        }
        /// <summary>
        /// Stops listening if it was active, writes a 6-byte key for the given sector, and then
        /// restores listening. The result is true only when a 6-byte reply arrives, after at most
        /// two sends.
        /// </summary>
        public bool WriteKeyToEprom(byte sector, bool isTypeA, byte[] key)
        {
            lock (_lockThis)
            {
                bool wasListening = IsListening;

                if (wasListening) StopListening("WriteKeyToEprom");

                byte[] response = null;
                try
                {
                    bool portOpen = false;
                    try
                    {
                        // Opens the port directly because StopListening has closed it. If the
                        // reader was not listening, an already-open port is handled by closing and
                        // reopening it.
                        portOpen = _rfidPort.Open();
                    }
                    catch (ComPortAlreadyOpenException)
                    {
                        _rfidPort.Close();
                        portOpen = _rfidPort.Open();
                    }

                    if (!portOpen)
                    {
                        var ex = new CannotOpenComPortException("Porta COM2 ni bilo mogoče odpreti.");
                        // Raised directly: listening was stopped above, so OnErrorOccurred would
                        // only log it.
                        if (ErrorOccurred != null)
                            ErrorOccurred(this, new ErrorEventArgs() { Exception = ex });
                        return false;
                    }

                    // The authentication byte depends only on isTypeA, and it is placed right
                    // after the sector byte.
                    byte authenticationCode = (byte)(isTypeA ? 0xAA : 0xBB);

                    byte[] writeKeyToEpromMessage = { 0xFF, 0x00, 0x09, 0x8C, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                    writeKeyToEpromMessage[4] = sector;
                    writeKeyToEpromMessage[5] = authenticationCode;

                    // This check comes after the port is opened, so an invalid key still closes
                    // the port and restarts listening through the finally block.
                    if (key == null || key.Length != 6) return false;

                    Array.Copy(key, 0, writeKeyToEpromMessage, 6, 6);
                    // The last byte is overwritten with _rfidPort.GetCRC over the message, and it
                    // must be filled after the key bytes because they are part of the message.
                    writeKeyToEpromMessage[writeKeyToEpromMessage.Length - 1] = _rfidPort.GetCRC(writeKeyToEpromMessage);

                    response = _rfidPort.SendMessage(writeKeyToEpromMessage);
                    // if fail try once more
                    if (response == null || response.Length != 6)
                        response = _rfidPort.SendMessage(writeKeyToEpromMessage);

                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                }
                finally
                {
                    _rfidPort.Close();

                    // Listening restarts from the finally block even after an early return.
                    if (wasListening) StartListening("Write key to EPROM");
                }

                // Checked outside the try block, so an exception during sending also yields false.
                if (response == null || response.Length != 6) return false;
                else return true;
            }
        }
	} // class EventDrivenRfidReader

    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public class CardSwipedArgs : EventArgs
    {
        public string CardIdentifier { get; set; }
    }
}
