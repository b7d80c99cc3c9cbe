/*
 * Drives a charging station's status lights: one circle indicator and a left and a right line
 * indicator. They are set either directly through GPIO pins or by packing every light state into
 * one Modbus register that is written to a driver slave. Create returns a single shared instance,
 * and SetUpChargingSpots must be called before status updates have any effect: it registers the
 * spot codes, maps the first two to the left and right lines, and starts a one-minute refresh
 * timer. UpdateStatus and the timer both call UpdateLights, which derives every light from the
 * status dictionary under one lock. In driver mode the light methods only change flags, and those
 * flags reach the hardware only when UpdateLights calls SendLightsCommand.
 */
using System;
using System.Collections.Generic;
using Zenvibex.WinCE.GPIO;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Logging;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals
{
    public class LightSignal : IDisposable
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        static LightSignal _instance = null;
        static object _lockInstance = new object();
        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two racing first callers from both constructing one. The modbus
        /// argument is used only by the call that actually constructs the instance.
        /// </summary>
        public static LightSignal Create(Modbus modbus)
        {
            if (_instance == null)
            {
                lock (_lockInstance)
                {
                    if (_instance == null)
                        _instance = new LightSignal(modbus);
                }
            }

            return _instance;
        }
                
        /// <summary>
        /// Chosen once from settings; when true, every pin field stays null and the light methods
        /// only set the shadow flags below.
        /// </summary>
        private bool _useDriver;
        private Pin _circlePin1 = null;
        private Pin _circlePin2 = null;
        private Pin _leftLineGreenPin = null;
        private Pin _leftLineRedPin = null;
        private Pin _rightLineGreenPin = null;
        private Pin _rightLineRedPin = null;
        private Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom.Modbus _modbus;
        private byte _lightDriverSlaveAddress;
        private ushort _lightSettingsRegister;
        /// <summary>
        /// Status per registered spot code, all starting as Available; keys are added only in
        /// SetUpChargingSpots, and afterwards only their values change.
        /// </summary>
        private Dictionary<string, ChargingStatusEnum> _chargingSpots = new Dictionary<string, ChargingStatusEnum>();
        private string _leftSocketCode = null;
        private string _rightSocketCode = null;
        /// <summary>
        /// Written into the upper byte of the driver register by SendLightsCommand.
        /// </summary>
        private byte _intensity = 0;
        /// <summary>
        /// Shadow state for driver mode, mapped to bits 0 to 5 of the register value.
        /// </summary>
        private bool _leftLineGreen = false;
        private bool _rightLineGreen = false;
        private bool _leftLineRed = false;
        private bool _rightLineRed = false;
        private bool _circleBit0 = false;
        private bool _circleBit1 = false;
        private System.Threading.Timer _updateTimer;
        private object _lockUpdateLights = new object();

        /// <summary>
        /// It's private so that it can be implemented as a singleton
        /// </summary>
        private LightSignal(Modbus modbus)
        {
            try
            {
                this._useDriver = ChStatSettings.Current.UseDriverToSetLights;

                if (!_useDriver)
                {
                    _circlePin1 = new Pin(Port.E, 1, PinConfiguration.Output, PinValue.Low);
                    _circlePin2 = new Pin(Port.H, 9, PinConfiguration.Output, PinValue.Low);
                    _leftLineGreenPin = new Pin(Port.B, 15, PinConfiguration.Output, PinValue.Low);
                    _leftLineRedPin = new Pin(Port.B, 12, PinConfiguration.Output, PinValue.Low);
                    _rightLineGreenPin = new Pin(Port.B, 13, PinConfiguration.Output, PinValue.Low);
                    _rightLineRedPin = new Pin(Port.D, 2, PinConfiguration.Output, PinValue.Low);
                }

                this._modbus = modbus;
                ChStatSettings settings = ChStatSettings.Current;
                this._intensity = (byte)settings.DefaultLightIntensity;
                this._lightDriverSlaveAddress = settings.LightDriverSlaveAddress;
                this._lightSettingsRegister = settings.LightSettingsRegister;

                // Both due time and period are Infinite, so the timer never fires until
                // SetUpChargingSpots calls Change.
                _updateTimer = new System.Threading.Timer(UpdateTimer_Tick, 
                    null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

                // Runs in both modes, since reading the slave version only needs the Modbus link;
                // any exception in the constructor is logged, and the instance is kept with the
                // fields set up to that point.
                _log.Debug("LED controller version: " + _modbus.GetFormattedVersionOfSlave(_lightDriverSlaveAddress));
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        private void UpdateTimer_Tick(object stateInfo)
        {
            UpdateLights();
        }

        /// <summary>
        /// Dictionary.Add throws on a code that is already registered, whether it is repeated
        /// within the array or left from an earlier call. With an empty array, neither line gets a
        /// code and the dictionary stays empty, so UpdateLights shows a red circle and both lines
        /// off.
        /// </summary>
        public void SetUpChargingSpots(string[] chargingSpotCodes)
        {
            if (chargingSpotCodes.Length >= 1)
                _leftSocketCode = chargingSpotCodes[0];
            if (chargingSpotCodes.Length >= 2)
                _rightSocketCode = chargingSpotCodes[1];

            foreach (string chargingSpotCode in chargingSpotCodes)
                _chargingSpots.Add(chargingSpotCode, ChargingStatusEnum.Available);

            UpdateLights();

            // Refreshes the lights every 60000 ms, first 60 s from now, so the driver register is
            // rewritten periodically even when no status changes.
            _updateTimer.Change(60000, 60000);
        }

        public void UpdateStatus(string socketCode, ChargingStatusEnum newStatus)
        {
            // Codes not registered in SetUpChargingSpots are ignored silently. The write takes the
            // lock UpdateLights enumerates under, so a timer tick never sees the dictionary change.
            if (_chargingSpots.ContainsKey(socketCode))
            {
                // The lock is reentrant for the same thread, so the nested lock taken by
                // UpdateLights does not block here.
                lock (_lockUpdateLights)
                {
                    _chargingSpots[socketCode] = newStatus;
                    UpdateLights();
                }
            }
        }

        public void LeftLineGreen()
        {
            if (_useDriver)
            {
                _leftLineGreen = true;
                _leftLineRed = false;
            }
            else
            {
                _leftLineGreenPin.Value = PinValue.High;
                _leftLineRedPin.Value = PinValue.Low;
            }
        }

        public void RightLineGreen()
        {
            if (_useDriver)
            {
                _rightLineGreen = true;
                _rightLineRed = false;
            }
            else
            {
                _rightLineGreenPin.Value = PinValue.High;
                _rightLineRedPin.Value = PinValue.Low;
            }
        }

        public void LeftLineRed()
        {
            if (_useDriver)
            {
                _leftLineGreen = false;
                _leftLineRed = true;
            }
            else
            {
                _leftLineGreenPin.Value = PinValue.Low;
                _leftLineRedPin.Value = PinValue.High;
            }
        }

        public void RightLineRed()
        {
            if (_useDriver)
            {
                _rightLineGreen = false;
                _rightLineRed = true;
            }
            else
            {
                _rightLineGreenPin.Value = PinValue.Low;
                _rightLineRedPin.Value = PinValue.High;
            }
        }

        public void LeftLineOff()
        {
            if (_useDriver)
            {
                _leftLineGreen = false;
                _leftLineRed = false;
            }
            else
            {
                _leftLineGreenPin.Value = PinValue.Low;
                _leftLineRedPin.Value = PinValue.Low;
            }
        }

        public void RightLineOff()
        {
            if (_useDriver)
            {
                _rightLineGreen = false;
                _rightLineRed = false;
            }
            else
            {
                _rightLineGreenPin.Value = PinValue.Low;                
                _rightLineRedPin.Value = PinValue.Low;
            }
        }

        /// <summary>
        /// Both circle outputs on; in pin mode circlePin1 mirrors bit 0 and circlePin2 mirrors bit
        /// 1, so the three circle patterns and off use the same two-bit code in both modes.
        /// </summary>
        public void RedCircle()
        {
            if (_useDriver)
            {
                _circleBit0 = true;
                _circleBit1 = true;
            }
            else
            {
                _circlePin1.Value = PinValue.High;
                _circlePin2.Value = PinValue.High;
            }
        }

        /// <summary>
        /// Bit 0 only (pin 1 high, pin 2 low).
        /// </summary>
        public void GreenFlashingCircle()
        {
            if (_useDriver)
            {
                _circleBit1 = false;
                _circleBit0 = true;
            }
            else
            {
                _circlePin1.Value = PinValue.High;
                _circlePin2.Value = PinValue.Low;
            }
        }

        /// <summary>
        /// Bit 1 only (pin 1 low, pin 2 high).
        /// </summary>
        public void GreenCircling()
        {
            if (_useDriver)
            {
                _circleBit0 = false;
                _circleBit1 = true;
            }
            else
            {
                _circlePin1.Value = PinValue.Low;
                _circlePin2.Value = PinValue.High;
            }
        }

        public void TurnCircleOff()
        {
            if (_useDriver)
            {
                _circleBit0 = false;
                _circleBit1 = false;
            }
            else
            {
                _circlePin1.Value = PinValue.Low;
                _circlePin2.Value = PinValue.Low;
            }
        }

        private void UpdateLights()
        {
            lock (_lockUpdateLights)
            {
                bool oneCharging = false;
                bool allUnavailable = true;
                // The loop stops at the first spot that is Charging or ChargingOnSchedule, since
                // the circle then shows green circling whatever the others are. allUnavailable
                // stays true only when every spot is OutOfService or ConnectorLocked, or when
                // there are no spots. Example: {Available, OutOfService} clears it and gives a
                // flashing green circle.
                foreach (string chargingSpotCode in _chargingSpots.Keys)
                {
                    ChargingStatusEnum status = _chargingSpots[chargingSpotCode];
                    if (status == ChargingStatusEnum.Charging || status == ChargingStatusEnum.ChargingOnSchedule)
                    {
                        oneCharging = true;
                        break;
                    }
                    else if (status != ChargingStatusEnum.OutOfService && status != ChargingStatusEnum.ConnectorLocked)
                    {
                        allUnavailable = false;
                    }
                }

                if (oneCharging)
                    GreenCircling();
                else if (allUnavailable)
                    RedCircle();
                else
                    GreenFlashingCircle();

                // A line is green only for Available; every other status, including Charging,
                // turns it red.
                if (_leftSocketCode != null)
                {
                    ChargingStatusEnum status = _chargingSpots[_leftSocketCode];

                    if (status == ChargingStatusEnum.Available)
                        LeftLineGreen();
                    else
                        LeftLineRed();
                }
                else
                    LeftLineOff();

                if (_rightSocketCode != null)
                {
                    ChargingStatusEnum status = _chargingSpots[_rightSocketCode];

                    if (status == ChargingStatusEnum.Available)
                        RightLineGreen();
                    else
                        RightLineRed();
                }
                else
                    RightLineOff();

                // In pin mode the calls above already switched the outputs. In driver mode they
                // only updated the flags, so the register must be written here, once more after a
                // first failure, with an error logged if both attempts fail.
                if (_useDriver)
                {
                    if (!SendLightsCommand())
                    {
                        if (!SendLightsCommand()) // After one failed command sender sends again
                        {
                            Utils.Error(_log, "Modbus slave did not acknowledge command to lights (event wasn't sent to monitoring center)");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the 16-bit register value with the intensity in the upper byte and bits 0 to 5 as
        /// left green, right green, left red, right red, circle bit 0 and circle bit 1. Example:
        /// intensity 100 (0x64), left green, right red and green circling gives 0x6400 | 0x0001 |
        /// 0x0008 | 0x0020 = 0x6429. Returns whatever PresetSingleRegister returns as the
        /// acknowledgement.
        /// </summary>
        public bool SendLightsCommand()
        {
            int value = _intensity << 8;
            if (_leftLineGreen)
                value |= 0x0001;
            if (_rightLineGreen)
                value |= 0x0002;
            if (_leftLineRed)
                value |= 0x0004;
            if (_rightLineRed)
                value |= 0x0008;
            if (_circleBit0)
                value |= 0x0010;
            if (_circleBit1)
                value |= 0x0020;

            return _modbus.PresetSingleRegister(_lightDriverSlaveAddress, _lightSettingsRegister, (ushort)value);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~LightSignal()
        {
            Dispose(false);
        }

        private bool _disposed = false;
        /// <summary>
        /// The _disposed flag makes repeated calls, or a finalizer run after an explicit Dispose,
        /// release the pins and timer only once. The pin null checks cover driver mode, where no
        /// pins were created.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing LightSignal");
                
                if (_circlePin1 != null)
                    _circlePin1.Dispose();
                if (_circlePin2 != null)
                    _circlePin2.Dispose();
                if (_leftLineGreenPin != null)
                    _leftLineGreenPin.Dispose();
                if (_leftLineRedPin != null)
                    _leftLineRedPin.Dispose();
                if (_rightLineGreenPin != null)
                    _rightLineGreenPin.Dispose();
                if (_rightLineRedPin != null)
                    _rightLineRedPin.Dispose();
                if (_updateTimer != null)
                    _updateTimer.Dispose();

                _disposed = true;
            }

            if (disposing)
            {
                // Only the explicit Dispose path suppresses finalization, since the object has
                // already been cleaned up by then.
                GC.SuppressFinalize(this);
            }
        }
    }
}
