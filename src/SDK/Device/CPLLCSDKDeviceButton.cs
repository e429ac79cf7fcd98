/*
 * Handler of a button: it offers the press, which goes through its extension's Trigger, and
 * triggerEvent presses the device.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Ties one button device to its platform extension: the extension receives the attributes it
    /// shows and the press action it offers. Call establishProperties before RetrieveAttributes, or
    /// the label is shown as the empty string.
    /// </summary>
    public class CPLLCSDKDeviceButton
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        private readonly CPLLCSDKPlatformExtension mOwner;
        private readonly SOLNOTECButtonDevice mButton;
        private string mLabel = string.Empty;

        public CPLLCSDKDeviceButton(CPLLCSDKPlatformExtension owner, SOLNOTECButtonDevice button)
        {
            mOwner = owner;
            mButton = button;
        }

        /// <summary>The host applies the button's settings through apply.</summary>
        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            // Each call replaces the owner's configuration controller, so only the last apply
            // function is used.
            mOwner.ConfigurationController = new DelegateDataDrivenConfigurationController(mOwner.Settings, apply, null, null);
        }

        /// <summary>The label the button shows is its device's name.</summary>
        public void establishProperties()
        {
            // The name is copied once; a later rename shows only after establishProperties runs
            // again.
            mLabel = mButton.Name;
        }

        public void Link()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceButton|Link] {mButton.ID} {mButton.Name}");
        }

        public void triggerEvent()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceButton|triggerEvent] {mButton.ID}");
            // Presses the device directly, whereas the offered press goes through the owner's
            // Trigger with the user value.
            mButton.setPress();
        }

        public void RetrieveAttributes()
        {
            mOwner.show("label", mLabel);
            mOwner.show("available", mButton.isAvailable);
        }

        public void establishActions()
        {
            mOwner.offer("press", user => mOwner.Trigger(user));
        }

        public void establishEvents()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceButton|establishEvents] {mButton.ID} raises no events");
        }

        public void handleInitialization()
        {
            // Only shows the attributes; unlike updateUI it raises no definition change.
            RetrieveAttributes();
        }

        public void updateUIInitialize()
        {
            mOwner.RaiseDefinitionChangedEvent();
        }

        public void updateUI()
        {
            RetrieveAttributes();
            // Showing first and then raising the definition change lets the host read the new
            // label and availability.
            mOwner.RaiseDefinitionChangedEvent();
        }

        public void Dispose()
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceButton|Dispose] {mButton.ID}");
            // Clearing the sinks silences later logging; the owner and button references stay in
            // place.
            onConsole = null;
            onException = null;
        }
    }
}
