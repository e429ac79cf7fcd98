using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HomeSeerLight : SOLNOTECLightDevice, IHomeSeerDevice
    {
        #region Fields

        private SOLNOTECHomeSeer _owner;
        private HomeSeerFeature _light = null;
        private List<HomeSeerFeature> _features = null;

        /* The fraction of the device values span the light was last on at. */
        private double _lastStep = 1;

        /* The range the devices values span. */
        private double _rangeStart = 1;
        /// <summary>
        /// Defaults of 1 to 99 apply unless the dim control gives a range whose end is above its
        /// start.
        /// </summary>
        private double _rangeEnd = 99;

        #endregion

        #region Constructors

        public HomeSeerLight(SOLNOTECHomeSeer owner, HomeSeerFeature feature, string name)
        {
            Owner = owner;
            Main = feature;
            Features = new List<HomeSeerFeature>() { feature };

            HomeSeerDevice.establish(this, owner, feature, name);

            /* A dimming light takes its range from its dim control. */
            HomeSeerControl dim = feature.control(HomeSeerUse.Dim);
            // Only a range with an end above its start replaces the defaults, and a start below 1
            // is raised to 1.
            if (dim != null && dim.isRange && dim.RangeEnd > dim.RangeStart)
            {
                RangeStart = Math.Max(1, dim.RangeStart);
                RangeEnd = dim.RangeEnd;
            }

            isDimmable = true;
            isCCT = false;
            isColor = false;
            hasIntRamp = false;
            Mode = SOLNOTECLightMode.cct;
            update();
            isInitialized = true;
        }

        #endregion

        #region Properties

        /// <inheritdoc />
        public string DeviceId { get { return ID; } }

        /// <inheritdoc />
        public SOLNOTECHomeSeer Owner { get { return _owner; } private set { _owner = value; } }

        /// <inheritdoc />
        public HomeSeerFeature Main { get { return _light; } private set { _light = value; } }

        /// <inheritdoc />
        public List<HomeSeerFeature> Features { get { return _features; } private set { _features = value; } }

        /// <inheritdoc />
        public SOLNOTECBaseDevice Device { get { return this; } }

        #region Range

        public double RangeStart { get { return _rangeStart; } private set { _rangeStart = value; } }
        public double RangeEnd { get { return _rangeEnd; } private set { _rangeEnd = value; } }

        #endregion

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return $"HomeSeerLight(id {ID}, name \"{Name}\", isOn {isOn}, I {I}, value {Main.Value}, range {RangeStart}-{RangeEnd}, isAvailable {isAvailable})";
        }

        /// <inheritdoc />
        public void update()
        {
            onConsole?.Invoke("HomeSeerLight update() " + ID);
            try
            {
                HomeSeerDevice.available(this, Owner);
                double value = Main.Value;

                isOn = value > 0;

                /* Where within the devices span the light is. */
                if (value > 0 && value <= RangeEnd)
                    _lastStep = Math.Min(1, value / RangeEnd);

                // A value inside the range sets the remembered fraction, e.g. 50 of 99 gives about
                // 0.505. A value above RangeEnd, such as 255, keeps the last fraction, and an off
                // light reports 0.
                I = isOn ? _lastStep : 0;
            }

            catch (Exception except)
            {
                onException?.Invoke("HomeSeerLight update() " + ID, except);
            }
        }

        /// <inheritdoc />
        public override void setOn()
        {
            onConsole?.Invoke("HomeSeerLight setOn() " + ID);
            HomeSeerControl on = Main.control(HomeSeerUse.On) ?? Main.control(HomeSeerUse.OnAlternate);
            // On sends the value of use 1, else use 4, else the full range end.
            Owner.command(this, Main, on != null ? on.Value : RangeEnd);
        }

        /// <inheritdoc />
        public override void setOff()
        {
            onConsole?.Invoke("HomeSeerLight setOff() " + ID);
            HomeSeerControl off = Main.control(HomeSeerUse.Off);
            Owner.command(this, Main, off != null ? off.Value : 0);
        }

        /// <inheritdoc />
        public override void setI()
        {
            onConsole?.Invoke($"HomeSeerLight setI() {ID} {I}");
            // A zero or negative intensity becomes an off command.
            if (I <= 0)
            {
                setOff();
                return;
            }

            /* The level within the devices own range. */
            double value = Math.Min(RangeEnd, Math.Max(RangeStart, Math.Round(I * RangeEnd)));
            Owner.command(this, Main, value);
        }
    }
}
