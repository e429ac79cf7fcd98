/*
 * Writes log messages from a background worker, in order, through displayMessage, so the caller
 * never waits for the output. Messages logged before Start wait for it (at most a bounded
 * number); messages are dropped while displayMessage is null and after Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private const int size = 2000;
        private readonly object gate = new object();
        private readonly List<string> waiting = new List<string>();
        private PCQueue<string> queue;
        private bool stopped;

        public SOLNOTECLogger()
        {
        }

        /// <summary>starts the worker; does nothing while it runs.</summary>
        public void Start()
        {
            lock (gate)
            {
                if (queue != null) { return; }
                stopped = false;
                queue = new PCQueue<string>("[SOLNOTECLogger]", ThreadPriority.BelowNormal, size);
                queue.onDequeued = display;
                foreach (string message in waiting) { queue.TryEnqueue(message); }
                waiting.Clear();
            }
        }

        public void Log(string message)
        {
            lock (gate)
            {
                if (queue != null) { queue.TryEnqueue(message); return; }
                if (!stopped && waiting.Count < size) { waiting.Add(message); }
            }
        }

        /// <summary>ends the worker; what is still queued is dropped.</summary>
        public void Stop()
        {
            PCQueue<string> current;
            lock (gate)
            {
                current = queue;
                queue = null;
                stopped = true;
                waiting.Clear();
            }
            current?.Stop(false);
        }

        private void display(string message)
        {
            try { displayMessage?.Invoke(message); }
            catch (Exception) { }
        }
    }
}
