/*
 * Base of a button; its only action is the press.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public abstract void setPress();
    }
}
