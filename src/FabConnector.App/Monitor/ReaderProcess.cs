using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;

namespace FabConnector.App
{
// The child process started by ReaderHost.
//
//   FabConnector.exe --probe sds2 --request F --out O
//                                                  -> probe the model, write a ProbeResult
//   FabConnector.exe --read  sds2 --request F --out O
//                                                  -> read the model, write a ReadResult
//
// Progress lines go to stdout as plain text: the reader assemblies' own printing goes through
// the Console, and anything interleaved in a binary channel would corrupt it.
    internal static class ReaderProcess
    {
        public static bool Requested(string[] args)
        {
            // Either flag makes startup run this process instead of the monitor.
            return Array.IndexOf(args, "--probe") >= 0 || Array.IndexOf(args, "--read") >= 0;
        }

        public static int Run(string[] args)
        {
            // If both flags are present, --probe wins.
            bool probe = Array.IndexOf(args, "--probe") >= 0;
            // A missing program name reaches the default case of Probe or Read and comes back as
            // an "Unknown program" error.
            string system = Arg(args, probe ? "--probe" : "--read") ?? "";
            string requestPath = Arg(args, "--request");
            string outPath = Arg(args, "--out");
            // Without an output path no result can be written, so exit code 2 is kept apart from
            // 1, which means a failure that was reported.
            if (outPath == null) return 2;

            // Separate log file, so a reader can't share one with the running monitor.
            Logger.Init(AppSettings.Load().Export.LogDirectory, "reader_" + system);

            // Output goes out through the redirected stream already wrapped in UTF-8 - whatever
            // encoding the console itself would pick otherwise mojibakes anything outside code
            // page 437 (file paths with accented folders, name fragments in questions).
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var progress = new PipeProgress(stdout);

            // Handles exceptions that escape on other threads, which the catch below can't see, so
            // the monitor still finds a result file before the process dies.
            AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e) {
                var ex = e.ExceptionObject as Exception;
                Logger.WriteCrash(ex);
                // ErrorDetail stays null when the thrown object isn't an Exception.
                WriteResult(outPath, probe
                    ? (object)new ProbeResult { System = system, Error = "The reader stopped unexpectedly.", ErrorDetail = ex?.Message }
                    : new ReadResult { Error = "The reader stopped unexpectedly: " + (ex?.Message ?? "unknown error") });
            };

            try {
                // A missing request file, or JSON that deserializes to null, falls back to a
                // default request.
                var request = (requestPath != null && File.Exists(requestPath))
                    ? JsonConvert.DeserializeObject<ReadRequest>(File.ReadAllText(requestPath)) ?? new ReadRequest()
                    : new ReadRequest();
                // The program name from the command line always overrides whatever the request
                // file carried.
                request.System = system;
                Logger.Info((probe ? "Probe" : "Read") + " " + system + ": scope " + request.Scope + ", expected '" + request.ExpectedModel + "'");

                // Both are isolated further below.
                object result = probe ? (object)Probe(system, request) : Read(system, request, progress);
                WriteResult(outPath, result);
                return 0;
            }
            catch (Exception ex) {
                Logger.Error("Reader failed.", ex);
                WriteResult(outPath, probe
                    ? (object)new ProbeResult { System = system, Error = "Couldn't read " + Systems.Label(system) + ".", ErrorDetail = ex.Message }
                    : new ReadResult { Error = ex.GetType().Name + ": " + ex.Message });
                return 1;
            }
        }

        private static ProbeResult Probe(string system, ReadRequest request)
        {
            switch (system) {
                case "sds2": return ProbeSds2(request);
                case "tekla": return ProbeTekla();
                case "solidworks": return ProbeSolidWorks();
                default: return new ProbeResult { System = system, Error = "Unknown program '" + system + "'." };
            }
        }

        private static ReadResult Read(string system, ReadRequest request, IReadProgress progress)
        {
            switch (system) {
                case "sds2": return ReadSds2(request, progress);
                case "tekla": return ReadTekla(request, progress);
                case "solidworks": return ReadSolidWorks(request, progress);
                default: return new ReadResult { Error = "Unknown program '" + system + "'." };
            }
        }

        // Each call into a reader lives in its own method and is marked NoInlining, so the
        // JIT only resolves that reader's assemblies when the corresponding case runs. Inline,
        // probing SolidWorks would also drag in Tekla's assemblies forever.
        [MethodImpl(MethodImplOptions.NoInlining)] private static ProbeResult ProbeSds2(ReadRequest r) { return FabConnector.Sds2.Sds2Reader.Probe(r); }
        [MethodImpl(MethodImplOptions.NoInlining)] private static ProbeResult ProbeTekla() { return FabConnector.Tekla.TeklaReader.Probe(); }
        [MethodImpl(MethodImplOptions.NoInlining)] private static ProbeResult ProbeSolidWorks() { return FabConnector.SolidWorks.SolidWorksReader.Probe(); }
        [MethodImpl(MethodImplOptions.NoInlining)] private static ReadResult ReadSds2(ReadRequest r, IReadProgress p) { return FabConnector.Sds2.Sds2Reader.Read(r, p); }
        [MethodImpl(MethodImplOptions.NoInlining)] private static ReadResult ReadTekla(ReadRequest r, IReadProgress p) { return FabConnector.Tekla.TeklaReader.Read(r, p); }
        [MethodImpl(MethodImplOptions.NoInlining)] private static ReadResult ReadSolidWorks(ReadRequest r, IReadProgress p) { return FabConnector.SolidWorks.SolidWorksReader.Read(r, p); }

        private static string Arg(string[] a, string name)
        {
            int i = Array.IndexOf(a, name);
            // Returns null when the flag is absent or is the last argument. The following argument
            // is taken as-is, even if it is another flag.
            return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null;
        }

        private static void WriteResult(string path, object result)
        {
            // Via a temp file, so the monitor never reads a half-written result.
            try {
                // File.Move throws when the destination exists, so any earlier result is deleted
                // first.
                string tmp = path + ".part";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(result));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { Logger.Error("Writing the reader's result failed.", ex); }
        }

        // Progress, pipe side

        private sealed class PipeProgress : IReadProgress
        {
            private readonly StreamWriter _out;
            private readonly object _gate = new object();

            public PipeProgress(StreamWriter output) { _out = output; }

            public void Log(string message)
            {
                // Also written to the reader's own log file, so it survives if the pipe is gone.
                Logger.Info(message);
                Send(new ReaderMessage { Type = "log", Message = message });
            }

            public void Stage(string stage, int done, int total)
            {
                Send(new ReaderMessage { Type = "stage", Stage = stage, Done = done, Total = total });
            }

            private void Send(ReaderMessage m)
            {
                try {
                    // One JSON object per line; the lock stops concurrent calls from interleaving
                    // within a line. Write failures, such as a closed pipe, are swallowed so
                    // progress reporting can't abort a read.
                    lock (_gate) _out.WriteLine(JsonConvert.SerializeObject(m));
                } catch { }
            }
        }
    }
}
