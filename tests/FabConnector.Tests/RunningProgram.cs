/*
 * Starts a program with a model path as its only argument and keeps it running until Dispose stops
 * it through Repo.Stop. The constructor returns only after the program has written its first line
 * of output.
 */
using System;
using System.Diagnostics;

namespace FabConnector.Tests
{
    /// <summary>A stand-in program (stubs/) running with a model open, until disposed.</summary>
    internal sealed class RunningProgram : IDisposable
    {
        public static readonly string TeklaBin = Repo.In("stubs", "Tekla", "2024.0", "bin");
        public static readonly string TeklaModel = Repo.In("stubs", "Tekla", "model", "Harbour");
        public static readonly string SolidWorks = Repo.In("stubs", "SolidWorks", "bin", "SLDWORKS");
        public static readonly string StairAssembly = Repo.In("stubs", "SolidWorks", "model", "Stair.SLDASM");
        readonly Process _program;

        public RunningProgram(string program, string model)
        {
            // The model path is quoted so a path with spaces stays one argument; redirecting
            // output needs UseShellExecute off.
            _program = Process.Start(new ProcessStartInfo(program, $"\"{model}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Up once it says the model is open.
            _program.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Defaults to the TeklaStructures program under TeklaBin and the Harbour model.
        /// </summary>
        public static RunningProgram Tekla(string modelFolder = null, string program = null) =>
            new RunningProgram(program ?? System.IO.Path.Combine(TeklaBin, "TeklaStructures"), modelFolder ?? TeklaModel);

        public void Dispose() => Repo.Stop(_program);
    }
}
