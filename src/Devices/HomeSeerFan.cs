/*
 * Presents a server feature as a fan with a small number of speeds. The constructor builds a list
 * of device values, one per speed, and update maps the feature's value back to the nearest speed.
 * The set methods send a step value, the on control's value or the off control's value through the
 * owner. In the move state, on means closed and off means opened, matching setClose and setOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HomeSeerFan : SOLNOTECFanDevice, IHomeSeerDevice
    {
        #region Fields

        private SOLNOTECHomeSeer _owner;
        private HomeSeerFeature _fan = null;
        private List<HomeSeerFeature> _features = null;

        /* Speed 1..wide steps maps each a whole number of device steps. */
        public const int cWideSteps = 3;
        /// <summary>
        /// Holds the device value of each speed, indexed by speed minus one. It is filled once in
        /// the constructor and is never empty, since both branches add at least one value.
        /// </summary>
        private readonly List<double> _steps = new List<double>();

        #endregion

        #region Constructors

        public HomeSeerFan(SOLNOTECHomeSeer owner, HomeSeerFeature feature, string name)
        {
            Owner = owner;
            Main = feature;
            Features = new List<HomeSeerFeature>() { feature };
            hasTransition = false;

            HomeSeerDevice.establish(this, owner, feature, name);

            /* The speed range from the feature when it has it. */
            HomeSeerControl speedControl = feature.control(HomeSeerUse.DimFan);
            // Without a range, the device span 1 to 99 is assumed, and a start below 1 is raised
            // to 1.
            double min = speedControl != null && speedControl.isRange ? Math.Max(1, speedControl.RangeStart) : 1;
            double max = speedControl != null && speedControl.isRange ? speedControl.RangeEnd : 99;

            /* Whole step counts of the device range are exact, anything wider
               a wide step count spread only over that range. */
            if (max >= min && max - min + 1 <= 6)
            {
                // A span of at most six values gives one speed per device value; for example, a
                // range of 1 to 4 gives speeds 1 to 4 sending 1, 2, 3 and 4.
                for (double value = min; value <= max; value++)
                    _steps.Add(value);
            }
            else
            {
                // A wider span gives three evenly spaced values, e.g. 1 to 99 gives 33, 66 and 99.
                // An end below the start also falls here, and Math.Max(max, 3) then yields 1, 2
                // and 3.
                for (int step = 1; step <= cWideSteps; step++)
                    _steps.Add(Math.Round(Math.Max(max, 3) * step / cWideSteps));
            }

            hasSetSpeed = true;
            speed = new SOLNOTECRange() { min = 1, max = Math.Max(1, _steps.Count), step = 1 };
            hasDirection = false;
            hasPresets = false;
            presets = new List<string>();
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
        public HomeSeerFeature Main { get { return _fan; } private set { _fan = value; } }

        /// <inheritdoc />
        public List<HomeSeerFeature> Features { get { return _features; } private set { _features = value; } }

        /// <inheritdoc />
        public SOLNOTECBaseDevice Device { get { return this; } }

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return $"HomeSeerFan(id {ID}, name \"{Name}\", isOn {isOn}, speed {speed.value}/{speed.max}, value {Main.Value}, isAvailable {isAvailable})";
        }

        /// <inheritdoc />
        public void update()
        {
            onConsole?.Invoke("HomeSeerFan update() " + ID);
            try
            {
                HomeSeerDevice.available(this, Owner);
                double value = Main.Value;

                isOn = value > 0;
                state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;

                if (!isOn)
                {
                    // An off fan reports speed 0 and skips the step search.
                    speed.value = 0;
                    return;
                }

                /* A speed of the wide range holds. */
                if (value > _steps.Last())
                    return;

                /* The nearest speed to the device value. */
                int best = 0;
                // A value above the last step leaves the previous speed in place. Otherwise the
                // closest step wins, with ties going to the lower speed; for example, a value of
                // 40 with steps 33, 66 and 99 gives speed 1.
                for (int index = 1; index < _steps.Count; index++)
                {
                    if (Math.Abs(_steps[index] - value) < Math.Abs(_steps[best] - value))
                        best = index;
                }
                speed.value = best + 1;
            }

            catch (Exception except)
            {
                onException?.Invoke("HomeSeerFan update() " + ID, except);
            }
        }

        /// <inheritdoc />
        public override void setClose()
        {
            onConsole?.Invoke("HomeSeerFan setClose() " + ID);
            HomeSeerControl on = Main.control(HomeSeerUse.On) ?? Main.control(HomeSeerUse.OnAlternate);
            // Use 1, or else use 4, supplies the on value; with neither, the top step is sent.
            Owner.command(this, Main, on != null ? on.Value : _steps.Last());
        }

        /// <inheritdoc />
        public override void setOpen()
        {
            onConsole?.Invoke("HomeSeerFan setOpen() " + ID);
            HomeSeerControl off = Main.control(HomeSeerUse.Off);
            Owner.command(this, Main, off != null ? off.Value : 0);
        }

        /// <inheritdoc />
        public override void setFanSpeed(long value)
        {
            onConsole?.Invoke($"HomeSeerFan setFanSpeed({value}) {ID}");
            if (value <= 0)
            {
                setOpen();
                return;
            }
            // Speeds above the step count are clamped to the top step, e.g. 5 with three steps
            // sends 99.
            Owner.command(this, Main, _steps[(int)Math.Min(value, _steps.Count) - 1]);
        }
    }
}
