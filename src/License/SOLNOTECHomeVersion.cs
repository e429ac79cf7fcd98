/*
 * Asks the control system for its version and caches the answer. version() and atLeast() both call
 * retrieve under mLock. retrieve runs the console command "VER -m", parses the reply and stores
 * the version string with its major and minor numbers. Until a version is found, each call may
 * retry.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /*
        Retrieves the version of the control system the program runs on.
    */
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        static int major;
        static int minor;
        static string mVersion = string.Empty;

        static int mAttempts;
        static int mTicks;

        static readonly object mLock = new object();

        /*
            Once the version has been found, the value is cached.
        */
        public static string version()
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.version()");
            lock (mLock)
            {
                retrieve();
                return mVersion;
            }
        }
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast({major},{minor})");
            lock (mLock)
            {
                retrieve();
                if (mVersion == string.Empty)
                {
                    // With no version known, the caller's chosen default is returned.
                    return unknown;
                }
                // The parameters shadow the cached fields, so the cached numbers are qualified
                // with the class name. A cached 3.1 meets atLeast(2, 9) and atLeast(3, 1) but not
                // atLeast(3, 2).
                return (SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && 
                        SOLNOTECHomeVersion.minor >= minor));
            }
        }

        private static void retrieve()
        {
            if (mVersion != string.Empty)
            {
                return;
            }
            // The first three attempts run on every call. After that, retries happen at most once
            // per 60 seconds since the previous try.
            if (mAttempts >= 3 && Environment.TickCount - mTicks < 60 * 1000)
            {
                return;
            }
            mAttempts = mAttempts + 1;
            mTicks = Environment.TickCount;

            onConsole?.Invoke($"SOLNOTECHomeVersion.version() finding HomeSeer_SDK version (attempt no. {mAttempts})");
            try
            {
                string response = string.Empty;
                var succeeded = CrestronConsole.SendControlSystemCommand("VER -m", ref response);
                var match = parseResponse(response);
                onConsole?.Invoke($"SOLNOTECHomeVersion.version() success {succeeded}, parsed {match.Success}");
                if (!match.Success)
                {
                    return;
                }
                major = int.Parse(match.Groups[2].Value);
                minor = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
                // The version string is set last, because a non-empty value stops all further
                // retrieval.
                mVersion = match.Groups[1].Value;
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECHomeVersion.version()", x);
            }
        }
        static private Match parseResponse(string response)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.parseResponse()");
            Match result = Match.Empty;
            // Tries a V form first, so V2.8.3 gives version 2.8.3 with major 2 and minor 8. It
            // then tries a C form with two digits and an optional minor, so C12 gives version 12,
            // major 12 and minor 0. A null reply is searched as empty, and the failed match is
            // returned when neither form fits.
            foreach (var pattern in new string[] { "V((\\d+)\\.(\\d+)(?:\\.\\d+)?)", "C((\\d\\d)(?:\\.(\\d+))?)" })
            {
                result = Regex.Match(response ?? string.Empty, pattern);
                if (result.Success)
                {
                    break;
                }
            }
            return result;
        }
    }
}
