/*
 * The paired extensions of each device kind the platform creates. CPLLCSDKPairedDevice holds the
 * device; each kind offers its actions in its constructor and shows its state in show, which
 * Update runs after the shared entries. The host runs an action with a text value: numbers are
 * invariant, a level or position is 0 to 100.
 */
using System;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Keeps the device typed as T over the base's untyped Device, and splits each update: Update
    /// first writes the shared "available" entry, then the subclass's show writes its kind-specific
    /// entries.
    /// </summary>
    public abstract class CPLLCSDKPairedDevice<T> : CPLLCSDKPlatformExtension where T : SOLNOTECBaseDevice
    {
        /// <summary>
        /// The base constructor sets Id from the device's ID and copies the owner's current console
        /// and exception handlers.
        /// </summary>
        protected CPLLCSDKPairedDevice(CPLLCSDKPlatform owner, T device, bool testing, DeviceUxCategory category) : base(owner, device.ID)
        {
            Device = device;
            isTesting = testing;
            UxCategory = category;
        }

        /// <summary>
        /// The constructor and updateDevice store only a T into Device, so this cast holds.
        /// </summary>
        protected T device => (T)Device;

        public override void Link()
        {
            onConsole?.Invoke($"[{GetType().Name}|Link] {device.ID} {device.Name}");
            // Only the name is copied here; the state entries appear on the first Update.
            _name = device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"[{GetType().Name}|updateDevice] {device.ID}");
            // The cast throws InvalidCastException when a device of another kind is passed.
            Device = (T)device;
            _name = device.Name;
        }

        public override void Update()
        {
            // Entries that show does not write keep their earlier value, because show only sets
            // keys in the shared state.
            base.Update();
            show();
        }

        protected abstract void show();
    }

    public class CPLLCSDKPairedLight : CPLLCSDKPairedDevice<SOLNOTECLightDevice>
    {
        /// <summary>A light, or a relay as a light; the last argument is not used.</summary>
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice light, bool testing, object reserved) : base(owner, light, testing, DeviceUxCategory.Light)
        {
            // Each action runs with the host's text; on and off ignore it.
            offer("on", value => device.setOn());
            offer("off", value => device.setOff());
            // Only dimmable lights get a level action; "75" becomes 0.75 and "150" is clamped to
            // 1, while a non-number throws inside number, which Invoke catches and reports through
            // onException.
            if (light.isDimmable) { offer("level", value => { device.I = Math.Min(100, Math.Max(0, number(value))) / 100; device.setI(); }); }
        }

        /// <summary>A relay as a light takes the relay's state on each update.</summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // A relay shown as a light syncs from its relay and returns early, so Device and the
            // name stay as they were.
            if (this.device is SOLNOTECRelayAsLight light) { light.sync(); return; }
            base.updateDevice(device);
        }

        protected override void show()
        {
            show("on", device.isOn);
            show("level", Math.Round(device.I * 100));
        }
    }

    public class CPLLCSDKPairedLock : CPLLCSDKPairedDevice<SOLNOTECLockDevice>
    {
        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing) : base(owner, device, testing, DeviceUxCategory.Lock)
        {
            // this.device reads the property, because the constructor parameter with the same name
            // would otherwise be captured.
            offer("lock", value => this.device.setLock());
            offer("unlock", value => this.device.setUnlock());
        }

        protected override void show()
        {
            show("locked", device.isOn);
        }
    }

    public class CPLLCSDKPairedCover : CPLLCSDKPairedDevice<SOLNOTECCoverDevice>
    {
        /// <summary>
        /// Covers created through the public constructor are shades; the protected constructor lets
        /// subclasses pick another category with the same actions.
        /// </summary>
        public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice cover, bool testing) : this(owner, cover, testing, DeviceUxCategory.Shade)
        {
        }

        protected CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice cover, bool testing, DeviceUxCategory category) : base(owner, cover, testing, category)
        {
            offer("open", value => device.setOpen());
            offer("close", value => device.setClose());
            // Stop is offered only when the cover reports it can stop; otherwise Invoke("stop")
            // returns false.
            if (cover.hasStop) { offer("stop", value => device.setStop()); }
        }

        protected override void show()
        {
            show("state", device.state);
        }
    }

    /// <summary>A garage door.</summary>
    public class CPLLCSDKPairedEntry : CPLLCSDKPairedCover
    {
        /// <summary>
        /// Has the same actions and state as a cover and is only shown in the Entry category.
        /// </summary>
        public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice cover, bool testing) : base(owner, cover, testing, DeviceUxCategory.Entry)
        {
        }
    }

    /// <summary>A native shade, which also shows and takes its position when it has one.</summary>
    public class CPLLCSDKPairedShade : CPLLCSDKPairedCover
    {
        private readonly bool mPosition;

        /// <summary>
        /// A shade that is not native is shown in the Entry category, like a garage door.
        /// </summary>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECCoverDevice cover, bool testing, bool native, bool hasPosition) : base(owner, cover, testing, native ? DeviceUxCategory.Shade : DeviceUxCategory.Entry)
        {
            mPosition = hasPosition;
            // The position text is divided by 100 before it is sent, e.g. "40" is sent as 0.4.
            if (hasPosition) { offer("position", value => device.setPosition(number(value) / 100)); }
        }

        protected override void show()
        {
            base.show();
            // The position entry is written after the cover's state, and only when the position
            // action exists, e.g. 0.4 shows "40".
            if (mPosition) { show("position", Math.Round(device.position * 100)); }
        }
    }

    public class CPLLCSDKPairedFan : CPLLCSDKPairedDevice<SOLNOTECFanDevice>
    {
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice fan, bool testing) : base(owner, fan, testing, DeviceUxCategory.Fan)
        {
            offer("on", value => device.setClose());
            offer("off", value => device.setOpen());
            // The speed text is parsed as a double and truncated by the long cast, so "3.7" sets
            // speed 3.
            if (fan.hasSetSpeed) { offer("speed", value => device.setFanSpeed((long)number(value))); }
        }

        protected override void show()
        {
            show("on", device.isOn);
            show("speed", device.speed.value);
            // speeds carries the speed's maximum next to its current value.
            show("speeds", device.speed.max);
        }
    }

    public class CPLLCSDKPairedHVAC : CPLLCSDKPairedDevice<CPLLCHVACDevice>
    {
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice hvac, bool testing) : base(owner, hvac, testing, DeviceUxCategory.Thermostat)
        {
            // The mode and fan texts pass unchanged to the device; the three setpoints are parsed
            // as invariant numbers.
            offer("mode", value => device.sendModeCommand(value));
            offer("fan", value => device.sendFanCommand(value));
            offer("heat", value => device.setHeatTemp(number(value)));
            offer("cool", value => device.setCoolTemp(number(value)));
            offer("auto", value => device.setAutoTemp(number(value)));
        }

        protected override void show()
        {
            show("mode", device.currentMode);
            // The available choices are the dictionary keys joined with "|", e.g. keys "heat" and
            // "cool" give "heat|cool".
            show("modes", string.Join("|", device.modes.Keys));
            show("fan", device.currentFanMode);
            show("fanModes", string.Join("|", device.fanModes.Keys));
            show("scale", device.isCentigrade ? "C" : "F");
            show("heat", device.heat.value);
            show("cool", device.cool.value);
            show("auto", device.auto.value);
            // Current temperature and humidity appear only when the device has them, so an absent
            // key means unsupported rather than zero.
            if (device.hasCurrentTemp) { show("temperature", device.currentTemp); }
            if (device.hasHumidity) { show("humidity", device.humidity); }
        }
    }

    public class CPLLCSDKPairedMediaPlayer : CPLLCSDKPairedDevice<SOLNOTECMediaPlayerDevice>
    {
        public CPLLCSDKPairedMediaPlayer(CPLLCSDKPlatform owner, SOLNOTECMediaPlayerDevice player, bool testing) : base(owner, player, testing, DeviceUxCategory.MediaPlayer)
        {
            // Each transport action is offered only when the player has it, so Actions lists only
            // those.
            if (player.hasPlay) { offer("play", value => device.setPlay()); }
            if (player.hasPause) { offer("pause", value => device.setPause()); }
            if (player.hasStop) { offer("stop", value => device.setStop()); }
            if (player.hasNext) { offer("next", value => device.setNext()); }
            if (player.hasPrevious) { offer("previous", value => device.setPrevious()); }
        }

        protected override void show()
        {
            show("state", device.state);
            show("title", device.title);
            show("artist", device.show);
            show("album", device.album);
        }
    }

    public class CPLLCSDKPairedSecurity : CPLLCSDKPairedDevice<SOLNOTECSecuritySystemDevice>
    {
        public CPLLCSDKPairedSecurity(CPLLCSDKPlatform owner, SOLNOTECSecuritySystemDevice panel, Func<string, SOLNOTECDeviceModelConsts> models, Func<object, CPLLCSDKDevicePage> pages, bool testing) : base(owner, panel, testing, DeviceUxCategory.SecuritySystem)
        {
            var system = panel.Capabilities.securitySystem;
            // Adds one action per supported arming operation, named by the operation's lowercase
            // enum name; its text value is passed on as the code, and each closure captures its
            // own loop variable.
            foreach (SOLNOTECSecuritySystemArmingOperation operation in system.supportedArmingOperations)
            {
                offer(operation.ToString().ToLowerInvariant(), code => system.onSetArmingMode?.Invoke(operation, code));
            }
            // The custom action passes its text as the mode and an empty string as the second
            // argument.
            if (system.hasSetCustomArmingMode) { offer("custom", mode => system.onSetCustomArmingMode?.Invoke(mode, string.Empty)); }
            // The model and page entries are set once here; show never rewrites them, and they
            // stay in the state because later writes touch only other keys; the page lookup is
            // called with the platform, not the panel.
            show("model", models(panel.Model).Model);
            show("page", pages(owner).Title);
        }

        protected override void show()
        {
            var system = device.Capabilities.securitySystem;
            show("armingMode", system.armingMode);
            show("customMode", system.customArmingMode);
            show("customModes", string.Join("|", system.customArmingOperations));
            show("exitDelay", system.isExitDelayActive);
            show("entryDelay", system.isEntryDelayActive);
            show("fireAlarm", system.isFireAlarmActive);
            show("burglarAlarm", system.isBurglarAlarmActive);
            show("alarm", system.isAlarmActive);
        }
    }

    public class CPLLCSDKPairedSensor : CPLLCSDKPairedDevice<SOLNOTECSensorDevice>
    {
        /// <summary>
        /// The binary kind decides whether the sensor shows an on entry.
        /// </summary>
        private readonly SOLNOTECSensorKind mKind;

        /// <summary>A readings sensor of a binary kind, or none; the last seven arguments are not used.</summary>
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice sensor, bool testing, SOLNOTECSensorKind kind, object reserved1, object reserved2, object reserved3, object reserved4, object reserved5, object reserved6, object reserved7) : base(owner, sensor, testing, DeviceUxCategory.Sensor)
        {
            // Only the kind is kept; each show checks every reading again through the device's has
            // flags.
            mKind = kind;
        }

        protected override void show()
        {
            show("kind", mKind);
            // A sensor of kind none shows only readings and never an on entry.
            if (mKind != SOLNOTECSensorKind.none) { show("on", device.isOn); }
            // The scale is shown only alongside a temperature.
            if (device.hasTemperature) { show("temperature", device.temperature); show("scale", device.isCelsius ? "C" : "F"); }
            if (device.hasHumidity) { show("humidity", device.humidity); }
            if (device.hasLightLevel) { show("lightLevel", device.lightLevel); }
            // Pressure is shown as one text: the value, a space, then the units.
            if (device.hasPressure) { show("pressure", device.pressure + " " + device.pressureUnits); }
            // Carbon dioxide and each power-meter reading appear only when their own flag is set.
            if (device.airQuality.hasCarbonDioxide) { show("co2", device.airQuality.carbonDioxide); }
            if (device.powerMeter.hasPower) { show("power", device.powerMeter.power); }
            if (device.powerMeter.hasEnergy) { show("energy", device.powerMeter.energy); }
            if (device.powerMeter.hasVoltage) { show("voltage", device.powerMeter.voltage); }
            if (device.powerMeter.hasAmperage) { show("amperage", device.powerMeter.amperage); }
            if (device.hasBatteryLevel) { show("battery", device.batteryLevel); }
        }
    }

    /// <summary>A switch or, with isValve, a valve, which opens and closes instead.</summary>
    public class CPLLCSDKPairedSwitch : CPLLCSDKPairedDevice<SOLNOTECRelayDevice>
    {
        private readonly bool mValve;

        /// <summary>
        /// kind is shown once and defaults to "switch" when null; an outlet goes through the
        /// protected constructor and writes no kind entry.
        /// </summary>
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, bool testing, string kind, object reserved1, object reserved2, object reserved3, object reserved4, object reserved5, bool isValve) : this(owner, relay, testing, isValve, DeviceUxCategory.Switch)
        {
            show("kind", kind ?? "switch");
        }

        protected CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, bool testing, bool isValve, DeviceUxCategory category) : base(owner, relay, testing, category)
        {
            mValve = isValve;
            // A valve gets only open and close, and the return keeps on and off from being
            // offered.
            if (isValve)
            {
                offer("open", value => device.setOpen());
                offer("close", value => device.setClose());
                return;
            }
            offer("on", value => device.setOn());
            offer("off", value => device.setOff());
        }

        protected override void show()
        {
            // The valve flag chosen at construction decides between the state entry and the on
            // entry.
            if (mValve) { show("state", device.state); } else { show("on", device.isOn); }
        }
    }

    public class CPLLCSDKPairedOutlet : CPLLCSDKPairedSwitch
    {
        /// <summary>
        /// An outlet is always a plain switch with on and off, shown in the Outlet category.
        /// </summary>
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, bool testing) : base(owner, relay, testing, false, DeviceUxCategory.Outlet)
        {
        }
    }
}
