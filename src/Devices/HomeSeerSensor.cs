/*
 * Presents one feature as a read-only on/off sensor of a kind chosen from the Kinds table, with an
 * optional battery feature. The kind comes from control values or from visible control labels or
 * status text, with Door/Window as the fallback. State is read by matching the status against the
 * kind's false and true words, then by comparing the feature's value with known control values.
 * The battery is attached later through addBattery and its level is refreshed on every update.
 */
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class HomeSeerSensor : HomeSeerRelay
    {
        #region Basic Constants

        /* Keys of the readings, lower case as they are also matched against names. */
        public const string KEY_TEMPERATURE = "temperature";
        public const string KEY_HUMIDITY = "humidity";
        public const string KEY_BATTERY = "battery";
        public const string KEY_CARBON_DIOXIDE = "co2";
        public const string KEY_LIGHT_LEVEL = "lightlevel";
        public const string KEY_PRESSURE = "pressure";
        public const string KEY_ENERGY = "energy";
        public const string KEY_POWER = "power";
        public const string KEY_VOLTAGE = "voltage";
        public const string KEY_AMPERAGE = "amperage";
        public const string KIND_TAMPER = "tamper";

        /// <summary>
        /// Each row holds kind name, words that identify the kind, status words meaning off, status
        /// words meaning on, on text and off text; rows are searched in order, so earlier rows win.
        /// </summary>
        public static readonly object[][] Kinds = new[]
        {
            new object[] { "Motion",    new[] { "Motion"                                              }, new[] { "Clear", "Idle"                              }, new[] { "Motion", "Detected"                                 }, null,         null            },
            new object[] { "Contact",   new[] { "Contact",  "Contact",  "Contact",  "Open",     "Opened"}, new[] { "Closed",  "Close",    "Off"                 }, new[] { "Open",     "Opened",  "On",       "Contact"    }, "Opened",     "Closed"        },
            new object[] { "Smoke",     new[] { "Smoke"                                               }, new[] { "RF"                                         }, new[] { "Smoke"                                              }, null,         null            },
            new object[] { "Leak",      new[] { "Leak"                                                }, new[] { "Dry"                                        }, new[] { "Leak"                                               }, null,         null            },
            new object[] { "Presence",  new[] { "Occupancy", "Presence", "Occupied"                   }, new[] { "away",    "Vacant",   "Unoccupied"          }, new[] { "Occupancy", "home", "Occupied"                      }, "Present",    "Absent"        },
            new object[] { "Door/Window", new[] { "Window", "Door", "Door/Window"                      }, new[] { "Close",   "Off"                             }, new[] { "Open"                                               }, "Opened",     "Closed"        }
        };

        #endregion
        public string   Kind
        {
            get; private set;
        }
        public string   TextOn
        { 
            get; private set;
        }
        public string   TextOff
        { 
            get; private set;
        }

        public HomeSeerFeature Battery { get; private set; }

        public HomeSeerSensor(SOLNOTECHomeSeer owner, HomeSeerFeature feature, string name) : base(owner, feature, name, false)
        {
            isReadOnly          = true;

            // kindOf returns null when nothing matches, and the sensor then becomes Door/Window.
            var ks  = kindOf(feature) ?? kindOf("Door/Window");
            Kind                = (string)ks[0];
            TextOn              = (string)ks[4];
            TextOff             = (string)ks[5];
            detectors           = (string[])ks[3];

            ks_                 = ks;

            update();
        }

        private object[]    ks_;
        private string[]    detectors;

        /// <summary>
        /// Uses First, so an unknown name throws; it is only called with names present in Kinds.
        /// </summary>
        private static object[] kindOf(string k)
        {
            return Kinds.First(ks => ks[0].Equals(k));
        }
        public  static object[] kindOf(HomeSeerFeature f)
        {
            if (f.hasAny(24, 25))  // M-: on -> Motion detected!
                return kindOf("Motion");

            if (f.hasAny(26, 27))   // O+: on -> Open -> alarm
                return kindOf("Door/Window");

            // Visible control labels are joined with commas, or the status is used when there are
            // no controls.
            var n               = f.Controls.Count > 0 ? string.Join(",", f.Controls.Where(c => c.isVisible).Select(c => c.Label)) : f.Status;
            // Surrounding commas let whole entries match: labels "Open,Closed" give
            // ",open,closed,", which matches the Contact row's "Open" before the Door/Window row
            // is reached.
            var t   /* tone */  = "," + (n ?? string.Empty).ToLowerInvariant() + ",";
            return Kinds.FirstOrDefault(ks =>   ((string[] )ks[1]).Any(s => t.Contains("," + s.ToLowerInvariant() + ",")));
        }

        public void addBattery(HomeSeerFeature battery)
        {
            onConsole?.Invoke("HomeSeerSensor.addBattery(" + ID + "," + battery?.Ref);
            // Only the first non-null battery is kept; later ones are ignored.
            if (battery == null || (Battery != null))
                return;

            Battery = battery;
            hasBatteryLevel = true;
            Features.Add(battery);
            // Runs update so the battery level is reported at once.
            update();
        }

        public override void update()
        {
            onConsole?.Invoke("HomeSeerSensor.update(" + ID + ", " + Battery?.Ref);

            base.update();
            if (Battery != null)
                batteryLevel = HomeSeerReadings.batteryOf(Battery);
        }

        protected override bool? onState()
        {
            return detectors != null ? stateOf(Main, ks_) : null;
        }
        public  static bool? stateOf(HomeSeerFeature f, object[] k)
        {
            // Only the whole status is compared, so "Motion Detected" matches neither "motion" nor
            // "detected" and falls through to the value checks below.
            var state   = "," + (f.Status ?? string.Empty).ToLowerInvariant() + ",";
            var falses  = (string[])k[2];
            var trues   = (string[])k[3];
            // False words are tested first, so a status matching both lists reads as false;
            // Presence status "Away" gives false.
            if (falses.Any(s => state.Contains("," + s.ToLowerInvariant() + ","))) return false;
            if (trues .Any(s => state.Contains("," + s.ToLowerInvariant() + ","))) return true ;
            
            var cf      =  f.control(2) ?? f.control(25) ?? f.control(27);
            var ct      =  f.control(1) ?? f.control(24) ?? f.control(26);
            // An off control wins over an on control: state is on whenever the value differs from
            // the off control's Value; with neither, any non-zero value is on.
            if  (cf != null) return f.Value != cf.Value;
            if  (ct != null) return f.Value == ct.Value;
            return f.Value != 0;
        }
    }
}
