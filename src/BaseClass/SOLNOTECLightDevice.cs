/*
 * Base of a light: on state, intensity I from 0 to 1 and its features; setI sends the I set
 * before it is called.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public double I { get; set; }
        public bool isDimmable { get; set; }
        public bool isCCT { get; set; }
        public bool isColor { get; set; }
        public bool hasIntRamp { get; set; }
        public SOLNOTECLightMode Mode { get; set; }

        public abstract void setOn();
        public abstract void setOff();
        public abstract void setI();
    }
}
