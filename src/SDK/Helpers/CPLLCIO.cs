/*
 * The configuration a platform offers the host: the driver's id and version and its items (the
 * server address and login, numbers, options and choices) with their defaults, bounds and current
 * values. apply takes the host's values, records a field error for a value its item cannot take,
 * and the getters read the values back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Helpers
{
    /// <summary>
    /// Holds one ConfigurationArgs whose item list is filled by the add methods in call order,
    /// changed by apply and read by the getters; ids are matched with FirstOrDefault, so if two
    /// items share an id only the first is ever applied or read.
    /// </summary>
    public class CPLLCIO
    {
        public const string cModule = "Module";
        public const string cPort = "Port";
        public const string cUsername = "Username";
        public const string cPassword = "Password";
        public const string cAsLights = "AsLights";
        public const string cNativeShades = "NativeShades";
        public const string cNativeFans = "NativeFans";
        public const string cNativeSensors = "NativeSensors";
        public const string cNativeSecurity = "NativeSecurity";
        public const string cTempScale = "TempScale";

        /// <summary>
        /// Receives a trace line from add, addStep and apply; while it is null, nothing is written.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCIO(string id, string version)
        {
            // The definition starts with empty Items and Steps lists, which the add methods and
            // addStep then fill.
            Args = new ConfigurationArgs { Definition = new ConfigurationDefinition { Id = id, Version = version } };
        }

        public ConfigurationArgs Args { get; }
        public DelegateDataDrivenConfigurationController ConfigurationController { get; set; }
        private List<ConfigurationItem> Items => Args.Definition.Items;

        /// <summary>
        /// min and max default to 0 and are checked only for number items in apply; with no choices
        /// given, params makes Choices an empty array rather than null, which apply relies on when
        /// it reads Choices.Length.
        /// </summary>
        private void add(string id, string label, string kind, object value, long min = 0, long max = 0, bool required = false, bool readOnly = false, params string[] choices)
        {
            onConsole?.Invoke($"[CPLLCIO|add] {id} {kind} = {value}");
            Items.Add(new ConfigurationItem { Id = id, Label = label, Kind = kind, Default = value, Min = min, Max = max, Required = required, ReadOnly = readOnly, Choices = choices });
        }

        /// <summary>The server's address, port and login; when required, the address may not be empty.</summary>
        public void establishIP(string host, int port, string user, string password, bool required)
        {
            add(cModule, "Module (IP)", ConfigurationItem.cText, host, required: required);
            // The port default is boxed as a long, so getLong, which only matches a boxed long,
            // reads it back after fillIn; apply accepts 1 to 65535, so "0" or "70000" records an
            // error and keeps the old value.
            add(cPort, "Port", ConfigurationItem.cNumber, (long)port, 1, 65535);
            add(cUsername, "Username", ConfigurationItem.cText, user);
            add(cPassword, "Password", ConfigurationItem.cText, password);
        }

        public void addStep(string step)
        {
            onConsole?.Invoke($"[CPLLCIO|addStep] {step}");
            Args.Definition.Steps.Add(step);
        }

        /// <summary>The maker's link, shown and never set.</summary>
        public void addLM(string url)
        {
            // Because the item is read-only, apply answers any value the host sends for this id
            // with a "cannot be set" error.
            add("URL", "More information", ConfigurationItem.cText, url, readOnly: true);
        }

        public void addNumber(string id, string label, string description, int value, int min, int max, bool required, bool readOnly)
        {
            // The label gains the description in parentheses, e.g. "Delay" and "seconds" give
            // "Delay (seconds)"; the int bounds widen to long.
            add(id, label + " (" + description + ")", ConfigurationItem.cNumber, (long)value, min, max, required, readOnly);
        }

        /// <summary>
        /// Option items default to a boxed bool, which getBool reads; only the switches-as-lights
        /// option starts false.
        /// </summary>
        public void addAsLights() { add(cAsLights, "Switches as lights", ConfigurationItem.cOption, false); }
        public void addNativeShades() { add(cNativeShades, "Native shades", ConfigurationItem.cOption, true); }
        public void addNativeFans() { add(cNativeFans, "Native fans", ConfigurationItem.cOption, true); }
        public void addNativeSensors() { add(cNativeSensors, "Native sensors", ConfigurationItem.cOption, true); }
        public void addNativeSecurity() { add(cNativeSecurity, "Native security", ConfigurationItem.cOption, true); }

        /// <summary>The temperature scale, Celsius or Fahrenheit; unit is not used.</summary>
        public void addTempScale(bool celsius, object unit)
        {
            // The item is of text kind, so only apply's choices check limits it: "Celsius" is
            // taken, while "celsius" fails because Contains compares exactly.
            add(cTempScale, "Temperature scale", ConfigurationItem.cText, celsius ? "Celsius" : "Fahrenheit", choices: new[] { "Celsius", "Fahrenheit" });
        }

        /// <summary>Gives every item without a value its default.</summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            // An item that already has a value keeps it, so calling this after apply does not undo
            // what the host set.
            foreach (ConfigurationItem item in items) { item.Value = item.Value ?? item.Default; }
        }

        /// <summary>Takes the values its items can take, and records an error for each other one.</summary>
        public void apply(IDictionary<string, DriverEntityValue?> values, ConfigurationItemErrors errors)
        {
            onConsole?.Invoke($"[CPLLCIO|apply] {values?.Count}");
            // A null dictionary is treated as empty, so nothing is applied and no error is
            // recorded.
            foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                ConfigurationItem item = Items.FirstOrDefault(i => i.Id == pair.Key);
                // A missing or null value becomes the empty string; values are formatted with the
                // invariant culture, so numbers parse back below.
                string text = Convert.ToString(pair.Value?.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                // The checks run in this order, and the first one that fails records the only
                // error for that key; continue moves on to the next key and leaves the item's
                // earlier value untouched.
                if (item == null) { errors[pair.Key] = $"{pair.Key} is not a setting"; continue; }
                if (item.ReadOnly) { errors[item.Id] = $"{item.Label} cannot be set"; continue; }
                // Text made only of whitespace counts as empty, e.g. "  " fails for a required
                // address.
                if (item.Required && text.Trim() == string.Empty) { errors[item.Id] = $"{item.Label} is required"; continue; }
                if (item.Choices.Length > 0 && !item.Choices.Contains(text)) { errors[item.Id] = $"{item.Label} must be one of {string.Join(", ", item.Choices)}"; continue; }
                switch (item.Kind)
                {
                    case ConfigurationItem.cNumber:
                        // For example, "8080" parses to 8080 and lies within 1 to 65535 for the
                        // port, so Value becomes the long 8080; "80.5" fails to parse and gets the
                        // range message.
                        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) || number < item.Min || number > item.Max)
                        {
                            errors[item.Id] = $"{item.Label} must be a number from {item.Min} to {item.Max}";
                            continue;
                        }
                        item.Value = number;
                        break;
                    case ConfigurationItem.cOption:
                        // bool.TryParse ignores case and surrounding whitespace, so "True" is
                        // accepted while "1" or "yes" is an error.
                        if (!bool.TryParse(text, out bool option)) { errors[item.Id] = $"{item.Label} must be true or false"; continue; }
                        item.Value = option;
                        break;
                    default:
                        // Text items take the string as given, untrimmed.
                        item.Value = text;
                        break;
                }
            }
        }

        public string getString(string id)
        {
            // Returns empty when the id is unknown or the item has no value yet, as before fillIn
            // or apply.
            return Convert.ToString(Items.FirstOrDefault(i => i.Id == id)?.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public long getLong(string id)
        {
            // Returns 0 unless the value is a boxed long, which is how apply and the number
            // defaults store it.
            return Items.FirstOrDefault(i => i.Id == id)?.Value is long value ? value : 0;
        }

        public bool getBool(string id)
        {
            // Returns false for an unknown id, an unset value, or anything that is not a boxed
            // bool.
            return Items.FirstOrDefault(i => i.Id == id)?.Value is bool value && value;
        }

        public class ConfigurationArgs
        {
            public ConfigurationDefinition Definition { get; set; }
        }

        public class ConfigurationDefinition
        {
            public string Id { get; set; }
            public string Version { get; set; }
            public List<string> Steps { get; } = new List<string>();
            public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
        }

        public class ConfigurationItem
        {
            /// <summary>
            /// These are the kind strings that apply's switch dispatches on; any other kind is
            /// stored as text.
            /// </summary>
            public const string cText = "text";
            public const string cNumber = "number";
            public const string cOption = "option";
            public string Id { get; set; }
            public string Label { get; set; }
            public string Kind { get; set; }
            public object Default { get; set; }
            public object Value { get; set; }
            public long Min { get; set; }
            public long Max { get; set; }
            public bool Required { get; set; }
            public bool ReadOnly { get; set; }
            public string[] Choices { get; set; }
        }
    }
}
