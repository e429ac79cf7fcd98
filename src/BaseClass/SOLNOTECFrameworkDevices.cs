/*
 * Device kinds of the framework that no HomeSeer device is: appliances and lists of buttons.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
    }

    public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }
}
