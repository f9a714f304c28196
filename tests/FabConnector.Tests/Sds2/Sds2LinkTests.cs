using System.IO;
using FabConnector.Sds2;
using Microsoft.Win32;
using Xunit;

namespace FabConnector.Tests.Sds2
{
    // Finding SDS2 through the registry (Mono's, kept by the tests in a folder of their own) and
    // reading through it: every read here ends at the licence, which the stand-in never grants.
    // The registry is the machine's, so these share a collection with the others that change it.
    [Collection("Machine state")]
    public class Sds2LinkTests
    {
        /// <summary>
        /// Each version is a subkey of this key, holding SDS2_BINDIR.
        /// </summary>
        const string Installs = @"SOFTWARE\Design Data\SDS2";
        static readonly string Scratch = TestFolders.Fresh("sds2");

        /// <summary>A stand-in install: a bin folder holding the API, as setup.sh makes one.</summary>
        static string Install(string version, bool register = true)
        {
            var bin = Path.Combine(Scratch, version, "bin");
            Directory.CreateDirectory(bin);
            File.Copy(typeof(DesignData.SDS2.Linker).Assembly.Location, Path.Combine(bin, "DesignData.SDS2.dll"), true);
            if (register)
                using (var key = Registry.LocalMachine.CreateSubKey(Installs + @"\" + version)) key.SetValue("SDS2_BINDIR", bin);
            return bin;
        }

        [Fact]
        public void LinkSaysWhySds2CantBeUsed()
        {
            // Starts from no installs at all. false means no error if the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(Installs, false);
            Assert.Equal("SDS2 isn't installed on this computer.", Sds2Link.Link(null).Error);

            var bin = Install("2025");
            // A blank folder counts as unset, so the registered 2025 install is found but isn't
            // open.
            var notOpen = Sds2Link.Link("  ");
            Assert.True(notOpen.NotRunning);
            Assert.Equal("SDS2 isn't open.", notOpen.Error);
            Assert.Contains("SDS2 2025", notOpen.Detail);
            // A configured folder that doesn't exist is reported as such; the registry is not
            // tried instead.
            Assert.Equal("The SDS2 version set in appsettings.json can't be used.", Sds2Link.Link(Path.Combine(Scratch, "nowhere")).Error);
            Assert.Equal("SDS2 2019 is too old for the connector.", Sds2Link.Link(Install("2019")).Error);

            var linked = Sds2Link.Link(bin);
            Assert.True(linked.Ok);
            Assert.Equal(("2025", "2025", "Sds2.BinDirectory in appsettings.json"), (linked.Linked.Release, linked.Linked.VersionKey, linked.LinkedBy));
            // A configured folder works even with no registry entry for it.
            Assert.True(Sds2Link.Link(Install("2026", register: false)).Ok);

            // Linked, a probe stops at the licence (a read does too: HeadlessTests).
            var probe = Sds2Reader.Probe(new ReadRequest { Sds2BinDirectory = bin });
            Assert.Equal(("No SDS2 API licence is available.", "SDS2 2025 (2025)"), (probe.Error, probe.Program));
        }
    }
}
