/*
 * A TCP client with a background receive loop. Link connects and raises onConnected, each chunk
 * of received bytes goes to onRx, a closed or broken connection raises onDisconnected once, and
 * with autoReconnect a new connection is tried every 5 seconds and announced by onReconnected.
 * Tx sends text as UTF-8. No event is raised after Dispose has returned.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Keeps one TCP connection to a host and port and turns its life into events. Link resolves
    /// and connects through open, makes the socket current through attach and starts a receive
    /// thread through listen. When that thread sees the connection end, lost clears the socket,
    /// raises onDisconnected and calls schedule, which with autoReconnect arms a one-shot timer
    /// whose reconnect repeats the open, attach, listen path. Fields are guarded by gate, sends are
    /// serialized by sendGate, and every event runs through raise under eventGate, which lets
    /// Dispose wait a bounded time for a running handler.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        public Action<byte[]> onRx;
        public Action onConnected;
        public Action onReconnected;
        public Action onDisconnected;
        public bool traceRx;
        public bool autoReconnect;

        private const int reconnectMilliseconds = 5000;
        private const int connectMilliseconds = 5000;
        private const int disposeWaitMilliseconds = 5000;

        /// <summary>
        /// gate is never held while connecting or while an event runs, so a slow DNS lookup or
        /// handler does not block Tx or Dispose.
        /// </summary>
        private readonly object gate = new object();        // socket, timer and flags
        private readonly object eventGate = new object();   // held while an event runs
        /// <summary>
        /// Serializes Tx calls so the bytes of two concurrent sends go out one call after the
        /// other.
        /// </summary>
        private readonly object sendGate = new object();
        private Socket socket;
        private Timer reconnectTimer;
        private string host = string.Empty;
        private int port;
        private bool receive;
        private bool keepAlive;
        /// <summary>
        /// Lets onInvalidAddress fire only for the first failure of an address, until Link runs
        /// again or a reconnect succeeds.
        /// </summary>
        private bool invalidReported;
        /// <summary>
        /// volatile because open's address loop and raise read it without holding gate.
        /// </summary>
        private volatile bool disposed;

        /// <summary>turns TCP keep-alive on for the current socket and every later one.</summary>
        public void enableKeepAlive()
        {
            onConsole?.Invoke("[SOLNOTECTcp|enableKeepAlive]");
            Socket current;
            lock (gate)
            {
                keepAlive = true;
                current = socket;
            }
            // Without a socket the flag is enough: open and attach apply it to the next one.
            if (current == null) { return; }
            try { current.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
            catch (Exception ex) { report("[SOLNOTECTcp|enableKeepAlive]", ex); }
        }

        /// <summary>connects; receive starts the receive loop at once. true when connected.</summary>
        public bool Link(string host, int port, bool receive)
        {
            onConsole?.Invoke($"[SOLNOTECTcp|Link] host = {host}, port = {port}");
            try
            {
                lock (gate)
                {
                    if (disposed) { return false; }
                    this.host = (host ?? string.Empty).Trim();
                    this.port = port;
                    this.receive = receive;
                    // A new Link gets its own onInvalidAddress report even if an earlier address
                    // was already reported.
                    invalidReported = false;
                }
                // Runs outside gate because resolving and connecting can take seconds.
                Socket opened = open();
                if (opened == null)
                {
                    // A failed first connect still arms the reconnect timer when autoReconnect is
                    // set, so false here does not end the attempts.
                    schedule();
                    return false;
                }
                // false means Dispose came while connecting; attach has already closed the socket
                // and no event is raised.
                if (!attach(opened)) { return false; }
                // Raised before listen starts the reader, so onConnected always precedes the first
                // onRx of this connection.
                raise("[SOLNOTECTcp|onConnected]", () => onConnected?.Invoke());
                listen(opened);
                return true;
            }
            catch (Exception ex) { report("[SOLNOTECTcp|Link]", ex); }
            return false;
        }

        /// <summary>sends the text as UTF-8; ignored while not connected.</summary>
        public void Tx(string text)
        {
            // The text is not logged because it may carry a login.
            onConsole?.Invoke($"[SOLNOTECTcp|Tx] {(text ?? string.Empty).Length} characters");
            Socket current;
            lock (gate) { current = socket; }
            // The socket is taken under gate and used outside it; if it closes meanwhile, Send
            // throws and the exception goes to onException.
            if (current == null || string.IsNullOrEmpty(text)) { return; }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                lock (sendGate) { current.Send(bytes); }
            }
            catch (Exception ex) { report("[SOLNOTECTcp|Tx]", ex); }
        }

        public void Dispose()
        {
            onConsole?.Invoke("[SOLNOTECTcp|Dispose]");
            Socket current;
            lock (gate)
            {
                if (disposed) { return; }
                disposed = true;
                current = socket;
                socket = null;
                reconnectTimer?.Dispose();
                reconnectTimer = null;
            }
            // Closing the socket ends Receive in the reader thread; lost then sees disposed and
            // raises nothing.
            close(current);
            // Waits for an event handler that is running right now, so none runs after this
            // returns; the wait is bounded so a handler blocked on the caller cannot hang it.
            if (Monitor.TryEnter(eventGate, disposeWaitMilliseconds)) { Monitor.Exit(eventGate); }
        }

        /// <summary>resolves and connects; null when it fails.</summary>
        private Socket open()
        {
            string target; int number; bool alive;
            // Copied under gate so a concurrent Link cannot change the target halfway through an
            // attempt.
            lock (gate) { target = host; number = port; alive = keepAlive; }
            IPAddress[] addresses;
            try
            {
                // An empty host, a port outside 0 to 65535 or a name that resolves to nothing are
                // all handled as an invalid address.
                if (target == string.Empty) { throw new ArgumentException("The host is empty."); }
                if (number < IPEndPoint.MinPort || number > IPEndPoint.MaxPort) { throw new ArgumentOutOfRangeException("port", number, "The port is out of range."); }
                addresses = Dns.GetHostAddresses(target);
                if (addresses.Length == 0) { throw new SocketException((int)SocketError.HostNotFound); }
            }
            catch (Exception ex)
            {
                onConsole?.Invoke($"[SOLNOTECTcp|open] invalid address {target}: {ex.Message}");
                bool first;
                // Read and set in one lock, so only one of several failing callers reports.
                lock (gate) { first = !invalidReported; invalidReported = true; }
                if (first) { raise("[SOLNOTECTcp|onInvalidAddress]", () => onInvalidAddress?.Invoke(ex)); }
                return null;
            }
            // Resolved addresses are tried in order; the first to connect within
            // connectMilliseconds is returned.
            foreach (IPAddress address in addresses)
            {
                if (disposed) { return null; }
                Socket candidate = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    if (alive) { candidate.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
                    using (CancellationTokenSource timeout = new CancellationTokenSource(connectMilliseconds))
                    {
                        // The token cancels the connect after 5 seconds; the resulting exception
                        // is caught below and the next address is tried.
                        candidate.ConnectAsync(new IPEndPoint(address, number), timeout.Token).AsTask().GetAwaiter().GetResult();
                    }
                    // Bounds each blocking Send, so a stalled peer cannot hold sendGate forever.
                    candidate.SendTimeout = connectMilliseconds;
                    return candidate;
                }
                catch (Exception ex)
                {
                    onConsole?.Invoke($"[SOLNOTECTcp|open] {address}:{number} {ex.Message}");
                    close(candidate);
                }
            }
            return null;
        }

        /// <summary>makes the socket the current one; false (and closed) after Dispose.</summary>
        private bool attach(Socket opened)
        {
            Socket old;
            lock (gate)
            {
                if (disposed)
                {
                    // After Dispose the fresh socket is closed instead of kept.
                    old = opened;
                    opened = null;
                }
                else
                {
                    // A previous socket is replaced and closed; its receive loop ends, and lost
                    // finds it no longer current, so it raises no onDisconnected.
                    old = socket;
                    socket = opened;
                    // enableKeepAlive may have come while this socket was connecting.
                    if (keepAlive)
                    {
                        try { opened.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch (Exception) { }
                    }
                }
            }
            close(old);
            return opened != null;
        }

        private void listen(Socket opened)
        {
            bool start;
            // With receive false no reader starts, so this connection produces no onRx and no
            // onDisconnected, since lost is only called from receiveLoop.
            lock (gate) { start = receive && !disposed; }
            if (!start) { return; }
            Thread reader = new Thread(() => receiveLoop(opened));
            reader.Name = "[SOLNOTECTcp|receive]";
            reader.IsBackground = true;
            reader.Start();
        }

        private void receiveLoop(Socket current)
        {
            // The buffer is reused, so each chunk is copied before onRx; chunk boundaries follow
            // socket reads, not messages.
            byte[] buffer = new byte[4096];
            string reason = "closed by the peer";
            try
            {
                while (true)
                {
                    int count = current.Receive(buffer);
                    // Zero bytes means the peer closed the connection in order.
                    if (count <= 0) { break; }
                    byte[] chunk = new byte[count];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, count);
                    if (traceRx) { onConsole?.Invoke("[SOLNOTECTcp|rx] " + Encoding.UTF8.GetString(chunk)); }
                    // onRx runs on the reader thread, so a slow handler delays the next read.
                    raise("[SOLNOTECTcp|onRx]", () => onRx?.Invoke(chunk));
                }
            }
            catch (Exception ex) { reason = ex.Message; }
            lost(current, reason);
        }

        /// <summary>the receive loop ended: report once and start reconnecting.</summary>
        private void lost(Socket current, string reason)
        {
            bool mine;
            lock (gate)
            {
                // Dispose or a newer connection has already taken the socket away.
                mine = (socket == current) && !disposed;
                // Clearing the socket first makes Tx ignore text and lets reconnect proceed.
                if (mine) { socket = null; }
            }
            close(current);
            if (!mine) { return; }
            onConsole?.Invoke($"[SOLNOTECTcp|lost] {reason}");
            raise("[SOLNOTECTcp|onDisconnected]", () => onDisconnected?.Invoke());
            // Arms the reconnect timer; without autoReconnect the client stays disconnected until
            // Link is called again.
            schedule();
        }

        private void schedule()
        {
            lock (gate)
            {
                // A pending timer is kept, so a failed Link and a lost connection never arm two
                // timers.
                if (disposed || !autoReconnect || reconnectTimer != null) { return; }
                reconnectTimer = new Timer(reconnect, null, reconnectMilliseconds, Timeout.Infinite);
            }
        }

        private void reconnect(object state)
        {
            try
            {
                lock (gate)
                {
                    // The one-shot timer clears itself first so schedule can arm a new one if this
                    // attempt fails.
                    reconnectTimer?.Dispose();
                    reconnectTimer = null;
                    // A socket here means Link connected in the meantime, so no reconnect is
                    // needed.
                    if (disposed || socket != null) { return; }
                }
                onConsole?.Invoke($"[SOLNOTECTcp|reconnect] {host}:{port}");
                Socket opened = open();
                if (opened == null)
                {
                    schedule();
                    return;
                }
                if (!attach(opened)) { return; }
                // After a success, a later failure of the same address is reported again.
                lock (gate) { invalidReported = false; }
                raise("[SOLNOTECTcp|onReconnected]", () => onReconnected?.Invoke());
                listen(opened);
            }
            catch (Exception ex)
            {
                report("[SOLNOTECTcp|reconnect]", ex);
                // An unexpected failure is reported and retried in another 5 seconds.
                schedule();
            }
        }

        /// <summary>runs an event unless disposed; its exceptions go to onException.</summary>
        private void raise(string where, Action action)
        {
            lock (eventGate)
            {
                // Checked inside eventGate: once Dispose has set disposed and passed eventGate, no
                // handler can start.
                if (disposed) { return; }
                try { action(); }
                catch (Exception ex) { report(where, ex); }
            }
        }

        private void report(string where, Exception ex)
        {
            try { onException?.Invoke(where, ex); } catch (Exception) { }
        }

        private static void close(Socket current)
        {
            if (current == null) { return; }
            // Shutdown can throw on a socket that never connected or is already closed; only the
            // Dispose matters.
            try { current.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { current.Dispose(); } catch (Exception) { }
        }
    }
}
