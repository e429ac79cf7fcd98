/*
 * Base of the driver's platform, the class the host creates. It keeps the configuration (CPLLCIO)
 * and the errors of the current apply, records field errors, pairs each device with the host
 * through its extension and refreshes that extension on each update, pairing it again when the
 * device comes back as another kind. Its debug switch, named after the driver's assembly, turns
 * the console on and off at run time; console lines then go out through toConsole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Helpers;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatform : IDisposable
    {
        public Action<string> onConsole;
        /// <summary>Host side: each paired device, and each error text meant for the user.</summary>
        public Action<IPlatformExtension> onPaired;
        public Action<string> onHostError;
        public string _module;
        private readonly string mVersion;
        private readonly bool mTesting;
        private readonly SOLNOTECDebugSwitch mDebug;
        private readonly Dictionary<string, Tuple<IPlatformExtension, SOLNOTECBaseDevice>> mPaired = new Dictionary<string, Tuple<IPlatformExtension, SOLNOTECBaseDevice>>();
        private CPLLCIO mIO;
        private ConfigurationItemErrors mErrors = new ConfigurationItemErrors();

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice owner, string id, string version)
        {
            _module = id;
            mVersion = version;
            SOLNOTECLicenseFiles.ensureDirs();
            mTesting = SOLNOTECLicenseFiles.isDevelopment();
            mDebug = new SOLNOTECDebugSwitch(GetType().Assembly, id, false);
            mDebug.onException = onException;
            mDebug.onChanged = on => handleDebug();
            mDebug.Start();
        }

        public DelegateDataDrivenConfigurationController ConfigurationController { get; set; }

        public IList<IPlatformExtension> Paired { get { lock (mPaired) { return mPaired.Values.Select(p => p.Item1).ToList(); } } }

        protected bool useNativeShades => io().getBool(CPLLCIO.cNativeShades);
        protected bool useAsLights => io().getBool(CPLLCIO.cAsLights);

        public virtual void Dispose()
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|Dispose] {_module}");
            mDebug.Dispose();
            foreach (IPlatformExtension extension in Paired) { (extension as IDisposable)?.Dispose(); }
        }

        /// <summary>The console is on only while the debug switch is.</summary>
        protected virtual void handleDebug()
        {
            onConsole = mDebug.isOn ? toConsole : null;
            foreach (CPLLCSDKPlatformExtension extension in Paired.OfType<CPLLCSDKPlatformExtension>()) { extension.onConsole = onConsole; }
        }

        protected void toConsole(string message)
        {
            mDebug.Log(message);
        }

        public void onException(string where, Exception e)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|onException] {where}: {e}");
            onHostError?.Invoke($"{where}: {e.Message}");
        }

        protected void onError(string message)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|onError] {message}");
            onHostError?.Invoke(message);
        }

        /// <summary>A link pass that added devices has ended.</summary>
        protected void onEnd()
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|onEnd] {Paired.Count} devices paired");
        }

        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|onUpdate] {device.ID}");
            filterPairedDevice(device);
        }

        //======================================================================
        // configuration
        //======================================================================

        protected void setIO(CPLLCIO io) { mIO = io; }
        protected CPLLCIO io() => mIO;
        /// <summary>The driver's id and version, which the configuration carries.</summary>
        protected string driverId() => _module;
        protected string driverVersion() => mVersion;
        /// <summary>Testing while the development flag is set.</summary>
        protected bool isTesting() => mTesting;
        /// <summary>The errors of the current apply.</summary>
        protected ConfigurationItemErrors errors() => mErrors;

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|ApplyConfigurationItems] action={action}, stepId={stepId}, values={values?.Count}");
            mErrors = new ConfigurationItemErrors();
            io().apply(values, mErrors);
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return mErrors;
        }

        protected void invalidUsernamePassword()
        {
            invalidOption(CPLLCIO.cUsername, "Invalid username or password");
            invalidOption(CPLLCIO.cPassword, "Invalid username or password");
        }

        protected void invalidIPAddress()
        {
            invalidOption(CPLLCIO.cModule, "Invalid Module IP");
        }

        protected void invalidOption(string field, string message)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|invalidOption] {field}: {message}");
            mErrors[field] = message;
        }

        //======================================================================
        // pairing
        //======================================================================

        protected abstract IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device);

        /// <summary>
        /// True for a device already paired: the same device is refreshed; another device under
        /// the same id, which the link announces only when the kind changed, is paired again.
        /// </summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|filterPairedDevice] {device.ID}");
            Tuple<IPlatformExtension, SOLNOTECBaseDevice> paired;
            lock (mPaired) { mPaired.TryGetValue(device.ID, out paired); }
            if (paired == null) { return false; }
            if (!ReferenceEquals(paired.Item2, device))
            {
                IPlatformExtension again = pairAgain(paired.Item1, device);
                if (again != null) { establishPairedDevice(again, device, again.UxCategory); }
                return true;
            }
            CPLLCSDKPlatformExtension extension = (CPLLCSDKPlatformExtension)paired.Item1;
            extension.updateDevice(device);
            extension.Update();
            extension.onUpdate();
            return true;
        }

        /// <summary>Links the extension, lets its first apply set it up, and hands it to the host.</summary>
        protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatform|establishPairedDevice] {device.ID} as {category}");
            CPLLCSDKPlatformExtension paired = (CPLLCSDKPlatformExtension)extension;
            paired.onConsole = onConsole;
            paired.Link();
            paired.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.InitialValueSet, string.Empty, new Dictionary<string, DriverEntityValue?>());
            paired.Update();
            paired.onInitialize();
            Tuple<IPlatformExtension, SOLNOTECBaseDevice> old;
            lock (mPaired)
            {
                mPaired.TryGetValue(device.ID, out old);
                mPaired[device.ID] = Tuple.Create(extension, device);
            }
            (old?.Item1 as IDisposable)?.Dispose();
            onPaired?.Invoke(extension);
        }
    }
}
