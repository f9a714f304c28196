using System.Threading;
using System.Threading.Tasks;
using FabConnector.App;
using Xunit;

namespace FabConnector.Tests.App
{
    // The monitor's probe, as the window makes it: a reader child (FabConnector.exe --probe, under
    // Mono) started by ReaderHost, its result read back from the file it writes.
    [Collection("Machine state")]
    public class ReaderHostTests
    {
        static readonly string Home = TestFolders.Home;

        [Fact]
        public async Task AProbeRunsInAReaderChild()
        {
            ProbeResult probe;
            // The probe is awaited inside the using block so Tekla is running for its whole run.
            using (RunningProgram.Tekla())
                probe = await ReaderHost.ProbeAsync("tekla", new ReadRequest { System = "tekla" }, CancellationToken.None);

            Assert.True(probe.Ok, probe.Error + " " + probe.ErrorDetail);
            Assert.Equal(("Tekla Structures 2024.0", "Harbour", 2), (probe.Program, probe.ModelName, probe.Phases.Count));
        }
    }
}
