/*
 * Stand-in for the Crestron SimplSharp console and Ethernet helpers, not the real SDK: PrintLine
 * writes to standard output, SendControlSystemCommand answers "VER -m" with the version named by
 * the environment variable CRESTRON_VERSION (nothing when it is unset), and GetEthernetParameter
 * answers this machine's MAC address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            string version = Environment.GetEnvironmentVariable("CRESTRON_VERSION");
            if (command != "VER -m" || string.IsNullOrEmpty(version))
            {
                response = string.Empty;
                return false;
            }
            response = $"Control System Firmware V{version}\r\n";
            return true;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>The MAC address of the adapter-th Ethernet adapter, as aa:bb:cc:dd:ee:ff.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .Skip(adapter).FirstOrDefault();
            return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}
