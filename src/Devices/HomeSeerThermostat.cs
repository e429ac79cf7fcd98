/*
 * Presents a set of HomeSeerFeature objects as one HVAC device. The constructor picks out the
 * mode, set-point, fan, temperature and humidity features by their Type. It then works out the
 * set-point ranges, builds the mode tables and takes a first reading. update() copies the current
 * feature values into the inherited state, and the send and set methods turn labels or
 * temperatures back into feature values for Owner.command. Mode and fan labels are kept twice: as
 * display strings in the inherited dictionaries, and as raw values in mModes and mFanModes, which
 * both reading and commanding use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HomeSeerThermostat : CPLLCHVACDevice, IHomeSeerDevice
    {
        private SOLNOTECHomeSeer mOwner;
        private HomeSeerFeature mMain;
        private List<HomeSeerFeature> mFeatures;

        /// <summary>
        /// Maps each label to its raw feature value and is filled once by findModes. These are the
        /// only labels sendModeCommand accepts, and the table findMode uses to name the current
        /// mode.
        /// </summary>
        private readonly Dictionary<string, double> mModes = new Dictionary<string, double>();
        private readonly Dictionary<string, double> mFanModes = new Dictionary<string, double>();
        private readonly HomeSeerFeature mMode;
        private readonly HomeSeerFeature mHeat;
        private readonly HomeSeerFeature mCool;
        private readonly HomeSeerFeature mFanMode;
        private readonly HomeSeerFeature mTemp;
        private readonly HomeSeerFeature mHumidity;

        public HomeSeerThermostat(SOLNOTECHomeSeer owner, HomeSeerFeature root, List<HomeSeerFeature> features, string name)
        {
            Owner = owner;
            Main = root;
            // Copies the list so that adding root leaves the caller's list unchanged; root is
            // added only when missing, so it appears once.
            Features = new List<HomeSeerFeature>(features);
            if (!Features.Contains(root))
            {
                Features.Add(root);
            }
            HomeSeerDevice.establish(this, owner, root, name);
            Model = root.Type == string.Empty ? "Thermostat" : root.Type;

            // These lookups scan the caller's list rather than Features, so root is matched only
            // if the caller included it. The first feature of each Type wins, and a missing one
            // stays null, which later methods treat as not supported.
            mMode = features.FirstOrDefault(f => f.Type == GenericDevices.kUOMMode);
            mHeat = features.FirstOrDefault(f => f.Type == GenericDevices.kUOMHeat);
            mCool = features.FirstOrDefault(f => f.Type == GenericDevices.kUOMCool);
            mFanMode = features.FirstOrDefault(f => f.Type == GenericDevices.kUOMFanMode);
            mTemp = features.FirstOrDefault(f => f.Type == GenericDevices.kUOMTemp);
            mHumidity = features.FirstOrDefault(f => f.Type == GenericDevices.kUOMHumidity);

            isCentigrade = owner.isCentigrade;
            useSingleSetPoint = false;
            hasThermostat = true;
            hasSync = false;
            // Defaults are 7–35 with 0.5 steps in Celsius and 45–95 with whole steps in
            // Fahrenheit; the auto range always uses them.
            var defaultMin = isCentigrade ? 7 : 45;
            var defaultMax = isCentigrade ? 35 : 95;
            var defaultStep = isCentigrade ? 0.5 : 1;
            heat = extractRange(mHeat, HomeSeerUse.HeatSetPoint, defaultMin, defaultMax, defaultStep);
            cool = extractRange(mCool, HomeSeerUse.CoolSetPoint, defaultMin, defaultMax, defaultStep);
            auto = new SOLNOTECRange { min = defaultMin, max = defaultMax, step = defaultStep };
            // findModes must run before update, because update reads mModes and mFanModes to name
            // the current mode.
            findModes();
            update();

            isInitialized = true;
        }
        public string DeviceId => ID;
        public SOLNOTECHomeSeer Owner { get => mOwner; private set => mOwner = value; }
        public HomeSeerFeature Main { get => mMain; private set => mMain = value; }
        public List<HomeSeerFeature> Features { get => mFeatures; private set => mFeatures = value; }
        public SOLNOTECBaseDevice Device => this;
        public override string ToString()
        {
            return $"{ID}: {Name}, {currentMode}, temp= {currentTemp}, heat= {heat.value}, cool= {cool.value}, {currentFanMode}, isAvailable= {isAvailable}";
        }
        /// <summary>
        /// Uses the feature's own range only if it is a range, increasing, and no more than 20
        /// degrees outside the defaults; the step is always the default. In Fahrenheit, 40–90
        /// passes (40 ≥ 25 and 90 ≤ 115), while a Celsius system given 45–95 falls back to 7–35
        /// because 95 &gt; 55. A null feature or a missing control also gives the defaults.
        /// </summary>
        static private SOLNOTECRange extractRange(HomeSeerFeature feature, int use, double defaultMin, double defaultMax, double defaultStep)
        {
            var control = feature?.control(use);
            if (control != null && control.isRange && control.RangeEnd > control.RangeStart
                && control.RangeStart >= defaultMin - 20 && control.RangeEnd <= defaultMax + 20)
            {
                defaultMin = control.RangeStart;
                defaultMax = control.RangeEnd;
            }
            return new SOLNOTECRange { min = defaultMin, max = defaultMax, step = defaultStep };
        }
        private void findModes()
        {
            onConsole?.Invoke($"HomeSeerThermostat.findModes() ID= {ID}");
            modes = new Dictionary<string, string>();
            if (mMode != null)
            {
                // Keeps controls whose Use lies between ModeOff and ModeAuto. The four known uses
                // get the shared generic labels, and any other use in that span keeps its own
                // control label.
                foreach (var item in mMode.Controls.Where(f => f.Use >= HomeSeerUse.ModeOff && f.Use <= HomeSeerUse.ModeAuto))
                {
                    string label;
                    switch (item.Use)
                    {
                        case HomeSeerUse.ModeOff:
                            label = GenericDevices.kOff;
                            break;
                        case HomeSeerUse.ModeHeat:
                            label = GenericDevices.kHeat;
                            break;
                        case HomeSeerUse.ModeCool:
                            label = GenericDevices.kCool;
                            break;
                        case HomeSeerUse.ModeAuto:
                            label = GenericDevices.kAuto;
                            break;
                        default:
                            label = item.Label;
                            break;
                    }
                    // Empty labels are dropped and the first control for a label wins, so a
                    // duplicate never overwrites an earlier value.
                    if (label == string.Empty || modes.ContainsKey(label))
                    {
                        continue;
                    }
                    modes[label] = HomeSeerDevice.number(item.Value);
                    mModes[label] = item.Value;
                }
            }
            fanModes = new Dictionary<string, string>();
            if (mFanMode != null)
            {
                // Only the FanAuto and FanOn controls become fan modes, named by their own labels,
                // with duplicates skipped.
                foreach (var item in mFanMode.Controls.Where(f => f.Use == HomeSeerUse.FanAuto || f.Use == HomeSeerUse.FanOn))
                {
                    if (fanModes.ContainsKey(item.Label))
                    {
                        continue;
                    }
                    fanModes[item.Label] = HomeSeerDevice.number(item.Value);
                    mFanModes[item.Label] = item.Value;
                }
            }
        }
        /// <summary>
        /// Compares values through HomeSeerDevice.number, so two values match when they format the
        /// same. When nothing matches, FirstOrDefault yields a pair with a null Key, and the
        /// feature's own Status text is returned instead; a null feature gives an empty string.
        /// </summary>
        static private string findMode(Dictionary<string, double> modes, HomeSeerFeature status)
        {
            if (status == null)
            {
                return string.Empty;
            }
            var item = modes
                .FirstOrDefault(entry => HomeSeerDevice.number(entry.Value) == HomeSeerDevice.number(status.Value));
            return item.Key ?? status.Status;
        }

        public void update()
        {
            onConsole?.Invoke($"HomeSeerThermostat.update() ID= {ID}");
            try
            {
                HomeSeerDevice.available(this, Owner);
                currentMode = findMode(mModes, mMode);
                // Any mode other than the off label counts as on, including the empty string when
                // there is no mode feature.
                isOn = currentMode != GenericDevices.kOff;
                currentFanMode = findMode(mFanModes, mFanMode);
                hasCurrentTemp = mTemp != null;
                if (mTemp != null)
                {
                    currentTemp = mTemp.Value;
                }
                hasHumidity = mHumidity != null;
                if (mHumidity != null)
                {
                    humidity = mHumidity.Value;
                }
                if (mHeat != null)
                {
                    heat.value = mHeat.Value;
                }
                if (mCool != null)
                {
                    cool.value = mCool.Value;
                }
                if (mHeat != null && mCool != null)
                {
                    // Auto is the midpoint of the two set points, rounded to one decimal: heat 68
                    // and cool 75 give 71.5.
                    auto.value = Math.Round((mHeat.Value + mCool.Value) / 2, 1);
                }
            }
            catch (Exception x)
            {
                // Errors are reported rather than rethrown, so fields set before the failure keep
                // their new values.
                onException?.Invoke($"HomeSeerThermostat.update() ID= {ID}", x);
            }
        }
        public override void sendModeCommand(string mode)
        {
            onConsole?.Invoke($"HomeSeerThermostat.sendModeCommand() ID= {ID}, mode= '{mode}'");
            if (mMode == null)
            {
                return;
            }
            // A null or unknown label finds no entry and nothing is sent.
            if (mModes.TryGetValue(mode ?? string.Empty, out var code))
            {
                Owner.command(this, mMode, code);
            }
        }

        public override void sendFanCommand(string command)
        {
            onConsole?.Invoke($"HomeSeerThermostat.sendFanCommand() ID= {ID}, command= '{command}'");
            if (mFanMode == null)
            {
                return;
            }
            if (mFanModes.TryGetValue(command ?? string.Empty, out var code))
            {
                Owner.command(this, mFanMode, code);
            }
        }
        public override void setHeatTemp(double temp)
        {
            onConsole?.Invoke($"HomeSeerThermostat.setHeatTemp() ID= {ID}, temp= {temp}");
            if (mHeat == null)
            {
                return;
            }
            // Clamps into the heat range before storing and sending: with a 7–35 range, 40 becomes
            // 35. heat.value is set before Owner.command, so it shows the request until a new
            // reading replaces it.
            temp = Math.Min(heat.max, Math.Max(heat.min, temp));
            heat.value = temp;
            Owner.command(this, mHeat, temp);
        }
        public override void setCoolTemp(double temp)
        {
            onConsole?.Invoke($"HomeSeerThermostat.setCoolTemp() ID= {ID}, temp= {temp}");
            if (mCool == null)
            {
                return;
            }
            temp = Math.Min(cool.max, Math.Max(cool.min, temp));
            cool.value = temp;
            Owner.command(this, mCool, temp);
        }
        public override void setAutoTemp(double temp)
        {
            onConsole?.Invoke($"HomeSeerThermostat.setAutoTemp() ID= {ID}, temp= {temp}");
            // diff is half the current gap between cool and heat, but never less than one step:
            // heat 20, cool 24 and step 0.5 give max(4, 1) / 2 = 2.
            var diff = Math.Max(cool.value - heat.value, auto.step * 2) / 2;
            // Keeps both derived set points inside their ranges: with heat.min 7, cool.max 35 and
            // diff 2, temp is held to 9–33, so 22 sends heat 20 and cool 24.
            temp = Math.Min(cool.max - diff, Math.Max(heat.min + diff, temp));
            // auto.value is stored even when a set-point feature is missing, because setHeatTemp
            // and setCoolTemp then return without sending.
            auto.value = temp;
            setHeatTemp(temp - diff);
            setCoolTemp(temp + diff);
        }
    }
}
