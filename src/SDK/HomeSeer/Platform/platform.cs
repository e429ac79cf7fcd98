/*
 * Builds the driver's configuration screens, then uses the entered module, port, credentials and
 * listen port to check the login and open a link to the hub. Each device the link reports arrives
 * through callbacks, and OnAdd pairs it with a control-side extension chosen by its type. Link
 * failures take one of two paths. A failure raised on the thread running Link becomes an error on
 * a configuration field. A failure raised later clears the stored keys, so the next configuration
 * pass logs in again and relinks. `_linkLock` serializes link attempts, and volatile fields carry
 * link state between that lock and the callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Helpers;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;


namespace SOLNOTEC.SDK.HomeSeer.Platform
{
	public class Platform : CPLLCSDKPlatform
	{

		/// <summary>
		/// Static owner record handed to the base constructor; its URL is also added to the
		/// configuration in partial_platform.
		/// </summary>
		private static SOLNOTECBaseDevice owner = new SOLNOTECBaseDevice()
		{
			Name = @"HomeSeer",
			URL = "http://homeseer.com/"
		};

		#region FIELDS
		/// <summary>
		/// Lock object held for the whole of Do_PartialLink, so two configuration passes cannot
		/// create or relink the connection at the same time.
		/// </summary>
		private readonly object _linkLock = new object();
		/// <summary>
		/// Long-lived link, created on the first Do_PartialLink that gets past the login check and
		/// reused afterwards; null until then.
		/// </summary>
		private SOLNOTECHomeSeer _link;
		/// <summary>
		/// Separate instance used only for checkLogin, so checking credentials does not disturb the
		/// running link.
		/// </summary>
		private readonly SOLNOTECHomeSeer _login = new SOLNOTECHomeSeer();
		/// <summary>
		/// Key of the last successful link (host, port, user, password, listen port); empty means
		/// not linked, so the next Do_PartialLink links again.
		/// </summary>
		private volatile string _address = string.Empty;
		/// <summary>
		/// Key of the last credentials that passed checkLogin, so unchanged credentials are not
		/// checked twice.
		/// </summary>
		private volatile string _login_address = string.Empty;
		/// <summary>
		/// Bumped by every link failure reported outside the Link call; Do_PartialLink compares it
		/// before and after Link to reject a link that failed meanwhile.
		/// </summary>
		private volatile int _linkErrorID;
		/// <summary>
		/// Set when a failure during Link was already reported against a field, so the generic
		/// "Module" error is not added on top.
		/// </summary>
		private volatile bool _linkInvalidAddress;
		/// <summary>
		/// True only for passes that are not the initial value set; field-level errors are raised
		/// only while it is set.
		/// </summary>
		private volatile bool _linkInvalidOption;
		/// <summary>
		/// Set once by Dispose and checked after each blocking call, so a link attempt that was in
		/// progress stops and releases the link.
		/// </summary>
		private volatile bool doDispose;
		/// <summary>
		/// Managed thread id currently inside _link.Link, or -1 outside it; callbacks use it to
		/// tell whether they fired synchronously during Link.
		/// </summary>
		private volatile int linkErrorThreadID = -1;
		#endregion

		public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources) : base(args, resources, owner, "homeseer.talravio.2", "CP2.3")
		{
			// Errors while building the configuration go to onException instead of leaving the
			// constructor.
			try
			{
				partial_platform();
			}
			catch (Exception e)
			{
				onException($@"$Driver.Platform(module: ""{_module}"") => constructor", e);
			}
		}

		public override void Dispose()
		{
			onConsole?.Invoke($@"$Driver.Platform.Dispose");

			// doDispose is set before teardown so a Do_PartialLink still blocked in checkLogin or
			// Link sees it when that call returns and exits.
			doDispose = true;
			base.Dispose();

			_link?.Dispose();
			_login.Dispose();
		}

		protected override void handleDebug()
		{
			onConsole?.Invoke($"SOLNOTEC.SDK.HomeSeer @5.0 debug");

			base.handleDebug();

			// _link may still be null here; a link created later receives the console in
			// Do_PartialLink.
			_link?.setConsole(onConsole);
			_login.onConsole = onConsole;
		}

		#region PARTIAL PLATFORM
		private void partial_platform()
		{
			#region 📃 LIFECYCLE: start Configuration
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => PLATFORM");

			// The CPLLCIO handed to setIO comes first, because every step after it goes through
			// io().
			setIO(new CPLLCIO(driverId(), driverVersion()));

			if (isTesting())
			{
				io().onConsole = toConsole;
			}

			io().onException = onException;

			// Starts with an empty host and port 80, matching the port fallback in Do_PartialLink.
			io().establishIP(string.Empty, SOLNOTECHomeSeer.defaultPort, string.Empty, string.Empty, false);

			io().addStep("Link");

			io().addLM(owner.URL);

			// Listen-port setting, read back as TCPIP_Poll in Do_PartialLink; default 11000,
			// allowed 1 to 65535.
			io().addNumber("TCPIP_Poll", "SOLNOTEC Listen", "SOLNOTEC Port", SOLNOTECHomeSeer.defaultAsciiPort, 1, 65535, true, false);

			io().addAsLights();

			io().addNativeShades();

			io().addNativeFans();

			io().addNativeSensors();

			io().addNativeSecurity();

			io().addTempScale(true, null);

			// fillIn runs after every item has been added, so it sees the complete item list.
			CPLLCIO.fillIn(io().Args.Definition.Items);

			ConfigurationController = new DelegateDataDrivenConfigurationController(io().Args, ApplyConfigurationItems,
				(DelegateDataDrivenConfigurationController.SetTransportImplementationFunc)null,
				(Action)null);

			io().ConfigurationController = ConfigurationController;
			#endregion
		}
		#endregion

		#region CONFIGURATION
		/// <summary>
		/// The Link step is answered with null at once unless a proposal is accepted on it. Otherwise
		/// the base class applies the values, and a link attempt runs only while errors() is empty, on
		/// the initial value set (partial true) or an accepted Link proposal. Errors gathered along
		/// the way come back through handleApplyConfigurationItemsReturn, and exceptions are logged
		/// instead of thrown.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => ApplyConfigurationItems(action={action}, stepId={stepId})");

			try
			{
				if (stepId == "Link" && action != DataDrivenConfigurationController.ApplyConfigurationAction.AcceptProposal) { return null; }

				base.ApplyConfigurationItems(action, stepId, values);

				Boolean partial = (action == DataDrivenConfigurationController.ApplyConfigurationAction.InitialValueSet);

				if ((partial || ((action == DataDrivenConfigurationController.ApplyConfigurationAction.AcceptProposal) && (stepId == "Link"))) && (errors().Count == 0))
				{
					Do_PartialLink(partial);
				}
			}
			catch (Exception e)
			{
				onException(nameof(ApplyConfigurationItems), e);
			}

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// Reads the settings, builds a key from them and skips work when a link already exists for
		/// that exact key. Otherwise it checks the login when the credentials changed, then calls
		/// Link while holding the lock.
		/// </summary>
		private void Do_PartialLink(bool partial)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => Do_PartialLink({partial})");

			string host = (io().getString("Module") ?? string.Empty).Trim();
			int port = (int)io().getLong("Port");
			string user = (io().getString("Username") ?? string.Empty).Trim();
			string password = io().getString("Password") ?? string.Empty;
			int asciiPort = (int)io().getLong("TCPIP_Poll");

			// Zero or negative values fall back to the defaults.
			if (port <= 0) { port = SOLNOTECHomeSeer.defaultPort; }
			if (asciiPort <= 0) { asciiPort = SOLNOTECHomeSeer.defaultAsciiPort; }

			// Example: host "hub", port 0, user "u", password "p" and listen port 0 give
			// "hub:80/'u'/'p'/11000".
			string address = $"{host}:{port}/'{user}'/'{password}'/{asciiPort}";

			try
			{
				lock (_linkLock)
				{
					if (doDispose) { return; }

					if (_link is not null && address == _address) { return; }

					string login_address = $"{host}:{port}/'{user}'/'{password}'";

					// An empty host or credentials that already passed skip the login check.
					if (login_address != _login_address && host != string.Empty)
					{
						bool? result_login = _login.checkLogin(host, port, user, password);

						onConsole?.Invoke($"{_module}.Do_PartialLink({host}, {port}, {user}) result = {result_login}");

						// A null result means no definite answer: it falls through to linking
						// without storing the login key, so the next pass checks again.
						if (result_login == false)
						{
							invalidUsernamePassword();

							return;
						}
						else if (result_login == true)
						{
							_login_address = login_address;
						}

						// checkLogin can block, and Dispose may have run in the meantime.
						if (doDispose) { return; }
					}

					// Callbacks are wired once, when the link is created, and stay attached across
					// relinks.
					if (_link is null)
					{
						_link = new SOLNOTECHomeSeer();
						_link.onException = onException;
						_link.onError = (message) => onLinkError(message);
						_link.onInvalidIP = () => onLinkInvalidIP();
						_link.onInvalidLogin = () => onLinkInvalidLogin();
						_link.onAsciiNotListening = (string message) => onAsciiNotListening(message);

						_link.onAdd = device => OnAdd(device);
						_link.onUpdate = device => onUpdate(device);
						_link.onEnd = () => onEnd();

						_link.setConsole(onConsole);
					}

					// The key is cleared and reset only after a clean link. The flags are reset
					// for this attempt, the error counter is snapshotted and this thread is
					// recorded for LinkCheckThread.
					this._address = string.Empty;
					_linkInvalidAddress = false;
					_linkInvalidOption = !partial;
					var err = _linkErrorID;
					linkErrorThreadID = Thread.CurrentThread.ManagedThreadId;

					bool worked;

					try
					{
						worked = _link.Link(host, port, user, password, asciiPort, partial);
					}
					finally
					{
						// Runs even if Link throws, so callbacks that fire later are never taken
						// as synchronous.
						linkErrorThreadID = -1;
					}

					if (doDispose)
					{
						_link.Dispose();

						return;
					}

					// Example: err is 3, and a failure on another thread during Link raises the
					// counter to 4, so the key is not stored and the next pass retries.
					if (worked && _linkErrorID == err) { this._address = address; }

					if (worked == false)
					{
						// The generic error is raised only when no specific field error was
						// reported, this is not the initial pass and a host was given.
						if (_linkInvalidAddress == false && _linkInvalidOption && host != string.Empty)
						{
							invalidOption("Module", "Unknown login, address, port or HomeSeer version");
						}
					}
				}
			}
			catch (Exception e)
			{
				onException(nameof(ApplyConfigurationItems), e);
			}
		}
		#endregion

		#region PERMIT
		private bool LinkCheckThread()
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => LinkCheckThread() id={linkErrorThreadID}");

			return Thread.CurrentThread.ManagedThreadId == linkErrorThreadID;
		}
		#endregion

		#region SENSED
		/// <summary>
		/// During Link on the same thread, the failure is reported against its field through report
		/// and marked so Do_PartialLink adds no generic error. Otherwise the link dropped later:
		/// both keys are cleared so the next pass logs in again and relinks, and the text goes to
		/// onError.
		/// </summary>
		private void linkFailed(Action report, string text)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => linkFailed " + text);

			if (LinkCheckThread())
			{
				_linkInvalidAddress = true;
				report();

				return;
			}

			_linkErrorID++;
			this._address = string.Empty;
			this._login_address = string.Empty;
			onError(text);
		}

		private void onAsciiNotListening(string note)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => onAsciiNotListening(op={_linkInvalidOption})");

			// Reported only when raised during Link and not on the initial pass; otherwise the
			// note is ignored.
			if (LinkCheckThread() && _linkInvalidOption)
			{
				_linkInvalidAddress = true;
				invalidOption("TCPIP_Poll", note);
			}
		}

		private void onLinkError(string text)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => onLinkError()");

			// General errors are passed on without resetting any link state.
			onError(text);
		}

		private void onLinkInvalidIP()
		{
			linkFailed(invalidIPAddress, "Invalid Module IP");
		}

		private void onLinkInvalidLogin()
		{
			linkFailed(invalidUsernamePassword, "Invalid Module login or password");
		}

		#region OBJECT
		private void OnAdd(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") => OnAdd({device.ID}-{device.Name}) device={device.GetType().Name}");

			try
			{
				// Exceptions are logged per device, so one failing device does not stop the ones
				// reported after it.
				if (doDispose || filterPairedDevice(device)) { return; }

				IPlatformExtension extension = createExtension(device);

				// Device types that createExtension does not know give null and are skipped.
				if (extension is null) { return; }
				establishPairedDevice(extension, device, extension.UxCategory);
			}
			catch (Exception e)
			{
				onException($@"			$Driver.Platform(module: ""{_module}"") => OnAdd({device.ID}-{device.Name})", e);
			}
		}

		private IPlatformExtension createExtension(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") || connAdd({device.ID}) createExtension");

			// The first matching arm wins: garage-door covers become entries before the
			// useNativeShades check, valve relays are taken before outlets, and any other relay
			// becomes a plain switch.
			IPlatformExtension result = device switch
			{
				HomeSeerLight light => new CPLLCSDKPairedLight(this, light, isTesting(), null),
				HomeSeerLock lockDevice => new CPLLCSDKPairedLock(this, lockDevice, isTesting()),
				HomeSeerCover cover when (cover.Category == SOLNOTECCoverCat.garagedoor) => new CPLLCSDKPairedEntry(this, cover, isTesting()),
				HomeSeerCover cover when (useNativeShades) => new CPLLCSDKPairedShade(this, cover, isTesting(), true, cover.hasPosition),
				HomeSeerCover cover => new CPLLCSDKPairedCover(this, cover, isTesting()),
				HomeSeerFan fan => new CPLLCSDKPairedFan(this, fan, isTesting()),
				HomeSeerThermostat hvac => new CPLLCSDKPairedHVAC(this, hvac, isTesting()),
				HomeSeerSensor sensor => new CPLLCSDKPairedBinarySensor(this, sensor,
				isTesting(),
				sensor.TextOn,
				sensor.TextOff,
				null,
				null,
				null,
				null,
				null,
				null
				),
				HomeSeerMediaPlayer media => new CPLLCSDKPairedMediaPlayer(this, media, isTesting()),
				HomeSeerReadings readings => new CPLLCSDKPairedSensor(this, readings,
				isTesting(),
				kindOf(readings.Kind),
				null, null, null, null, null,
				null,
				null),
				HomeSeerEvent homeSeerEvent => new CPLLCSDKPairedButton(this, homeSeerEvent, isTesting()),
				HomeSeerSecurity security => new CPLLCSDKPairedSecurity(this, security, model => new SOLNOTECDeviceModelConsts(model), owner => new CPLLCSDKDevicePage(this, security), isTesting()),
				HomeSeerRelay relay when (useAsLights && !relay.isValve) => new CPLLCSDKPairedLight(this, new SOLNOTECRelayAsLight(relay), isTesting(), null),
				HomeSeerRelay relay when (relay.isValve) => new CPLLCSDKPairedSwitch(this, relay, isTesting(), "valve", null, null, null, null, null, true),
				HomeSeerRelay relay when (relay.Category == SOLNOTECSwitchCat.outlet) => new CPLLCSDKPairedOutlet(this, relay, isTesting()),
				HomeSeerRelay relay => new CPLLCSDKPairedSwitch(this, relay, isTesting(), null, null, null, null, null, null, false),
				_ => null,
			};

			return result;
		}

		/// <summary>
		/// Any other text, including null, falls to none; for example "motion" gives none.
		/// </summary>
		private static SOLNOTECSensorKind kindOf(string value) => value switch
		{
			"contactClosure" => SOLNOTECSensorKind.contactClosure,
			"occupancy" => SOLNOTECSensorKind.occupancy,
			"water" => SOLNOTECSensorKind.water,
			_ => SOLNOTECSensorKind.none
		};

		/// <summary>
		/// Ignores the old extension and builds a fresh one by the same type rules as OnAdd.
		/// </summary>
		protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($@"$Driver.Platform(module: ""{_module}"") || connAdd({device.ID}) pairAgain");

			return createExtension(device);
		}
		#endregion
		#endregion
	}
}
