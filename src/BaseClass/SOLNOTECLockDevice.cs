/*
 * Base of a lock: on means locked, which is reported as closed.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECLockDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool hasTransition { get; set; }
        public SOLNOTECMoveState state { get; set; }

        public abstract void setLock();
        public abstract void setUnlock();
        public abstract void setClose();
        public abstract void setOpen();
    }
}
