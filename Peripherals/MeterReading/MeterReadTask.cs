/*
 * Holds one pending meter read that a requester hands to a worker thread and then waits on. The
 * requester creates it, queues it and calls WaitForTaskToComplete. The worker fills Results and
 * calls TaskCompleted, which sets Complete and signals the shared ManualResetEvent to release the
 * waiter. The wait is capped at 120 seconds, so callers check Complete rather than assume the
 * results arrived. Disposing closes the event, after which a late TaskCompleted only raises a
 * monitoring event.
 */
using System;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class MeterReadTask : IDisposable
    {
        private const int WaitingTime = 120000; //When reading is under way we wait for max 120 sec

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public MeterReadTaskType Type { get; set; }
        public TaskPriority Priority { get; set; }
        public float?[] Results { get; set; }
        public bool Complete { get; set; }

        private ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private bool _disposed = false;


        public MeterReadTask(MeterReadTaskType type, TaskPriority priority)
        {
            Type = type;
            Priority = priority;
            // Starts as one null entry, so a task completed without a read still exposes a
            // non-null array whose only value is null.
            Results = new float?[] { null };
            Complete = false;
        }

        public void WaitForTaskToComplete()
        {
            // Returns when the event is set or the timeout elapses, whichever comes first; the
            // WaitOne result is discarded.
            _resetEvent.WaitOne(WaitingTime, false);
        }

        public void TaskCompleted()
        {
            try
            {
                Complete = true;
                _resetEvent.Set();
            }
            catch (ObjectDisposedException ex)
            {
                const string msg = "MeterReadTask._resetEvent was disposed before Set was called. If this happens often the "
                    + "WaitingTime is too small (or meter cannot be read).";
                MonitoringHelper.SendEvent(EventType.Software_Condition, "", msg);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
        }

        ~MeterReadTask()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _resetEvent.Close();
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
