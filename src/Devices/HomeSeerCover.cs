/*
 * Presents a server feature as a shade or a garage door. The constructor decides from the controls
 * whether a position and a stop exist, and update derives the move state, position and isOn from
 * the status text and the value. The set methods pick a control by label or use code and send its
 * value through the owner. Garage doors and features without a usable dim range only know open and
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HomeSeerCover : SOLNOTECCoverDevice, IHomeSeerDevice
    {
        #region Fields

        private SOLNOTECHomeSeer _owner;
        private HomeSeerFeature _cover = null;
        private List<HomeSeerFeature> _features = null;

        #endregion

        #region Constructors

        public HomeSeerCover(SOLNOTECHomeSeer owner, HomeSeerFeature feature, string name, bool garage)
        {
            Owner = owner;
            Main = feature;
            Features = new List<HomeSeerFeature>() { feature };

            HomeSeerDevice.establish(this, owner, feature, name);
            Category = garage ? SOLNOTECCoverCat.garagedoor : SOLNOTECCoverCat.shade;

            /* A garage door, or a cover with no dim range, has no measured
               position. */
            HomeSeerControl range = feature.control(HomeSeerUse.Dim);
            // Position needs a dim control (use 3) whose range end is above its start, and it
            // never applies to a garage door.
            hasPosition = !garage && range != null && range.isRange && range.RangeEnd > range.RangeStart;
            // Main is set above, so the label lookup can already read its controls; any control
            // labelled with stop enables setStop.
            hasStop = control("stop", null) != null;
            hasTilt = false;
            hasTransition = true;
            positionScale.deviceMin = 0;
            // Device positions run from 0 to the dim range end. Without a position, the scale is 0
            // to 100 and is never used for sending or reading.
            positionScale.deviceMax = hasPosition ? range.RangeEnd : 100;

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
        public HomeSeerFeature Main { get { return _cover; } private set { _cover = value; } }

        /// <inheritdoc />
        public List<HomeSeerFeature> Features { get { return _features; } private set { _features = value; } }

        /// <inheritdoc />
        public SOLNOTECBaseDevice Device { get { return this; } }

        #endregion

        private bool isGarage()
        {
            return Category == SOLNOTECCoverCat.garagedoor;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"HomeSeerCover(id {ID}, name \"{Name}\", category {Category}, state {state}, position {position}, value {Main.Value}, status \"{Main.Status}\", isAvailable {isAvailable})";
        }

        /// <summary>A control of the cover, matched by label or by the fallback label.</summary>
        private HomeSeerControl control(string label, string fallback)
        {
            // The first control whose label holds either word wins, so the order of Controls
            // decides between several matches.
            return Main.Controls.FirstOrDefault(x => x.label(label) || (fallback != null && x.label(fallback)));
        }

        /// <inheritdoc />
        public void update()
        {
            onConsole?.Invoke("HomeSeerCover update() " + ID);
            try
            {
                HomeSeerDevice.available(this, Owner);

                /* The state from the status text when the device words its own,
                   by the off controls value otherwise. */
                string status = (Main.Status ?? string.Empty).ToLowerInvariant();
                HomeSeerControl off = Main.control(HomeSeerUse.Off);
                // Opening and closing are tested before open and closed, because "opening" also
                // contains "open". With none of these words, a value equal to the off control's
                // value, or to 0, means closed.
                if (status.Contains("opening"))
                    state = SOLNOTECMoveState.opening;
                else if (status.Contains("closing"))
                    state = SOLNOTECMoveState.closing;
                else if (status.Contains("open"))
                    state = SOLNOTECMoveState.opened;
                else if (status.Contains("closed"))
                    state = SOLNOTECMoveState.closed;
                else
                    state = Main.Value == (off != null ? off.Value : 0) ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;

                /* A position only a measured range reports. */
                if (hasPosition && Main.Value <= positionScale.deviceMax)
                    position = positionScale.fromDevice(Main.Value);
                else if (state == SOLNOTECMoveState.opened)
                    position = 1;
                else if (state == SOLNOTECMoveState.closed)
                    position = 0;

                // A measured value above deviceMax falls back to the state, and a moving cover
                // with no measured position keeps its last position. isOn counts a closed or
                // closing cover as on.
                isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
            }

            catch (Exception except)
            {
                onException?.Invoke("HomeSeerCover update() " + ID, except);
            }
        }

        /// <inheritdoc />
        public override void setOpen()
        {
            onConsole?.Invoke("HomeSeerCover setOpen() " + ID);
            // An open or opening label, else use 1, gives the open value. Without either, only a
            // positioned cover is sent to its range end, and otherwise nothing is sent.
            HomeSeerControl open = control("open", "opening") ?? Main.control(HomeSeerUse.On);
            if (open != null) { Owner.command(this, Main, open.Value); return; }
            if (hasPosition) Owner.command(this, Main, positionScale.deviceMax);
        }

        /// <inheritdoc />
        public override void setClose()
        {
            onConsole?.Invoke("HomeSeerCover setClose() " + ID);
            HomeSeerControl close = control("closed", "closing") ?? Main.control(HomeSeerUse.Off);
            // Close always sends a value: that of a closed or closing label, else of use 2, else
            // 0.
            Owner.command(this, Main, close != null ? close.Value : 0);
        }

        /// <inheritdoc />
        public override void setStop()
        {
            onConsole?.Invoke($"HomeSeerCover setStop() {ID} hasStop {hasStop}");
            HomeSeerControl stop = control("stop", null);
            // Without a stop control the call does nothing, whatever hasStop says.
            if (stop != null)
                Owner.command(this, Main, stop.Value);
        }

        /// <inheritdoc />
        public override void setPosition(double value)
        {
            onConsole?.Invoke($"HomeSeerCover setPosition({value}) {ID} hasPosition {hasPosition}");
            /* A cover with no measured position goes to the nearest end. */
            if (!hasPosition)
            {
                // Halfway or more opens and anything less closes, e.g. 0.5 opens and 0.49 closes.
                if (value >= 0.5) setOpen();
                else setClose();
                return;
            }
            // The 0 to 1 position is converted by the scale set in the constructor.
            Owner.command(this, Main, positionScale.toDevice(value));
        }
    }
}
