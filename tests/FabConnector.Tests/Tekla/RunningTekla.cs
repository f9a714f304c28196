using System;
using System.Diagnostics;
using System.IO;

namespace FabConnector.Tests.Tekla
{
    /// <summary>The Tekla Structures stand-in (stubs/Tekla) running with a model folder open, until disposed.</summary>
    internal sealed class RunningTekla : IDisposable
    {
        public static readonly string Bin = Repo.In("stubs", "Tekla", "2024.0", "bin");
        public static readonly string Example = Repo.In("stubs", "Tekla", "model", "Harbour");
        readonly Process _program;

        public RunningTekla(string modelFolder, string program = null)
        {
            _program = Process.Start(new ProcessStartInfo(program ?? Path.Combine(Bin, "TeklaStructures"), $"\"{modelFolder}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            });
            // Up once it says the model is open.
            _program.StandardOutput.ReadLine();
        }

        public void Dispose() => Repo.Stop(_program);
    }
}
