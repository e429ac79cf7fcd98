/*
 * A one-shot or repeating timer: the callback runs after the given seconds (or at once when asked),
 * then again every period when it repeats. The next period starts when a call has ended, so calls
 * never overlap. Exceptions from the callback are swallowed; Dispose stops further calls.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        private readonly object gate = new object();
        private readonly Action callback;
        private readonly int period;
        private readonly bool repeat;
        private Timer timer;
        private bool disposed;

        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool now)
        {
            this.callback = callback;
            this.repeat = repeat;
            // A repeating timer waits at least one second between calls.
            period = Math.Max(repeat ? 1 : 0, seconds) * 1000;
            lock (gate)
            {
                timer = new Timer(tick, null, now ? 0 : period, Timeout.Infinite);
            }
        }

        /// <summary>no call starts after this returns; one already running may finish.</summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) { return; }
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }

        private void tick(object state)
        {
            lock (gate)
            {
                if (disposed) { return; }
            }
            try
            {
                callback?.Invoke();
            }
            catch (Exception) { }
            lock (gate)
            {
                if (disposed || !repeat) { return; }
                timer?.Change(period, Timeout.Infinite);
            }
        }
    }
}
