/*
 * The platform's jobs, driven as the host drives it: configuration and link, each kind's actions,
 * live state, switches as lights and the debug flag, against the stand-ins on loopback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.SDK.HomeSeer.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PlatformTests
    {
        /// <summary>A platform as the host holds it, with the devices it paired.</summary>
        internal sealed class Host : IDisposable
        {
            public readonly Platform Platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            /// <summary>
            /// Keyed by device id, so a device paired again under the same id replaces its entry
            /// instead of adding one. It is written from the onPaired callback while the tests poll
            /// it.
            /// </summary>
            public readonly ConcurrentDictionary<string, IPlatformExtension> Paired = new ConcurrentDictionary<string, IPlatformExtension>();

            public Host()
            {
                // The callback is set in the constructor, before any Apply, so no device paired
                // during the first ApplyConfigurationItems call is missed.
                Platform.onPaired = device => Paired[device.Id] = device;
            }

            /// <summary>
            /// Shortcut for the first pass of configuration, which is an InitialValueSet with an
            /// empty step id.
            /// </summary>
            public ConfigurationItemErrors Apply(House house, params string[] settings) => Apply(DataDrivenConfigurationController.ApplyConfigurationAction.InitialValueSet, string.Empty, house, settings);

            public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, House house, params string[] settings)
            {
                // The caller's settings come before the loopback connection settings, and each key
                // keeps the first value in its group. So "Module=" or "Port=70000" overrides the
                // defaults. Split with a limit of 2 keeps any later '=' inside the value, and
                // "Module=" yields an empty value.
                var values = settings.Concat(new[] { "Module=127.0.0.1", $"Port={house.HttpPort}", $"TCPIP_Poll={house.AsciiPort}" })
                    .Select(s => s.Split('=', 2)).GroupBy(s => s[0]).ToDictionary(g => g.Key, g => (DriverEntityValue?)new DriverEntityValue(g.First()[1]));
                // The result maps field names to errors, and the tests treat an empty result as
                // accepted.
                return Platform.ConfigurationController.ApplyConfigurationItems(action, stepId, values);
            }

            /// <summary>
            /// Yields null while the device is unpaired or lacks the key. A polled comparison then
            /// just stays false until the entry appears.
            /// </summary>
            public string State(string id, string key) => Paired.TryGetValue(id, out var device) && device.State.TryGetValue(key, out var value) ? value : null;

            /// <summary>Runs an action and waits until the state entry takes the value.</summary>
            public void Check(string id, string action, string value, string key, string expected)
            {
                // Invoke returns false for an action the device does not offer, as the lock's
                // "level" shows further down.
                Assert.True(Paired[id].Invoke(action, value), $"{id} offers {action}");
                // The new value comes back from the server asynchronously, so the state is polled.
                // The message reports the value actually seen.
                Assert.True(House.Until(() => State(id, key) == expected), $"{id} {action} {value}: {key} is {State(id, key)}, not {expected}");
            }

            /// <summary>
            /// Only the platform is disposed here, because the House belongs to each test's own
            /// using.
            /// </summary>
            public void Dispose() => Platform.Dispose();
        }

        /// <summary>
        /// Expected category of every device the house serves. Suffixed ids such as "170:security"
        /// and "180:readings", and the "event:" ids, are devices of their own. "121" is a Switch
        /// whose kind is valve.
        /// </summary>
        private static readonly Dictionary<string, DeviceUxCategory> kinds = new Dictionary<string, DeviceUxCategory>
        {
            ["101"] = DeviceUxCategory.Light, ["111"] = DeviceUxCategory.Switch, ["121"] = DeviceUxCategory.Switch,
            ["131"] = DeviceUxCategory.Shade, ["141"] = DeviceUxCategory.Fan, ["146"] = DeviceUxCategory.Lock,
            ["150"] = DeviceUxCategory.Thermostat, ["160"] = DeviceUxCategory.MediaPlayer, ["170:security"] = DeviceUxCategory.SecuritySystem,
            ["181"] = DeviceUxCategory.Sensor, ["180:readings"] = DeviceUxCategory.Sensor, ["191"] = DeviceUxCategory.Sensor,
            ["200:readings"] = DeviceUxCategory.Sensor, ["event:7"] = DeviceUxCategory.Sensor, ["event:8"] = DeviceUxCategory.Sensor
        };

        [Fact]
        public void ConfigureAndLinkPairsEveryDeviceOrNamesTheWrongField()
        {
            using var house = new House("bob", "secret");
            using var host = new Host();
            Assert.Empty(host.Apply(house, "Username=bob", "Password=secret"));
            // Both sides are ordered by key, so the comparison checks ids and categories pair by
            // pair without depending on dictionary order.
            Assert.Equal(kinds.OrderBy(k => k.Key), host.Paired.ToDictionary(p => p.Key, p => p.Value.UxCategory).OrderBy(k => k.Key));
            Assert.Equal("valve", host.State("121", "kind"));
            Assert.Equal("Closed", host.State("191", "state"));
            // Pairing happens before the device is reported available, so availability is awaited
            // separately.
            Assert.True(House.Until(() => host.State("101", "available") == "true"));

            using var wrong = new Host();
            var refused = wrong.Apply(house, "Username=bob", "Password=wrong");
            // A wrong password is reported against both credential fields, not just Password.
            Assert.Equal(new[] { "Password", "Username" }, refused.Keys.OrderBy(k => k));
            using var empty = new Host();
            // An empty Module is the only error, which shows that the credentials themselves pass.
            Assert.Equal(new[] { "Module" }, empty.Apply(house, "Module=", "Username=bob", "Password=secret").Keys);
            // 70000 exceeds the largest TCP port of 65535. Contains is used because other fields
            // may be reported alongside Port.
            Assert.Contains("Port", empty.Apply(house, "Port=70000").Keys);
            // A refused configuration pairs nothing, which is what the later Link step is measured
            // against.
            Assert.Empty(wrong.Paired);
            // Accepting the Link step with the right password links at last.
            Assert.Empty(wrong.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.AcceptProposal, "Link", house, "Username=bob", "Password=secret"));
            Assert.Equal(kinds.Count, wrong.Paired.Count);
        }

        [Fact]
        public void LinksOnceAServerThatIsDownComesUp()
        {
            // The server is built but not started, so the first Apply succeeds with nothing to
            // link to.
            using var house = new House(start: false);
            using var host = new Host();
            Assert.Empty(host.Apply(house));
            house.Server.Start();
            // Nothing pairs within the first wait after the server starts, and every kind pairs
            // within the second.
            Assert.False(House.Until(() => host.Paired.Count > 0, 50));
            Assert.True(House.Until(() => host.Paired.Count == kinds.Count, 20));
        }

        [Fact]
        public void ActionsOfEveryKindReachHomeSeerAndComeBack()
        {
            using var house = new House();
            using var host = new Host();
            Assert.Empty(host.Apply(house));
            // The test waits for availability first, so the actions reach a linked device.
            Assert.True(House.Until(() => host.State("101", "available") == "true"));
            host.Check("101", "level", "40", "level", "40");
            host.Check("101", "off", "", "on", "false");
            host.Check("111", "on", "", "on", "true");
            host.Check("121", "close", "", "state", "cMoveStateClosed");
            // Expected values are what the server reports back, not what was sent. Position 50
            // reads back as 51, and stop after open leaves position 100.
            host.Check("131", "position", "50", "position", "51");
            host.Check("131", "open", "", "state", "cMoveStateOpen");
            host.Check("131", "stop", "", "position", "100");
            host.Check("141", "speed", "3", "speed", "3");
            host.Check("141", "off", "", "on", "false");
            host.Check("146", "unlock", "", "locked", "false");
            host.Check("150", "mode", "auto", "mode", "auto");
            host.Check("150", "fan", "On", "fan", "On");
            host.Check("150", "heat", "19", "heat", "19");
            host.Check("150", "cool", "27", "cool", "27");
            host.Check("160", "play", "", "state", "cMediaStatePlaying");
            host.Check("160", "pause", "", "state", "cMediaStatePaused");
            host.Check("170:security", "stay", "", "armingMode", "Stay");
            host.Check("170:security", "custom", "Armed Night", "customMode", "Armed Night");
            host.Check("170:security", "disarm", "", "armingMode", "Disarmed");
            // A press changes no state, so its effect is checked through the server's record of
            // event runs.
            Assert.True(host.Paired["event:7"].Invoke("press", "user"));
            Assert.True(House.Until(() => house.Server.EventRuns.Contains("7")));
            Assert.False(host.Paired["146"].Invoke("level", "3"));
        }

        [Fact]
        public void LiveStateAndAvailabilityFollowHomeSeer()
        {
            using var house = new House();
            using var host = new Host();
            Assert.Empty(host.Apply(house));
            var changes = new ConcurrentQueue<string>();
            // The handler is attached before the server changes anything. The queue keeps every
            // reported state, so a transient "Opened" is still found.
            host.Paired["191"].onChanged = device => changes.Enqueue(device.State["state"]);
            Assert.True(House.Until(() => host.State("191", "available") == "true"));
            // Setting 191 to 255 turns its state from "Closed" to "Opened".
            house.Server.Set("191", 255);
            Assert.True(House.Until(() => changes.Contains("Opened")));
            // Device 202 on the server feeds the humidity entry of "200:readings".
            house.Server.Set("202", 61);
            Assert.True(House.Until(() => host.State("200:readings", "humidity") == "61"));
            house.Server.Stop();
            // With the server down, every paired device must report unavailable. After a restart,
            // all of them must report available again.
            Assert.True(House.Until(() => host.Paired.Values.All(d => d.State["available"] == "false")));
            house.Server.Start();
            Assert.True(House.Until(() => host.Paired.Values.All(d => d.State["available"] == "true"), 20));
        }

        [Fact]
        public void ADeviceOfAnotherKindIsPairedAgain()
        {
            using var house = new House();
            using var host = new Host();
            Assert.Empty(host.Apply(house));
            Assert.True(House.Until(() => host.State("111", "available") == "true"));
            Assert.Contains("on", host.Paired["111"].Actions);
            string valves = Path.GetTempFileName();
            // The switch is renamed Valve in a temporary copy of the house file, so only the
            // device's kind changes.
            File.WriteAllText(valves, File.ReadAllText("house.json").Replace("\"name\": \"Switch\"", "\"name\": \"Valve\""));
            // The first server is stopped so the replacement can listen on the same ports.
            house.Server.Stop();
            var again = new HomeSeerStandIn(house.HttpPort, house.AsciiPort, null, null, valves);
            try
            {
                again.Start();
                // The device keeps id "111" but is paired again as a valve, with valve actions
                // such as open.
                Assert.True(House.Until(() => host.State("111", "kind") == "valve", 20));
                Assert.Contains("open", host.Paired["111"].Actions);
                Assert.True(House.Until(() => host.State("111", "available") == "true"));
                host.Check("111", "close", "", "state", "cMoveStateClosed");
            }
            finally { again.Stop(); File.Delete(valves); }
        }

        [Fact]
        public void SwitchesPairAsLightsWhenAsked()
        {
            using var house = new House();
            using var host = new Host();
            Assert.Empty(host.Apply(house, "AsLights=true"));
            // AsLights changes only the plain switch. "121", whose kind is valve, stays a Switch.
            Assert.Equal(DeviceUxCategory.Light, host.Paired["111"].UxCategory);
            Assert.Equal(DeviceUxCategory.Switch, host.Paired["121"].UxCategory);
            // A switch shown as a light offers no level, only on and off.
            Assert.DoesNotContain("level", host.Paired["111"].Actions);
            host.Check("111", "on", "", "on", "true");
            // Turning on writes the full value 255 to the server.
            Assert.Equal(255, house.Server.ValueOf("111"));
            host.Check("111", "off", "", "on", "false");
        }

    }

    /// <summary>Shares the licence debug folder with the debug switch's tests.</summary>
    [Collection("DebugFolder")]
    public class PlatformDebugTests
    {
        [Fact]
        public void DebugFlagTurnsTheDriversLogOnAndOff()
        {
            // The flag file is named after the driver's assembly inside the licence debug folder.
            // Its presence is what switches logging on.
            string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, typeof(Platform).Assembly.GetName().Name);
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output goes to a synchronized writer, because the platform writes to it
            // while the test reads it.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using var house = new House();
                using var host = new PlatformTests.Host();
                Assert.Empty(host.Apply(house));
                File.WriteAllText(flag, string.Empty);
                // Logging is confirmed both by onConsole being set and by the announcement in the
                // output.
                Assert.True(House.Until(() => host.Platform.onConsole != null && output.ToString().Contains("is now LOGGING")));
                host.Paired["101"].Invoke("on", "");
                Assert.True(House.Until(() => output.ToString().Contains("HomeSeerLight setOn() 101")));
                File.Delete(flag);
                Assert.True(House.Until(() => host.Platform.onConsole == null && output.ToString().Contains("is now IDLE")));
                // Remembers where the output ended, so only text written after the switch to idle
                // is checked.
                int length = output.ToString().Length;
                host.Paired["101"].Invoke("off", "");
                // Waiting for the off state ensures the action has run before its log line is
                // checked for absence.
                Assert.True(House.Until(() => host.State("101", "on") == "false"));
                Assert.DoesNotContain("HomeSeerLight setOff() 101", output.ToString().Substring(length));
            }
            finally
            {
                // The flag is removed again in case an assertion failed while it existed.
                // File.Delete does not throw for a missing file.
                File.Delete(flag);
                // Restores the real console for other tests.
                Console.SetOut(console);
            }
        }
    }
}
