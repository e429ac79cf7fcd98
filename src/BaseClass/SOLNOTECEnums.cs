/*
 * Enumerations of the device model: move and media states, media kinds and the categories of
 * covers, switches, lights and sensors.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>The open and closed states carry two names each.</summary>
    public enum SOLNOTECMoveState
    {
        cMoveStateOpen = 0,
        opened = cMoveStateOpen,
        cMoveStateClosed = 1,
        closed = cMoveStateClosed,
        opening = 2,
        closing = 3
    }

    public enum SOLNOTECMediaPlayerState
    {
        cMediaStateStopped = 0,
        cMediaStatePlaying = 1,
        cMediaStatePaused = 2
    }

    public enum SOLNOTECMediaKind
    {
        cMediaKindUnknown = 0,
        cMediaKindMusic = 1
    }

    public enum SOLNOTECCoverCat
    {
        shade = 0,
        garagedoor = 1
    }

    public enum SOLNOTECSwitchCat
    {
        cSwitchCatOnOff = 0,
        cSwitchCatMomentary = 1,
        outlet = 2
    }

    public enum SOLNOTECLightMode
    {
        cct = 0
    }

    public enum SOLNOTECSensorKind
    {
        none = 0,
        contactClosure = 1,
        occupancy = 2,
        water = 3
    }
}
