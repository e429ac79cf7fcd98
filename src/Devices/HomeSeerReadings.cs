/*
 * Gathers numeric and binary readings into one sensor device. readingOf sorts a single feature
 * into a quantity key, first by API number and device type, then by a numeric status plus its name
 * and unit suffix, so matching features can be held in reads under that key. update refreshes
 * availability and turns the Binary feature into an on or off state. It then sets each quantity's
 * has-flag from reads and copies, rounds or clamps the value. batteryOf and unitOf shape the
 * battery and pressure values, and isEmpty tells whether any reading is held at all.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class HomeSeerReadings
        :
        SOLNOTECSensorDevice,  /* to build on SOLNOTEC driver */
        IHomeSeerDevice     /* to provide device access */
        {
			/* private members for passed data */
			private SOLNOTECHomeSeer _owner;
			private HomeSeerFeature _main;
			private List<HomeSeerFeature> _features;
			/// <summary>
			/// Feature whose state HomeSeerSensor.stateOf turns into isOn; when it is null, update
			/// reports no on or off state.
			/// </summary>
			private HomeSeerFeature _binary;
			/// <summary>
			/// Compared with HomeSeerSensor.KIND_TAMPER to decide whether the binary state is
			/// inverted.
			/// </summary>
			private string _kind;
			/* the mapped readings features, keyed by the SOLNOTEC kind-key */
			private readonly Dictionary<string, HomeSeerFeature> reads = new Dictionary<string, HomeSeerFeature>();
			/* reference to ID extension for the readings device */
			public const string cId = ":readings";
			/// <summary>
			/// Passed with the binary feature to HomeSeerSensor.stateOf on each update.
			/// </summary>
			private object[] _kindRow;
			/* constructors */
			public HomeSeerReadings(SOLNOTECHomeSeer owner, HomeSeerFeature root, List<HomeSeerFeature> features, string name, HomeSeerFeature primary)
			{
				Owner = owner; Main = root; Features = features.ToList();
				/* each quantity is read from the first feature that carries it */
				foreach (var feature in Features)
				{
					var key = readingOf(feature);
					if (key != null && !reads.ContainsKey(key)) reads[key] = feature;
				}
				/* the primary feature gives the binary state when it has a sensor kind */
				_kindRow = primary == null ? null : HomeSeerSensor.kindOf(primary);
				Binary = _kindRow != null ? primary : null;
				Kind = (string)_kindRow?[0] switch
				{
					"Contact" or "Door/Window" => "contactClosure",
					"Motion" or "Presence" => "occupancy",
					"Leak" => "water",
					_ => null
				};
				/* establish and update common members */
				HomeSeerDevice.establish(this, owner, root, name);
				ID = root.Ref + cId;
				update();
				/* declare complete */
				isInitialized = true;
			}
			/* properties for values passed into instance */
			public string DeviceId => ID;
            public SOLNOTECHomeSeer Owner                          /* reference to HomeSeer platform hosting device */
            {
                get => _owner;
                private set => _owner = value;
            }
            public HomeSeerFeature Main                          /* usage-driver determines by function */
            {
                get => _main;
                private set => _main = value;
            }
            public List<HomeSeerFeature> Features               /* all associated device features */
            {
                get => _features;
                private set => _features = value;
            }
            public SOLNOTECBaseDevice Device                    /* reference to SOLNOTEC Device object */
            {
                get => this;
            }
			public HomeSeerFeature Binary						/* instance property for binary state reading */
            {
				get => _binary;
				private set => _binary = value;
            }
			public string Kind									/* instance property for binary state claim */
			{
				get => _kind;
				private set => _kind = value;
			}
			/* diagnostic text */
			public override string ToString() => 
				$"Device #{ID}: {Name}, Kind: {Kind}, isOn: {isOn}, Readings: {string.Join(", ", reads.Select(kv => $"{kv.Key}={kv.Value?.Value}"))}, isAvailable: {isAvailable}";
			/* reading battery level as bounded percentage */
			public static long batteryOf(HomeSeerFeature f) => (long)(f.Value > 100.0 ? 0.0 : Math.Max(0.0, Math.Round(f.Value)));
			/* kind readings mapped to SOLNOTEC quantity keys by significance */
			public static string readingOf(HomeSeerFeature f)
            {
                /* guard candidate */
                if (f == null || f.isEvent || f.Controls.Count > 0 || HomeSeerSensor.kindOf(f) != null)
                    return null;
                /* meter class identified by device type */
                if (f.Api == HomeSeerFeature.cApiEnergy)
                {
                    /* test for energy readings */
                    switch (f.DeviceType)
                    {
                        // Before this point readingOf has already refused null, event,
                        // controllable and kind-claimed features. Meter features on API 256 are
                        // keyed by device type alone, and other device types fall through to the
                        // tests below.
                        case 1: return HomeSeerSensor.KEY_POWER;
                        case 2: return HomeSeerSensor.KEY_AMPERAGE;
                        case 3: return HomeSeerSensor.KEY_VOLTAGE;
                        case 4: return HomeSeerSensor.KEY_ENERGY;
                    }
                }
                /* sensor class distinguished by subtype */
                if (f.Api == HomeSeerFeature.cApiThermostat && f.DeviceType == 2)
                {
                    /* subtype 5 is humidity, all others temperature */
                    if (f.SubType != 5) return HomeSeerSensor.KEY_TEMPERATURE;
                    // API 16 device type 2 is sorted by subtype alone. Every later test needs the
                    // status's first word, with the Fahrenheit and Celsius units removed, to parse
                    // as a number. The tests then run in a fixed order and the first match wins,
                    // so a battery-named feature without a percent suffix gives null and never
                    // reaches the later tests.
                    return HomeSeerSensor.KEY_HUMIDITY;
                }
                /* numeric status */
                var status = (f.Status ?? string.Empty).Trim().ToLowerInvariant();
                /* no numeric value */
                if (!double.TryParse(status.Split(' ')[0].Replace(unitFahrenheit, string.Empty).Replace(unitCelsius, string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return null;
                /* test for declared battery-powered */
                if (f.named(HomeSeerSensor.KEY_BATTERY)) return status.EndsWith(unitPercent) ? HomeSeerSensor.KEY_BATTERY : null;
                /* test for carbon dioxide claims */
                if (f.named(HomeSeerSensor.KEY_CARBON_DIOXIDE, propertyCarbonDioxide))
                    return HomeSeerSensor.KEY_CARBON_DIOXIDE;
                /* test for humidity */
                if (f.named(propertyHumidity))
                    return HomeSeerSensor.KEY_HUMIDITY;
                /* test for temperature */
                if (f.named(propertyTemperature) || status.EndsWith(unitFahrenheit) || status.EndsWith(unitCelsius))
                    return HomeSeerSensor.KEY_TEMPERATURE;
                /* test for light level */
                if (f.named(propertyIlluminance, propertyLightLevel, propertyLightLevelAbsolute, propertyLightLevelRelative) || status.EndsWith(unitSolarIrradiance))
                    return HomeSeerSensor.KEY_LIGHT_LEVEL;
                /* test for pressure */
                if (f.named(HomeSeerSensor.KEY_PRESSURE, propertyAtmosphericPressure, propertyBarometer))
                    return HomeSeerSensor.KEY_PRESSURE;
                /* test for energy */
                if (f.named(unitEnergyWH, HomeSeerSensor.KEY_ENERGY) || status.EndsWith(unitEnergyWH))
                    return HomeSeerSensor.KEY_ENERGY;
                /* test for power */
                if (f.named(propertyWattage, HomeSeerSensor.KEY_POWER) || status.EndsWith(unitWatt))
                    return HomeSeerSensor.KEY_POWER;
                /* test for voltage */
                if (f.named(propertyVoltage) || status.EndsWith(unitVolt))
                    return HomeSeerSensor.KEY_VOLTAGE;
                /* test for amperage */
                if (f.named(propertyCurrent, propertyAmperage, HomeSeerSensor.KEY_AMPERAGE) || status.EndsWith(unitAmpere))
                    return HomeSeerSensor.KEY_AMPERAGE;
                /* not recognized */
                return null;
            }
			/* checks if the reading is empty of interest */
			public bool isEmpty
            {
				// True only when there is no Binary feature and reads holds nothing.
				get => Binary == null && reads.Count == 0;
            }
			/* update instance data from connected device */
			public void update()
			{
                onConsole?.Invoke($@"HomeSeer Sensor::update for #{ID}");
                try
                {
					/* refresh availability */
					HomeSeerDevice.available(this, Owner);
					/* binary reading carries no measured value - only a state, and not every kind claims one */
					if (Binary != null)
					{
						// A null result leaves isOn and state as they were.
						var active = HomeSeerSensor.stateOf(Binary, _kindRow);
						if (active.HasValue)
						{
							/* tamper sensors are reported open while their switch is closed */
							isOn = (Kind == HomeSeerSensor.KIND_TAMPER) ? !active.Value : active.Value;
							// For example, a tamper sensor whose state is true reports isOn false,
							// and so open; any other kind reports closed for true.
							state = this.isOn ? SOLNOTECMoveState.cMoveStateClosed : SOLNOTECMoveState.cMoveStateOpen;
						}
					}
					/* temperature */
					bool has;
					// Each has-flag is rewritten on every update, so a key missing from reads
					// clears its flag while the last value stays in place.
					hasTemperature = has = reads.TryGetValue(HomeSeerSensor.KEY_TEMPERATURE, out var reading);
					if (has)
					{
						var status = (reading.Status ?? string.Empty).ToLowerInvariant();
						// The raw value is kept without rounding. The scale is Celsius when the
						// status ends in either Celsius unit and Fahrenheit when it ends in either
						// Fahrenheit spelling; otherwise it follows the owner's isCentigrade
						// setting.
						temperature = reading.Value;
						/* scale: Celsius is explicitly claimed, explicitly Fahrenheit is not, none claimed falls back to the platform setting */
						isCelsius = status.EndsWith(unitCelsius) || status.EndsWith(unitCentigrade) ||
							(!status.EndsWith(unitFahrenheit) && !status.EndsWith(unitFarenheit) && Owner.isCentigrade);
					}
					/* humidity */
					hasHumidity = has = reads.TryGetValue(HomeSeerSensor.KEY_HUMIDITY, out reading);
					// Rounded and clamped to 0 to 100; for example 104.2 gives 100 and 63.4 gives
					// 63.
					if (has)
						humidity = (long)Math.Max(0.0, Math.Min(100.0, Math.Round(reading.Value)));
					/* light level */
					hasLightLevel = has = reads.TryGetValue(HomeSeerSensor.KEY_LIGHT_LEVEL, out reading);
					// Only the lower bound is clamped, so -2 gives 0 while large values pass
					// through.
					if (has)
						lightLevel = (long)Math.Max(0.0, Math.Round(reading.Value));
					/* pressure */
					hasPressure = has = reads.TryGetValue(HomeSeerSensor.KEY_PRESSURE, out reading);
					if (has)
                    {
						pressure = reading.Value;
						// unitOf returns the last space-separated word of the trimmed status;
						// for example "1013 hPa" gives "hPa", and a status with no space gives an
						// empty string.
						pressureUnits = unitOf(reading);
                    }
					/* air quality */
					airQuality.hasCarbonDioxide = has = reads.TryGetValue(HomeSeerSensor.KEY_CARBON_DIOXIDE, out reading);
					// Rounded and floored at zero, like the light level.
					if (has)
						airQuality.carbonDioxide = (long)Math.Max(0.0, Math.Round(reading.Value));
					/* power meter */
					powerMeter.hasPower = has = reads.TryGetValue(HomeSeerSensor.KEY_POWER, out reading);
					// Power meter values are copied as read, with no rounding or bounds.
					if (has)
						powerMeter.power = reading.Value;
					powerMeter.hasEnergy = has = reads.TryGetValue(HomeSeerSensor.KEY_ENERGY, out reading);
					if (has)
						powerMeter.energy = reading.Value;
					powerMeter.hasVoltage = has = reads.TryGetValue(HomeSeerSensor.KEY_VOLTAGE, out reading);
					if (has)
						powerMeter.voltage = reading.Value;
					powerMeter.hasAmperage = has = reads.TryGetValue(HomeSeerSensor.KEY_AMPERAGE, out reading);
					if (has)
						powerMeter.amperage = reading.Value;
					/* battery level */
					hasBatteryLevel = has = reads.TryGetValue(HomeSeerSensor.KEY_BATTERY, out reading);
					// batteryOf rounds the value and floors it at zero, and any value above 100
					// gives 0; for example 87.6 gives 88 and 120 gives 0.
					if (has)
						batteryLevel = batteryOf(reading);
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so values assigned before the failing
                    // step keep their new values.
                    onException?.Invoke($"HomeSeer Sensor::update for #{ID}", ex);
                }
            }
			/* the measurement reference - e.g. the unit - is the word following the value */
			private static string unitOf(HomeSeerFeature f)
            {
				/* the status reads a value followed by its reference */
				var status = (f.Status ?? string.Empty).Trim();
				/* find the separator */
				int split = status.LastIndexOf(' ');
				/* a reference is present */
				return split >= 0 ? status.Substring(split + 1) : string.Empty;
            }
        }
}
