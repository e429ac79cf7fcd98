/*
 * Declares the enumerations that describe device values: media connectors, content and stream
 * encodings, network and power-over-Ethernet port states, occupancy sensor settings, ping reboot
 * rules, pool parts, power banks, reboot state, scenes, meetings, security systems, shades and
 * temperature units. Every member has an explicit integer, so its number does not change if
 * members are reordered. Each enum except SOLNOTECPoolValueKind carries a SOLNOTECApi attribute
 * with a category:name string, and a few members carry their own string as well.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
	/// <summary>
	/// Describes how the port is physically connected to media equipment. Where applicable, either analog or video.
	/// </summary>
	/// <remarks>
	/// Non video connectors and custom connectors permit only digital audio.
	/// </remarks>
	[SOLNOTECApi("mediaDevice:ConnectorType")]
	public enum SOLNOTECMediaDeviceConnectorType
	{
		/// <summary>
		/// Zero is the default for an enum, so an unset connector reads as Custom.
		/// </summary>
		Custom = 0,
		AnalogAudio = 1,
		CoaxAudio = 2,
		OpticalAudio = 3,
		CompositeVideo = 4,
		Vga = 5,
		Rgbhv = 6,
		Dvi = 7,
		Hdmi = 8,
		Stream = 9,
		Expander = 10,
		Generic = 11,
		Sdi = 12,
		DisplayPort = 13,
		Usb = 14,
		SVideo = 15,
		ComponentVideo = 16,
		Arc = 17
	}
	/// <summary>
	/// Provides a mechanism to relate a MediaPort entity with a video or audio attribute.
	/// </summary>
	[SOLNOTECApi("mediaDevice:ContentAttribute")]
	public enum SOLNOTECMediaDeviceContentAttribute
	{
		/// <summary>
		/// Video is 0, so an unset content attribute reads as Video.
		/// </summary>
		Video = 0,
		Audio = 1,
		StereoAudio = 2,
		MultichannelAudio = 3,
		MultichannelAudioDownmix = 4
	}
	/// <summary>
	/// Defines the encoder format used in a media stream.
	/// </summary>
	/// <remarks>
	/// Protocol and encode values combined indicate the media format.
	/// </remarks>
	[SOLNOTECApi("mediaStream:Encoding")]
	public enum SOLNOTECMediaStreamEncoding
	{
		#region Video encodings
		/// <summary>
		/// Video encodings take 0 to 9 and audio encodings 10 to 16, so a value's group can be read
		/// from its number; an unset encoding reads as H264.
		/// </summary>
		H264 = 0,
		Hevc = 1,
		Vvc = 2,
		Vp8 = 3,
		Vp9 = 4,
		Av1 = 5,
		Vc1 = 6,
		Avi = 7,
		Webm = 8,
		Mp4 = 9,
		#endregion

		#region Audio encodings
		Aac = 10,
		Aptx = 11,
		Opus = 12,
		Vorbis = 13,
		Pcm = 14,
		Mp3 = 15,
		Flac = 16
		#endregion
	}
	/// <summary>
	/// Indicates or sets the port Duplex mode.
	/// </summary>
	[SOLNOTECApi("networkPort:EthernetDuplexMode")]
	public enum SOLNOTECNetworkPortEthernetDuplexMode
	{
		/// <summary>
		/// An unset duplex value reads as Half, because Half is 0.
		/// </summary>
		Half = 0,
		Full = 1
	}
    /// <summary>
    /// Defines how the push button LED indicator operates.
    /// </summary>
    /// <remarks>
    /// When Disabled (0), the LED will only illuminate on a button press; it will not light on sensor motion.
    /// When FollowsMotion (1), the LED will display current motion state of the PS-OS.
    /// </remarks>
    [SOLNOTECApi("occupancySensorConfiguration:IndicatorOperation")]
    public enum SOLNOTECOccupancySensorConfigurationIndicatorOperation
    {
        /// <summary>
        /// Disabled is 0 and is therefore the value of an unset setting.
        /// </summary>
        Disabled = 0,
        FollowsMotion = 1
    }
    /// <summary>
    /// Defines where the occupied-to-vacant interval is set.
    /// </summary>
    /// <remarks>
    /// When LocallySet (0), the interval is set on a whole-home device.
    /// When ProgrammaticallySet (1), a value provided by any authorized external control system is used.
    /// </remarks>
    [SOLNOTECApi("occupancySensorConfiguration:TimeoutType")]
    public enum SOLNOTECOccupancySensorConfigurationTimeoutType
    {
        /// <summary>
        /// LocallySet is 0, so an unset timeout type means the interval comes from the whole-home
        /// device.
        /// </summary>
        LocallySet = 0,
        ProgrammaticallySet = 1
    }
    /// <summary>
    /// Defines the criteria used to reboot the target device.
    /// </summary>
    /// <remarks>
    /// When AnyOffline (0), the controller reboots the device if any of the pinged url are offline for the defined timeframe.
    /// When AllOffline (1), the controller reboots the device if all of the pinged url are offline for the defined timeframe.
    /// </remarks>
    [SOLNOTECApi("pingDeviceMonitoring:PingTargetRebootMode")]
    public enum SOLNOTECPingDeviceMonitoringPingTargetRebootMode
	{
		AnyOffline = 0,
		AllOffline = 1
	}
	/// <summary>
	/// This enumeration identifies the type of the pool parts.
	/// </summary>
	[SOLNOTECApi("poolPart:PartType")]
	public enum SOLNOTECPoolPartPartType
	{
		/// <summary>
		/// Unknown is 0, so an unset part type reads as Unknown rather than as any real part.
		/// </summary>
		Unknown = 0,
		FilterPump = 1,
		OtherPump = 2,
		Heater = 3,
		Relay = 4,
		Setpoint = 5,
		AirTemperature = 6,
		WaterTemperature = 7,
		Sensor = 8,
		Lights = 9,
		PoolLights = 10
	}
	/// <summary>
	/// This enumeration provides a service the information how to render this item in a view.
	/// </summary>
	[SOLNOTECApi("poolPart:RenderHint")]
	public enum SOLNOTECPoolPartRenderHint
	{
		/// <summary>
		/// OnOff is 0 and is the render hint of any unset value.
		/// </summary>
		OnOff = 0,
		OnOffValues = 1,
		SetpointTarget = 2,
		SetpointActual = 3,
		Slider = 4,
		Status = 5
	}
	/// <summary>
	/// Specifies whether the water feature is a pool, spa or other water features.
	/// </summary>
	[SOLNOTECApi("pool:Type")]
	public enum SOLNOTECPoolType
	{
		Pool = 0,
		Spa = 1,
		Other = 2
	}
	/// <summary>
	/// Classifies a pool value as on/off, number or text; unlike its neighbours it has no
	/// SOLNOTECApi attribute.
	/// </summary>
	public enum SOLNOTECPoolValueKind
	{
		OnOff = 0,
		Number = 1,
		Text = 2
	}
	/// <summary>
	/// Enumeration which specificies how the control system can manipulate the target.
	/// </summary>
	[SOLNOTECApi("powerBank:ControlMode")]
	public enum SOLNOTECPowerBankControlMode
	{
		/// <summary>
		/// FullControl is 0, so an unset control mode allows full control, not cycling only.
		/// </summary>
		FullControl = 0,
		CycleOnly = 1
	}
	/// <summary>
	/// Indicates the on-line status of a device attached on the port according to the .3af or .11.3 standards.
	/// </summary>
	[SOLNOTECApi("powerOverEthernetPort:AttachmentStatus")]
	public enum SOLNOTECPowerOverEthernetPortAttachmentStatus
	{
		/// <summary>
		/// Attached is 0, so an unset status reads as Attached, not Indeterminate.
		/// </summary>
		Attached = 0,
		NotAttached = 1,
		Indeterminate = 2
	}
	/// <summary>
	/// Indicates the status of the controller.
	/// </summary>
	[SOLNOTECApi("rebootController:RebootStatus")]
	public enum SOLNOTECRebootControllerRebootStatus
	{
		/// <summary>
		/// Unknown is 0, so it stays distinct from a controller reported as Idle.
		/// </summary>
		Unknown = 0,
		Idle = 1,
		Rebooting = 2
	}
	/// <summary>
	/// So the client can be sure about the category of error.
	/// </summary>
	[SOLNOTECApi("sceneController:SaveError")]
	public enum SOLNOTECSceneControllerSaveError
	{
		/// <summary>
		/// Unknown (0) is the unset value and is kept apart from Other (1), an error that was
		/// reported but fits no listed category.
		/// </summary>
		Unknown = 0,
		Other = 1,
		Conflict = 2,
		Denied = 3,
		Full = 4,
		Invalid = 5
	}
	[SOLNOTECApi("sceneController:SceneType")]
	public enum SOLNOTECSceneControllerSceneType
	{
		/// <summary>
		/// As with save errors, Unknown (0) is the unset value and Other (1) is a named but
		/// unlisted type.
		/// </summary>
		Unknown = 0,
		Other = 1,
		Light = 2,
		Camera = 3,
		Audio = 4,
		Video = 5
	}
	/// <summary>
	/// Possible attendee statuses.
	/// </summary>
	[SOLNOTECApi("schedulingService:AttendeeStatus")]
	public enum SOLNOTECSchedulingServiceAttendeeStatus
	{
		/// <summary>
		/// Each member has its own SOLNOTECApi string, here equal to the member name.
		/// </summary>
		[SOLNOTECApi("Accepted")]
		Accepted = 0,
		[SOLNOTECApi("Declined")]
		Declined = 1,
		[SOLNOTECApi("Tentative")]
		Tentative = 2,
		/// <summary>
		/// None is 3, not 0, so an unset attendee status reads as Accepted.
		/// </summary>
		[SOLNOTECApi("None")]
		None = 3
	}
	[SOLNOTECApi("schedulingService:MeetingDuration")]
	public enum SOLNOTECSchedulingServiceMeetingDuration
	{
		/// <summary>
		/// The leading underscore is needed because a C# identifier cannot start with a digit; the
		/// stored number is an index, so _60 holds 1 and _90 holds 2, not minutes.
		/// </summary>
		_30 = 0,
		_60 = 1,
		_90 = 2
	}
	/// <summary>
	/// Possible meeting status. The state is calculated client side based on the start/end time of the meeting.
	/// </summary>
	[SOLNOTECApi("schedulingService:MeetingStatus")]
	public enum SOLNOTECSchedulingServiceMeetingStatus
	{
		/// <summary>
		/// The attribute string has a space ("Not started") that the member name lacks; an unset
		/// status reads as NotStarted.
		/// </summary>
		[SOLNOTECApi("Not started")]
		NotStarted = 0,
		[SOLNOTECApi("Started")]
		Started = 1,
		[SOLNOTECApi("Ended")]
		Ended = 2
	}
	/// <summary>
	/// Describes indicates the armed mode of security system.
	/// </summary>
	[SOLNOTECApi("securitySystem:ArmingMode")]
	public enum SOLNOTECSecuritySystemArmingMode
	{
		/// <summary>
		/// Disarmed is 0, so an unset arming mode reads as disarmed.
		/// </summary>
		Disarmed = 0,
		Away = 1,
		Stay = 2,
		ForceAway = 3,
		ForceStay = 4,
		Custom = 5
	}
	/// <summary>
	/// This enumeration indicates the arming operation.
	/// </summary>
	[SOLNOTECApi("securitySystem:ArmingOperation")]
	public enum SOLNOTECSecuritySystemArmingOperation
	{
		/// <summary>
		/// Operation numbers do not match ArmingMode numbers for the same word: Stay is 2 as a mode
		/// but 6 as an operation, while Away is 1 in both. Converting one enum to the other by
		/// casting therefore gives wrong results for most members.
		/// </summary>
		Disarm = 0,
		Away = 1,
		AwayInstant = 2,
		ForceAway = 3,
		ForceAwayInstant = 4,
		ForceAwayBypass = 5,
		Stay = 6,
		StayInstant = 7,
		ForceStay = 8,
		ForceStayInstant = 9
	}
	/// <summary>
	/// This enumuration provides values for a function button's icon.
	/// </summary>
	[SOLNOTECApi("securitySystem:FunctionButtonIcon")]
	public enum SOLNOTECSecuritySystemFunctionButtonIcon
	{
		/// <summary>
		/// Blank is 0, so a button with no icon set shows Blank.
		/// </summary>
		Blank = 0,
		Police = 1,
		Fire = 2,
		Ambulance = 3,
		Stay = 4,
		Away = 5,
		Up = 6,
		Down = 7,
		Left = 8,
		Right = 9
	}
	/// <summary>
	/// Indicates the security service status.
	/// </summary>
	[SOLNOTECApi("securitySystem:IndicatorLightState")]
	public enum SOLNOTECSecuritySystemIndicatorLightState
	{
		/// <summary>
		/// Off is 0 and is the value of an unset indicator.
		/// </summary>
		Off = 0,
		On = 1,
		Blinking = 2
	}
	/// <summary>
	/// The secuirity system zone type.
	/// </summary>
	[SOLNOTECApi("securitySystemZone:Type")]
	public enum SOLNOTECSecuritySystemZoneType
	{
		/// <summary>
		/// Door is 0, so an unset zone type reads as a door.
		/// </summary>
		Door = 0,
		Window = 1,
		Motion = 2,
		Contact = 3,
		Other = 4
	}
	/// <summary>
	/// Indicates whether the switch is latched or momentary.
	/// </summary>
	[SOLNOTECApi("shadeAdvancedMotorControls:RemoteSwitchMode")]
	public enum SOLNOTECShadeAdvancedMotorControlsRemoteSwitchMode
	{
		/// <summary>
		/// Latched is 0 and is the default switch mode.
		/// </summary>
		Latched = 0,
		Momentary = 1
	}
	/// <summary>
	/// Indicates the direction the motor will rotate.
	/// </summary>
	[SOLNOTECApi("shadeLimitSettings:Direction")]
	public enum SOLNOTECShadeLimitSettingsDirection
	{
		/// <summary>
		/// Clockwise is 0 and is the default rotation.
		/// </summary>
		Clockwise = 0,
		Counterclockwise = 1
	}
	/// <summary>
	/// Temperature scale units define how the temperature are measured or represented.
	/// </summary>
	[SOLNOTECApi("crestron:TemperatureScaleUnits")]
	public enum SOLNOTECTemperatureScaleUnits
	{
		/// <summary>
		/// Celsius is 0, so an unset scale reads as Celsius.
		/// </summary>
		Celsius = 0,
		Fahrenheit = 1
	}
}
