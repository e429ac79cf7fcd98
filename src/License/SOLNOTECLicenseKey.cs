/*
 * Derives a key tied to this controller. MAC reads the address of Ethernet port 0. getKey joins
 * the upper-cased driver name and address with '~', hashes their UTF-16 bytes through
 * CPLLCMD5.computeHex, and formats the result into seven dash-separated groups of four.
 */
using System;
using System.Text;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /*
        Calculates the license key for the actual system.
    */
    public static class SOLNOTECLicenseKey
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        static public string MAC()
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.MAC()");
            try
            {
                var result = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if (result == string.Empty)
                {
                    // An empty address is still returned, so getKey then hashes the name with
                    // nothing after the separator.
                    onConsole?.Invoke("SOLNOTECLicenseKey.MAC() port 0 returned no value");
                }
                return result;
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseKey.MAC() ", x);
                return string.Empty;
            }
        }
        static public string getKey(string dll, string mac)
        {
            onConsole?.Invoke($"SOLNOTECLicenseKey.getKey() {dll}");
            try
            {
                // Any failure, such as a null dll or mac or a hash string shorter than 28
                // characters, is reported and gives an empty key.
                return format(rawKey(dll, mac));
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseKey.getKey()", x);
            }
            return string.Empty;
        }
        static private string rawKey(string dll, string mac)
        {
            onConsole?.Invoke($"SOLNOTECLicenseKey.rawKey() {dll}");
            var other = dll.ToUpperInvariant() + SOLNOTECLicensePaths.cSep + mac.ToUpperInvariant();
            var encoder = Encoding.Unicode.GetEncoder();
            // Encoding.Unicode writes two bytes per UTF-16 unit, so this buffer is exactly the
            // size the encoder fills.
            var bytes = new byte[other.Length * 2];
            encoder.GetBytes(other.ToCharArray(), 0, other.Length, bytes, 0, true);
            return CPLLCMD5.computeHex(bytes, true);
        }
        static private string format(string data)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.format()");
            StringBuilder result = new StringBuilder();
            // Copies characters 0–27 as seven groups of four with dashes between, 34 characters in
            // all; anything after the 28th character is dropped.
            for (int i = 0; i < 28; i += 4)
            {
                int j = 0;
                for (j = i; j < 4 + i; j++)
                {
                    result.Append(data[j]);
                }
                if (j == 28)
                {
                    break;
                }
                result.Append('-');
            }
            return result.ToString();
        }
    }
}
