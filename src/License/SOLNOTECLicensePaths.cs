namespace SOLNOTEC.License
{
    /*
        Holds the paths where to find the force files, where to find the license files and how to name them.
    */
    public static class SOLNOTECLicensePaths
    {
        public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        public static readonly string[] cBundles = SHBundle.cBundles;
        public const string cToolkit = "Toolkit";

        public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions = cRoot + "/extensions";
        public const string cForce = cRoot + "/force";
        public const string cDebug = cRoot + "/debug";
        public const string cDevelopment = "SOLNOTEC.Development.flag";
        public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
        public const string cAll = "ALL";

        public const char cSep = '~';
        public const string cBadKey = "INVALID-KEY";
        public const string cNoKey = "NO-KEY";
        public const string cFreeKey = "FREE";
    }
}
