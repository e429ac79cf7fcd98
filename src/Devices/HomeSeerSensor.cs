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
            var row = kindOf(feature) ?? kindOf("Door/Window");
            Kind                = (string)row[0];
            TextOn              = (string)row[4];
            TextOff             = (string)row[5];
            onWords             = (string[])row[3];

            kindRow             = row;

            update();
        }

        private object[]    kindRow;
        private string[]    onWords;

        /// <summary>
        /// Uses First, so an unknown name throws; it is only called with names present in Kinds.
        /// </summary>
        private static object[] kindOf(string k)
        {
            return Kinds.First(row => row[0].Equals(k));
        }
        public  static object[] kindOf(HomeSeerFeature f)
        {
            if (f.hasAny(HomeSeerUse.MotionActive, HomeSeerUse.MotionInactive))  // on -> Motion detected!
                return kindOf("Motion");

            if (f.hasAny(HomeSeerUse.ContactActive, HomeSeerUse.ContactInactive))   // on -> Open -> alarm
                return kindOf("Door/Window");

            // Visible control labels are joined with commas, or the status is used when there are
            // no controls.
            var labels          = f.Controls.Count > 0 ? string.Join(",", f.Controls.Where(c => c.isVisible).Select(c => c.Label)) : f.Status;
            // Surrounding commas let whole entries match: labels "Open,Closed" give
            // ",open,closed,", which matches the Contact row's "Open" before the Door/Window row
            // is reached.
            var text            = "," + (labels ?? string.Empty).ToLowerInvariant() + ",";
            return Kinds.FirstOrDefault(row =>  ((string[] )row[1]).Any(s => text.Contains("," + s.ToLowerInvariant() + ",")));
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
            return onWords != null ? stateOf(Main, kindRow) : null;
        }
        public  static bool? stateOf(HomeSeerFeature f, object[] row)
        {
            // Only the whole status is compared, so "Motion Detected" matches neither "motion" nor
            // "detected" and falls through to the value checks below.
            var state   = "," + (f.Status ?? string.Empty).ToLowerInvariant() + ",";
            var falses  = (string[])row[2];
            var trues   = (string[])row[3];
            // False words are tested first, so a status matching both lists reads as false;
            // Presence status "Away" gives false.
            if (falses.Any(s => state.Contains("," + s.ToLowerInvariant() + ","))) return false;
            if (trues .Any(s => state.Contains("," + s.ToLowerInvariant() + ","))) return true ;
            
            var off     =  f.control(HomeSeerUse.Off) ?? f.control(HomeSeerUse.MotionInactive) ?? f.control(HomeSeerUse.ContactInactive);
            var on      =  f.control(HomeSeerUse.On) ?? f.control(HomeSeerUse.MotionActive) ?? f.control(HomeSeerUse.ContactActive);
            // An off control wins over an on control: state is on whenever the value differs from
            // the off control's Value; with neither, any non-zero value is on.
            if  (off != null) return f.Value != off.Value;
            if  (on != null) return f.Value == on.Value;
            return f.Value != 0;
        }
    }
}
