/*
 * A numeric setting with its bounds and step, such as a fan speed or a setpoint.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }
}
