/*
 * A bounded producer/consumer queue. One named background thread hands the queued items, one at
 * a time and in the order they came, to onDequeued; TryEnqueue refuses an item when the queue is
 * full or stopped, and Stop ends the thread and drops whatever is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T>
    {
        public Action<T> onDequeued;
        public Action<string, Exception> onException;

        private readonly object gate = new object();
        private readonly Queue<T> items = new Queue<T>();
        private readonly string name;
        private readonly int size;
        private readonly Thread worker;
        private bool stopped;

        public PCQueue(string name, ThreadPriority priority, int size)
        {
            this.name = name ?? string.Empty;
            this.size = size;
            worker = new Thread(run);
            worker.Name = this.name;
            worker.IsBackground = true;
            try { worker.Priority = priority; } catch (Exception) { } // not every platform allows it
            worker.Start();
        }

        /// <summary>false when size items are already waiting or the queue is stopped.</summary>
        public bool TryEnqueue(T item)
        {
            lock (gate)
            {
                if (stopped || items.Count >= size) { return false; }
                items.Enqueue(item);
                Monitor.Pulse(gate);
                return true;
            }
        }

        /// <summary>ends the worker; wait joins it unless called from the worker itself.</summary>
        public void Stop(bool wait)
        {
            lock (gate)
            {
                stopped = true;
                items.Clear();
                Monitor.PulseAll(gate);
            }
            if (wait && Thread.CurrentThread != worker) { worker.Join(); }
        }

        private void run()
        {
            while (true)
            {
                T item;
                lock (gate)
                {
                    while (!stopped && items.Count == 0) { Monitor.Wait(gate); }
                    if (stopped) { return; }
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception ex)
                {
                    try { onException?.Invoke($"[PCQueue|run] {name}", ex); } catch (Exception) { }
                }
            }
        }
    }
}
