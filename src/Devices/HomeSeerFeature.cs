/*
 * Models one server feature, or an event dressed as a feature, parsed from JSON. parse and ofEvent
 * build the instances, text and number read tokens leniently, and the use-code and word queries
 * let the device classes choose controls and kinds. The value is the only field guarded by a lock,
 * since take and setValue change it after construction while device updates read it. A feature
 * with no ref, or an event with no id, is never built, so every instance has a non-empty Ref that
 * devices use as their ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>A feature of the server, or an event.</summary>
    public class HomeSeerFeature
    {
        #region Constants

        /// <summary>
        /// cRoot and cChild back isRoot and isChild, and ofEvent marks events cStandalone.
        /// </summary>
        public const int cRoot = 2;
        public const int cStandalone = 3;
        public const int cChild = 4;
        public const int cApiSecurity = 8;
        public const int cApiThermostat = 16;
        public const int cApiMedia = 32;
        public const int cApiEnergy = 256;

        /* The ref prefix of an event. */
        public const string cEvent = "event:";

        /* Lower-case words matched against names, types, labels and keys. */
        public const string cStatus = "status";
        public const string cMomentary = "momentary";
        public const string cPushButton = "push button";
        public const string cOpen = "open";
        public const string cClose = "close";
        public const string cAttributeTitle = "title";
        public const string cAttributeTrack = "track";
        public const string cAttributeNowPlaying = "now playing";
        public const string cAttributeArtist = "artist";
        public const string cAttributeAlbum = "album";

        #endregion

        #region Fields

        /// <summary>
        /// Guards _value only; the other fields are read and written without it.
        /// </summary>
        private readonly object _lock = new object();
        private string _ref = string.Empty;
        private string _name = string.Empty;
        private string _location = string.Empty;
        private string _location2 = string.Empty;
        private string _type = string.Empty;
        private int _relationship;
        private int _api;
        private int _deviceType;
        private int _subType;
        private List<string> _associated = new List<string>();
        private List<HomeSeerControl> _controls = new List<HomeSeerControl>();
        private double _value;
        private string _status = string.Empty;

        #endregion

        #region Properties

        public string Ref { get { return _ref; } private set { _ref = value; } }

        public string Name { get { return _name; } private set { _name = value; } }

        public string Location { get { return _location; } private set { _location = value; } }

        public string Location2 { get { return _location2; } private set { _location2 = value; } }

        public string Type { get { return _type; } private set { _type = value; } }

        public int Relationship { get { return _relationship; } private set { _relationship = value; } }

        public int Api { get { return _api; } private set { _api = value; } }

        public int DeviceType { get { return _deviceType; } private set { _deviceType = value; } }

        public int SubType { get { return _subType; } private set { _subType = value; } }

        public List<string> Associated { get { return _associated; } private set { _associated = value; } }

        /// <summary>
        /// This is the one collection with a public setter, so Controls can be replaced after
        /// parse, which never fills it.
        /// </summary>
        public List<HomeSeerControl> Controls { get { return _controls; } set { _controls = value; } }

        public double Value
        {
            get
            {
                lock (_lock)
                {
                    return _value;
                }
            }
        }

        public string Status { get { return _status; } private set { _status = value; } }

        public bool isRoot { get { return Relationship == cRoot; } }

        public bool isChild { get { return Relationship == cChild; } }

        /// <summary>
        /// An event ref is "event:" followed by the id, so a ref of "event:12" gives an EventId of
        /// "12", and a plain feature ref gives an empty id.
        /// </summary>
        public bool isEvent { get { return Ref.StartsWith(cEvent, StringComparison.Ordinal); } }

        public string EventId { get { return isEvent ? Ref.Substring(cEvent.Length) : string.Empty; } }

        /// <summary>The name in lower case, matched against the attribute words.</summary>
        public string Key { get { return Name.ToLowerInvariant(); } }

        /// <summary>A thermostat feature sets a mode or a setpoint.</summary>
        public bool isThermostat { get { return Api == cApiThermostat && hasAny(HomeSeerUse.HeatSetPoint, HomeSeerUse.CoolSetPoint, HomeSeerUse.ModeOff, HomeSeerUse.ModeHeat, HomeSeerUse.ModeCool, HomeSeerUse.ModeAuto); } }

        public bool isBattery { get { return named(HomeSeerSensor.KEY_BATTERY); } }

        /// <summary>A feature with controls can be set; one without can only be read.</summary>
        public HomeSeerDevice.Access Access { get { return Controls.Count > 0 ? HomeSeerDevice.Access.ReadWrite : HomeSeerDevice.Access.Read; } }

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return string.Format("HomeSeerFeature(ref {0}, name \"{1}\", relationship {2}, value {3}, status \"{4}\", type \"{5}\", controls {6})",
                Ref, Name, Relationship, Value, Status, Type, Controls.Count);
        }

        /// <summary>A feature from its JSON object.</summary>
        public static HomeSeerFeature parse(JObject o)
        {
            if (o == null)
                return null;

            string reference = text(o["ref"]);
            // A missing or blank ref rejects the whole object with null.
            if (reference == string.Empty)
                return null;

            JObject deviceType = o["device_type"] as JObject;

            HomeSeerFeature feature = new HomeSeerFeature();
            feature.Ref = reference;
            feature.Name = text(o["name"]);
            feature.Location = text(o["location"]);
            feature.Location2 = text(o["location2"]);
            feature.Relationship = (int)number(o["relationship"]).GetValueOrDefault();
            feature.Status = text(o["status"]);
            // With no device_type object, the null-conditional passes null, so api, type and
            // subtype all read as 0.
            feature.Api = (int)number(deviceType?["api"]).GetValueOrDefault();
            feature.DeviceType = (int)number(deviceType?["type"]).GetValueOrDefault();
            feature.SubType = (int)number(deviceType?["subtype"]).GetValueOrDefault();

            /* The type text, else the descriptions of the device type. */
            string type = text(o["type_string"]);
            // When type_string is empty, the two descriptions are joined; if both are missing, the
            // join is " - " and Trim leaves "-".
            if (type == string.Empty && deviceType != null)
                type = (text(deviceType["api_description"]) + " - " + text(deviceType["type_description"])).Trim();
            // The text unknown counts as no type, which later gives the generic model name.
            if (type == "unknown")
                type = string.Empty;
            feature.Type = type;

            // Set through the field, because Value has no setter.
            feature._value = number(o["value"]).GetValueOrDefault();

            JArray associated = o["associated"] as JArray;
            if (associated != null)
            {
                // Each associated entry is kept as its token text, so numeric refs become their
                // string form.
                foreach (JToken token in associated)
                    feature.Associated.Add(token.ToString());
            }
            return feature;
        }

        /// <summary>A feature standing for an event.</summary>
        public static HomeSeerFeature ofEvent(JObject o)
        {
            if (o == null)
                return null;

            string id = text(o["id"]);
            if (id == string.Empty)
                return null;

            string group = text(o["group"]);
            // The event name is read from the capitalised Name key, unlike the name key that
            // features use.
            string name = text(o["Name"]);

            HomeSeerFeature feature = new HomeSeerFeature();
            // Prefixing the id keeps event refs apart from feature refs and lets isEvent recognise
            // them.
            feature.Ref = cEvent + id;
            feature.Name = name;
            feature.Location = group;
            feature.Type = "HomeSeer event";
            feature.Relationship = cStandalone;
            return feature;
        }

        /// <summary>The trimmed text of a token, empty for none.</summary>
        public static string text(JToken t)
        {
            // A JSON null counts as absent, so both a missing and a null token give an empty
            // string.
            if (t != null && t.Type != JTokenType.Null)
                return t.ToString().Trim();
            return string.Empty;
        }

        /// <summary>The number of a token, none when it has none.</summary>
        public static double? number(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return null;

            double result;
            // Any token whose text does not parse as an invariant float, such as a word, an object
            // or a boolean, gives null rather than throwing.
            if (!double.TryParse(t is JValue v ? v.ToString(CultureInfo.InvariantCulture) : t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return null;
            return result;
        }

        /// <summary>Take the value, status and name of a newer copy.</summary>
        public void take(HomeSeerFeature other)
        {
            if (other == null)
                return;

            // Copies under the lock that guards _value. Status and Name are written here but are
            // read elsewhere without the lock.
            lock (_lock)
            {
                _value = other.Value;
                Status = other.Status;
                Name = other.Name;
            }
        }

        public void setValue(double value)
        {
            lock (_lock)
            {
                _value = value;
            }
        }

        /// <summary>
        /// has, control and hasAny match controls by use code. control returns the first match or
        /// null, and callers use null to fall back to a default value.
        /// </summary>
        public bool has(int use)
        {
            return Controls.Any(c => c.Use == use);
        }

        public HomeSeerControl control(int use)
        {
            return Controls.FirstOrDefault(c => c.Use == use);
        }

        public bool hasAny(params int[] uses)
        {
            return Controls.Any(c => uses.Contains(c.Use));
        }

        /// <summary>Whether the name or type holds any of the words.</summary>
        public bool named(params string[] words)
        {
            // The name and type are joined before the lowercase substring test, so a word can
            // match either one, and the words must be given in lowercase.
            string lower = (Name + " - " + Type).ToLowerInvariant();
            return words.Any(word => lower.Contains(word));
        }
    }
}
