/*
 * A list of buttons shown to the host; the interlocked list keeps one choice current at a time.
 */
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public abstract class CPLLCSDKExtensionUIButtonList
    {
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKDeviceButtonList owner, string coverType, int size, string item, int number)
        {
            Current = item;
        }

        public string Current { get; private set; }

        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
