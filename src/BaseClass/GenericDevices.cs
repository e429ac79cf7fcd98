/*
 * Names shared with the server for thermostats: the type texts of its features and the mode
 * names the device offers.
 */
namespace SOLNOTEC.BaseClass
{
    public static class GenericDevices
    {
        public const string kUOMMode = "Thermostat Mode";
        public const string kUOMHeat = "Thermostat Heat Setpoint";
        public const string kUOMCool = "Thermostat Cool Setpoint";
        public const string kUOMFanMode = "Thermostat Fan Mode";
        public const string kUOMTemp = "Thermostat Temperature";
        public const string kUOMHumidity = "Thermostat Humidity";

        public const string kOff = "off";
        public const string kAuto = "auto";
        public const string kHeat = "heat";
        public const string kCool = "cool";
    }
}
