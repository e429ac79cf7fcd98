/*
 * Gives every HomeSeer device the same identity, availability and number formatting. establish
 * copies the main feature's ref, the owner's address and a model into the device, available
 * mirrors the owner's online flag, and number renders a double in the invariant culture.
 */
using System.Globalization;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>Shared device-construction conventions of the HomeSeer devices.</summary>
    public static class HomeSeerDevice
    {
        /// <summary>How a feature can be used.</summary>
        public enum Access { ReadWrite, Read }

        /// <summary>Establish the identity the collections index by.</summary>
        public static void establish(SOLNOTECBaseDevice device, SOLNOTECHomeSeer owner, HomeSeerFeature main, string name)
        {
            device.ID = main.Ref;
            device.Name = name;
            device.Address = owner.Address;
            device.Manufacturer = "HomeSeer";
            // An empty type string gives the generic model text.
            device.Model = main.Type == string.Empty ? "HomeSeer device" : main.Type;
            device.hasPolling = false;
        }

        /// <summary>The value is the devices online status.</summary>
        public static void available(SOLNOTECBaseDevice device, SOLNOTECHomeSeer owner)
        {
            device.isAvailable = owner.isOnline;
        }

        /// <summary>A value formatted invariant.</summary>
        public static string number(double v)
        {
            return v.ToString("0.############", CultureInfo.InvariantCulture);
        }
    }
}
