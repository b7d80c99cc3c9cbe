/*
 * Reads a DLMS meter for one charging socket by putting typed read tasks on a MeterTaskQueue,
 * which a thread started in the constructor works through. Each read method enqueues a task,
 * blocks until it completes, caches the result and restarts stopwatches that record the last
 * successful or failed read. The Last... properties reuse cached values for up to 30 seconds and
 * trigger a low-priority read once they are stale. Active energy is re-read only when the quarter
 * hour changes or the previous read gave null. Current reads also record whether the car draws on
 * one phase or three.
 */
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class DlmsMeterReadingManager : IMeterReadingManager
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public MeterTaskQueue ReadingQueue { get; set; }

        public DateTime EnergyActiveTimestamp { get; private set; }

        public bool IsInWorkingOrder
        {
            get
            {
                return _meter.IsInWorkingOrder;
            }
        }

        /// <summary>
        /// Shared with ReadingQueue, which performs the actual reads; IsInWorkingOrder reads its
        /// state directly.
        /// </summary>
        DlmsMeterReader _meter = null;
        float? _lastEnergyActiveValue = null;
        /// <summary>
        /// Values older than this are refreshed by the LastMeterValue and LastCurrentPowerValue
        /// getters.
        /// </summary>
        TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);
        TimeSpan _maxCurrentAge = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Restarted by every read kind on success or failure; LastSucessfulMeterRead and
        /// LastFailedMeterRead turn their elapsed time back into a clock time.
        /// </summary>
        Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
        Stopwatch _lastFailedMeterRead = new Stopwatch();
        bool _isOnePhaseMeter = false;

        public DlmsMeterReadingManager(ChSpotSettings settings, IStation station)
        {
            _isOnePhaseMeter = settings.UseOnePhaseMeter;

            _meter = new DlmsMeterReader(settings.SocketCode, settings.MeterIP, settings.MeterPort, settings.MeterSerial, settings.TurnOnMeterLogging);
            ReadingQueue = new MeterTaskQueue(_meter, station);
            // Every read method depends on this thread draining the queue, because each caller
            // blocks in WaitForTaskToComplete until its task is processed.
            Thread readingQueueThr = new Thread(new ThreadStart(ReadingQueue.ProcessTasks));
            readingQueueThr.Start();

            // Year 1 stands for "never read" in all three timestamps.
            EnergyActiveTimestamp = new DateTime(1, 1, 1);

            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);

            CarActualPhasesUsed = CarPhasesEnum.Unknown;
        }
        public float? ReadMeterValue(TaskPriority priority)
        {
            Utils.Debug(_log, "ReadMeterValue");            

            // The task is disposed when the using block ends, after its results have been copied
            // out.
            using (var task = new MeterReadTask(MeterReadTaskType.ReadMeterValue, priority))
            {
                ReadingQueue.Enqueue(task);
                task.WaitForTaskToComplete();
                // A failed read leaves the last good reading in place, so LastNonNullMeterValue
                // still has a number; it starts at 0.
                if (task.Results[0] != null)
                    _lastNonNullMeterValue = task.Results[0].Value;
                _lastMeterValue = task.Results[0];
                // The age watch also restarts on failure, so LastMeterValue keeps serving a null
                // result for up to 30 seconds before it tries again.
                _lastMeterValueWatch.Reset();
                _lastMeterValueWatch.Start();

                if (_lastMeterValue == null)
                {
                    _lastFailedMeterRead.Reset();
                    _lastFailedMeterRead.Start();
                }
                else
                {
                    _lastSuccessfulMeterRead.Reset();
                    _lastSuccessfulMeterRead.Start();
                }

                LastMeterValueTimestamp = DateTime.Now;

                return task.Results[0];
            }
        }
        float? _lastMeterValue = null;
        Stopwatch _lastMeterValueWatch = new Stopwatch();
        float _lastNonNullMeterValue = 0;
        public DateTime LastMeterValueTimestamp { get; private set; }
        public float? LastMeterValue
        {
            get
            {
                Utils.Debug(_log, "LastMeterValue");

                // Refreshes when nothing has been read yet (watch not running) or the value is
                // older than _maxValueAge; the read blocks this getter until the queue completes
                // it.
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
        Stopwatch _lastSuccessfulReadOfCurrentWatch = new Stopwatch();
        float? _lastCurrent = null;
        public CarPhasesEnum CarActualPhasesUsed { get; private set; }
        public void ResetCarActualPhasesUsed()
        {
            CarActualPhasesUsed = CarPhasesEnum.Unknown;
        }

        /// <summary>
        /// Returns a fixed 230 for each of three phases without queueing a meter read.
        /// </summary>
        public float?[] ReadVoltageThreePhase(TaskPriority priority)
        {
            return new float?[] { 230, 230, 230 };
        }
        public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase)
        {
            Utils.Debug(_log, "ReadCurrent");

            // The cached _lastCurrent is returned unless forceNewRead is set, no read has
            // succeeded yet, or the last success is older than 30 s. A failed read does not
            // restart this watch, so the window keeps counting from the last success and can
            // return a cached null.
            if (!(forceNewRead || ! _lastSuccessfulReadOfCurrentWatch.IsRunning || _lastSuccessfulReadOfCurrentWatch.Elapsed > _maxCurrentAge))
            {
                return _lastCurrent;
            }

            // The configured meter type decides whether one value or one value per phase comes
            // back.
            var type = _isOnePhaseMeter ? MeterReadTaskType.ReadCurrentOnePhase : MeterReadTaskType.ReadCurrentThreePhases;
            using (var task = new MeterReadTask(type, priority))
            {
                ReadingQueue.Enqueue(task);
                task.WaitForTaskToComplete();

                StringBuilder sb = new StringBuilder();
                if (task.Results == null) sb.Append("null");
                else
                {
                    sb.Append("[ ");
                    for (int i = 0; i < task.Results.Length; i++)
                        if (task.Results[i] == null) sb.Append("null, ");
                        else sb.Append(task.Results[i].Value.ToString() + ", ");
                    sb.Append("]");
                }
                _log.Debug("MeterReadTask(Current) returned " + sb.ToString());

                float? retVal = null;
                if (_isOnePhaseMeter)
                {
                    retVal = task.Results[0];
                    // Own usage is subtracted only when it sits on phase 1, and the result is
                    // clamped at 0; a null reading stays null, because lifted arithmetic gives
                    // null and a lifted comparison gives false.
                    if (ownUsage != null && ownUsagePhase == 1)
                    {
                        retVal = retVal - ownUsage;
                        if (retVal < 0)
                            retVal = 0;
                    }
                    CarActualPhasesUsed = CarPhasesEnum.One;
                }
                else
                {
                    // ownUsagePhase is 1-based, as in the one-phase branch: phase 1 is index 0.
                    if (ownUsage != null && ownUsagePhase != null && ownUsagePhase >= 1 && ownUsagePhase <= task.Results.Length)
                    {
                        // Subtracts in place in task.Results and clamps at 0. For example, a phase
                        // 2 reading of 12.0 with ownUsage 1.5 becomes 10.5.
                        task.Results[ownUsagePhase.Value - 1] = task.Results[ownUsagePhase.Value - 1] - ownUsage;
                        if (task.Results[ownUsagePhase.Value - 1] < 0)
                            task.Results[ownUsagePhase.Value - 1] = 0;
                    }

                    // Any result count other than three gives null and leaves CarActualPhasesUsed
                    // unchanged.
                    if (task.Results.Length != 3)
                    {
                        retVal = null;
                    }
                    else
                    {
                        // A missing phase counts as -1 so it never wins the maximum, and if all
                        // three are missing the maximum stays -1 and the result is null. For
                        // example, [16.2, null, 15.8] gives 16.2 and, since L2 is not above 0, One
                        // phase.
                        var l1 = (task.Results[0] == null) ? -1 : task.Results[0].Value;
                        var l2 = (task.Results[1] == null) ? -1 : task.Results[1].Value;
                        var l3 = (task.Results[2] == null) ? -1 : task.Results[2].Value;

                        float? currentValue = l1;
                        if (l2 > currentValue) currentValue = l2;
                        if (l3 > currentValue) currentValue = l3;

                        if (currentValue < 0)
                            retVal = null;
                        else
                            retVal = currentValue;

                        // Three phases are recorded only when every phase draws above 0 A.
                        if (l1 > 0 && l2 > 0 && l3 > 0)
                            CarActualPhasesUsed = CarPhasesEnum.Three;
                        else
                            CarActualPhasesUsed = CarPhasesEnum.One;
                    }
                }

                // Only a non-null result restarts the current cache watch and the success watch.
                if (retVal == null)
                {
                    _lastFailedMeterRead.Reset();
                    _lastFailedMeterRead.Start();
                }
                else
                {
                    _lastSuccessfulReadOfCurrentWatch.Reset();
                    _lastSuccessfulReadOfCurrentWatch.Start();

                    _lastSuccessfulMeterRead.Reset();
                    _lastSuccessfulMeterRead.Start();
                }

                _lastCurrent = retVal;
                return retVal;
            }
        }
        object _readEnergyActiveLock = new object();
        public float? ReadEnergyActive(TaskPriority priority)
        {
            Utils.Debug(_log, "ReadEnergyActive");

            // Serializes callers, so concurrent calls in the same quarter hour share one queued
            // read instead of each enqueuing their own.
            lock (_readEnergyActiveLock)
            {
                bool needToReadNewValue = false;
                if (_lastEnergyActiveValue == null)
                {
                    needToReadNewValue = true;
                }
                else
                {
                    // A read made at 10:31 is stamped 10:30:00, so a call at 10:44 returns the
                    // cached value and a call at 10:45 reads again.
                    if (this.EnergyActiveTimestamp != GetStartOfLastInterval())
                    {
                        needToReadNewValue = true;
                    }
                }

                if (needToReadNewValue)
                {
                    using (var task = new MeterReadTask(MeterReadTaskType.ReadEnergyActive, priority))
                    {
                        ReadingQueue.Enqueue(task);

                        task.WaitForTaskToComplete();
                        _lastEnergyActiveValue = task.Results[0];

                        if (_lastEnergyActiveValue == null)
                        {
                            _lastFailedMeterRead.Reset();
                            _lastFailedMeterRead.Start();
                        }
                        else
                        {
                            _lastSuccessfulMeterRead.Reset();
                            _lastSuccessfulMeterRead.Start();
                        }
                    }
                    // Stamped even after a failed read; the null value then forces a new read on
                    // the next call anyway.
                    this.EnergyActiveTimestamp = GetStartOfLastInterval();
                }
                else
                {
                    _log.Debug("No need to read ReadEnergyActive. Returning old value: " + _lastEnergyActiveValue);
                }
            }

            return _lastEnergyActiveValue;
        }
        /// <summary>
        /// Start of the current quarter hour, e.g. 10:37:42.5 becomes 10:30:00, so every call in
        /// the same quarter hour gives the same value.
        /// </summary>
        private static DateTime GetStartOfLastInterval()
        {
            DateTime currentTime = DateTime.Now;
            int minute = currentTime.Minute;
            int modulo = minute % 15;
            // Removes the minutes past the quarter, the seconds and the sub-second ticks, which
            // leaves an exact boundary that compares equal across calls.
            var offset = new TimeSpan(0, modulo, currentTime.Second).Add(new TimeSpan(currentTime.Ticks % TimeSpan.TicksPerSecond));
            return currentTime.Subtract(offset);
        }

        float? _lastCurrentPowerValue = null;
        Stopwatch _lastCurrentPowerWatch = new Stopwatch();
        public DateTime LastCurrentPowerValueTimestamp { get; private set; }
        public float? ReadCurrentPower(TaskPriority priority)
        {
            Utils.Debug(_log, "ReadCurrentPower");

            using (var task = new MeterReadTask(MeterReadTaskType.ReadCurrentPower, priority))
            {
                ReadingQueue.Enqueue(task);
                task.WaitForTaskToComplete();
                // The age watch also restarts on failure, so LastCurrentPowerValue keeps a null
                // result for up to 30 seconds.
                _lastCurrentPowerValue = task.Results[0];
                _lastCurrentPowerWatch.Reset();
                _lastCurrentPowerWatch.Start();

                if (_lastCurrentPowerValue == null)
                {
                    _lastFailedMeterRead.Reset();
                    _lastFailedMeterRead.Start();
                }
                else
                {
                    _lastSuccessfulMeterRead.Reset();
                    _lastSuccessfulMeterRead.Start();
                }

                LastCurrentPowerValueTimestamp = DateTime.Now;

                return task.Results[0];
            }
        }
        public float? LastCurrentPowerValue
        {
            get
            {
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

        // Modbus related
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out CarPhasesEnum carPhasesUsage)
        {
            // This manager does not parse Modbus register data, so callers get
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
