/*
 * The bundles a licence can be sold in; licence entries name one of them.
 */
namespace SOLNOTEC.License
{
    public static class SHBundle
    {
        public static readonly string[] cBundles = { "Bundle" };
    }
}
