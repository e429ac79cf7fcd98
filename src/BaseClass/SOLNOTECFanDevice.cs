/*
 * Base of a fan: on state, speed range and presets; on means closed, as for a relay.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECFanDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool hasTransition { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public bool hasSetSpeed { get; set; }
        public SOLNOTECRange speed { get; set; } = new SOLNOTECRange();
        public bool hasDirection { get; set; }
        public bool hasPresets { get; set; }
        public List<string> presets { get; set; } = new List<string>();

        public abstract void setClose();
        public abstract void setOpen();
        public abstract void setFanSpeed(long value);
    }
}
