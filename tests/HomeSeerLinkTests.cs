/*
 * The HomeSeer link's jobs, through SOLNOTECHomeSeer as the driver joins it, against the HomeSeer
 * stand-in on loopback: login check, link, commands of every kind, live state and waiting for a
 * server that is down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each test builds its own House on fresh loopback ports and disposes it through using, so no
    /// two tests share a server. Link state arrives after calls return, so the tests poll with
    /// House.Until instead of asserting at once.
    /// </summary>
    public class HomeSeerLinkTests
    {
        /// <summary>A linked driver and what it announced.</summary>
        private sealed class Linked : IDisposable
        {
            /// <summary>
            /// Each Linked has one driver, so the counts and flags below belong to that driver
            /// alone. Dispose releases it.
            /// </summary>
            public readonly SOLNOTECHomeSeer Link = new SOLNOTECHomeSeer();
            /// <summary>
            /// Counts onAdd calls per device ID. The link test requires every count to be 1, so a
            /// device announced twice shows up here as 2 instead of being hidden.
            /// </summary>
            public readonly ConcurrentDictionary<string, int> Added = new ConcurrentDictionary<string, int>();
            /// <summary>
            /// A bag keeps duplicates, so each onUpdate call adds one entry. Tests only ask whether
            /// an ID appears.
            /// </summary>
            public readonly ConcurrentBag<string> Updated = new ConcurrentBag<string>();
            public readonly ConcurrentBag<string> Errors = new ConcurrentBag<string>();
            /// <summary>
            /// Set by the invalid-IP and invalid-login callbacks and never reset, so one Linked
            /// serves one link attempt.
            /// </summary>
            public bool InvalidIP, InvalidLogin;

            public Linked()
            {
                // AddOrUpdate starts a new ID at 1 and adds one for each repeat. For example,
                // announcing "101" twice leaves Added["101"] at 2.
                Link.onAdd = device => Added.AddOrUpdate(device.ID, 1, (id, n) => n + 1);
                Link.onUpdate = device => Updated.Add(device.ID);
                // Method group: each error text passed to onError is added to the bag unchanged.
                Link.onError = Errors.Add;
                Link.onInvalidIP = () => InvalidIP = true;
                Link.onInvalidLogin = () => InvalidLogin = true;
            }

            /// <summary>
            /// Casts the driver's entry for the ID to the requested type. A wrong type throws
            /// InvalidCastException, so the test fails at this lookup rather than at a later
            /// assertion.
            /// </summary>
            public T Device<T>(string id) => (T)Link.Devices[id];

            public void Dispose() => Link.Dispose();
        }

        /// <summary>
        /// checkLogin has three outcomes. It returns true for matching credentials and false for
        /// refused credentials or a blank host. It returns null when nothing answers on the port.
        /// </summary>
        [Fact]
        public void CheckLoginAnswersTrueFalseOrNothing()
        {
            using var house = new House("bob", "secret");
            var link = new SOLNOTECHomeSeer();
            Assert.True(link.checkLogin("127.0.0.1", house.HttpPort, "bob", "secret"));
            Assert.False(link.checkLogin("127.0.0.1", house.HttpPort, "bob", "wrong"));
            // A blank host gives false, like wrong credentials, not the null of an unreachable
            // server.
            Assert.False(link.checkLogin(" ", house.HttpPort, "bob", "secret"));
            // House.HttpPort is readonly, so the next call targets the same port, now closed, and
            // must yield null.
            house.Server.Stop();
            Assert.Null(link.checkLogin("127.0.0.1", house.HttpPort, "bob", "secret"));
        }

        /// <summary>
        /// Links with valid credentials and checks the complete device set the House data produces,
        /// together with the kind and first state of each device.
        /// </summary>
        [Fact]
        public void LinkAnnouncesEveryFeatureOnceAsItsKind()
        {
            using var house = new House("bob", "secret");
            using var linked = new Linked();
            Assert.True(linked.Link.Link("127.0.0.1", house.HttpPort, "bob", "secret", house.AsciiPort));
            // Keys are device IDs. A plain feature uses its ref, a grouped device uses a root ref
            // with ":readings" or ":security", and an event uses "event:" plus its number. There
            // are 15 entries, the same count WaitsForAServerThatIsDown waits for.
            var kinds = new Dictionary<string, Type>
            {
                ["101"] = typeof(HomeSeerLight), ["111"] = typeof(HomeSeerRelay), ["121"] = typeof(HomeSeerRelay),
                ["131"] = typeof(HomeSeerCover), ["141"] = typeof(HomeSeerFan), ["146"] = typeof(HomeSeerLock),
                ["150"] = typeof(HomeSeerThermostat), ["160"] = typeof(HomeSeerMediaPlayer), ["170:security"] = typeof(HomeSeerSecurity),
                ["181"] = typeof(HomeSeerSensor), ["180:readings"] = typeof(HomeSeerReadings), ["191"] = typeof(HomeSeerSensor),
                ["200:readings"] = typeof(HomeSeerReadings), ["event:7"] = typeof(HomeSeerEvent), ["event:8"] = typeof(HomeSeerEvent)
            };
            // Comparing the sorted key lists catches extra devices as well as missing ones. The
            // loop below looks only at the expected keys.
            Assert.Equal(kinds.Keys.OrderBy(k => k), linked.Link.Devices.Keys.OrderBy(k => k));
            foreach (var kind in kinds) { Assert.IsType(kind.Value, linked.Link.Devices[kind.Key]); }
            Assert.All(linked.Added.Values, count => Assert.Equal(1, count));
            // Features 111 and 121 both become HomeSeerRelay; only isValve tells them apart.
            Assert.True(linked.Device<HomeSeerRelay>("121").isValve);
            Assert.False(linked.Device<HomeSeerRelay>("111").isValve);
            Assert.True(linked.Device<HomeSeerLock>("146").isOn);
            Assert.Equal("heat", linked.Device<HomeSeerThermostat>("150").currentMode);
            Assert.Equal(90, linked.Device<HomeSeerSensor>("191").batteryLevel);
            // The driver-level isCentigrade and the readings device's isCelsius must both be true,
            // with 22.5 read as the temperature.
            Assert.True(linked.Link.isCentigrade);
            Assert.True(linked.Device<HomeSeerReadings>("200:readings").isCelsius);
            Assert.Equal(22.5, linked.Device<HomeSeerReadings>("200:readings").temperature);
            // The online flag and availability are set after Link returns, so this waits up to the
            // default 10 seconds.
            Assert.True(House.Until(() => linked.Link.isOnline && linked.Link.Devices.Values.All(d => d.Device.isAvailable)));
            // Repeats only raise a count, so Added.Count is the number of distinct IDs announced.
            Assert.Equal(kinds.Count, linked.Added.Count);

            // A fresh Linked for each failure case, so its flags and Added start empty.
            using var empty = new Linked();
            // A blank host makes Link return false and fire onInvalidIP instead of onInvalidLogin.
            Assert.False(empty.Link.Link(" ", house.HttpPort, "bob", "secret", house.AsciiPort));
            Assert.True(empty.InvalidIP);
            using var refused = new Linked();
            Assert.False(refused.Link.Link("127.0.0.1", house.HttpPort, "bob", "wrong", house.AsciiPort));
            Assert.True(refused.InvalidLogin);
            // A refused login must announce nothing.
            Assert.Empty(refused.Added);
        }

        /// <summary>
        /// Each command goes through a driver device. It is checked by the value the server now
        /// holds, by the state the device reads back, or by both.
        /// </summary>
        [Fact]
        public void CommandsOfEveryKindComeBackAsState()
        {
            using var house = new House();
            using var linked = new Linked();
            // House() is built without a username or password, and linking with empty ones must
            // succeed.
            Assert.True(linked.Link.Link("127.0.0.1", house.HttpPort, "", "", house.AsciiPort));
            Assert.True(House.Until(() => linked.Link.isOnline));
            // check runs the command and then polls the state. The failure message names no
            // device, so the calling line locates a failure.
            void check(Action command, Func<bool> state) { command(); Assert.True(House.Until(state), "state did not follow"); }

            var light = linked.Device<HomeSeerLight>("101");
            // setOn must leave 255 on the server and read back as on.
            check(light.setOn, () => light.isOn && house.Server.ValueOf("101") == 255);
            // Intensity is a fraction from 0 to 1. I = 0.5 is sent as 50, and 50 reads back as 50
            // / 99 ≈ 0.505, so the check allows 0.01 instead of expecting 0.5.
            check(() => { light.I = 0.5; light.setI(); }, () => house.Server.ValueOf("101") == 50 && Math.Abs(light.I - 50 / 99.0) < 0.01);
            check(light.setOff, () => !light.isOn);
            var relay = linked.Device<HomeSeerRelay>("111");
            // A relay that is on must also report cMoveStateClosed.
            check(relay.setOn, () => relay.isOn && relay.state == SOLNOTECMoveState.cMoveStateClosed);
            check(relay.setOff, () => !relay.isOn);
            var valve = linked.Device<HomeSeerRelay>("121");
            // The valve is driven with setClose and setOpen and judged by its move state, not by
            // isOn.
            check(valve.setClose, () => valve.state == SOLNOTECMoveState.closed);
            check(valve.setOpen, () => valve.state == SOLNOTECMoveState.opened);
            var shade = linked.Device<HomeSeerCover>("131");
            // Fully open is position 1.
            check(shade.setOpen, () => shade.state == SOLNOTECMoveState.opened && shade.position == 1);
            // Same scaling as the light: 0.5 is sent as 50, and 50 reads back as 50 / 99.
            check(() => shade.setPosition(0.5), () => house.Server.ValueOf("131") == 50 && Math.Abs(shade.position - 50 / 99.0) < 0.01);
            // Only the server value after setStop is checked; the shade's own state after a stop
            // is not asserted.
            check(shade.setStop, () => house.Server.ValueOf("131") == 254);
            check(shade.setClose, () => shade.state == SOLNOTECMoveState.closed);
            var fan = linked.Device<HomeSeerFan>("141");
            // Speed 2 turns the fan on. setOpen then turns it off with speed 0, matching
            // FanMapsValuesToSpeeds, where off reads as opened.
            check(() => fan.setFanSpeed(2), () => fan.isOn && fan.speed.value == 2);
            check(fan.setOpen, () => !fan.isOn && fan.speed.value == 0);
            var door = linked.Device<HomeSeerLock>("146");
            check(door.setUnlock, () => !door.isOn);
            check(door.setLock, () => door.isOn);
            var hvac = linked.Device<HomeSeerThermostat>("150");
            // The thermostat's mode and setpoints sit on separate features. Mode "cool" must land
            // as 2 on 151, the heat setpoint on 153 and the cool setpoint on 154.
            check(() => hvac.sendModeCommand("cool"), () => hvac.currentMode == "cool" && house.Server.ValueOf("151") == 2);
            check(() => hvac.sendFanCommand("On"), () => hvac.currentFanMode == "On");
            check(() => hvac.setHeatTemp(18), () => house.Server.ValueOf("153") == 18 && hvac.heat.value == 18);
            check(() => hvac.setCoolTemp(26), () => house.Server.ValueOf("154") == 26 && hvac.cool.value == 26);
            // setAutoTemp(21) must move both setpoints: heat to 17 and cool to 25, which is 4
            // below and 4 above the target.
            check(() => hvac.setAutoTemp(21), () => house.Server.ValueOf("153") == 17 && house.Server.ValueOf("154") == 25);
            var media = linked.Device<HomeSeerMediaPlayer>("160");
            check(media.setPlay, () => media.state == SOLNOTECMediaPlayerState.cMediaStatePlaying);
            check(media.setPause, () => media.state == SOLNOTECMediaPlayerState.cMediaStatePaused);
            // Next and previous leave no lasting player state, so only the values they leave on
            // 161 are checked: 4 and 5.
            check(media.setNext, () => house.Server.ValueOf("161") == 4);
            check(media.setPrevious, () => house.Server.ValueOf("161") == 5);
            check(media.setStop, () => media.state == SOLNOTECMediaPlayerState.cMediaStateStopped);
            var panel = linked.Device<HomeSeerSecurity>("170:security");
            // Arming goes through the capability's handlers, not through methods on the device.
            var system = panel.Capabilities.securitySystem;
            check(() => system.onSetArmingMode(SOLNOTECSecuritySystemArmingOperation.Away, ""), () => system.armingMode == SOLNOTECSecuritySystemArmingMode.Away);
            check(() => system.onSetArmingMode(SOLNOTECSecuritySystemArmingOperation.Stay, ""), () => system.armingMode == SOLNOTECSecuritySystemArmingMode.Stay);
            // A custom mode must report armingMode Custom and keep that mode's name.
            check(() => system.onSetCustomArmingMode(HomeSeerSecurity.cNight, ""), () => system.armingMode == SOLNOTECSecuritySystemArmingMode.Custom && system.customArmingMode == HomeSeerSecurity.cNight);
            check(() => system.onSetArmingMode(SOLNOTECSecuritySystemArmingOperation.Disarm, ""), () => system.armingMode == SOLNOTECSecuritySystemArmingMode.Disarmed);
            // The server records each event run by its number, and "8" must be among them.
            check(linked.Device<HomeSeerEvent>("event:8").setPress, () => house.Server.EventRuns.Contains("8"));
            // No command may report an error through onError.
            Assert.Empty(linked.Errors);
        }

        /// <summary>
        /// Covers changes made on the server, the drop when it stops, and recovery after it
        /// restarts.
        /// </summary>
        [Fact]
        public void LiveValuesDropsAndReconnects()
        {
            using var house = new House();
            using var linked = new Linked();
            Assert.True(linked.Link.Link("127.0.0.1", house.HttpPort, "", "", house.AsciiPort));
            var motion = linked.Device<HomeSeerSensor>("181");
            var alarm = linked.Device<HomeSeerSecurity>("170:security").Capabilities.securitySystem;
            Assert.True(House.Until(() => motion.isAvailable));
            // The value is changed on the server, not through the driver. It must reach the device
            // and fire onUpdate for "181".
            house.Server.Set("181", 255);
            Assert.True(House.Until(() => motion.isOn && linked.Updated.Contains("181")));
            // A status text on feature 172 must raise both the fire flag and the general alarm
            // flag on the panel.
            house.Server.SetStatus("172", "Fire Alarm");
            Assert.True(House.Until(() => alarm.isFireAlarmActive && alarm.isAlarmActive));
            house.Server.Stop();
            // Once the server stops, the link must report offline and every device unavailable.
            Assert.True(House.Until(() => !linked.Link.isOnline && linked.Link.Devices.Values.All(d => !d.Device.isAvailable)));
            // Set while the server is down, so the driver can learn the new value only after
            // reconnecting.
            house.Server.Set("191", 255);
            house.Server.Start();
            var contact = linked.Device<HomeSeerSensor>("191");
            // Waits 20 seconds instead of the default 10, since the value needs a reconnect first.
            Assert.True(House.Until(() => contact.isAvailable && contact.isOn, 20));
        }

        /// <summary>
        /// With waitForServer, Link returns true even though the server is not running, and retries
        /// later.
        /// </summary>
        [Fact]
        public void WaitsForAServerThatIsDown()
        {
            // start: false builds the server on its ports without starting it.
            using var house = new House(start: false);
            using var linked = new Linked();
            Assert.True(linked.Link.Link("127.0.0.1", house.HttpPort, "", "", house.AsciiPort, waitForServer: true));
            Assert.Empty(linked.Added);
            // The failed first attempt is reported through onError with a message containing "will
            // retry".
            Assert.Contains(linked.Errors, e => e.Contains("will retry"));
            house.Server.Start();
            // Until returns false only after 50 seconds with nothing announced, so the retry does
            // not follow the server's start at once. With the next line's 20 seconds, the retry
            // must come between 50 and 70 seconds after the start.
            Assert.False(House.Until(() => linked.Added.Count > 0, 50));
            // Then all 15 devices of the link test must be announced.
            Assert.True(House.Until(() => linked.Added.Count == 15, 20));
        }
    }
}
