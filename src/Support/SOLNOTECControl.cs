/*
 * Shared constants of the support layer: the driver-version text shown until the real version is known.
 */
namespace SOLNOTEC.Support
{
    public static class SOLNOTECControl
    {
        public const string cIdle = "unknown";
    }
}
