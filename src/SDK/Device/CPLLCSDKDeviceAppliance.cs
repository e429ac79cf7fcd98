/*
 * Handler of an appliance: what an appliance extension asks of it. No HomeSeer device is an
 * appliance, so nothing implements it here.
 */
using System;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDeviceAppliance
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public abstract void Link();
        public abstract bool alert(string name);
        public abstract void RetrieveAttributes();
        public abstract void establishActions();
        public abstract void establishEvents();
        public abstract void handleInitialization();
        public abstract void update();
        public abstract void updateUIInitialize();
        public abstract void updateUI();
    }
}
