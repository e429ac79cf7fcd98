/*
 * Base of a shade or garage door: move state, position from 0 (closed) to 1 (open) and the scale
 * between that position and the device's own values.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECCoverDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool hasTransition { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public SOLNOTECCoverCat Category { get; set; }
        public bool hasPosition { get; set; }
        public bool hasStop { get; set; }
        public bool hasTilt { get; set; }
        public double position { get; set; }
        public PositionScale positionScale { get; } = new PositionScale();

        public abstract void setOpen();
        public abstract void setClose();
        public abstract void setStop();
        public abstract void setPosition(double value);

        /// <summary>Maps device values deviceMin..deviceMax onto positions 0..1.</summary>
        public class PositionScale
        {
            public double deviceMin { get; set; }
            public double deviceMax { get; set; } = 100;

            public double fromDevice(double value)
            {
                double span = deviceMax - deviceMin;
                return span <= 0 ? 0 : Math.Min(1, Math.Max(0, (value - deviceMin) / span));
            }

            public double toDevice(double value)
            {
                return Math.Round(deviceMin + Math.Min(1, Math.Max(0, value)) * (deviceMax - deviceMin));
            }
        }
    }
}
