/*
 * Test helpers: a HomeSeer stand-in started on free loopback ports with stubs/HomeSeer/house.json,
 * and a wait for a condition.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Tests
{
    public sealed class House : IDisposable
    {
        public readonly int HttpPort = freePort();
        public readonly int AsciiPort = freePort();
        public readonly HomeSeerStandIn Server;

        public House(string username = null, string password = null, bool start = true)
        {
            Server = new HomeSeerStandIn(HttpPort, AsciiPort, username, password, "house.json");
            if (start) { Server.Start(); }
        }

        public void Dispose() => Server.Stop();

        private static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>True once the condition holds, false when it still fails after the seconds.</summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) { return false; }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
