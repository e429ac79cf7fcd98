/*
 * Calls onTimedout every given number of seconds on its own background thread until Dispose;
 * lowPriority runs that thread below normal priority. Exceptions go to onException.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;

        private readonly object gate = new object();
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private Thread worker;
        private bool disposed;

        public SOLNOTECPolling()
        {
        }

        /// <summary>first call after seconds, then every seconds; a second Start is ignored.</summary>
        public void Start(int seconds)
        {
            lock (gate)
            {
                if (disposed || worker != null) { return; }
                int period = Math.Max(1, seconds) * 1000;
                worker = new Thread(() => run(period));
                worker.Name = "[SOLNOTECPolling]";
                worker.IsBackground = true;
                try { worker.Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal; } catch (Exception) { }
                worker.Start();
            }
        }

        /// <summary>stops the calls; does not wait for one that is running.</summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) { return; }
                disposed = true;
            }
            stopped.Set();
        }

        private void run(int period)
        {
            while (!stopped.WaitOne(period))
            {
                try { onTimedout?.Invoke(); }
                catch (Exception ex)
                {
                    try { onException?.Invoke("[SOLNOTECPolling|run]", ex); } catch (Exception) { }
                }
            }
        }
    }
}
