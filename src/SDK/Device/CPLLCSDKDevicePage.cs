/*
 * The page the host shows for a device of the platform, titled by the platform and device names.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDevicePage
    {
        public CPLLCSDKDevicePage(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device)
        {
            Title = owner._module + " - " + device.Name;
        }

        public string Title { get; }
    }
}
