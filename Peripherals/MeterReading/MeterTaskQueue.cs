/*
 * Runs meter reads for a DLMS meter on a single worker loop fed by two FIFO queues, where
 * high-priority tasks always go before low-priority ones. Producers call Enqueue, which signals an
 * AutoResetEvent. ProcessTasks, meant to run on its own thread, drains the queues and maps each
 * task type to DLMS class, instance and attribute ids. It reads those values, scales the raw
 * numbers down, and calls TaskCompleted to release the waiting requester. StopProcessingTasks sets
 * the shutdown flag and wakes the loop. HasShutDown becomes true once ProcessTasks returns,
 * whether normally or after an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class MeterTaskQueue
    {
        private Queue<MeterReadTask> _highTasks = new Queue<MeterReadTask>();
        private Queue<MeterReadTask> _lowTasks = new Queue<MeterReadTask>();
        /// <summary>
        /// Auto-reset, so each Set wakes the worker once. A Set made while the worker is busy stays
        /// signalled and makes the next WaitOne return at once, so no enqueued task is missed.
        /// </summary>
        private AutoResetEvent _wakeupHandle = null;
        private bool _isShuttingDown = false;
        private bool _disposed = false;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private DlmsMeterReader _meter;
        private IStation _station;

        public bool HasShutDown { get; private set; }


        public MeterTaskQueue(DlmsMeterReader meter, IStation station)
        {
            _wakeupHandle = new AutoResetEvent(false);
            _meter = meter;
            _station = station;
            HasShutDown = false;
        }

        /// <summary>
        /// Returns the next task still to be done, or null when both queues are empty. Completed
        /// tasks are dropped by calling itself again; the lock is re-entrant for the same thread,
        /// so the recursion does not block.
        /// </summary>
        private MeterReadTask GetNextTask()
        {
            lock (this)
            {
                MeterReadTask task = null;

                if (_highTasks.Count > 0)
                {
                    task = _highTasks.Dequeue();
                }
                else if (_lowTasks.Count > 0)
                {
                    task = _lowTasks.Dequeue();
                }

                if (task == null)
                    return null;

                if (task.Complete)
                    task = GetNextTask();    //Skip tasks that are completed.
                
                return task;
            }
        }

        public void Enqueue(MeterReadTask task)
        {
            // A task already marked complete is never queued.
            if (task.Complete)
                return;

            lock (this)
            {
                // Every priority other than High goes to the low queue.
                if (task.Priority == TaskPriority.High)
                    _highTasks.Enqueue(task);
                else
                    _lowTasks.Enqueue(task);

                _wakeupHandle.Set();
            }
        }

        public void StopProcessingTasks()
        {
            lock (this)
            {
                _isShuttingDown = true;
                _wakeupHandle.Set();
            }
        }

        public void ProcessTasks()
        {
            lock (this)
            {
                // Cleared at the start of each run, so StopProcessingTasks only takes effect once
                // this loop is running.
                _isShuttingDown = false;
            }
            try
            {
                MeterReadTask task = null;
                // The loop sleeps only when the queues are drained and no stop was asked; Enqueue
                // or StopProcessingTasks wakes it.
                while (!_isShuttingDown)
                {
                    while ((task = GetNextTask()) != null)
                    {
                        //Prepare task parameters
                        int[] classIds = null;
                        int[] attributeIds = null;
                        string[] instances = null;
                        // Raw meter values are scaled up by this factor: energy and power use
                        // 1000, currents use 100, and unknown types keep 1.
                        int divider = 1;
                        Utils.Debug(_log, "Processing task " + task.Type);
                        switch (task.Type)
                        {
                            case MeterReadTaskType.ReadMeterValue:
                                classIds = new[] { DlmsMeterReader.MeterValueClassId };
                                instances = new[] { DlmsMeterReader.MeterValueInstanceId };
                                attributeIds = new[] { DlmsMeterReader.MeterValueAttributeId };
                                divider = 1000;
                                break;
                            case MeterReadTaskType.ReadEnergyActive:
                                classIds = new[] { DlmsMeterReader.EnergyActiveClassId };
                                instances = new[] { DlmsMeterReader.EnergyActiveInstanceId };
                                attributeIds = new[] { DlmsMeterReader.EnergyActiveAttributeId };
                                divider = 1000;
                                break;
                            case MeterReadTaskType.ReadCurrentPower:
                                classIds = new[] { DlmsMeterReader.CurrentPowerClassId };
                                instances = new[] { DlmsMeterReader.CurrentPowerInstanceId };
                                attributeIds = new[] { DlmsMeterReader.CurrentPowerAttributeId };
                                divider = 1000;
                                break;
                            case MeterReadTaskType.ReadCurrentOnePhase:
                                classIds = new[] { DlmsMeterReader.Current1ClassId };
                                instances = new[] { DlmsMeterReader.Current1InstanceId };
                                attributeIds = new[] { DlmsMeterReader.Current1AttributeId };
                                divider = 100;
                                break;
                            case MeterReadTaskType.ReadCurrentThreePhases:
                                // Three parallel arrays with one entry per phase; position i
                                // across the three arrays names one value.
                                classIds = new[] { DlmsMeterReader.Current1ClassId, DlmsMeterReader.Current2ClassId, DlmsMeterReader.Current3ClassId };
                                instances = new[] { DlmsMeterReader.Current1InstanceId, DlmsMeterReader.Current2InstanceId, DlmsMeterReader.Current3InstanceId };
                                attributeIds = new[] { DlmsMeterReader.Current1AttributeId, DlmsMeterReader.Current2AttributeId, DlmsMeterReader.Current3AttributeId };
                                divider = 100;
                                break;
                            // Unknown types leave the id arrays null, so no read happens and the
                            // task completes with the Results it already had, by default a single
                            // null.
                            default:
                                _log.Error("Unknown task: " + task.Type);
                                break;
                        }

                        //Call reading method
                        if (classIds != null && instances != null && attributeIds != null)
                        {
                            try
                            {
                                // Three tries per read. If this throws, Results keeps its earlier
                                // value and the task is still completed below.
                                task.Results = _meter.TryReadingValue(classIds, instances, attributeIds, 3);
                            }
                            catch (Exception ex)
                            {
                                _log.ErrorException("", ex);
                            }
                        }

                        //Undo modification to get actual values
                        StringBuilder sb = new StringBuilder();
                        if (task.Results != null)
                        {
                            sb.Append("[ ");
                            for (int i = 0; i < task.Results.Length; i++)
                            {
                                if (task.Results[i] == null)
                                {
                                    sb.Append("null, ");
                                    continue;
                                }
                                // Divides in place, so Results ends up in final units. Example: a
                                // raw current of 1234 with divider 100 becomes 12.34; null entries
                                // stay null.
                                task.Results[i] = task.Results[i] / divider;
                                sb.Append(task.Results[i].Value + ", ");
                            }
                            sb.Append("]");
                        }
                        else
                        {
                            sb.Append("null");
                        }

                        _log.Debug("Completed task {0}. Results: {1}", task.Type, sb);



                        // Called for every dequeued task, failed or unknown ones included, so the
                        // waiting requester is always released.
                        task.TaskCompleted();
                        //Check if program is shutting down
                        if (_isShuttingDown)
                        {
                            break;
                        }
                    }
                    //Check if program is shutting down
                    if (!_isShuttingDown)
                        _wakeupHandle.WaitOne();
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-read try ends the loop and takes the station out
                // of order.
                _log.ErrorException("Station will be Out of order because of exception in MeterTaskQueue", ex);
                _station.TakeOutOfOrder("Exception in MeterTaskQueue");
            }
            finally
            {
                HasShutDown = true;
            }
        }


        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
        }

        ~MeterTaskQueue()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _wakeupHandle.Close();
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
