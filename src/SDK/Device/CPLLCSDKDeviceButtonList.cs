/*
 * Base of a list of buttons: it takes its underlying list from newList. No HomeSeer device is a
 * button list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>Who holds a button list, and how its covers are drawn.</summary>
    public interface ICPLLCOwner
    {
        string coverType { get; }
    }

    public abstract class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly ICPLLCOwner owner;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            _list = newList(item, number);
        }

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);
    }
}
