/*
 * Tests of src/License: licence entry names, the flag folders, the driver metadata, the MAC the key
 * is bound to, the debug switch and the control-system version. No test computes a licence key.
 * The whole class is in the DebugFolder collection: the switch tests write flags in the debug folder
 * and must not see the ALL flag of another test (nor leave one behind).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time, never in parallel with each other.
    /// </summary>
    [Collection("DebugFolder")]
    public class LicenseTests
    {
        /// <summary>
        /// Flattens a parsed name into one tuple, so a single Assert.Equal compares every part.
        /// </summary>
        private static (string, string, string, string, string, bool) Parts(string name)
        {
            SkuKey k = SOLNOTECLicenseFiles.parse(name);
            return (k.sku, k.key, k.id, k.version, k.bundle, k.isEntry);
        }

        [Fact]
        public void EntryNames_AreBuiltFromCleanPartsAndParsedBack()
        {
            string bundle = SOLNOTECLicensePaths.cBundles[0];
            // The key is trimmed and upper-cased, the id loses its space and "!", and the version
            // loses its leading "v". The parts are joined as key~sku~id~version~bundle.
            string full = SOLNOTECLicenseFiles.entryName("Sku1", " ab-12 ", "id 7!", "v1.2", bundle);
            Assert.Equal("AB-12~Sku1~id7~1.2~" + bundle, full);
            Assert.Equal(("Sku1", "AB-12", "id7", "1.2", bundle, true), Parts(full));
            // An empty id keeps its slot between the tildes. Without a bundle the name ends at the
            // version.
            Assert.Equal("1~Sku1~~2.0", SOLNOTECLicenseFiles.entryName("Sku1", "1", "", "2.0"));
            // "NoBundle" and the empty version are both left off, so the name ends at the id.
            Assert.Equal("1~Sku1~x", SOLNOTECLicenseFiles.entryName("Sku1", "1", "x", "", "NoBundle"));

            // The key "free" becomes INVALID-KEY and a blank key becomes NO-KEY; both names keep
            // only the sku.
            Assert.Equal("INVALID-KEY~Sku1", SOLNOTECLicenseFiles.entryName("Sku1", "free"));
            Assert.Equal("NO-KEY~Sku1", SOLNOTECLicenseFiles.entryName("Sku1", "  "));
            // Parsing NO-KEY gives an empty key, and the name still counts as an entry.
            Assert.Equal(("Sku1", "", "", "", "", true), Parts("NO-KEY~Sku1"));
            // Keys are upper-cased up to 64 characters; a 65-character key becomes cBadKey.
            Assert.Equal(new string('A', 64), SOLNOTECLicenseFiles.fileKey(new string('a', 64)));
            Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            // The 40 dashes are dropped and the 40 z's are cut to 32.
            Assert.Equal(new string('z', 32), SOLNOTECLicenseFiles.fileId(string.Concat(Enumerable.Repeat("z-", 40))));
            // "v" is dropped and the 17-character rest is cut to 16 characters,
            // "1.2.3.4.5.6.7.8.".
            Assert.Equal("1.2.3.4.5.6.7.8.", SOLNOTECLicenseFiles.fileVersion("v1.2.3.4.5.6.7.8.9"));

            string free = SOLNOTECLicenseFiles.freeName("Sku1", "x", "2.0");
            Assert.Equal("FREE~Sku1~x~2.0", free);
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(free)));
            Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("ABCD~Sku1")));
            // A site name pairs the upper-cased key with the fixed cSiteSku.
            Assert.Equal("ABCD~" + SOLNOTECLicensePaths.cSiteSku, SOLNOTECLicenseFiles.siteName("abcd"));
            string bundled = SOLNOTECLicenseFiles.bundleName(bundle, "12");
            // The bundle rides in the sku behind cBundlePrefix, and bundleOfSku recovers it.
            Assert.Equal("12~" + SOLNOTECLicensePaths.cBundlePrefix + bundle, bundled);
            Assert.Equal(bundle, SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.parse(bundled).sku));

            // A name without "~" is a plain flag: its whole text is the sku and isEntry is false.
            // Six parts, as on the next line, is not an entry either.
            Assert.Equal(("plain", "", "", "", "", false), Parts("plain"));
            Assert.False(SOLNOTECLicenseFiles.parse("a~b~c~d~e~f").isEntry);
        }

        [Fact]
        public void Folders_HoldFlagsAndTheDevelopmentFlag()
        {
            // A unique temporary folder, deleted in finally.
            string dir = Path.Combine(Path.GetTempPath(), "LicenseTests-" + Guid.NewGuid().ToString("N"));
            // Set just before the development flag is written in the shared force folder, so
            // finally deletes that flag only when this test may have made it.
            bool madeDevelopment = false;
            try
            {
                SOLNOTECLicenseFiles.writeFlag(dir, "AB12~Sku1");
                // Writing the same flag twice must leave a single entry.
                SOLNOTECLicenseFiles.writeFlag(dir, "AB12~Sku1");
                SOLNOTECLicenseFiles.writeFlag(dir, "Sku2");
                Assert.Equal(new[] { ("Sku1", true), ("Sku2", false) },
                    SOLNOTECLicenseFiles.list(dir).Select(k => (k.sku, k.isEntry)));
                Assert.True(SOLNOTECLicenseFiles.flagExists(dir, "Sku2"));
                Assert.False(SOLNOTECLicenseFiles.flagExists(dir, "Sku3"));
                // The cAll flag makes flagExists true for any sku, even one never written.
                SOLNOTECLicenseFiles.writeFlag(dir, SOLNOTECLicensePaths.cAll);
                Assert.True(SOLNOTECLicenseFiles.flagExists(dir, "Sku3"));
                SOLNOTECLicenseFiles.delete(dir, SOLNOTECLicensePaths.cAll);
                Assert.False(SOLNOTECLicenseFiles.flagExists(dir, "Sku3"));
                SOLNOTECLicenseFiles.clearFolder(dir);
                Assert.Empty(SOLNOTECLicenseFiles.list(dir));

                // From here on the real shared folders are used; ensureDirs creates the debug and
                // extensions folders.
                SOLNOTECLicenseFiles.ensureDirs();
                Assert.True(Directory.Exists(SOLNOTECLicensePaths.cDebug) && Directory.Exists(SOLNOTECLicensePaths.cExtensions));
                // Development must be off before its flag exists, or the next assertion would
                // prove nothing.
                Assert.False(SOLNOTECLicenseFiles.isDevelopment());
                madeDevelopment = true;
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cForce, SOLNOTECLicensePaths.cDevelopment);
                Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            }
            finally
            {
                if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
                if (madeDevelopment) { SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cForce, SOLNOTECLicensePaths.cDevelopment); }
            }
        }

        [Fact]
        public void Metadata_GivesTheDriverVersionAndLicenceType()
        {
            var driver = typeof(SOLNOTECLicenseFiles).Assembly;
            // The driver assembly reports 1.0.0 and requires a licence. The test assembly carries
            // no such data: "" for the version and null, not false, for licenseRequired.
            Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(driver));
            Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
        }

        [Fact]
        public void MAC_IsTheFirstEthernetAddressInUpperCase()
        {
            // The expected MAC is computed here independently: the first non-loopback interface
            // with a 6-byte address, as upper-case hex joined by ":", or "" when there is none.
            byte[] first = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(b => b.Length == 6);
            string expected = first == null ? "" : string.Join(":", first.Select(b => b.ToString("X2")));
            Assert.Equal(expected, SOLNOTECLicenseKey.MAC());
        }

        [Fact]
        public void DebugSwitch_FollowsItsOwnFlagAndTheAllFlag()
        {
            // The switch is built on the test assembly, so its own flag is the assembly's name.
            var assembly = typeof(LicenseTests).Assembly;
            string own = assembly.GetName().Name;
            var changes = new List<bool>();
            int count() { lock (changes) { return changes.Count; } }
            var output = new StringWriter();
            var writer = TextWriter.Synchronized(output);
            string text() { lock (writer) { return output.ToString(); } }   // the synchronized writer locks itself
            var console = Console.Out;
            var debug = new SOLNOTECDebugSwitch(assembly, "TestModule", false);
            debug.onChanged = on => { lock (changes) { changes.Add(on); } };
            // Console output is redirected before Start, so the state lines the switch prints are
            // captured.
            Console.SetOut(writer);
            try
            {
                SOLNOTECLicenseFiles.ensureDirs();
                debug.Start();
                // Both its own flag and the cAll flag must turn the switch on when written and off
                // when deleted, with one onChanged call each time.
                foreach (string flag in new[] { own, SOLNOTECLicensePaths.cAll })
                {
                    int before = count();
                    SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, flag);
                    Assert.True(House.Until(() => count() == before + 1, 5), flag + " not seen");
                    Assert.True(changes[before] && debug.isOn);
                    debug.Log("hello " + flag);
                    // Log writes the module name, ": " and then the text.
                    Assert.True(House.Until(() => text().Contains("TestModule: hello " + flag), 5));
                    SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, flag);
                    Assert.True(House.Until(() => count() == before + 2, 5), flag + " removal not seen");
                    Assert.False(changes[before + 1] || debug.isOn);
                }
                // Keeps the last word of each "is now" state line. Two on/off cycles must give
                // LOGGING,IDLE,LOGGING,IDLE.
                string states = string.Join(",", text().Split('\n')
                    .Where(l => l.StartsWith("TestModule [" + SOLNOTECControl.cIdle + "] is now ")).Select(l => l.Trim().Split(' ').Last()));
                Assert.Equal("LOGGING,IDLE,LOGGING,IDLE", states);
            }
            finally
            {
                // The console is restored first, then both flags are deleted whatever failed, so
                // no cAll flag is left for another test.
                Console.SetOut(console);
                debug.Dispose();
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, own);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            }
        }

        [Fact]
        public void DebugSwitch_AlsoOnCountsAtStartAndAtEachPoll()
        {
            bool condition = true;
            var changes = new List<bool>();
            using var debug = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "TestModule", false);
            // alsoOn is read at Start and at each poll, so setting condition to false turns the
            // switch off at the next poll.
            debug.alsoOn = () => condition;
            debug.onChanged = on => { lock (changes) { changes.Add(on); } };
            debug.Start();
            Assert.True(debug.isOn);
            condition = false;
            // 40 seconds covers one 30-second poll.
            Assert.True(House.Until(() => !debug.isOn, 40), "still on after the 30 s poll");
            // Exactly one on and one off, with no repeated notifications.
            lock (changes) { Assert.Equal(new[] { true, false }, changes); }
        }

        [Fact]
        public void HomeVersion_IsUnknownUntilFoundThenCached()
        {
            // The variable's value is saved and restored in finally.
            string before = Environment.GetEnvironmentVariable("CRESTRON_VERSION");
            try
            {
                // It asks at most three times a minute: twice unanswered, then answered.
                Environment.SetEnvironmentVariable("CRESTRON_VERSION", null);
                Assert.Equal("", SOLNOTECHomeVersion.version());
                // With no version known, passing true as the third argument makes atLeast answer
                // true.
                Assert.True(SOLNOTECHomeVersion.atLeast(2, 0, true));
                Environment.SetEnvironmentVariable("CRESTRON_VERSION", "2.8005.00021");
                Assert.Equal("2.8005.00021", SOLNOTECHomeVersion.version());
                Environment.SetEnvironmentVariable("CRESTRON_VERSION", "3.1");
                // Once found, the version is cached, so the change to 3.1 is not seen.
                Assert.Equal("2.8005.00021", SOLNOTECHomeVersion.version());
                // Compares major, then minor: 2.8005 passes and 2.8006 and 3.0 fail, while 1.9999
                // passes because major 2 is above 1.
                Assert.True(SOLNOTECHomeVersion.atLeast(2, 8005));
                Assert.False(SOLNOTECHomeVersion.atLeast(2, 8006));
                Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
                Assert.True(SOLNOTECHomeVersion.atLeast(1, 9999));
            }
            finally { Environment.SetEnvironmentVariable("CRESTRON_VERSION", before); }
        }
    }
}
