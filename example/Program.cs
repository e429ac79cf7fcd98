/*
 * Does the host's part and no more: creates the driver's Platform, applies the configuration
 * items given as NAME=VALUE arguments, prints the configuration errors and each paired device when
 * it is paired and whenever its state changes, and runs the commands typed on standard input:
 * "<device id> <action> [value]", "list" and "quit".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform.Interfaces;

public static class Program
{
    public static void Main(string[] args)
    {
        Action<IPlatformExtension> changed = device => Console.WriteLine("changed " + device.describe() + " actions: " + string.Join(" ", device.Actions));
        var platform = new SOLNOTEC.SDK.HomeSeer.Platform.Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        platform.onHostError = message => Console.WriteLine("error " + message);
        platform.onPaired = device =>
        {
            Console.WriteLine("paired " + device.describe() + " actions: " + string.Join(" ", device.Actions));
            device.onChanged = changed;
        };
        var values = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => (DriverEntityValue?)new DriverEntityValue(a.Length > 1 ? a[1] : string.Empty));
        ConfigurationItemErrors errors = platform.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.InitialValueSet, string.Empty, values);
        foreach (KeyValuePair<string, string> error in errors ?? new ConfigurationItemErrors()) { Console.WriteLine($"configuration error {error.Key}: {error.Value}"); }
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "list") { foreach (IPlatformExtension device in platform.Paired) { Console.WriteLine(device.describe() + " actions: " + string.Join(" ", device.Actions)); } continue; }
            IPlatformExtension target = words.Length >= 2 ? platform.Paired.FirstOrDefault(d => d.Id == words[0]) : null;
            if (target == null) { Console.WriteLine("usage: <device id> <action> [value] | list | quit"); continue; }
            if (!target.Invoke(words[1], words.Length > 2 ? words[2] : string.Empty)) { Console.WriteLine($"{words[0]} offers no {words[1]}"); }
        }
        platform.Dispose();
    }
}
