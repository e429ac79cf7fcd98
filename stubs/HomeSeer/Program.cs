/*
 * A stand-in for the HomeSeer server, used to run and test the driver; it is not the real server.
 * Starts it from the command line and reads commands from standard input:
 *   set REF VALUE      changes a feature as a device would
 *   status REF TEXT    sets a feature's status text alone
 *   quit               stops
 * At the end of standard input it keeps serving until it is killed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

internal static class Program
{
    private const string usage = "usage: HomeSeerStandIn <httpPort> <asciiPort> [<username> <password>] <houseFile>";
    private const string hint = "commands: set REF VALUE | status REF TEXT | quit";

    private static int Main(string[] args)
    {
        if ((args.Length != 3 && args.Length != 5) || !int.TryParse(args[0], out int httpPort) || !int.TryParse(args[1], out int asciiPort))
        {
            Console.Error.WriteLine(usage);
            return 2;
        }
        string username = args.Length == 5 ? args[2] : null;
        string password = args.Length == 5 ? args[3] : null;
        HomeSeerStandIn server = new HomeSeerStandIn(httpPort, asciiPort, username, password, args[args.Length - 1]);
        server.Start();

        ManualResetEventSlim quit = new ManualResetEventSlim(false);
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; quit.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Stop();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!Run(server, line)) { quit.Set(); return; }
            }
        });
        reader.IsBackground = true;
        reader.Start();
        quit.Wait();
        server.Stop();
        return 0;
    }

    /// <summary>Runs one input line; false for quit.</summary>
    private static bool Run(HomeSeerStandIn server, string line)
    {
        string[] words = line.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) { return true; }
        try
        {
            if (words[0] == "quit") { return false; }
            if (words[0] == "set" && words.Length == 3 && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                server.Set(words[1], value);
                return true;
            }
            if (words[0] == "status" && words.Length == 3)
            {
                server.SetStatus(words[1], words[2]);
                return true;
            }
            Console.WriteLine(hint);
        }
        catch (KeyNotFoundException) { Console.WriteLine("unknown ref " + words[1]); }
        return true;
    }
}
