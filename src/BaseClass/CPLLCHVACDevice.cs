/*
 * Base of a thermostat: modes and fan modes it offers, the current ones, the heat, cool and auto
 * setpoints, and the measured temperature and humidity.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool isCentigrade { get; set; }
        public bool useSingleSetPoint { get; set; }
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public SOLNOTECRange heat { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange cool { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange auto { get; set; } = new SOLNOTECRange();
        /// <summary>Mode name to the value the device takes for it.</summary>
        public Dictionary<string, string> modes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; set; } = new Dictionary<string, string>();
        public string currentMode { get; set; } = string.Empty;
        public string currentFanMode { get; set; } = string.Empty;
        public bool hasCurrentTemp { get; set; }
        public double currentTemp { get; set; }
        public bool hasHumidity { get; set; }
        public double humidity { get; set; }

        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);
        public abstract void setAutoTemp(double temp);
    }
}
