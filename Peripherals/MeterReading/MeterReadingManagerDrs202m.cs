/*
 * Wraps a one-phase meter reader and turns its reads into current, voltage, power and meter
 * values. Every read restarts either the success stopwatch or the failure stopwatch, and
 * LastSucessfulMeterRead and LastFailedMeterRead convert those back into wall-clock times.
 * LastMeterValue and LastCurrentPowerValue return a cached value and only read again when nothing
 * has been read yet or the cache is older than 30 seconds. Active energy and its timestamp come
 * from LoadProfileWorker rather than the meter. Three-phase voltage is not read from the meter at
 * all.
 */
using System;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    #region Delegates and Enumerations

    /// <summary>
    /// Tells the meter reader which quantity to fetch; this manager passes ReadMeterValue,
    /// ReadCurrentOnePhase and ReadVoltage.
    /// </summary>
    public enum MeterReadTaskType
    {
        ReadMeterValue = 1,
        ReadCurrentPower,
        ReadEnergyActive,
        ReadCurrentOnePhase,
        ReadCurrentThreePhases,
        ReadVoltage,
        ReadVoltageThreePhase
    }

    public enum TaskPriority
    {
        Low = 0,
        High
    }

    #endregion

    public class MeterReadingManagerDrs202m : IMeterReadingManager
    {
        #region Variables
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        #region Members

        private MeterReaderDrs202m _meter = null;
        DateTime _lastMeterValueTimestamp;

        TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);

        #region watches, values

        /// <summary>
        /// Each read restarts one of these two stopwatches. Their elapsed time is later subtracted
        /// from the current time to report when that kind of read last happened.
        /// </summary>
        Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
        Stopwatch _lastFailedMeterRead = new Stopwatch();

        private Stopwatch _lastMeterValueWatch = new Stopwatch();
        private Single? _lastMeterValue = null;
        /// <summary>
        /// Holds the highest meter value read so far. It starts at 0 and is only raised, so a lower
        /// or missing reading leaves it unchanged.
        /// </summary>
        private Single _lastNonNullMeterValue = 0f;
        
        private Single? _lastCurrentPowerValue = null;
        private Stopwatch _lastCurrentPowerWatch = new Stopwatch();

        #endregion

        #endregion
        #endregion

        public bool IsInWorkingOrder { get { return _meter.IsInWorkingOrder; } }

        #region Constructors

        public MeterReadingManagerDrs202m(ChStatSettings.ChSpotSettings settings, Modbus modbus )
        {
            _meter = new MeterReaderDrs202m(settings, modbus);
            _log.Info("Socket " + settings.SocketCode + " is configured as One-Phase Socket");
            // DateTime(1,1,1) marks that no value has been read yet.
            this._lastMeterValueTimestamp = new DateTime(1, 1, 1);
            this._lastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }

        #endregion


        public Single?[] ReadVoltageThreePhase(TaskPriority priority)
        {
            // Returns a fixed 230 for each phase without touching the meter.
            return new Single?[3] { 230, 230, 230 };
        }

        public Single? ReadCurrent(TaskPriority priority, Boolean forceNewRead, Single? ownUsage, Int32? ownUsagePhase)
        {
            // A missing own usage counts as zero, so nothing is subtracted.
            if (ownUsage == null)
                ownUsage = 0f;

            Single?[] values = this._meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentOnePhase);

            if (values != null && values.Length == 1)
            {
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                // Own usage is subtracted and the result is clamped at zero. A 10 A reading with
                // 0.5 A own usage gives 9.5, and with 12 A own usage gives 0. A null element makes
                // the comparison false, so it also yields 0 rather than null.
                Single? returnCurrentValue = values[0];
                if (ownUsage <= returnCurrentValue)
                    returnCurrentValue -= ownUsage;
                else
                    returnCurrentValue = 0;

                return returnCurrentValue;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();

                return null;
            }
        }

        public Single ParseCurrent(Single[] data, ModbusReadingHealth health, Single ownUsage, Int32 ownUsagePhase, out CarPhasesEnum carPhasesUsage)
        {
            Single? returnCurrentValue = 0;
            carPhasesUsage = CarPhasesEnum.One;

            #region taken from ReadCurrent
            if (health.AtLeastOneSuccessfulReading)
            {
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                returnCurrentValue = data[0];
                if (ownUsage <= returnCurrentValue)
                    returnCurrentValue -= ownUsage;
                else
                    returnCurrentValue = 0;
            }

            // This check is independent of the success branch, so a batch with both successes and
            // errors restarts both stopwatches.
            if (health.Errors > 0)
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }
            #endregion

            returnCurrentValue = returnCurrentValue ?? 0;

            // A zero result reports phase usage as Unknown instead of One. This happens when there
            // was no successful reading or when own usage covers the whole reading.
            if (returnCurrentValue == 0)
                carPhasesUsage = CarPhasesEnum.Unknown;

            return returnCurrentValue.Value;
        }

        public Single? ReadMeterValue(TaskPriority priority)
        {
            _log.Debug("ReadMeterValue");

            Single? MeterReading = null;
            
            Single?[] values = this._meter.TryReadingValues(3, MeterReadTaskType.ReadMeterValue);

            if (values != null && values.Length == 1)
            {
                MeterReading = values[0];
            }

            if (MeterReading.HasValue)
            {
                if (MeterReading.Value > _lastNonNullMeterValue) 
                    _lastNonNullMeterValue = MeterReading.Value;
                
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }

            // The cache and its stopwatch are updated even after a failed read. LastMeterValue
            // then returns that null without retrying until 30 seconds have passed.
            _lastMeterValue = MeterReading;
            _lastMeterValueWatch.Reset();
            _lastMeterValueWatch.Start();

            this._lastMeterValueTimestamp = DateTime.Now;

            return MeterReading;
        }

        public DateTime LastMeterValueTimestamp 
        {
            get
            {
                return this._lastMeterValueTimestamp;
            }
        }

        public Single? LastMeterValue
        {
            get
            {
                _log.Debug("LastMeterValue");
                // Reads when the stopwatch has never started (nothing cached yet) or when the
                // cached value is stale.
                if (!_lastMeterValueWatch.IsRunning || _lastMeterValueWatch.Elapsed > _maxValueAge)
                {
                    ReadMeterValue(TaskPriority.Low);
                }

                return _lastMeterValue;
            }
        }

        public Single LastNonNullMeterValue
        {
            get
            {
                return _lastNonNullMeterValue;
            }
        }

        public DateTime EnergyActiveTimestamp
        {
            get
            {
                // LoadProfileWorker must be assigned before this getter or ReadEnergyActive is
                // used.
                DateTime? time_value = this.LoadProfileWorker.EnergyActiveTimestamp;
                if (!time_value.HasValue) return new DateTime(1, 1, 1);

                DateTime localTime = time_value.Value;

                // UTC times are converted to local time; local or unspecified kinds are returned
                // as they are.
                if (time_value.Value.Kind == DateTimeKind.Utc)
                    localTime = time_value.Value.ToLocalTime();

                return localTime;

            }
        }
        
        public Single? ReadEnergyActive(TaskPriority priority)
        {
            _log.Debug("ReadEnergyActive");

            // Read first value from list
            return this.LoadProfileWorker.EnergyActive;
        }

        public Single? ReadCurrentPower(TaskPriority priority)
        {
            Single? currentPower = null;

            Single? voltage = this.ReadVoltage(priority);

            // ReadCurrent gets a null own usage, so the full measured current is used.
            Single? current = this.ReadCurrent(priority, false, null, null);

            if (voltage != null && current != null)
            {
                currentPower = voltage * current;
                // Volts times amps gives watts, and dividing by 1000 gives kilowatts. For example,
                // 230 V at 10 A gives 2300 W, returned as 2.3.
                currentPower = currentPower / 1000; //for now return Kilowatt

                // Only a successful pair of reads refreshes the cache. After a failure,
                // LastCurrentPowerValue keeps the previous value and retries on each call once
                // that value is stale.
                this._lastCurrentPowerValue = currentPower;
                this._lastCurrentPowerWatch.Reset();
                this._lastCurrentPowerWatch.Start();
                this._lastCurrentPowerValueTimestamp = DateTime.Now;
            }

            return currentPower;
        }

        private Single? ReadVoltage(TaskPriority priority)
        {
            Single?[] values = this._meter.TryReadingValues(3, MeterReadTaskType.ReadVoltage);

            if (values != null && values.Length == 1)
            {
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                return values[0];
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();

                return null;
            }
        }

        DateTime _lastCurrentPowerValueTimestamp;
        public DateTime LastCurrentPowerValueTimestamp
        {
            get
            {
                return this._lastCurrentPowerValueTimestamp;
            }
        }

        public Single? LastCurrentPowerValue
        {
            get
            {
                if (!_lastCurrentPowerWatch.IsRunning || _lastCurrentPowerWatch.Elapsed > _maxValueAge)
                {
                    this.ReadCurrentPower(TaskPriority.Low);
                }

                return _lastCurrentPowerValue;
            }
        }

        public DateTime? LastSucessfulMeterRead()
        {
            if (_lastSuccessfulMeterRead.IsRunning)
            {
                // The stopwatch's elapsed time is subtracted from now. Null means no read of that
                // kind has happened since construction.
                return DateTime.Now.Subtract(_lastSuccessfulMeterRead.Elapsed);
            }
            else
            {
                return null;
            }
        }

        public DateTime? LastFailedMeterRead()
        {
            if (_lastFailedMeterRead.IsRunning)
            {
                return DateTime.Now.Subtract(_lastFailedMeterRead.Elapsed);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Has a public setter and must be set before energy values are requested.
        /// </summary>
        public LoadProfileWorker LoadProfileWorker { get; set; }
    }
}
