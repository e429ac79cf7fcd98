/*
 * Maps one security-panel device, made of an arming feature and an optional alarm feature, onto
 * the security-system capability. The constructor decides which arming operations exist from the
 * arming feature's control labels and then calls update. update turns the free-text status strings
 * of both features into lowercase word sets and derives arming mode, exit and entry delay and
 * fire, burglar or general alarm from fixed word lists. Arming commands are resolved back to one
 * of the same controls, and its Value is sent through Owner.command on the arming feature.
 */
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// HomeSeer security system device implementation
    /// </summary>
    public class HomeSeerSecurity : SOLNOTECSecuritySystemDevice, IHomeSeerDevice
    {
        /// <summary>
        /// Appended to the root feature's Ref to form this device's ID.
        /// </summary>
        public const string cId      = ":security";
        /// <summary>
        /// Exact control label that enables the single custom arming mode, and the custom mode name
        /// reported while the status contains "custom".
        /// </summary>
        public const string cNight   = "Armed Night";
        public const int    cArming  = 10;
        public const int    cAlarm   =  1;

        #region IHomeSeer

        /// <summary>
        /// Status words meaning disarmed; any one of them also marks a control as the disarm
        /// control.
        /// </summary>
        private readonly static HashSet<string> cDisarmedTokens = new HashSet<string>
        {
            "disarmed",
            "disarm",
            "off",
            "standdown"
        };

        /// <summary>
        /// Words that make a status a live alarm unless a word from cSystemDetailTokens is also
        /// present.
        /// </summary>
        private readonly static HashSet<string> cLiveAlarmTokens = new HashSet<string>
        {
            "alarm",
            "alert",
            "fire",
            "smoke",
            "breach",
            "breached",
            "burglar",
            "burg",
            "intrusion",
            "tamper",
            "triggered"
        };

        /// <summary>
        /// Any of these words marks a status as a panel condition rather than an alarm; for example
        /// "Alarm Restore" gives {alarm, restore} and is not live.
        /// </summary>
        private readonly static HashSet<string> cSystemDetailTokens = new HashSet<string>
        {
            "batlow",
            "battery",
            "heartbeat",
            "power",
            "powerfail",
            "restore",
            "supervision",
            "telcofail"
        };

        /// <summary>
        /// Used only when the live alarm is not fire, so a status holding both "fire" and "burglar"
        /// counts as fire alone.
        /// </summary>
        private readonly static HashSet<string> cBurglarTokens = new HashSet<string>
        {
            "breach",
            "breached",
            "burglar",
            "burg"
        };

        /// <summary>
        /// Status and label text is cut on these characters into words; "Armed-Away (Night)"
        /// becomes {armed, away, night}.
        /// </summary>
        private readonly static char[] cArmingTokenSeparators = new[] { ' ', '-', '(', ')', '[', ']', ',', '.', ':', ';', '/', '_', '!' };

        public string DeviceId
        {
            get
            {
                return ID;
            }
        }

        private SOLNOTECHomeSeer fSOLNOTECHomeSeer;
        public SOLNOTECHomeSeer Owner
        {
            get
            {
                return fSOLNOTECHomeSeer;
            }
            private set
            {
                fSOLNOTECHomeSeer = value;
            }
        }

        #region Features

        private HomeSeerFeature fMain;
        public HomeSeerFeature Main
        {
            get
            {
                return fMain;
            }
            private set
            {
                fMain = value;
            }
        }

        private HomeSeerFeature fAlarm;
        public HomeSeerFeature Alarm
        {
            get
            {
                return fAlarm;
            }
            private set
            {
                fAlarm = value;
            }
        }

        private List<HomeSeerFeature> fFeatures;
        public List<HomeSeerFeature> Features
        {
            get
            {
                return fFeatures;
            }
            private set
            {
                fFeatures = value;
            }
        }

        #endregion

        public SOLNOTECBaseDevice Device
        {
            get
            {
                return this;
            }
        }

        #endregion

        #region Setup

        public HomeSeerSecurity(SOLNOTECHomeSeer owner, HomeSeerFeature root, HomeSeerFeature arming, HomeSeerFeature alarm, string name)
        {
            Owner   = owner;
            Main    = arming;
            Alarm   = alarm;
            // Arming feature always comes first; the alarm feature is added only when one was
            // found.
            Features = alarm != null ? new List<HomeSeerFeature> { arming, alarm } : new List<HomeSeerFeature> { arming };

            // Main must already be set here and before the findControl calls below, which read
            // Main.Controls.
            HomeSeerDevice.establish(this, owner, root, name);
            // ID is assigned after establish so it always carries the ":security" suffix.
            ID = root.Ref + cId;

            // findControl compares labels exactly with the first alternate only, so Away needs a
            // control labelled "Armed Away" and Stay one labelled "Armed Stay"; Disarm needs any
            // label holding a disarmed word.
            var operations  = new List<SOLNOTECSecuritySystemArmingOperation>();
            if (findControl(true, System.Array.Empty<string>())  != null) operations.Add(SOLNOTECSecuritySystemArmingOperation.Disarm);
            if (findControl(false, new[] {     "Armed Away"     }) != null) operations.Add(SOLNOTECSecuritySystemArmingOperation.Away);
            if (findControl(false, new[] {     "Armed Stay",     cNight         }) != null) operations.Add(SOLNOTECSecuritySystemArmingOperation.Stay);
            var hasCustom   = findControl(false, new[] { cNight }) != null;

            var s = Capabilities.securitySystem;
            s.hasEmulatedFunctionButtons = false;
            s.hasEmulatedIndicatorLights = false;
            s.hasTriggerFunctionButton   = false;
            s.hasIsMedicalAlarmActive    = false;
            s.hasIsPowerFailure          = false;
            s.hasIsReady                 = false;
            s.hasIsTamperAlarmActive     = false;
            s.hasIsTelcoFailure          = false;

            s.supportedArmingOperations  = operations;
            // Night is offered as the only custom mode, and only when a control labelled exactly
            // "Armed Night" exists.
            s.customArmingOperations     = hasCustom ? new List<string> { cNight } : new List<string>();
            s.hasSetCustomArmingMode     = hasCustom;

            s.onSetArmingMode            = setArmingMode;
            s.onSetCustomArmingMode      = setCustomArmingMode;

            // Areas are not modelled; the whole panel is one unit.
            var c = Capabilities.securitySystemAreaContainer;
            c.hasAreas               = false;
            c.hasSetArmingMode       = false;
            c.hasSetCustomArmingMode = false;

            // Fills the state from the current statuses before the device is marked initialized.
            update();
            isInitialized = true;
        }

        #endregion

        /// <summary>
        /// Diagnostic one-line dump of the derived state; Alarm status prints empty when there is
        /// no alarm feature.
        /// </summary>
        public override string ToString()
        {
            var s = Capabilities.securitySystem;
            return string.Format("{0} - {1} {{ {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11} }}", ID, Name,
                s.armingMode,
                s.customArmingMode,
                Main.Status,
                Alarm?.Status,
                s.isExitDelayActive,
                s.isEntryDelayActive,
                s.isFireAlarmActive,
                s.isBurglarAlarmActive,
                s.isAlarmActive,
                isAvailable);
        }

        #region Device Type Discovery

        /// <summary>
        /// HomeSeer feature category.
        /// primary and secondary security system device types:
        ///  10 (cArming) :Security             Arming feature
        ///   1 (cAlarm)  :Security Alarm       Alarm feature
        /// </summary>
        public static bool isArming(HomeSeerFeature f)
        {
            // A feature counts as an arming feature when its control labels mention away or stay
            // in the sense of containsArming.
            if (f == null || f.isEvent) return false;

            var a = f.Controls.Any(c => HomeSeerSecurity.containsArming(c.Label, "away"));
            var s = f.Controls.Any(c => HomeSeerSecurity.containsArming(c.Label, "stay"));

            // Features with Api 8 and DeviceType 10 need only one of away or stay; any other
            // feature needs both.
            if (f.Api == HomeSeerFeature.cApiSecurity && f.DeviceType == HomeSeerSecurity.cArming)
                return (a || s);

            return (a && s);
        }

        public static bool isAlarm(HomeSeerFeature f)
        {
            // Root and event features are never the alarm feature.
            if (f == null || f.isEvent || f.isRoot) return false;

            if (HomeSeerSecurity.isAlarmType(f)) return true;

            // some UAs do not have the desired features within the security system device ...
            // ... so we look for a separate device with the same name
            return (f.Controls.Count == 0 && f.named("Alarm"));
        }

        public static bool isAlarmType(HomeSeerFeature f)
        {
            return (f.Api == HomeSeerFeature.cApiSecurity && f.DeviceType == HomeSeerSecurity.cAlarm);
        }

        #endregion

        /// <summary>
        /// With disarm true, returns the first control of Main whose label words include a
        /// disarmed word; otherwise the first control whose label equals alternates[0], or null.
        /// </summary>
        HomeSeerControl findControl(bool disarm, string[] alternates)
        {
            onConsole?.Invoke(string.Format("HomeSeerSecurity.findControl({0}, '{1}') ...", ID, disarm, string.Join("','", alternates)));

            return disarm ?
                Main.Controls.FirstOrDefault(c => cDisarmedTokens.Overlaps(armingTokensOf(c.Label))) :
                Main.Controls.FirstOrDefault(c => c.Label.Equals(alternates != null ? alternates[0] : string.Empty));
        }

        /// <summary>
        /// Null yields an empty set; duplicates collapse, so only word presence matters.
        /// </summary>
        private static HashSet<string> armingTokensOf(string status)
        {
            return new HashSet<string>((status ?? string.Empty).ToLowerInvariant()
                .Split(cArmingTokenSeparators, System.StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Matches the token followed by a space or the end anywhere in the lowercased label,
        /// rejecting labels that contain "un" or "no" directly before the token; "Set Away Mode"
        /// and "Armed Away" match "away", "Unaway" does not.
        /// </summary>
        private static bool containsArming(string label, string token)
        {
            var normalized = (label ?? string.Empty).ToLowerInvariant();
            return (normalized + " ").Contains(token + " ")
                && !normalized.Contains("un" + token)
                && !normalized.Contains("no" + token);
        }

        private static bool isLiveAlarmState(HashSet<string> alarmStateTokens)
        {
            return alarmStateTokens.Overlaps(cLiveAlarmTokens)
                && !alarmStateTokens.Overlaps(cSystemDetailTokens);
        }

        #region Operations

        /// <summary>
        /// Can run many times; each run recomputes every flag from the current Main and Alarm
        /// statuses.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke("HomeSeerSecurity.update(" + ID);

            try
            {
                HomeSeerDevice.available(this, Owner);
                var securitySystem = Capabilities.securitySystem;

                var armingState = Main.Status ?? string.Empty;
                var armingTokens = armingTokensOf(armingState);
                // Delay flags are read first so that an unmapped status carrying a delay is not
                // logged as unmapped.
                var delayedExit = containsArming(armingState, "exitdelay") || containsArming(armingState, "with delay");
                var delayedEntry = containsArming(armingState, "entrydelay") || containsArming(armingState, "entry delay");

                // Branches are tried in order and the first match wins; "Armed Stay" gives {armed,
                // stay}, skips disarmed, custom and away, and lands on Stay, while a bare "Armed"
                // falls to the later branch and reads as Away.
                if (armingTokens.Overlaps(cDisarmedTokens))
                {
                    securitySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Disarmed;
                    securitySystem.customArmingMode = string.Empty;
                }
                else if (armingTokens.Contains("custom"))
                {
                    securitySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Custom;
                    securitySystem.customArmingMode = HomeSeerSecurity.cNight;
                }
                else if (armingTokens.Contains("away"))
                {
                    securitySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Away;
                    securitySystem.customArmingMode = string.Empty;
                }
                else if (armingTokens.Contains("stay") || armingTokens.Contains("home"))
                {
                    securitySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Stay;
                    securitySystem.customArmingMode = string.Empty;
                }
                else if (armingTokens.Contains("armed") || armingTokens.Contains("alarmarmed"))
                {
                    securitySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Away;
                    securitySystem.customArmingMode = string.Empty;
                }
                else if (!delayedExit && !delayedEntry)
                {
                    onConsole?.Invoke("HomeSeerSecurity.update(" + ID + ") ignoring unmapped Arming state '" + armingState + "'");
                }

                var alarmState = Alarm?.Status ?? string.Empty;
                var alarmTokens = armingTokensOf(alarmState);
                var alarmDelayedEntry = containsArming(alarmState, "entrydelay") || containsArming(alarmState, "entry delay");
                // An entry delay reported by the alarm feature suppresses all alarm flags for this
                // run.
                var liveAlarmState = !alarmDelayedEntry && isLiveAlarmState(alarmTokens);
                var fire = liveAlarmState && (alarmTokens.Contains("fire") || alarmTokens.Contains("smoke"));
                var burglar = liveAlarmState && !fire && alarmTokens.Overlaps(cBurglarTokens);

                securitySystem.isExitDelayActive   = delayedExit;
                securitySystem.isEntryDelayActive  = delayedEntry || alarmDelayedEntry;
                securitySystem.isFireAlarmActive   = fire;
                securitySystem.isBurglarAlarmActive= burglar;
                // The general alarm flag is also raised by alarm words in the arming status
                // itself, unless that status shows an entry delay.
                securitySystem.isAlarmActive       = liveAlarmState || (!delayedEntry && isLiveAlarmState(armingTokens));
            }
            catch (System.Exception x)
            {
                // An exception stops the update part way, so flags set before it keep their new
                // values and the rest keep their old ones.
                onException?.Invoke("HomeSeerSecurity.update(" + ID, x);
            }
        }

        private void setArmingMode(SOLNOTECSecuritySystemArmingOperation action, string code)
        {
            onConsole?.Invoke(string.Format("HomeSeerSecurity.setArmingMode({0}, {1}) ...", ID, action));
            // Disarm uses the disarm control, Stay the "Armed Stay" control, and every other
            // operation the "Armed Away" control.
            var control = action == SOLNOTECSecuritySystemArmingOperation.Disarm ? findControl(true, System.Array.Empty<string>()) :
                          action == SOLNOTECSecuritySystemArmingOperation.Stay   ? findControl(false, new[] { "Armed Stay", HomeSeerSecurity.cNight }) :
                                                                                findControl(false, new[] { "Armed Away" });
            if ( control == null)
            {
                onConsole?.Invoke(string.Format("HomeSeerSecurity.setArmingMode({0}, {1}) - no action found.", ID, action));
                return;
            }
            // Commands the arming feature with the chosen control's Value; no state is changed
            // here, the next update reflects the panel's reply.
            Owner.command(this, Main, control.Value);
        }
        private void setCustomArmingMode(string mode, string code)
        {
            onConsole?.Invoke("HomeSeerSecurity.setCustomArmingMode(" + ID + "," + mode);

            // Modes other than Night are dropped without a log entry.
            var control = mode == HomeSeerSecurity.cNight ? findControl(false, new[] { HomeSeerSecurity.cNight }) : null;
            if ( control == null) return;
            Owner.command(this, Main, control.Value);
        }

        #endregion
    }
}
