/*
 * Exposes a server event as a button device that runs the event when pressed. Its only state is
 * availability, taken from the owner's online flag.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The event feature is kept as Main, and Features stays empty, since an event has no features
    /// of its own.
    /// </summary>
    public class HomeSeerEvent : SOLNOTECButtonDevice, IHomeSeerDevice
    {
        #region Fields

        private SOLNOTECHomeSeer _owner;
        private HomeSeerFeature _event = null;
        private List<HomeSeerFeature> _features = new List<HomeSeerFeature>();

        #endregion

        #region Constructors

        public HomeSeerEvent(SOLNOTECHomeSeer owner, HomeSeerFeature e)
        {
            Owner = owner;
            Main = e;

            // The name is the group and the event name joined, or the name alone when the event
            // has no group.
            HomeSeerDevice.establish(this, owner, e, e.Location == string.Empty ? e.Name : e.Location + " - " + e.Name);
            Model = "HomeSeer event";
            // update runs before isInitialized is set, so availability is in place when the device
            // is first marked ready.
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
        public HomeSeerFeature Main { get { return _event; } private set { _event = value; } }

        /// <inheritdoc />
        public List<HomeSeerFeature> Features { get { return _features; } private set { _features = value; } }

        /// <inheritdoc />
        public SOLNOTECBaseDevice Device { get { return this; } }

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return $"HomeSeerEvent(id {ID}, name \"{Name}\", isAvailable {isAvailable})";
        }

        /// <inheritdoc />
        public void update()
        {
            onConsole?.Invoke("HomeSeerEvent update() " + ID);
            HomeSeerDevice.available(this, Owner);
        }

        /// <summary>Firing an event is its press.</summary>
        public override void setPress()
        {
            onConsole?.Invoke("HomeSeerEvent setPress() " + ID);
            // The owner does the sending, and the button keeps no pressed state.
            Owner.runEvent(this);
        }
    }
}
