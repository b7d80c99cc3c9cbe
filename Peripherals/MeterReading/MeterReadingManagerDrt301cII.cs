/*
 * Serves meter values for a three-phase socket by reading through MeterReaderDrt301cII
 * synchronously on the calling thread, so no TaskPriority argument is used. Current is reduced by
 * the station's own usage on one phase and reported as the highest phase. ParseCurrent does the
 * same for register data read elsewhere and also classifies one- or three-phase use. Meter and
 * power values are cached for 30 seconds behind the Last... properties, while active energy and
 * its timestamp come from LoadProfileWorker, which has to be assigned before those members are
 * used.
 */
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using System;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class MeterReadingManagerDrt301cII : IMeterReadingManager
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public bool IsInWorkingOrder
        {
            get
            {
                return _meter.IsInWorkingOrder;
            }
        }

        MeterReaderDrt301cII _meter = null;

        public LoadProfileWorker LoadProfileWorker { get; set; }

        public MeterReadingManagerDrt301cII(ChSpotSettings settings, Modbus modbus)
        {
            _meter = new MeterReaderDrt301cII(settings, modbus);

            _log.Info("Socket " + settings.SocketCode + " is configured as Three-Phase Socket");

            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }

        public float?[] ReadVoltageThreePhase(TaskPriority priority)
        {
            return new float?[] { 230, 230, 230 };
        }

        TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);
        Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
        Stopwatch _lastFailedMeterRead = new Stopwatch();

        public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase)
        {
            // No cache here: forceNewRead is not consulted, and every call reads the meter.
            float?[] data = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentThreePhases);
            if (data != null && data.Length == 3)
            {
                if (ownUsage != null && ownUsagePhase != null)
                {
                    // ownUsagePhase is 1-based. Values outside 1..3 skip the subtraction, and a
                    // null phase reading is left null.
                    int ownUsageIndex = ownUsagePhase.Value - 1;
                    if (ownUsagePhase < 1 || ownUsagePhase > 3)
                    { }
                    else
                    {
                        if (data[ownUsageIndex] != null)
                        {
                            // Clamped at 0, so a phase reading of 1.2 A with ownUsage 2.0 becomes
                            // 0.
                            if (data[ownUsageIndex] >= ownUsage)
                                data[ownUsageIndex] = data[ownUsageIndex] - ownUsage;
                            else
                                data[ownUsageIndex] = 0;
                        }
                    }
                }

                // Missing phases become -1 so the maximum ignores them; with all three missing the
                // result is null. For example, [6.1, 5.9, null] returns 6.1.
                float cL1 = (data[0] != null) ? data[0].Value : -1;
                float cL2 = (data[1] != null) ? data[1].Value : -1;
                float cL3 = (data[2] != null) ? data[2].Value : -1;

                float? currentValue = cL1;
                if (cL2 > currentValue) currentValue = cL2;
                if (cL3 > currentValue) currentValue = cL3;

                // Counts as a success whenever three values came back, even if every one of them
                // is null.
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                if (currentValue < 0) return null;
                return currentValue;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
                return null;
            }
        }

        // Modbus related
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out CarPhasesEnum carPhasesUsage)
        {
            // Starts at 0, so a call without any successful reading returns 0 with Unknown phases.
            float maxCurrent = 0;
            carPhasesUsage = CarPhasesEnum.Unknown;

            if (health.AtLeastOneSuccessfulReading)
            {
                int ownUsageIndex = ownUsagePhase - 1;
                if (ownUsagePhase < 1 || ownUsagePhase > 3)
                { }
                else
                {
                    // Adjusts the caller's array in place and clamps at 0.
                    if (data[ownUsageIndex] >= ownUsage)
                        data[ownUsageIndex] = data[ownUsageIndex] - ownUsage;
                    else
                        data[ownUsageIndex] = 0;
                }

                float currentValue = 0;
                int numOfPhases = 0;

                // Takes the highest phase and counts the phases above 0. Own usage 2 on phase 3
                // turns [10, 0, 9.5] into [10, 0, 7.5], which gives 10 A over two phases, so One.
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] > currentValue) currentValue = data[i];
                    if (data[i] > 0) numOfPhases++;
                }

                if (numOfPhases < 3)
                    carPhasesUsage = CarPhasesEnum.One;
                else
                    carPhasesUsage = CarPhasesEnum.Three;

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                if (currentValue < 0)
                    maxCurrent = 0;
                else
                    maxCurrent = currentValue;
            }

            // Errors are recorded separately from successes, so one call can restart both the
            // success watch and the failure watch.
            if (health.Errors > 0)
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }

            // With no current drawn, the phase usage cannot be told, so the classification goes
            // back to Unknown.
            if (maxCurrent == 0)
                carPhasesUsage = CarPhasesEnum.Unknown;

            return maxCurrent;
        }

        float? _lastMeterValue = null;
        Stopwatch _lastMeterValueWatch = new Stopwatch();
        float _lastNonNullMeterValue = 0;
        public float? ReadMeterValue(TaskPriority priority)
        {
            float? retval = null;

            float?[] data = _meter.TryReadingValues(3, MeterReadTaskType.ReadMeterValue);
            if (data != null && data.Length > 0)   // get meter value
            {
                retval = data[0];
            }

            if (retval != null)
            {
                // _lastNonNullMeterValue only rises. A lower reading is logged as a warning but
                // still cached and returned, so 1200.5 followed by 1199.0 keeps
                // LastNonNullMeterValue at 1200.5.
                if (retval.Value >= _lastNonNullMeterValue)
                    _lastNonNullMeterValue = retval.Value;
                else
                    _log.Warn("Current meter value({0}) is lower then previous ({1}) ", retval.Value, _lastNonNullMeterValue);

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }

            // The age watch also restarts after a failure, so LastMeterValue keeps a null result
            // for up to 30 seconds.
            _lastMeterValue = retval;
            _lastMeterValueWatch.Reset();
            _lastMeterValueWatch.Start();
            LastMeterValueTimestamp = DateTime.Now;
            return retval;
        }
        public DateTime LastMeterValueTimestamp { get; private set; }
        public float? LastMeterValue
        {
            get
            {
                if (!_lastMeterValueWatch.IsRunning || _lastMeterValueWatch.Elapsed > _maxValueAge)
                {
                    ReadMeterValue(TaskPriority.Low);
                }
                return _lastMeterValue;
            }
        }
        public float LastNonNullMeterValue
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
                // A null from the worker maps to year 1. UTC values are converted to local time,
                // and other kinds pass through unchanged.
                DateTime? retval = LoadProfileWorker.EnergyActiveTimestamp;
                if (retval == null)
                    return new DateTime(1, 1, 1);

                DateTime localTimeDate = retval.Value;
                if (retval.Value.Kind == DateTimeKind.Utc)
                    localTimeDate = retval.Value.ToLocalTime();

                return localTimeDate;
            }
        }
        public float? ReadEnergyActive(TaskPriority priority)
        {
            // Reads nothing from the meter and returns the worker's last value as it is.
            return LoadProfileWorker.EnergyActive;
        }
        float? _lastCurrentPowerValue = null;
        Stopwatch _lastCurrentPowerWatch = new Stopwatch();
        public float? ReadCurrentPower(TaskPriority priority)
        {
            float? retval = null;

            float?[] data = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentPower);
            if (data != null && data.Length > 0)   // get meter value
            {
                retval = data[0];

                // A null element keeps the previous cached power and timestamp, yet the read still
                // counts as successful because data came back.
                if (retval != null)
                {
                    _lastCurrentPowerValue = retval;
                    _lastCurrentPowerWatch.Reset();
                    _lastCurrentPowerWatch.Start();
                    LastCurrentPowerValueTimestamp = DateTime.Now;
                }

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
                return retval;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
                return null;
            }
        }
        public DateTime LastCurrentPowerValueTimestamp { get; private set; }
        public float? LastCurrentPowerValue
        {
            get
            {
                // The watch restarts only on a non-null value, so after a null result every call
                // reads again until one succeeds.
                if (!_lastCurrentPowerWatch.IsRunning || _lastCurrentPowerWatch.Elapsed > _maxValueAge)
                {
                    ReadCurrentPower(TaskPriority.Low);
                }
                return _lastCurrentPowerValue;
            }
        }
        public DateTime? LastSucessfulMeterRead()
        {
            // Converts the time elapsed since the last success into a clock time; the result is
            // null until the first success.
            if (_lastSuccessfulMeterRead.IsRunning)
                return DateTime.Now.Subtract(_lastSuccessfulMeterRead.Elapsed);
            return null;
        }
        public DateTime? LastFailedMeterRead()
        {
            if (_lastFailedMeterRead.IsRunning)
                return DateTime.Now.Subtract(_lastFailedMeterRead.Elapsed);
            return null;
        }
    }
}
