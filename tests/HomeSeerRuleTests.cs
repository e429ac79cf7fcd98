/*
 * Rules in src/Devices that the driver's jobs rest on: which entity a feature becomes, how a root's
 * features are grouped and named, which reading a feature carries, the sensor state, the security
 * panel's words, and the fan and light value mappings. Devices are built on an unlinked owner.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// No server is involved. Devices are built through owner.create or the device constructors
    /// from hand-made features.
    /// </summary>
    public class HomeSeerRuleTests
    {
        /// <summary>
        /// An owner that is never linked, passed as the parent to create and to the device
        /// constructors.
        /// </summary>
        private readonly SOLNOTECHomeSeer owner = new SOLNOTECHomeSeer();

        /// <summary>
        /// A feature from JSON (single quotes, ref 1 unless given) with controls from a spec
        /// "use[=value][@start-end][:label]" joined by commas.
        /// </summary>
        static HomeSeerFeature F(string json, string controls = "")
        {
            // Puts ref 1 first. A 'ref' in json comes later in the text and replaces it. An empty
            // json yields just {'ref':'1'}.
            HomeSeerFeature f = HomeSeerFeature.parse(JObject.Parse("{'ref':'1'" + (json == "" ? "" : "," + json) + "}"));
            // Each comma-separated spec becomes one control. Empty pieces are skipped, so "" gives
            // no controls.
            f.Controls = controls.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(spec =>
            {
                // Splits at the first colon only, so a label keeps any further colons. For
                // example, "18=1:Lock" gives head "18=1" and label "Lock".
                string[] head = spec.Split(':', 2);
                // "@" separates the range: "23@1-99" gives use part "23" and range "1-99".
                string[] range = head[0].Split('@');
                string[] use = range[0].Split('=');
                // A spec without a label gets the label "".
                JObject o = new JObject { ["use"] = int.Parse(use[0]), ["label"] = head.Length > 1 ? head[1] : "" };
                // Parsed with the invariant culture, so "255" or "1.5" reads the same under any
                // current culture.
                if (use.Length > 1) { o["value"] = double.Parse(use[1], System.Globalization.CultureInfo.InvariantCulture); }
                // "1-99" gives start 1 and end 99.
                if (range.Length > 1) { string[] b = range[1].Split('-'); o["range"] = new JObject { ["start"] = double.Parse(b[0]), ["end"] = double.Parse(b[1]) }; }
                // The spec becomes JSON and goes through HomeSeerControl.parse, so each control is
                // built the same way as one read from JSON.
                return HomeSeerControl.parse(o);
            }).ToList();
            return f;
        }

        /// <summary>
        /// Ref 10, named Hall. Grouped devices in the create tests take IDs from 10 and names
        /// beginning with "Hall".
        /// </summary>
        static HomeSeerFeature Root() => F("'ref':'10','name':'Hall','relationship':2");

        /// <summary>Gives a feature a new status, as a re-read does.</summary>
        static void Say(HomeSeerFeature f, string status) => f.take(F("'status':'" + status + "'"));

        /// <summary>
        /// Changes the feature's value and has the device re-read it. Devices read the new value
        /// only through update.
        /// </summary>
        static void Set(HomeSeerFeature f, double value, System.Action update) { f.setValue(value); update(); }

        // 1 ------------------------------------------------------------------
        [Theory]
        [InlineData("Door", "", "19=0:Unlock,23@1-99", "Room", "lock")]           // lock before fan
        [InlineData("Door", "", "18=1:Lock,12@60-80:Heat", "Room", "lock")]       // lock before the setpoint rule
        [InlineData("Fan", "", "23@1-4,12:Heat", "Room", "fan")]                  // fan before the setpoint rule
        [InlineData("Zone", "", "12:Heat,1=255:On,2=0:Off", "Room", null)]        // setpoint left to readings
        [InlineData("Water Valve", "", "1=255:Open,2=0:Closed", "Room", "valve")] // valve name beats sensor kind
        [InlineData("Valve", "", "0:Open,0:Close", "Room", "valve")]              // inverted door control
        [InlineData("Control", "", "1=255:On,2=0:Off", "Main Valve", "valve")]    // valve sibling
        [InlineData("Control", "", "1=255:Open,2=0:Closed", "Valve", "sensor")]   // a kind blocks the sibling
        [InlineData("Living Shade", "", "3@1-99:Dim", "Room", "shade")]
        [InlineData("Living Shade", "", "4=255:On", "Room", null)]                // shade word alone
        [InlineData("Kitchen", "", "3@1-99:Dim", "Room", "dimmer")]
        [InlineData("Hall", "", "27=0", "Room", "sensor")]                        // 24-27 with controls
        [InlineData("Light", "", "1=255:On,2=0:Off", "Room", "switch")]
        [InlineData("Door", "", "1=255:Open,2=0:Closed", "Room", "sensor")]       // 1/2 with a sensor kind
        [InlineData("Hall", "Motion", "", "Room", "sensor")]                      // no controls, a kind
        [InlineData("Hall", "Ready", "", "Room", null)]
        public void KindOfPicksTheEntityByTheFirstMatchingRule(string name, string status, string controls, string rootName, string expected)
        {
            // The status text alone decides the cases without controls: "Motion" gives a sensor
            // and "Ready" gives nothing.
            HomeSeerFeature f = F("'name':'" + name + "','status':'" + status + "'", controls);
            // The root (ref 9) matters only to the sibling rule. Under "Main Valve" an On/Off
            // control becomes a valve, but under "Valve" Open/Closed labels give a sensor first.
            // Null means no entity for the feature.
            Assert.Equal(expected, SOLNOTECHomeSeer.kindOf(f, F("'ref':'9','name':'" + rootName + "'")));
        }

        // 2 ------------------------------------------------------------------
        [Fact]
        public void CreateGroupsFeaturesAndNamesTheEntities()
        {
            HomeSeerFeature root = Root();
            HomeSeerFeature light = F("'ref':'11','name':'Light'", "1=255:On,2=0:Off");
            HomeSeerFeature door = F("'ref':'12','name':'Door'", "18=1:Lock,19=0:Unlock");
            HomeSeerFeature motion = F("'ref':'13','name':'Motion'", "24=255:Motion,25=0:No Motion");

            // A root with a single feature gives one device named after the root alone. Here an
            // On/Off light becomes a HomeSeerRelay named "Hall".
            IHomeSeerDevice lone = Assert.Single(owner.create(root, new List<HomeSeerFeature> { light }));
            Assert.IsType<HomeSeerRelay>(lone);
            Assert.Equal("Hall", lone.Device.Name);
            // With two features, each device is named root::feature, in feature order.
            Assert.Equal(new[] { "Hall::Light", "Hall::Door" }, owner.create(root, new List<HomeSeerFeature> { light, door }).Select(d => d.Device.Name));

            // With this typed mode feature, the root becomes one HomeSeerThermostat that also
            // takes the light, as the count of 2 below shows.
            HomeSeerFeature mode = F("'ref':'14','name':'Mode','device_type':{'api':16,'type':1}", "14=0:Off,15=1:Heat");
            IHomeSeerDevice thermostat = Assert.Single(owner.create(root, new List<HomeSeerFeature> { light, mode }));
            Assert.IsType<HomeSeerThermostat>(thermostat);
            Assert.Equal(2, thermostat.Features.Count(f => f == light || f == mode));
            // A Play control likewise makes the whole root one media player, which absorbs the
            // light.
            HomeSeerFeature player = F("'ref':'15','name':'Player'", "5=1:Play");
            Assert.IsType<HomeSeerMediaPlayer>(Assert.Single(owner.create(root, new List<HomeSeerFeature> { light, player })));

            // The panel takes the arming feature and the first other feature without 24-27.
            HomeSeerFeature arming = F("'ref':'16','name':'Arming','device_type':{'api':8,'type':10}", "0=1:Away Mode,0=0:Disarm");
            HomeSeerFeature alarm = F("'ref':'17','name':'Alarm','status':'Ready'");
            // The panel consumes the arming and alarm features. The motion feature, whose controls
            // use 24-27, stays a separate sensor.
            List<IHomeSeerDevice> panel = owner.create(root, new List<HomeSeerFeature> { motion, arming, alarm });
            Assert.Equal(2, panel.Count);
            HomeSeerSecurity security = Assert.IsType<HomeSeerSecurity>(panel[0]);
            // A grouped device's ID is the root ref plus a suffix: root 10 gives "10:security".
            Assert.Equal("10:security", security.DeviceId);
            Assert.Same(arming, security.Main);
            Assert.Same(alarm, security.Alarm);
            // The root holds more than one feature, so the sensor gets the root::feature name.
            Assert.Equal("Hall::Motion", Assert.IsType<HomeSeerSensor>(panel[1]).Name);

            HomeSeerFeature temperature = F("'ref':'18','name':'Temperature','status':'21.5 °C','value':21.5");
            HomeSeerFeature humidity = F("'ref':'19','name':'Humidity','status':'45 %','value':45");
            // Temperature and humidity alone form one readings device named after the bare root.
            HomeSeerReadings readings = Assert.IsType<HomeSeerReadings>(Assert.Single(owner.create(root, new List<HomeSeerFeature> { temperature, humidity })));
            Assert.Equal("10:readings", readings.DeviceId);
            Assert.Equal("Hall", readings.Name);
            Assert.True(readings.hasTemperature && readings.hasHumidity);
            // Readings do not count as a second feature for naming. The light keeps "Hall", and
            // the readings device, listed second, becomes "Hall::Sensor".
            List<IHomeSeerDevice> mixed = owner.create(root, new List<HomeSeerFeature> { light, temperature });
            Assert.Equal(new[] { "Hall", "Hall::Sensor" }, mixed.Select(d => d.Device.Name));
            Assert.IsType<HomeSeerReadings>(mixed[1]);

            // A battery without a percent goes to the plain sensor; with one it is a reading.
            HomeSeerFeature battery = F("'ref':'20','name':'Battery','status':'80','value':80");
            // Battery "80" without a percent merges into the motion sensor. The result is one
            // device with batteryLevel 80 under the bare root name.
            HomeSeerSensor sensor = Assert.IsType<HomeSeerSensor>(Assert.Single(owner.create(root, new List<HomeSeerFeature> { motion, battery })));
            Assert.True(sensor.hasBatteryLevel);
            Assert.Equal(80, sensor.batteryLevel);
            Assert.Equal("Hall", sensor.Name);
            HomeSeerFeature percent = F("'ref':'21','name':'Battery','status':'80 %','value':80");
            // With "80 %" the battery becomes a reading: the sensor has no battery level, and a
            // separate "Hall::Sensor" readings device carries 80.
            List<IHomeSeerDevice> split = owner.create(root, new List<HomeSeerFeature> { motion, percent });
            Assert.False(Assert.IsType<HomeSeerSensor>(split[0]).hasBatteryLevel);
            HomeSeerReadings level = Assert.IsType<HomeSeerReadings>(split[1]);
            Assert.Equal("Hall::Sensor", level.Name);
            Assert.True(level.hasBatteryLevel);
            Assert.Equal(80, level.batteryLevel);
        }

        // 3 ------------------------------------------------------------------
        [Theory]
        [InlineData(256, 1, 0, "Meter", "", "", "power")]
        [InlineData(256, 2, 0, "Meter", "", "", "amperage")]
        [InlineData(256, 3, 0, "Meter", "", "", "voltage")]
        [InlineData(256, 4, 0, "Meter", "", "", "energy")]
        [InlineData(256, 1, 0, "Meter", "Motion", "", null)]          // a sensor kind refuses
        [InlineData(16, 2, 5, "Probe", "", "", "humidity")]
        [InlineData(16, 2, 1, "Probe", "", "", "temperature")]
        [InlineData(0, 0, 0, "Battery", "80 %", "", "battery")]
        [InlineData(0, 0, 0, "Battery", "80", "", null)]
        [InlineData(0, 0, 0, "CO2", "400 ppm", "", "co2")]
        [InlineData(0, 0, 0, "Humidity", "45 %", "", "humidity")]
        [InlineData(0, 0, 0, "Outside", "21.5°C", "", "temperature")]
        [InlineData(0, 0, 0, "Outside", "70 °F", "", "temperature")]
        [InlineData(0, 0, 0, "Light Level", "300", "", "lightlevel")]
        [InlineData(0, 0, 0, "Pressure", "1013 hPa", "", "pressure")]
        [InlineData(0, 0, 0, "Meter", "12.5 kWh", "", "energy")]
        [InlineData(0, 0, 0, "Meter", "60 W", "", "power")]
        [InlineData(0, 0, 0, "Meter", "230 V", "", "voltage")]
        [InlineData(0, 0, 0, "Meter", "1.2 A", "", "amperage")]
        [InlineData(0, 0, 0, "Meter", "60 W", "1=255:On", null)]      // controllable
        [InlineData(0, 0, 0, "Humidity", "High", "", null)]           // not numeric
        public void ReadingOfKeysAFeatureByApiOrStatus(int api, int type, int subtype, string name, string status, string controls, string expected)
        {
            // Doubled braces in the interpolated string are literal JSON braces. For example, the
            // first row gives device_type {'api':256,'type':1,'subtype':0}.
            HomeSeerFeature f = F($"'name':'{name}','status':'{status}','device_type':{{'api':{api},'type':{type},'subtype':{subtype}}}", controls);
            // By the rows, api 256 keys a reading by type and api 16 type 2 by subtype; otherwise
            // the name or the status unit decides. The result is null for a sensor word in the
            // status, a control such as "1=255:On", or a non-numeric status.
            Assert.Equal(expected, HomeSeerReadings.readingOf(f));
        }

        [Fact]
        public void ReadingsUpdateClampsHumidityAndBattery()
        {
            // The JSON number 21.5 must read the same under a culture with a decimal comma. The
            // original culture is restored in finally, so later tests are unaffected.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Assert.Equal(21.5, F("'value':21.5").Value); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            // Starts out of range: 104.2 % humidity must read as 100.
            HomeSeerFeature humidity = F("'ref':'11','name':'Humidity','status':'104.2 %','value':104.2");
            HomeSeerFeature battery = F("'ref':'12','name':'Battery','status':'120 %','value':120");
            HomeSeerReadings r = Assert.IsType<HomeSeerReadings>(Assert.Single(owner.create(Root(), new List<HomeSeerFeature> { humidity, battery })));
            Assert.Equal(100, r.humidity);
            // A battery of 120 reads as 0, while humidity above 100 reads as 100.
            Assert.Equal(0, r.batteryLevel);
            // Values are rounded to the nearest integer: 63.4 gives 63 and 87.6 gives 88.
            humidity.setValue(63.4); battery.setValue(87.6); r.update();
            Assert.Equal(63, r.humidity);
            Assert.Equal(88, r.batteryLevel);
            // Negative humidity reads as 0.
            Set(humidity, -2, r.update);
            Assert.Equal(0, r.humidity);
        }

        // 4 ------------------------------------------------------------------
        [Theory]
        [InlineData("Contact", "Closed", 255, "", false)]              // words before the value
        [InlineData("Contact", "Opened", 0, "", true)]
        [InlineData("Presence", "Home", 0, "", true)]
        [InlineData("Motion", "Motion Detected", 0, "", false)]        // no whole word: value decides
        [InlineData("Motion", "", 100, "1=255:On,2=0:Off", true)]      // off control wins over on control
        [InlineData("Motion", "", 100, "1=255:On", false)]
        [InlineData("Motion", "", 255, "1=255:On", true)]
        [InlineData("Motion", "", 5, "", true)]
        public void SensorStateReadsWordsThenControlsThenValue(string kind, string status, double value, string controls, bool expected)
        {
            // The kind is taken from HomeSeerSensor.Kinds by the name in its first element; First
            // throws if no kind has that name. In the "off control wins" row, value 100 is not the
            // Off value 0, so the sensor is on. With only "1=255:On", 100 is not 255, so it is
            // off.
            HomeSeerFeature f = F($"'status':'{status}','value':{value}", controls);
            Assert.Equal(expected, HomeSeerSensor.stateOf(f, HomeSeerSensor.Kinds.First(k => (string)k[0] == kind)));
        }

        // 5 ------------------------------------------------------------------
        [Fact]
        public void SecurityReadsArmingAndAlarmWords()
        {
            // All three controls use 0 and differ by value: 1, 2 and 0.
            HomeSeerFeature arming = F("'ref':'11','name':'Arming','status':'Armed Stay','device_type':{'api':8,'type':10}", "0=1:Away Mode,0=2:Stay Mode,0=0:Disarm");
            HomeSeerFeature alarm = F("'ref':'12','name':'Alarm','status':'Ready'");
            HomeSeerSecurity panel = owner.create(Root(), new List<HomeSeerFeature> { arming, alarm }).OfType<HomeSeerSecurity>().Single();
            SOLNOTECSecuritySystemDevice.SecuritySystem s = panel.Capabilities.securitySystem;
            // "Armed Stay" is already read at creation, before any update.
            Assert.Equal(SOLNOTECSecuritySystemArmingMode.Stay, s.armingMode);

            // Say replaces the status as a re-read would, and update re-evaluates it. "Armed
            // Custom Night" gives Custom, with "Custom" dropped from the name.
            Say(arming, "Armed Custom Night"); panel.update();
            Assert.Equal(SOLNOTECSecuritySystemArmingMode.Custom, s.armingMode);
            Assert.Equal("Armed Night", s.customArmingMode);
            // The rows run in order, each starting from the previous mode. "Ready" is no arming
            // word, so it keeps the Away left by "Armed". The custom name is reset to "" on each
            // row.
            foreach (var (status, mode) in new[] {
                ("Armed Away", SOLNOTECSecuritySystemArmingMode.Away), ("Home", SOLNOTECSecuritySystemArmingMode.Stay),
                ("Armed", SOLNOTECSecuritySystemArmingMode.Away), ("Ready", SOLNOTECSecuritySystemArmingMode.Away) /* unmapped keeps */,
                ("Disarmed", SOLNOTECSecuritySystemArmingMode.Disarmed) })
            {
                Say(arming, status); panel.update();
                // The status rides in the tuple, so a failure shows which row broke.
                Assert.Equal((status, mode), (status, s.armingMode));
                Assert.Equal("", s.customArmingMode);
            }

            // "With Delay" in the arming status sets the exit-delay flag.
            Say(arming, "Armed Away With Delay"); panel.update();
            Assert.True(s.isExitDelayActive);

            // "Fire Burglar" counts as fire only and "Alarm Restore" clears every flag. "Entry
            // Delay Alarm" sets only the entry delay, not isAlarmActive.
            foreach (var (status, fire, burglar, any, entry) in new[] {
                ("Fire Alarm", true, false, true, false), ("Burglar Alarm", false, true, true, false),
                ("Fire Burglar", true, false, true, false), ("Alarm Restore", false, false, false, false),
                ("Entry Delay Alarm", false, false, false, true) })
            {
                Say(alarm, status); panel.update();
                Assert.Equal((status, fire, burglar, any, entry), (status, s.isFireAlarmActive, s.isBurglarAlarmActive, s.isAlarmActive, s.isEntryDelayActive));
            }

            // isArming: "away" / "stay" followed by a space or the end; api 8 type 10 needs one, others both.
            const string panelType = "'device_type':{'api':8,'type':10}";
            Assert.True(HomeSeerSecurity.isArming(F(panelType, "0:Away Mode")));
            Assert.True(HomeSeerSecurity.isArming(F(panelType, "0:Armed Away")));
            // "Unaway" is refused although "away" ends it, so the word must also stand at the
            // start of a word.
            Assert.False(HomeSeerSecurity.isArming(F(panelType, "0:Unaway")));
            // Without this device type, a single arming label is not enough; both away and stay
            // are needed.
            Assert.False(HomeSeerSecurity.isArming(F("", "0:Away Mode")));
            Assert.True(HomeSeerSecurity.isArming(F("", "0:Away Mode,0:Stay Mode")));
        }

        // 6 ------------------------------------------------------------------
        [Fact]
        public void FanMapsValuesToSpeeds()
        {
            // A narrow range (start raised to 1) gives one speed per value.
            HomeSeerFeature narrow = F("'value':0", "23@0-4");
            HomeSeerFan few = new HomeSeerFan(owner, narrow, "Fan");
            // Range 0-4 is raised to 1-4, giving four speeds at one value each.
            Assert.Equal(4, few.speed.max);
            for (int v = 1; v <= 4; v++) { Set(narrow, v, few.update); Assert.Equal(v, few.speed.value); }

            HomeSeerFeature wide = F("'value':0", "23@1-99");
            HomeSeerFan fan = new HomeSeerFan(owner, wide, "Fan");
            // Range 1-99 gives three speeds. By the rows, 33 and 49.5 map to 1, 50 to 2 and 99 to
            // 3.
            Assert.Equal(3, fan.speed.max);
            // The rows run in order. 99.5 is above the range, so it keeps speed 2 from the row
            // before, and the fan stays on.
            foreach (var (value, speed) in new[] { (33.0, 1), (99, 3), (49.5, 1), (50, 2), (99.5, 2) /* above 99 keeps */ })
            {
                Set(wide, value, fan.update);
                Assert.Equal((value, (double)speed), (value, fan.speed.value));
                Assert.True(fan.isOn);
            }
            // Value 0 turns the fan off: speed 0, and the state reads as opened.
            Set(wide, 0, fan.update);
            Assert.Equal(0, fan.speed.value);
            Assert.False(fan.isOn);
            Assert.Equal(SOLNOTECMoveState.opened, fan.state);
        }

        // 7 ------------------------------------------------------------------
        [Fact]
        public void LightTakesItsRangeAndIntensity()
        {
            // A range whose start equals its end (5-5) falls back to 1 to 99.
            HomeSeerLight flat = new HomeSeerLight(owner, F("", "3@5-5"), "Lamp");
            Assert.Equal((1.0, 99.0), (flat.RangeStart, flat.RangeEnd));

            // Range 0-50 is raised to 1-50, and value 25 gives I = 25 / 50 = 0.5.
            HomeSeerFeature f = F("'value':25", "3@0-50");
            HomeSeerLight light = new HomeSeerLight(owner, f, "Lamp");
            Assert.Equal((1.0, 50.0), (light.RangeStart, light.RangeEnd));
            Assert.Equal(0.5, light.I, 6);
            // 255 is not read as a level; the previous intensity 0.5 stays.
            Set(f, 255, light.update);
            Assert.Equal(0.5, light.I, 6);
            // 0 turns the light off with I = 0.
            Set(f, 0, light.update);
            Assert.Equal(0, light.I);
            Assert.False(light.isOn);
            // 255 after an off restores 0.5, so the last non-zero level survives the off state.
            Set(f, 255, light.update);
            Assert.Equal(0.5, light.I, 6);
            // 50, the end of the range, is full intensity.
            Set(f, 50, light.update);
            Assert.Equal(1, light.I, 6);
        }
    }
}
