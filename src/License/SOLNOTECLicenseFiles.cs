/*
 * Builds, parses and manages the files whose names carry license entries and flags. entryName,
 * freeName, siteName and bundleName all end in composeName. composeName joins key, sku, id,
 * version and bundle with '~' after fileKey, fileId and fileVersion have cleaned each part, and
 * parse splits such a name back into a SkuKey. The other methods create, list and delete these
 * files and read the version and license type from the assembly's embedded metadata. File errors
 * are reported through onException instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /*
        Serves the different folders for the license, forced and debug flags.
    */
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs()");
            try
            {
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.ensureDirs()", x);
            }
        }
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.clearFolder() {folder}");
            try
            {
                // Each delete catches its own errors, so one file that cannot be removed does not
                // stop the rest.
                var items = SOLNOTECFile.List(folder, "*");
                foreach (var item in items)
                {
                    delete(folder, item);
                }
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.clearFolder()", x);
            }
        }
        /*
            The file name is built from the key, sku, id, version and bundle, separated by '~'.
            A missing key is written as NO-KEY, an invalid one as INVALID-KEY.
        */
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.entryName() sku= {sku}, id= {id}, version= {version}, bundle= {bundle}");
            return composeName(fileKey(key), sku, id, version, bundle);
        }
        static private string composeName(string key, string sku, string id, string version, string bundle)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.entryName() sku= {sku}, id= {id}, version= {version}, bundle= {bundle}");
            var key_sku = key + SOLNOTECLicensePaths.cSep + sku;
            var value = fileId(id);
            var platform = fileVersion(version);
            var isBundle = SOLNOTECLicenseFiles.isBundle(bundle) ? bundle : string.Empty;
            // Parts are left out only from the end: a bundle forces the id and version slots, and
            // a version forces the id slot even when it is empty. Key AB12, sku S, no id and
            // version 1.2 give AB12~S~~1.2, while only key and sku give AB12~S. A bundle not
            // listed in cBundles is dropped.
            return isBundle != string.Empty ? $"{key_sku}{SOLNOTECLicensePaths.cSep}{value}{SOLNOTECLicensePaths.cSep}{platform}{SOLNOTECLicensePaths.cSep}{isBundle}" :
                platform != string.Empty ? $"{key_sku}{SOLNOTECLicensePaths.cSep}{value}{SOLNOTECLicensePaths.cSep}{platform}" :
                value != string.Empty ? $"{key_sku}{SOLNOTECLicensePaths.cSep}{value}" : key_sku;
        }
        /*
            Keeps the digits and dots of a version, at most 16 characters.
        */
        public static string fileVersion(string version)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.fileVersion()");
            var result = string.Empty;
            var input = version ?? string.Empty;
            input = input.Trim();
            for (int c = 0; c < input.Length; c++)
            {
                var ch = input[c];
                // The length test comes before appending, so the result stops at exactly 16
                // characters. Every digit and dot is kept wherever it appears, so " v1.2.3-rc4 "
                // gives 1.2.34.
                if (result.Length == 16)
                {
                    break;
                }
                if (ch == '.' || (ch >= '0' && ch <= '9'))
                {
                    result = result + ch.ToString();
                }
            }
            return result;
        }
        /*
            Keeps the letters and digits of an id, at most 32 characters.
        */
        public static string fileId(string id)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.fileId()");
            var result = string.Empty;
            var input = id ?? string.Empty;
            input = input.Trim();
            for (int c = 0; c < input.Length; c++)
            {
                var ch = input[c];
                // Same scheme as fileVersion with a 32-character cap and only ASCII letters and
                // digits, so "ab-12 cd" becomes ab12cd.
                if (result.Length == 32)
                {
                    break;
                }
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                {
                    result = result + ch.ToString();
                }
            }
            return result;
        }
        /*
            Since the license key is "secret", only allow for hex digits and dashes.

            This function turns the key into upper case first.
        */
        public static string fileKey(string key)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.fileKey()");
            String result = (key ?? string.Empty).Trim().ToUpper();
            if (result == string.Empty)
            {
                return SOLNOTECLicensePaths.cNoKey;
            }
            // A blank key gives the no-key marker. Over 64 characters, or any character other than
            // 0–9, A–F or a dash after upper-casing, gives the invalid marker. So "ab-cd" becomes
            // AB-CD, while "xyz" is invalid.
            if (result.Length > 64)
            {
                return SOLNOTECLicensePaths.cBadKey;
            }
            foreach (var ch in result)
            {
                if (ch == '-')
                {
                    continue;
                }
                if ((ch < '0' || ch > '9') && (ch < 'A' || ch > 'F'))
                {
                    return SOLNOTECLicensePaths.cBadKey;
                }
            }
            return result;
        }

        static public string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.freeName() sku= {sku}, id= {id}, version= {version}");
            // Passes the free key straight to composeName, because fileKey would reject it: R is
            // not a hex digit.
            return composeName(SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
        }
        static public bool isFree(SkuKey sk)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.isFree() {sk.sku}");
            // Needs both the entry form and an exact ordinal match of the free key; a plain file
            // name is never free.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
        }

        static public string siteName(string key)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.siteAndKey()");
            return entryName(SOLNOTECLicensePaths.cSiteSku, key);
        }
        static public bool isBundle(string bundle)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.isBundle() bundle= {bundle}");
            // Exact, case-sensitive membership in cBundles; null or empty is never a bundle.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }
        static public string bundleSku(string bundle)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.bundleSku() bundle= {bundle}");
            // bundleSku and bundleOfSku are inverses for listed bundles: bundle b maps to
            // cBundlePrefix + b and back, and anything else maps to an empty string.
            return !isBundle(bundle) ? string.Empty : SOLNOTECLicensePaths.cBundlePrefix + bundle;
        }
        static public string bundleOfSku(string sku)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.bundleOfSku() sku= {sku}");
            foreach (var prefix in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + prefix, StringComparison.Ordinal))
                {
                    return prefix;
                }
            }
            return string.Empty;
        }
        static public string bundleName(string bundle, string key)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.bundleName() bundle= {bundle}");
            return entryName(bundleSku(bundle), key);
        }
        static public void writeFlag(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.writeFlag() folder= {folder}, name= {name}");
            writeFlag_(folder, name);
        }
        private static void writeFlag_(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.writeFlag() folder= {folder}, name= {name}");
            try
            {
                // An existing file is left untouched, so writing a flag twice is harmless; the
                // flag carries no content, only its name.
                if (SOLNOTECFile.Exists(folder, name))
                {
                    return;
                }
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.writeFlag()", x);
            }
        }
        static public void delete(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.delete() folder= {folder}, name= {name}");
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.delete()", x);
            }
        }
        static public SkuKey parse(string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.parse() name= {name}");

            // A name with two to five '~' parts is an entry: key, sku, then id, version and
            // bundle. The no-key marker reads back as an empty key, but the invalid marker stays
            // as the key. "NO-KEY~S~abc" gives sku S, an empty key and id abc. Any other name
            // becomes a non-entry whose sku is the whole name.
            var items = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
            var isEntry = items.Length >= 2 && items.Length <= 5;
            return new SkuKey
            {
                sku = isEntry ? items[1] : name ?? string.Empty,
                key = isEntry && items[0] != SOLNOTECLicensePaths.cNoKey ? items[0] : string.Empty,
                id = isEntry && items.Length >= 3 ? items[2] : string.Empty,
                version = isEntry && items.Length >= 4 ? items[3] : string.Empty,
                bundle = isEntry && items.Length == 5 ? items[4] : string.Empty,
                isEntry = isEntry
            };
        }

        static public List<SkuKey> list(string folder)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.list() folder= {folder}");

            var result = new List<SkuKey>();
            try
            {
                // On an error, the entries parsed so far are returned.
                foreach (var item in SOLNOTECFile.List(folder, "*"))
                {
                    result.Add(parse(item));
                }
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.list()", x);
            }
            return result;
        }
        static public string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.driverVersion()");
            // Takes the first run of three dot-separated numbers plus any characters up to a quote
            // or closing parenthesis, so 1.4.2b is read whole. No match, or no metadata, gives an
            // empty string.
            var result = Regex.Match(enumerateMetaDataAttributes(assembly), $"(\\d+\\.\\d+\\.\\d+[^\")]*)");
            if (!result.Success)
            {
                return string.Empty;
            }
            return result.Groups[1].Value;
        }
        static public bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.licenseRequired()");
            // Three outcomes: true for STANDARD, false for FREE, matched in any case, and null
            // when the metadata names neither.
            var result = Regex.Match(enumerateMetaDataAttributes(assembly), $"licenseType=\"(FREE|STANDARD)\"", RegexOptions.IgnoreCase);
            if (!result.Success)
            {
                return null;
            }
            return string.Equals(result.Groups[1].Value, "STANDARD", StringComparison.OrdinalIgnoreCase);
        }
        static private string enumerateMetaDataAttributes(Assembly assembly)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.enumerateMetaDataAttributes()");
            try
            {
                // Reads the whole of the first manifest resource whose name ends with the assembly
                // name plus ".metadata", ignoring case. If there is none, or reading fails, an
                // empty string is returned.
                var expected = assembly.GetName().Name + ".metadata";
                foreach (var name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(expected, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = assembly.GetManifestResourceStream(name))
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.enumerateMetaDataAttributes()", x);
            }
            return string.Empty;
        }
        public static bool isDevelopment()
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.isDevelopment()");
            try
            {
                // Development mode depends only on whether the development file exists in the
                // force folder.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cForce, SOLNOTECLicensePaths.cDevelopment);
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.isDevelopment()", x);
            }
            return false;
        }
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.flagExists() folder= {folder}, sku= {sku}");
            try
            {
                if (SOLNOTECFile.Exists(folder, sku))
                {
                    return true;
                }
                // The shared ALL file sets the flag for every sku.
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
                {
                    return true;
                }
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECLicenseFiles.flagExists()", x);
            }
            return false;
        }
    }
}
