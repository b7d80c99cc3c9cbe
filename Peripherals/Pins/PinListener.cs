using System;
using System.Threading;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Pins
{
    /// <summary>
    /// This public class listens if specific GPI pins are changed via a polling system
    /// </summary>
    public class PinListener :IDisposable
    {
        private bool _verbosePinLogging;
        public bool VerbosePinLogging { get { return _verbosePinLogging; } set { _verbosePinLogging = value; } }

        /// <summary>
        /// Polling period in ms. AddPin divides hold times by this, so changing it changes every
        /// pin's debounce length.
        /// </summary>
        private const int TimerInterval = 300; //The polling system is set with 300ms intervals
        private System.Threading.Timer _listenerTimer = null;

        /// <summary>
        /// The size of _pinData. AddPin does no bounds check, so adding a ninth pin throws
        /// IndexOutOfRangeException.
        /// </summary>
        private const int MaximumPins = 8; //Pin count limit for optimization. (If increased, change the optimization accordingly)
        private PinData[] _pinData = new PinData[MaximumPins];
        private int _pinCount = 0;

        private Object _lockPinList = new Object();

        private bool _isTimerTickExecuting = false;
        /// <summary>
        /// Set by Stop or when a shutdown pin has fired: Timer_Tick then leaves the timer disarmed
        /// until Start.
        /// </summary>
        private bool _stopped = false;
        private object _lockIsTimerTickExecuting = new object();


        private bool _disposed = false;

        private static Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger _log = Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger();

        /// <summary>
        /// One Instance. Use implicit ctor
        /// </summary>
        private PinListener() 
        {
            // The timer is created disabled (Infinite due time and period). Nothing is polled
            // until Start is called.
            _listenerTimer = new Timer(new TimerCallback(Timer_Tick), null, Timeout.Infinite, Timeout.Infinite);
            VerbosePinLogging = false;
        }

        /// <summary>
        /// Serves as singleton. There should be only one instance of PinListener so that listening to GPI pins can be optimized (from 8 to 0.8ms for checking rfid + operator ex: on)
        /// (If the logging configuration becomes annoying, remove the verbose logging from this public class. It is adequate with what the logger creates)
        /// </summary>
        private static PinListener _instance = new PinListener();
        /// <summary>
        /// The single shared instance, so every pin is checked in one pass on one timer.
        /// </summary>
        public static PinListener Instance
        {
            get 
            {
                return _instance;
            }
        }

        /// <summary>
        /// Adds a pin to the listening structure.
        /// </summary>
        /// <param name="pinName">pin name</param>
        /// <param name="startValue">start value (used to calculate the first edge)</param>
        /// <param name="methodToCall">method/delegate that will be called</param>
        public void AddPin(Zenvibex.WinCE.GPIO.PinName pinName, Zenvibex.WinCE.GPIO.PinValue startValue, WaitCallback methodToCall)
        {
            AddPin(pinName, startValue, methodToCall, false, 1);
        }

        /// <summary>
        /// Adds a pin to the listening structure.
        /// </summary>
        /// <param name="pinName">pin name</param>
        /// <param name="startValue">start value (used to calculate the first edge)</param>
        /// <param name="methodToCall">method/delegate that will be called</param>
        /// <param name="causesShutdown">signals that polling muststop as after handling this change, we expect shutdown</param>
        /// <param name="minimumHoldingMs">signals that after gpi changed, a change of value needs to hold for a certain amount of milliseconds before listener notifies</param>
        public void AddPin(Zenvibex.WinCE.GPIO.PinName pinName, Zenvibex.WinCE.GPIO.PinValue startValue, WaitCallback methodToCall, bool causesShutdown, int minimumHoldingMs)
        {
            // Serialises registrations so two callers cannot write to the same _pinCount slot.
            lock (_lockPinList)
            {
                Zenvibex.WinCE.GPIO.Pin gpi = new Zenvibex.WinCE.GPIO.Pin(pinName.Port, pinName.Number, WinCE.GPIO.PinConfiguration.In);
                // Integer division by TimerInterval, e.g. 1000 ms / 300 = 3 cycles and 100 ms /
                // 300 = 0 cycles. The byte cast keeps only the low 8 bits, so 76800 ms gives 256
                // cycles, which becomes 0.
                byte minimumHoldingCycles = (byte)(minimumHoldingMs / TimerInterval);
                // Zero cycles, from short hold times or byte wrap, is raised to 1, which means the
                // handler is notified on the first tick that sees the change.
                if (minimumHoldingCycles == 0) minimumHoldingCycles = 1;

                _pinData[_pinCount] = new PinData(minimumHoldingCycles);
                _pinData[_pinCount].Pin = gpi;
                // The edge is measured against startValue. If the pin already differs from
                // startValue, the first tick reports a change.
                _pinData[_pinCount].LastValue = startValue;
                _pinData[_pinCount].MethodToCall = methodToCall;
                _pinData[_pinCount].ShutDownOnRead = causesShutdown;

                _pinCount++;

                _log.Debug("Pin " + pinName.Port + pinName.Number + " added. Last value: " + startValue);
            }                        
        }

        /// <summary>
        /// Starts polling system
        /// </summary>
        public void Start()
        {
            // Starts polling at once and repeats every TimerInterval. After the first tick,
            // Timer_Tick switches the timer to one-shot.
            _stopped = false;
            _listenerTimer.Change(0, TimerInterval);
            _log.Info("PinListener Timer Started");
        }

        /// <summary>
        /// Stops polling system
        /// </summary>
        public void Stop() 
        {
            // The timer is disposed in Dispose, so calling Change on it afterwards would throw.
            _stopped = true;
            if (!_disposed)
                _listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }


        private void Timer_Tick(object state)
        {
            try
            {
                // Disarms the timer so a slow pass cannot overlap the next callback.
                _listenerTimer.Change(Timeout.Infinite, Timeout.Infinite); //Stops calling Timer_Tick until the handler has finished

                ManuallyCheckPins();
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            finally
            {
                // Re-arms as one-shot, so the 300 ms gap counts from the end of this pass rather
                // than from its start; not after Stop, Dispose or a shutdown pin.
                if (!_stopped && !_disposed)
                    _listenerTimer.Change(TimerInterval, Timeout.Infinite); //Keep calling Timer_Tick in TimerInterval ms
            }
        }

        public void ManuallyCheckPins()
        {            
            //Stopwatch used to optimize pin listening intervals
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Callers may invoke this directly as well as from the timer. The lock keeps the two
            // from walking the pin array at the same time.
            lock (_lockIsTimerTickExecuting)
            {
                _isTimerTickExecuting = true;
                try
                {
                    for (int t = 0; t < _pinCount; t++)
                    {
                        PinData pinData = _pinData[t];
                        Zenvibex.WinCE.GPIO.PinValue pinValue = pinData.Pin.Value;

                        if (pinValue != pinData.LastValue)
                        {
                            Zenvibex.ObraNia.ChargingStation.Common.Utils.Debug(_log, "PinListener " + pinData.Pin.Port + pinData.Pin.Number + ": " + pinValue);
                            // Reads the pin a second time and acts only if both reads agree. A
                            // value seen only once restarts the hold count.
                            if (pinData.Pin.Value == pinValue) //make sure the value is still as the latest requested                            
                            {
                                Boolean actionPossible = true;
                                // Debounce. With MinimumHoldingCycles = 3, the new value must be
                                // seen on 3 consecutive passes, about 900 ms, before LastValue
                                // changes and the handler runs.
                                if (pinData.MinimumHoldingCycles > 1)
                                {
                                    pinData.NewValueHoldingCycles++;
                                    if (pinData.NewValueHoldingCycles < pinData.MinimumHoldingCycles)
                                        actionPossible = false;
                                }

                                if (actionPossible)
                                {
                                    Zenvibex.ObraNia.ChargingStation.Common.Utils.Info(_log, "Value on " + pinData.Pin.Port + pinData.Pin.Number + ": " + pinValue);
                                    // LastValue is updated before the handler is called, so the
                                    // next pass compares against the new state.
                                    pinData.LastValue = pinValue;
                                    pinData.NewValueHoldingCycles = 0;
                                    if (pinData.ShutDownOnRead)
                                    {
                                        // For shutdown pins the timer is disarmed and stays so, and
                                        // the handler runs on this thread, inside the lock, before
                                        // the pass continues.
                                        _stopped = true;
                                        _listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                        pinData.MethodToCall(pinValue);
                                    }
                                    else
                                        ThreadPool.QueueUserWorkItem(pinData.MethodToCall, pinValue);                                                                            
                                }
                            }
                            else
                            {
                                // The two reads disagreed, so the hold count starts again from
                                // zero.
                                pinData.NewValueHoldingCycles = 0;
                            }
                        }
                        else
                        {
                            // The pin is back at LastValue, so the change that was being counted
                            // is dropped.
                            pinData.NewValueHoldingCycles = 0;
                        }
                    }                
                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                }
                finally
                {
                    _isTimerTickExecuting = false;
                    if (VerbosePinLogging)
                        _log.Debug("PinListener: " + sw.ElapsedMilliseconds + " ms");
                }
            }
        }

        /// <summary>
        /// Per-pin state. It is only read and written inside ManuallyCheckPins, under
        /// _lockIsTimerTickExecuting, except at registration.
        /// </summary>
        private class PinData
        {
            public Zenvibex.WinCE.GPIO.Pin Pin;
            /// <summary>
            /// used to detect edge. Double buffered.
            /// </summary>
            public Zenvibex.WinCE.GPIO.PinValue LastValue;
            /// <summary>
            /// holds value of how many pin listen cycles the new value is still not approved by the MinimumHoldingCycles
            /// </summary>            
            public byte NewValueHoldingCycles;
            /// <summary>
            /// Holds the minimum cycles the new pin state should hold in order to consider the new value as true
            /// </summary>
            public byte MinimumHoldingCycles
            {
                get;
                private set; //can only be set in contructor
            }


            /// <summary>
            /// A pointer to the method that will be called in case of different state request with the form of:
            /// <code>
            /// void MethodToCall(PinValue value)
            /// {...}
            /// </code>            
            /// use a delegate to encapsule the parameters that are required for the method to call
            /// </summary>
            public WaitCallback MethodToCall; 

            /// <summary>
            /// Lets the pin listener know that when this pin is detected, polling should stop as
            /// after method call shutdown for the system is expected.
            /// </summary>
            public bool ShutDownOnRead = false;

            public PinData(byte minimumHoldingCycles)
            {
                MinimumHoldingCycles = minimumHoldingCycles;
                NewValueHoldingCycles = 0;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);

            
        }
        ~PinListener()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Runs only once. It disposes the timer and every registered pin, and a second call does
        /// nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _listenerTimer.Dispose();
                for (int t = 0; t < _pinCount; t++)
                {
                    _pinData[t].Pin.Dispose();
                }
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
