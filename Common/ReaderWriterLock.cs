/*
 * Wraps System.Threading.ReaderWriterLock so that a timed acquire that fails throws a
 * TimeoutException naming the lock, the waiting context and the last writer's context. The wrapped
 * lock signals a timeout with ApplicationException, which each acquire catches and rethrows. The
 * release calls pass straight through.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation
{
    /// <summary>
    /// A named reader/writer lock whose acquire throws a TimeoutException when the lock cannot be had
    /// in time, naming the lock, the waiting context and the context of the last writer.
    /// </summary>
    public class ReaderWriterLock
    {
        private readonly System.Threading.ReaderWriterLock _lock = new System.Threading.ReaderWriterLock();
        private readonly string _name;
        /// <summary>
        /// Set only after a writer lock is acquired and never cleared on release, so it names the
        /// most recent writer, not necessarily the current holder. It is null until the first
        /// writer.
        /// </summary>
        private string _writerContext;

        public ReaderWriterLock(string name)
        {
            _name = name;
        }

        public void AcquireReaderLock(int timeoutMs, string context)
        {
            try
            {
                _lock.AcquireReaderLock(timeoutMs);
            }
            catch (ApplicationException)
            {
                throw Timeout("reader", timeoutMs, context);
            }
        }

        public void AcquireWriterLock(int timeoutMs, string context)
        {
            try
            {
                _lock.AcquireWriterLock(timeoutMs);
            }
            catch (ApplicationException)
            {
                throw Timeout("writer", timeoutMs, context);
            }
            // This is written after the acquire succeeds, so only the thread holding exclusive
            // access updates it.
            _writerContext = context;
        }

        public void ReleaseReaderLock()
        {
            _lock.ReleaseReaderLock();
        }

        public void ReleaseWriterLock()
        {
            _lock.ReleaseWriterLock();
        }

        private TimeoutException Timeout(string kind, int timeoutMs, string context)
        {
            return new TimeoutException(string.Format("Lock {0}: {1} lock not acquired in {2} ms by {3}; last writer: {4}",
                _name, kind, timeoutMs, context, _writerContext));
        }
    }
}
