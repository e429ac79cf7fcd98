/*
 * Contract for a driver device: identifier, owning SOLNOTECHomeSeer, main feature, feature list,
 * underlying base device, and an update call.
 */
using SOLNOTEC.BaseClass;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public interface IHomeSeerDevice
    {
        string DeviceId { get; }
        SOLNOTECHomeSeer Owner { get; }
        HomeSeerFeature Main { get; }
        List<HomeSeerFeature> Features { get; }
        SOLNOTECBaseDevice Device { get; }
        void update();
    }
}
