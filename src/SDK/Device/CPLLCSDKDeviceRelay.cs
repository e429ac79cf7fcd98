/*
 * Handler of a relay read as a binary sensor: it shows the relay's state as its on or off text,
 * its battery level and availability, offers on and off when the relay can be switched, and
 * answers whether the relay is in the state an event names.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay
    {
        public const string cEventOn = "on";
        public const string cEventOff = "off";
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        private readonly CPLLCSDKPlatformExtension mOwner;
        private readonly SOLNOTECRelayDevice mRelay;
        private readonly string mTextOn;
        private readonly string mTextOff;
        private string[] mEvents = new string[0];

        public CPLLCSDKDeviceRelay(CPLLCSDKPlatformExtension owner, SOLNOTECRelayDevice relay, string textOn, string textOff)
        {
            mOwner = owner;
            mRelay = relay;
            mTextOn = string.IsNullOrEmpty(textOn) ? "On" : textOn;
            mTextOff = string.IsNullOrEmpty(textOff) ? "Off" : textOff;
        }

        public void Link()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceRelay|Link] {mRelay.ID} {mRelay.Name}");
        }

        /// <summary>Whether the relay is in the state the event names.</summary>
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceRelay|deviceEvent] {mRelay.ID} {name}");
            return Array.IndexOf(mEvents, name) >= 0 && (name == cEventOn) == mRelay.isOn;
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceRelay|RetrieveAttributes] {mRelay.ID}");
            mOwner.show("readOnly", mRelay.isReadOnly);
        }

        public void establishActions()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceRelay|establishActions] {mRelay.ID} readOnly={mRelay.isReadOnly}");
            if (mRelay.isReadOnly) { return; }
            mOwner.offer("on", value => mRelay.setOn());
            mOwner.offer("off", value => mRelay.setOff());
        }

        public void establishEvents()
        {
            mEvents = new[] { cEventOn, cEventOff };
        }

        public void handleInitialization()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceRelay|handleInitialization] {mRelay.ID} initialized={mRelay.isInitialized}");
            update();
        }

        public void update()
        {
            mOwner.show("available", mRelay.isAvailable);
            mOwner.show("state", mRelay.isOn ? mTextOn : mTextOff);
            if (mRelay.hasBatteryLevel) { mOwner.show("battery", mRelay.batteryLevel); }
        }

        public void updateUIInitialize()
        {
            mOwner.RaiseDefinitionChangedEvent();
        }

        public void updateUI()
        {
            mOwner.RaiseDefinitionChangedEvent();
        }
    }
}
