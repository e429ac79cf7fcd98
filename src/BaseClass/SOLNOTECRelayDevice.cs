/*
 * Base of a relay: on means closed. setOn and setOff close and open it; a read-only relay, such
 * as a binary sensor, may carry a battery level.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool hasTransition { get; set; }
        public bool isReadOnly { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public bool hasBatteryLevel { get; set; }
        public long batteryLevel { get; set; }

        public virtual void setOn()
        {
            onConsole?.Invoke($"[SOLNOTECRelayDevice|setOn] {ID}");
            setClose();
        }

        public virtual void setOff()
        {
            onConsole?.Invoke($"[SOLNOTECRelayDevice|setOff] {ID}");
            setOpen();
        }

        public abstract void setClose();
        public abstract void setOpen();
    }
}
