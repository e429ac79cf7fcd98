/*
 * Base of a readings sensor: an optional binary state and each reading it may hold, with the
 * lower-case unit and property words by which readings are recognised in a status text or name.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Each reading pairs a has-flag with its value; the value is zero until it is set, and it
    /// means something only when its flag is true.
    /// </summary>
    public abstract class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// All unit and property words are lower case, so a status text or name must be lowered
        /// before it is compared with them.
        /// </summary>
        public const string unitFahrenheit = "°f";
        public const string unitFarenheit = "farenheit";
        public const string unitCelsius = "°c";
        public const string unitCentigrade = "centigrade";
        public const string unitPercent = "%";
        public const string unitSolarIrradiance = "w/m2";
        public const string unitEnergyWH = "kwh";
        /// <summary>
        /// The short units are single letters: "w" also begins unitSolarIrradiance "w/m2", and "v"
        /// and "a" occur inside many ordinary words, so a plain contains-test on them matches far
        /// more than the unit.
        /// </summary>
        public const string unitWatt = "w";
        public const string unitVolt = "v";
        public const string unitAmpere = "a";
        public const string propertyCarbonDioxide = "carbon dioxide";
        public const string propertyHumidity = "humidity";
        public const string propertyTemperature = "temperature";
        public const string propertyIlluminance = "illuminance";
        public const string propertyLightLevel = "light level";
        public const string propertyLightLevelAbsolute = "lux";
        public const string propertyLightLevelRelative = "luminance";
        public const string propertyAtmosphericPressure = "atmospheric pressure";
        public const string propertyBarometer = "barometer";
        public const string propertyWattage = "watts";
        public const string propertyVoltage = "voltage";
        public const string propertyCurrent = "current";
        public const string propertyAmperage = "amperage";

        public bool isOn { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public bool hasTemperature { get; set; }
        public double temperature { get; set; }
        /// <summary>
        /// Gives the unit of temperature alone; pressure carries its unit as free text in
        /// pressureUnits instead.
        /// </summary>
        public bool isCelsius { get; set; }
        public bool hasHumidity { get; set; }
        /// <summary>
        /// Humidity, light level and battery level are whole numbers, so a fractional reading loses
        /// its fraction when stored; temperature and pressure keep theirs.
        /// </summary>
        public long humidity { get; set; }
        public bool hasLightLevel { get; set; }
        public long lightLevel { get; set; }
        public bool hasPressure { get; set; }
        public double pressure { get; set; }
        public string pressureUnits { get; set; } = string.Empty;
        public bool hasBatteryLevel { get; set; }
        public long batteryLevel { get; set; }
        /// <summary>
        /// Both groups are get-only and created with the sensor, so they are never null; their own
        /// has-flags say which readings are present.
        /// </summary>
        public AirQuality airQuality { get; } = new AirQuality();
        public PowerMeter powerMeter { get; } = new PowerMeter();

        public class AirQuality
        {
            public bool hasCarbonDioxide { get; set; }
            public long carbonDioxide { get; set; }
        }

        public class PowerMeter
        {
            public bool hasPower { get; set; }
            public double power { get; set; }
            public bool hasEnergy { get; set; }
            public double energy { get; set; }
            public bool hasVoltage { get; set; }
            public double voltage { get; set; }
            public bool hasAmperage { get; set; }
            public double amperage { get; set; }
        }
    }
}
