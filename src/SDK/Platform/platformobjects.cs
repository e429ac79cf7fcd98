/*
 * Pairs a hub device (an appliance, a relay read as a binary sensor, or a button) with a handler
 * object that drives it on the control side. Each extension keeps the device and its handler in
 * private fields, reached through accessor methods: one pair named after the device, and a
 * Handler pair for the handler. Link gives the extension its name and passes the console and
 * exception sinks to the handler before linking it. On an apply that finds stateEntries empty, the
 * handler sets up its attributes, actions, events and initial state, after which the definition
 * change is raised and onApplied fires. Update, onInitialize and onUpdate are passed straight to
 * the handler.
 */
using System;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;


namespace SOLNOTEC.SDK.Platform
{
	#region 🐼 OBJECT: Appliance
	public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
	{
		#region FIELDS
		private SOLNOTECApplianceDevice _appliance;
		private CPLLCSDKDeviceAppliance _handler;
		/// <summary>
		/// Raised with this extension at the end of the first full setup in
		/// ApplyConfigurationItems.
		/// </summary>
		public Action<CPLLCSDKPairedAppliance> onApplied;
		#endregion

		#region PROPERTIES
		private SOLNOTECApplianceDevice Appliance()
		{
			return this._appliance;
		}

		private void Appliance(SOLNOTECApplianceDevice value)
		{
			this._appliance = value;
		}
		private CPLLCSDKDeviceAppliance HandlerAppliance()
		{
			return this._handler;
		}

		private void HandlerAppliance(CPLLCSDKDeviceAppliance value)
		{
			this._handler = value;
		}
		#endregion

		#region OVERRIDE: object
		public override string ToString()
		{
			return $@"Appliance extension ¬ª {this.Appliance().Name}";
		}
		#endregion

		#region SOLNOTEC event
		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedAppliance({this.Appliance().Name}) => updateDevice()");

			// The cast throws InvalidCastException when device is of another type; null is stored
			// as null.
			this.Appliance((SOLNOTECApplianceDevice)device);
		}
		#endregion

		#region DRIVER
		private static void establishType(string imType, out string heType, out string adType)
		{
			string typeLower = (imType ?? string.Empty).ToLowerInvariant().Replace("/", string.Empty);
			switch (typeLower)
			{
				case "ro.rf": heType = @"washerROL"; adType = @"recycleOff"; return;
				case "ro.fw": heType = @"washerROL"; adType = @"finishedWash"; return;
				case "dr.rf": heType = @"dryerDROL"; adType = @"recycleOff"; return;
				case "dr.fw": heType = @"dryerDROL"; adType = @"finishedWash"; return;
				case @"dw.aa":
				case @"dw.off": heType = @"dishwasherDROL"; adType = @"finishedWash"; return;
				case @"ld.aa":
				case @"ld.off": heType = @"dishwasherDROL"; adType = @"finishedWash"; return;
				default: heType = @"devicePanelUpdateNotifications"; adType = @"devicePanelUpdateNotifications"; return;
			}
		}

		public bool alert(string name)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedAppliance({this.Appliance().Name}) => alert({name})");

			// Returns whatever the handler returns for this name.
			return this.HandlerAppliance().alert(name);
		}

		public override void Link()
		{
			onConsole?.Invoke($@"CPLLCSDKPairedAppliance({this.Appliance().Name}) => Link() {nameof(this.isTesting)}={isTesting}");

			_name = this.Appliance().Name;

			// The sinks are set before the handler's Link, so its messages and errors during
			// linking are already routed.
			this.HandlerAppliance().onConsole = toConsole;
			this.HandlerAppliance().onException = onException;

			this.HandlerAppliance().Link();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedAppliance({this.Appliance().Name}) => ApplyConfigurationItems(action={action}, stepId={stepId}) override");

			if (stepId == "Link") { return null; }

			base.ApplyConfigurationItems(action, stepId, values);

			// Setup runs only while stateEntries is empty. RaiseDefinitionChangedEvent is called
			// after the handler steps, so listeners are told after those steps ran.
			if (this.stateEntries.Count == 0)
			{
				this.HandlerAppliance().RetrieveAttributes();
				this.HandlerAppliance().establishActions();
				this.HandlerAppliance().establishEvents();
				this.HandlerAppliance().handleInitialization();

				RaiseDefinitionChangedEvent();
				onEnd();
				onApplied?.Invoke(this);
			}
			return handleApplyConfigurationItemsReturn();
		}
		#endregion

		#region OFFERS: CPLLCSDKPlatformExtension
		public override void Update()
		{
			this.HandlerAppliance().update();
		}
		public override void onInitialize()
		{
			this.HandlerAppliance().updateUIInitialize();
		}

		public override void onUpdate()
		{
			this.HandlerAppliance().updateUI();
		}
		#endregion
	}
	#endregion

	#region 🐼 OBJECT: Binary sensor
	public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
	{
		#region FIELDS
		private SOLNOTECRelayDevice _sensor;
		/// <summary>
		/// Each row is read only at index 0 (title) and index 2 (display text); other slots are
		/// never touched here.
		/// </summary>
		private readonly List<string[]> _live;
		private CPLLCSDKDeviceRelay _handler;
		public Action<CPLLCSDKPairedBinarySensor> onApplied;
		#endregion

		/// <summary>
		/// The handler shows the sensor's state as textOn or textOff; the two texts are also its
		/// live rows (title, default, text). The last six arguments are not used.
		/// </summary>
		public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice sensor, bool testing, string textOn, string textOff, object reserved1, object reserved2, object reserved3, object reserved4, object reserved5, object reserved6) : base(owner, sensor.ID)
		{
			this.Device = sensor;
			RelaySensor(sensor);
			HandlerSensor(new CPLLCSDKDeviceRelay(this, sensor, textOn, textOff));
			_live = new List<string[]> { new[] { "textOn", "On", textOn ?? "On" }, new[] { "textOff", "Off", textOff ?? "Off" } };
			this.isTesting = testing;
			this.UxCategory = DeviceUxCategory.Sensor;
		}

		#region PROPERTIES
		private SOLNOTECRelayDevice RelaySensor() { return this._sensor; }

		private void RelaySensor(SOLNOTECRelayDevice value)
		{
			this._sensor = value;
		}
		private CPLLCSDKDeviceRelay HandlerSensor() { return this._handler; }

		private void HandlerSensor(CPLLCSDKDeviceRelay value)
		{
			this._handler = value;
		}
		#endregion

		#region OVERRIDE: object
		public override string ToString()
		{
			return $@"Sensor extension ¬ª {this.RelaySensor().Name}";

		}
		#endregion

		#region SOLNOTEC event
		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedBinarySensor({this.RelaySensor().Name}) => updateDevice()");

			this.RelaySensor((SOLNOTECRelayDevice)device);

		}
		#endregion

		#region DRIVER
		public SOLNOTECRelayDevice Sensor => RelaySensor();

		public bool deviceEvent(string name)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedBinarySensor({RelaySensor().Name}) => deviceEvent({name})");

			// Gives false when there is no handler.
			return HandlerSensor()?.deviceEvent(name) ?? false;
		}

		public void setDisplay(string title, string text)
		{

			onConsole?.Invoke($@"CPLLCSDKPairedBinarySensor({RelaySensor().Name}) => setDisplay(title={title}, text={text})");

			// Only the first row with a matching title changes; an unknown title is ignored.
			string[] row = _live.FirstOrDefault(l => l[0] == title);

			if (row == null) { return; }

			// Null text is stored as empty, and the row keeps it for later replay by onLive.
			row[2] = text ?? string.Empty;

			liveReceiver?.setLive(row[0], row[2]);
		}

		public override void Link()
		{
			onConsole?.Invoke($@"CPLLCSDKPairedBinarySensor({this.RelaySensor().Name}) => Link() {nameof(this.isTesting)}={isTesting}");

			_name = this.RelaySensor().Name;
			HandlerSensor().onConsole = toConsole;
			HandlerSensor().onException = onException;


			HandlerSensor().Link();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedBinarySensor({RelaySensor().Name}) => ApplyConfigurationItems(action={action}, stepId={stepId}) override");
			if (stepId == "Link") { return null; }

			base.ApplyConfigurationItems(action, stepId, values);

			if (this.stateEntries.Count == 0)
			{
				this.HandlerSensor().RetrieveAttributes();
				this.HandlerSensor().establishActions();
				this.HandlerSensor().establishEvents();
				this.HandlerSensor().handleInitialization();
				// Unlike the appliance, the state is pushed once before the definition change.
				// Polling follows when the device polls, and then the stored rows are replayed.
				this.HandlerSensor().update();

				RaiseDefinitionChangedEvent();
				onEnd();

				if (RelaySensor().hasPolling) { RelaySensor().pollingUpdate(); }

				onLive();

				onApplied?.Invoke(this);
			}
			return handleApplyConfigurationItemsReturn();
		}

		private void onLive()
		{
			onConsole?.Invoke($@"CPLLCSDKPairedBinarySensor({RelaySensor().Name}) => onLive() {_live.Count}");

			// Replays every stored row, so texts set earlier through setDisplay are sent again.
			foreach (var row in _live)
			{
				liveReceiver?.setLive(row[0], row[2]);
			}
		}
		#endregion

		#region OFFERS: CPLLCSDKPlatformExtension
		public override void Update()
		{
			this.HandlerSensor().update();
		}
		public override void onInitialize()
		{
			this.HandlerSensor().updateUIInitialize();
		}
		public override void onUpdate()
		{
			this.HandlerSensor().updateUI();
		}
		#endregion
	}
	#endregion

	#region 🐼 OBJECT: CPLLCSDKPairedButton
	public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
	{
		#region FIELDS
		private SOLNOTECButtonDevice _button;
		private CPLLCSDKDeviceButton _handler;
		#endregion

		#region PROPERTIES
		private SOLNOTECButtonDevice Button() { return this._button; }

		private void Button(SOLNOTECButtonDevice value)
		{
			this._button = value;
		}
		private CPLLCSDKDeviceButton HandlerButton() { return this._handler; }

		private void HandlerButton(CPLLCSDKDeviceButton value)
		{
			this._handler = value;
		}
		#endregion

		/// <summary>
		/// The device is stored before the handler is created, because the handler is built from
		/// this.Button(). The handler then gets ApplyConfigurationItems as its apply callback
		/// before its properties are set up.
		/// </summary>
		public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false) : base(owner, device.ID)
		{
			this.Device = device;

			Button(device);

			this.Base = this;
			this.Entity = this;
			// Disposal of the extension releases the handler through dispose.
			this.disposeWrapper = dispose;
			this._module = "üçí‚ùë Button";

			this.isTesting = testing;

			this.Settings.isTesting = testing;
			// Buttons are shown in the sensor category.
			this.UxCategory = DeviceUxCategory.Sensor;

			this.Settings.ui = @"‚ñ†";
			this.Settings.isDevice = true;
			// The symbol is used only when no cover type is set yet, and the close text mirrors
			// the cover type.
			this.Settings.coverType = string.IsNullOrEmpty(this.Settings.coverType) ? @"‚ñ†" : this.Settings.coverType;
			this.Settings.textClose = this.Settings.coverType;
			// Only the screen prompt is shown; every other prompt stays hidden.
			this.Settings.promptScreen = true;
			this.Settings.promptClick = false;
			this.Settings.promptFields = false;
			this.Settings.promptPin = false;
			this.Settings.promptAuto = false;
			this.Settings.promptFeedback = false;
			this.Settings.promptTileOnly = false;
			this.Settings.promptPolling = false;
			this.Settings.promptIcons = false;

			this.Settings.defClick = true;
			this.Settings.defFeedback = false;
			this.Settings.defHome = false;
			this.Settings.defRoom = true;
			this.Settings.defTileOnly = true;
			this.Settings.defAuto = hostCapabilities.AutomationHomeKit;
			this.Settings.hasActions = true;
			this.Settings.hasEvents = true;
			this.Settings.hasClick = true;
			this.Settings.hasTileOnly = true;
			this.Settings.hasPin = false;

			this.HandlerButton(new CPLLCSDKDeviceButton(this.Base, this.Button()));
			this.HandlerButton().establishAttributes(ApplyConfigurationItems);
			this.HandlerButton().establishProperties();
		}

		#region OVERRIDE: object
		public override string ToString()
		{
			return $"Button extension ¬ª {this.Button().Name}";
		}
		#endregion

		#region SOLNOTEC event
		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedButton({this.Button().Name}) => updateDevice()");

			this.Button((SOLNOTECButtonDevice)device);
		}
		#endregion

		#region DRIVER
		public override void Link()
		{
			onConsole?.Invoke($@"CPLLCSDKPairedButton({this.Button().Name}) => Link() {nameof(this.isTesting)}={isTesting}");

			_name = this.Button().Name;

			this.HandlerButton().onConsole = toConsole;
			this.HandlerButton().onException = onException;

			this.HandlerButton().Link();
		}

		/// <summary>
		/// Every trigger fires the handler's event; user only appears in the log.
		/// </summary>
		public override void Trigger(string user)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedButton({this.Button().Name}) => Trigger({user})");

			this.HandlerButton().triggerEvent();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($@"CPLLCSDKPairedButton({this.Button().Name}) => ApplyConfigurationItems(action={action}, stepId={stepId}) override");

			if (stepId == "Link") { return null; }

			base.ApplyConfigurationItems(action, stepId, values);

			if (this.stateEntries.Count == 0)
			{
				this.HandlerButton().RetrieveAttributes();
				this.HandlerButton().establishActions();
				this.HandlerButton().establishEvents();
				this.HandlerButton().handleInitialization();
				RaiseDefinitionChangedEvent();
				onEnd();

				// Polls once right after setup when the device has polling enabled.
				if (this.Button().hasPolling) this.Button().pollingUpdate();
			}
			return handleApplyConfigurationItemsReturn();
		}
		#endregion

		#region OFFERS: CPLLCSDKPlatformExtension
		public override void onInitialize()
		{
			this.HandlerButton().updateUIInitialize();
		}
		public override void onUpdate()
		{
			this.HandlerButton().updateUI();
		}

		private void dispose()
		{
			this.HandlerButton()?.Dispose();
		}
		#endregion
	}
	#endregion
}
