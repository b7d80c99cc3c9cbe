using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// Sends the station's events to the monitoring center. Each event (time, type, socket code,
    /// message, status) is recorded in the station's event file NANDFlash\Zenvibex\Events.log and in
    /// the log. Queued events are sent with the next event sent, or when the resources are disposed.
    /// </summary>
    public static class MonitoringHelper
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Path of the event file, relative to the working folder.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.Combine("NANDFlash", "Zenvibex"), "Events.log");

        private static readonly object _sync = new object();
        private static readonly List<string> _queue = new List<string>();

        public static void SendEvent(EventType type, string socketCode, string message)
        {
            SendEvent(type, socketCode, message, null);
        }

        public static void SendEvent(EventType type, string socketCode, string message, ChargingStatusEnum? status)
        {
            lock (_sync)
            {
                _queue.Add(Format(type.ToString(), socketCode, message, status));
                Flush();
            }
        }

        /// <summary>
        /// Keeps the event to be sent with the next one.
        /// </summary>
        public static void QueueEventWithoutSending(EventType type, string socketCode, string message, ChargingStatusEnum? status)
        {
            lock (_sync)
            {
                _queue.Add(Format(type.ToString(), socketCode, message, status));
            }
        }

        /// <summary>
        /// Sends what is queued.
        /// </summary>
        public static void DisposeResources()
        {
            lock (_sync)
            {
                Flush();
            }
        }

        internal static string Format(string type, string socketCode, string message, ChargingStatusEnum? status)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}", DateTime.Now, type, socketCode, message, status);
        }

        internal static void Record(string line)
        {
            lock (_sync)
            {
                _queue.Add(line);
                Flush();
            }
        }

        private static void Flush()
        {
            if (_queue.Count == 0)
                return;
            try
            {
                File.AppendAllText(FilePath, string.Join(Environment.NewLine, _queue.ToArray()) + Environment.NewLine, Encoding.UTF8);
                foreach (string line in _queue)
                    _log.Info("Event sent: " + line);
                _queue.Clear();
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not send " + _queue.Count + " events", ex);
            }
        }
    }
}
