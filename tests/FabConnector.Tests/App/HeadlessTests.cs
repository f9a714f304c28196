/*
 * Drives the built FabConnector.exe end to end as a command-line program. The constructor copies
 * the build output into a folder of its own and writes an appsettings.json that points at the
 * TorteVoServer fixture and a private output folder. Run starts the exe under mono and scans its
 * stdout, and Export wraps Run for --export-release and parses the JSON file the exe writes. Tests
 * check the exit codes (0 for success, 1 for a FAILED line, 2 for usage or ambiguity) and the
 * printed text. Settings can be rewritten partway through a test, because every Run starts a new
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FabConnector.Tests.TorteVo;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FabConnector.Tests.App
{
    // FabConnector.exe run as a script runs it, under Mono, from a copy of its folder whose
    // appsettings.json points at the TorteVo stand-in; every read goes through a reader child process.
    [Collection("Machine state")]
    public class HeadlessTests : IClassFixture<TorteVoServer>
    {
        /// <summary>
        /// Supplies the BaseUrl written into the settings and the base of the expected sign-in and
        /// review links.
        /// </summary>
        readonly TorteVoServer _server;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own copied
        /// exe folder and settings file.
        /// </summary>
        readonly string _exe = TestFolders.Fresh("exe");
        /// <summary>
        /// Written as Export.OutputDirectory; Export gives each result a new GUID file name here.
        /// </summary>
        readonly string _output = TestFolders.Fresh("out");

        public HeadlessTests(TorteVoServer server)
        {
            _server = server;
            // Copies only the top-level files of the net48 build folder, not its subfolders;
            // File.Copy without overwrite would throw if _exe already held a file of the same
            // name.
            foreach (var file in Directory.GetFiles(Repo.In("src", "FabConnector.App", "bin", Repo.Configuration, "net48")))
                File.Copy(file, Path.Combine(_exe, Path.GetFileName(file)));
            // Starts with an empty SDS2 bin directory; AnSds2ReadStopsAtTheLicence rewrites it
            // with a real path.
            Settings("");
        }

        /// <summary>
        /// Replaces the whole file on each call, so all four sections are written every time rather
        /// than patched.
        /// </summary>
        void Settings(string sds2BinDirectory) => File.WriteAllText(Path.Combine(_exe, "appsettings.json"), new JObject
        {
            ["TorteVo"] = new JObject { ["BaseUrl"] = _server.BaseUrl },
            ["Export"] = new JObject { ["OutputDirectory"] = _output },
            ["Sds2"] = new JObject { ["BinDirectory"] = sds2BinDirectory },
            ["Connector"] = new JObject { ["CheckForUpdates"] = false },
        }.ToString());

        /// <summary>Runs the exe; a device sign-in it prints is approved by opening its link.</summary>
        (int Exit, string Out, string Err) Run(string args)
        {
            // The exe path is quoted so a folder containing spaces stays one argument; args is
            // appended as given, so callers quote values that contain spaces themselves, as in
            // --label "IFA 2".
            using var p = Process.Start(new ProcessStartInfo("mono", $"\"{_exe}/FabConnector.exe\" {args}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // Stderr is drained asynchronously while stdout is read line by line; reading them one
            // after the other could stall if the child filled the stderr pipe while the test was
            // blocked on stdout.
            var err = p.StandardError.ReadToEndAsync();
            var output = new StringBuilder();
            for (string line; (line = p.StandardOutput.ReadLine()) != null;)
            {
                output.AppendLine(line);
                if (line.Trim().StartsWith("(or open ")) TorteVoServer.Open(line.Trim().Substring(9).TrimEnd(')')).GetAwaiter().GetResult();
            }
            // Once stdout has ended, WaitForExit makes ExitCode readable, and err.Result returns
            // the stderr text that was gathered alongside.
            p.WaitForExit();
            return (p.ExitCode, output.ToString(), err.Result);
        }

        JObject Export(string args)
        {
            var file = Path.Combine(_output, Guid.NewGuid().ToString("N") + ".json");
            var (exit, output, err) = Run($"--export-release {args} --out \"{file}\"");
            // The exe's own stdout and stderr become the failure message when the exit code isn't
            // 0.
            Assert.True(exit == 0, output + err);
            Assert.Contains("wrote " + file, output);
            return JObject.Parse(File.ReadAllText(file));
        }

        [Fact]
        public void ExportReadsTheOpenTeklaModelByItsScope()
        {
            using (RunningProgram.Tekla())
            {
                // The whole open model, B1 and C1, is exported with scope kind "marks"; --job
                // harbour is accepted here, whereas --job Depot below is refused.
                var whole = Export("--system tekla --job harbour --purpose for_approval --label \"IFA 2\"");
                Assert.Equal(new[] { "B1", "C1" }, whole["members"].Select(m => (string)m["piece_mark"]));
                Assert.Equal(("marks", "for_approval", "IFA 2"), ((string)whole["release"]["scope"]["kind"], (string)whole["release"]["purpose"], (string)whole["release"]["label"]));

                // --phases 2 narrows the scope to kind "sequences" and leaves only C1, and
                // --selection also yields just C1.
                var phase = Export("--system tekla --phases 2");
                Assert.Equal(("sequences", "C1"), ((string)phase["release"]["scope"]["kind"], (string)phase["members"].Single()["piece_mark"]));
                Assert.Equal("C1", (string)Export("--system tekla --selection")["members"].Single()["piece_mark"]);

                // Run is called directly here, since Export asserts a zero exit.
                var (exit, _, err) = Run("--export-release --system tekla --job Depot --out x.json");
                Assert.Equal(1, exit);
                Assert.StartsWith("FAILED: The model open in Tekla changed", err);
            }
            // After the using block is disposed, the exe is expected to exit 1 with exactly this
            // first stderr line.
            Assert.Equal((1, "FAILED: Tekla Structures isn't running. Start Tekla Structures and open your model; FabConnector reads the model that is open."),
                Failed(Run("--export-release --system tekla --out x.json")));
        }

        /// <summary>The exit code and the first line of what went to stderr.</summary>
        static (int, string) Failed((int Exit, string Out, string Err) run) => (run.Exit, run.Err.Split('\n')[0].Trim());

        [Fact]
        public void AnSds2ReadStopsAtTheLicence()
        {
            // Lays out <folder>/2025/bin holding a copy of the DesignData.SDS2.dll shipped with
            // the build.
            var bin = Path.Combine(TestFolders.Fresh("sds2-install"), "2025", "bin");
            Directory.CreateDirectory(bin);
            File.Copy(Path.Combine(_exe, "DesignData.SDS2.dll"), Path.Combine(bin, "DesignData.SDS2.dll"));
            // Registers that folder as SDS2_BINDIR under HKLM, which needs rights to write the
            // machine registry; the "Machine state" collection keeps these tests from running in
            // parallel with others in that collection.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Design Data\SDS2\2025"))
            {
                key.SetValue("SDS2_BINDIR", bin);
                // Flush writes the key out before the child process starts.
                key.Flush();
            }
            // Sds2.BinDirectory is set to the same folder as the registry value.
            Settings(bin);

            Assert.Equal((1, "FAILED: No SDS2 API licence is available on this seat."), Failed(Run("--export-release --system sds2 --out x.json")));
        }

        [Fact]
        public async Task PublishSignsInOnceThenPublishesToTheModelSource()
        {
            using (RunningProgram.Tekla())
            {
                // The first publish prints a device sign-in prompt, and Run opens its link so the
                // exe can go on and publish to source ms1.
                var first = Run("--publish-release --system tekla --source ms1 --label \"IFF 1\"");
                Assert.True(first.Exit == 0, first.Out + first.Err);
                Assert.Contains("Sign in: open " + _server.BaseUrl + "/connect and enter ", first.Out);
                Assert.Contains("signed in as Ann Fitter (ann@steelco.example)", first.Out);
                Assert.Contains("published Harbour — IFF 1: Published to Harbour Tower > Main steel: 2 marks, 4 pieces", first.Out);
                // Takes the single stdout line that starts with "review: " and drops those eight
                // characters to get the review URL.
                var review = first.Out.Split('\n').Single(l => l.Trim().StartsWith("review: ")).Trim().Substring(8);
                Assert.StartsWith(_server.BaseUrl + "/c/c1/p/p1/releases/rel_", review);
                Assert.StartsWith("Harbour — IFF 1", await TorteVoServer.Open(review));

                // The sign-in is saved: the next script run doesn't ask again.
                var second = Run("--publish-release --system tekla --source ms1 --company c1");
                Assert.Equal(0, second.Exit);
                Assert.DoesNotContain("Sign in:", second.Out);

                // An unknown source exits 2, and stderr lists the valid --source and --company
                // pairs with their names.
                var unknown = Run("--publish-release --system tekla --source ms9");
                Assert.Equal(2, unknown.Exit);
                Assert.Contains("--source ms1 --company c1   Harbour Tower > Main steel (as Steel Co, fabricator)", unknown.Err);
            }
        }

        [Fact]
        public void SendToACompanysInboxByIdOrByCode()
        {
            using (RunningProgram.Tekla())
            {
                // Both the target and the sender company are named by id.
                var byId = Run("--publish-release --system tekla --to c2 --from c1");
                Assert.True(byId.Exit == 0, byId.Out + byId.Err);
                Assert.Contains("sending to Build GC  (from Steel Co)", byId.Out);
                Assert.Contains("sent Harbour: In Build GC's inbox: 2 marks, 4 pieces", byId.Out);

                // The code is passed in lower case and echoed in upper case.
                var byCode = Run("--publish-release --system tekla --code fc-deck-0003");
                Assert.Equal(0, byCode.Exit);
                Assert.Contains("code FC-DECK-0003 is Deck Co's", byCode.Out);
                Assert.Contains("sent Harbour: In Deck Co's inbox", byCode.Out);

                Assert.Equal((1, "FAILED: No company has the code FC-NONE-0000."), Failed(Run("--publish-release --system tekla --code FC-NONE-0000")));
                // With no target given, more than one company matches, so the exe exits 2 rather
                // than picking one.
                var several = Run("--publish-release --system tekla");
                Assert.Equal(2, several.Exit);
                Assert.Contains("Several companies match", several.Err);
            }
        }

        [Fact]
        public void AScriptThatAsksWronglyGetsTheUsage()
        {
            // A missing --system and an unknown system both exit 2 and print the usage text.
            foreach (var args in new[] { "--export-release --out x.json", "--publish-release --system catia" })
            {
                var run = Run(args);
                Assert.Equal(2, run.Exit);
                Assert.StartsWith("usage: --export-release --system sds2|tekla|solidworks --out <file.json>", run.Err);
            }
            // A bad --purpose exits 2, and stderr holds only the list of allowed values, not the
            // full usage.
            var purpose = Run("--export-release --system tekla --out x.json --purpose for_lunch");
            Assert.Equal((2, "--purpose must be one of: for_approval, for_fabrication, for_record"), (purpose.Exit, purpose.Err.Trim()));
        }
    }
}
