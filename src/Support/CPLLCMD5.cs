/*
 * The MD5 digest of a byte array as a hexadecimal string.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCMD5
    {
        public static string computeHex(byte[] bytes, bool upperCase)
        {
            string hex = Convert.ToHexString(MD5.HashData(bytes ?? Array.Empty<byte>()));
            return upperCase ? hex : hex.ToLowerInvariant();
        }
    }
}
