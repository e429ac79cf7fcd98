/*
 * Base of a security panel: its capabilities, the arming operations and custom modes it offers,
 * the handlers that carry them out, and the arming mode, delays and alarms it reports.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Holds what a panel can do and what it reports in one Capabilities object, so that a handler
    /// reads flags and lists from securitySystem and securitySystemAreaContainer rather than from
    /// the device itself.
    /// </summary>
    public abstract class SOLNOTECSecuritySystemDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Get-only and created with the device, so Capabilities and both of its parts are never
        /// null; callers change their members instead of replacing them.
        /// </summary>
        public SecurityCapabilities Capabilities { get; } = new SecurityCapabilities();

        public class SecurityCapabilities
        {
            public SecuritySystem securitySystem { get; } = new SecuritySystem();
            public AreaContainer securitySystemAreaContainer { get; } = new AreaContainer();
        }

        public class SecuritySystem
        {
            public bool hasEmulatedFunctionButtons { get; set; }
            public bool hasEmulatedIndicatorLights { get; set; }
            public bool hasTriggerFunctionButton { get; set; }
            public bool hasIsMedicalAlarmActive { get; set; }
            public bool hasIsPowerFailure { get; set; }
            public bool hasIsReady { get; set; }
            public bool hasIsTamperAlarmActive { get; set; }
            public bool hasIsTelcoFailure { get; set; }
            /// <summary>
            /// Both operation lists start empty, so a panel that fills in neither offers no arming
            /// operations.
            /// </summary>
            public List<SOLNOTECSecuritySystemArmingOperation> supportedArmingOperations { get; set; } = new List<SOLNOTECSecuritySystemArmingOperation>();
            public List<string> customArmingOperations { get; set; } = new List<string>();
            public bool hasSetCustomArmingMode { get; set; }
            /// <summary>(operation, user code)</summary>
            public Action<SOLNOTECSecuritySystemArmingOperation, string> onSetArmingMode;
            /// <summary>(custom mode, user code)</summary>
            public Action<string, string> onSetCustomArmingMode;
            /// <summary>
            /// Starts at the enum's zero value and customArmingMode at the empty string until the
            /// panel reports otherwise.
            /// </summary>
            public SOLNOTECSecuritySystemArmingMode armingMode { get; set; }
            public string customArmingMode { get; set; } = string.Empty;
            public bool isExitDelayActive { get; set; }
            public bool isEntryDelayActive { get; set; }
            public bool isFireAlarmActive { get; set; }
            public bool isBurglarAlarmActive { get; set; }
            /// <summary>
            /// Nothing in this class derives isAlarmActive from the fire or burglar flags, so
            /// whoever sets these must keep them in step.
            /// </summary>
            public bool isAlarmActive { get; set; }
        }

        /// <summary>
        /// Holds only flags about areas; no list of areas is kept here.
        /// </summary>
        public class AreaContainer
        {
            public bool hasAreas { get; set; }
            public bool hasSetArmingMode { get; set; }
            public bool hasSetCustomArmingMode { get; set; }
        }
    }
}
