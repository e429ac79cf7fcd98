/*
 * Watches whether one file exists in a folder, by checking it once a second, and raises onChanged
 * with the new state when that changes. The folder may appear later. A file already there when
 * Start runs counts as a change from "not set", so onChanged(true) follows soon after Start.
 */
using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private const int pollMilliseconds = 1000;
        private readonly object gate = new object();
        private readonly string path;
        private Timer timer;
        private bool known;
        private bool disposed;

        public SOLNOTECFileFlag(string folder, string name)
        {
            path = Path.Combine(folder ?? string.Empty, name ?? string.Empty);
        }

        /// <summary>whether the file exists now.</summary>
        public bool isSet
        {
            get
            {
                try { return File.Exists(path); }
                catch (Exception) { return false; }
            }
        }

        public void Start()
        {
            lock (gate)
            {
                if (disposed || timer != null) { return; }
                timer = new Timer(poll, null, 0, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }

        private void poll(object state)
        {
            try
            {
                bool now = isSet;
                bool changed;
                lock (gate)
                {
                    if (disposed) { return; }
                    changed = now != known;
                    known = now;
                }
                if (changed) { onChanged?.Invoke(now); }
            }
            catch (Exception ex)
            {
                try { onException?.Invoke($"[SOLNOTECFileFlag|poll] {path}", ex); } catch (Exception) { }
            }
            lock (gate)
            {
                if (!disposed) { timer?.Change(pollMilliseconds, Timeout.Infinite); }
            }
        }
    }
}
