/*
 * Base of every paired device. It holds the device, the settings shown for it and one small
 * mechanism that carries everything to the host: state entries (stateEntries, filled through
 * show) and actions (offered through offer, run through Invoke). RaiseDefinitionChangedEvent tells
 * the host when the state differs from what it last saw. The host applies configuration through
 * ConfigurationController; the first apply finds stateEntries empty, and the subclass sets up
 * there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatformExtension : IPlatformExtension, IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        protected string _name = string.Empty;
        protected string _module = string.Empty;
        protected Action disposeWrapper;
        private readonly Dictionary<string, string> mState = new Dictionary<string, string>();
        private readonly Dictionary<string, Action<string>> mActions = new Dictionary<string, Action<string>>();
        private ConfigurationItemErrors mErrors = new ConfigurationItemErrors();
        private string mShown = string.Empty;

        protected CPLLCSDKPlatformExtension()
        {
            ConfigurationController = new DelegateDataDrivenConfigurationController(Settings, ApplyConfigurationItems, null, null);
        }

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : this()
        {
            Id = id;
            onConsole = owner.onConsole;
            onException = owner.onException;
        }

        public string Id { get; protected set; } = string.Empty;
        public string Name => _name;
        public DeviceUxCategory UxCategory { get; protected set; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public bool isTesting { get; set; }
        public ExtensionSettings Settings { get; } = new ExtensionSettings();
        public DelegateDataDrivenConfigurationController ConfigurationController { get; set; }
        public Action<IPlatformExtension> onChanged { get; set; }
        protected CPLLCSDKPlatformExtension Base { get; set; }
        protected CPLLCSDKPlatformExtension Entity { get; set; }
        protected HostCapabilities hostCapabilities { get; } = new HostCapabilities();
        /// <summary>The state entries; empty until the first setup.</summary>
        protected Dictionary<string, string> stateEntries => mState;
        /// <summary>Receiver of live texts, which are shown as state entries.</summary>
        protected CPLLCSDKPlatformExtension liveReceiver => this;

        public IDictionary<string, string> State { get { lock (mState) { return new Dictionary<string, string>(mState); } } }
        public IEnumerable<string> Actions { get { lock (mActions) { return mActions.Keys.ToList(); } } }

        public override string ToString()
        {
            return describe();
        }

        /// <summary>Category, id, name and state entries, as the host sees them.</summary>
        public string describe()
        {
            return $"{UxCategory} {Id} \"{Name}\" {{ {string.Join(", ", State.Select(kv => kv.Key + "=" + kv.Value))} }}";
        }

        public bool Invoke(string action, string value)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatformExtension|Invoke] {Id} {action} {value}");
            Action<string> run;
            lock (mActions) { mActions.TryGetValue(action ?? string.Empty, out run); }
            if (run == null) { return false; }
            try { run(value ?? string.Empty); }
            catch (Exception x) { onException?.Invoke($"[CPLLCSDKPlatformExtension|Invoke] {Id} {action}", x); }
            return true;
        }

        /// <summary>Sets a state entry; numbers are written invariant, booleans as true/false.</summary>
        internal void show(string key, object value)
        {
            string text = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value?.ToString() ?? string.Empty;
            lock (mState) { mState[key] = text; }
        }

        internal void offer(string action, Action<string> run)
        {
            lock (mActions) { mActions[action] = run; }
        }

        internal static double number(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Hands a handler's console lines to this extension's console, whichever it is now.</summary>
        protected void toConsole(string message)
        {
            onConsole?.Invoke(message);
        }

        public void setLive(string title, string text)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatformExtension|setLive] {Id} {title} = {text}");
            show(title, text);
        }

        /// <summary>Tells the host, when the state differs from what it last saw.</summary>
        internal void RaiseDefinitionChangedEvent()
        {
            string shown = describe();
            lock (mState)
            {
                if (shown == mShown) { return; }
                mShown = shown;
            }
            onChanged?.Invoke(this);
        }

        /// <summary>Ends a setup: the host gets the initial state.</summary>
        protected void onEnd()
        {
            onConsole?.Invoke($"[CPLLCSDKPlatformExtension|onEnd] {Id}");
            onInitialize();
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatformExtension|ApplyConfigurationItems] {Id} action={action}, stepId={stepId}");
            mErrors = new ConfigurationItemErrors();
            // A paired device takes no configuration values of its own.
            foreach (string key in values?.Keys ?? Enumerable.Empty<string>()) { mErrors[key] = $"{key} is not a setting of {Name}"; }
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return mErrors;
        }

        public abstract void updateDevice(SOLNOTECBaseDevice device);
        public abstract void Link();

        /// <summary>Shows the device's name and availability.</summary>
        public virtual void Update()
        {
            show("available", Device?.isAvailable ?? false);
        }

        public virtual void Trigger(string user)
        {
            onConsole?.Invoke($"[CPLLCSDKPlatformExtension|Trigger] {Id} has nothing to trigger ({user})");
        }

        public virtual void onInitialize()
        {
            RaiseDefinitionChangedEvent();
        }

        public virtual void onUpdate()
        {
            RaiseDefinitionChangedEvent();
        }

        public void Dispose()
        {
            onConsole?.Invoke($"[CPLLCSDKPlatformExtension|Dispose] {Id}");
            disposeWrapper?.Invoke();
        }

        /// <summary>What the host is asked about a paired device and offers for it.</summary>
        public class ExtensionSettings
        {
            public bool isTesting { get; set; }
            public string ui { get; set; } = string.Empty;
            public bool isDevice { get; set; }
            public string coverType { get; set; } = string.Empty;
            public string textClose { get; set; } = string.Empty;
            public bool promptScreen { get; set; }
            public bool promptClick { get; set; }
            public bool promptFields { get; set; }
            public bool promptPin { get; set; }
            public bool promptAuto { get; set; }
            public bool promptFeedback { get; set; }
            public bool promptTileOnly { get; set; }
            public bool promptPolling { get; set; }
            public bool promptIcons { get; set; }
            public bool defClick { get; set; }
            public bool defFeedback { get; set; }
            public bool defHome { get; set; }
            public bool defRoom { get; set; }
            public bool defTileOnly { get; set; }
            public bool defAuto { get; set; }
            public bool hasActions { get; set; }
            public bool hasEvents { get; set; }
            public bool hasClick { get; set; }
            public bool hasTileOnly { get; set; }
            public bool hasPin { get; set; }
        }

        /// <summary>What the host offers beyond its own rooms and tiles; this host offers no outside automation.</summary>
        public class HostCapabilities
        {
            public bool AutomationHomeKit => false;
        }
    }
}
