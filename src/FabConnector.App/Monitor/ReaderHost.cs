using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FabConnector.App
{
// Isolates the monitor from model quirks and crashes.
//
// Reading a model can fail in ways that kill the process (SDS/2 tells the Interop host to
// exit; a reflection quirk escapes the worker), and an injected assembly can't always be
// unloaded, so re-reading in-process would drag the whole app down with it.
//
// A reader runs in its own copy of the exe. The monitor writes the job to a file, starts
// one, forwards its progress lines as they arrive, and reads back a file of results. If it
// dies, the monitor gets an error and carries on - the next poll starts a fresh reader.
    internal static class ReaderHost
    {
        /// <summary>
        /// The running main module, so a reader is the same build as the monitor. The Process
        /// handle is released as soon as the path is read.
        /// </summary>
        private static string Exe { get { using (var current = Process.GetCurrentProcess()) return current.MainModule.FileName; } }

        // Under Mono the process is the runtime, not FabConnector.exe: the reader is started as the
        // runtime running this exe.
        private static string ExeArgs { get { return Type.GetType("Mono.Runtime") == null ? "" : "\"" + typeof(ReaderHost).Assembly.Location + "\" "; } }

        // Everything the monitor reads gets written to disk anyway, so - where the model
        // hasn't been saved - these live in the temp folder, separate from the exports.
        private static string WorkFolder
        {
            get
            {
                // CreateDirectory does nothing when the folder exists, so this is safe on every
                // access.
                string folder = Path.Combine(Path.GetTempPath(), "FabConnector");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// A probe gives up after two minutes. Failures come back as a ProbeResult with error and
        /// detail kept separate.
        /// </summary>
        public static Task<ProbeResult> ProbeAsync(string system, ReadRequest hint, CancellationToken ct)
        {
            return RunAsync<ProbeResult>("--probe", system, hint, null, TimeSpan.FromMinutes(2), ct,
                delegate(string error, string detail) { return new ProbeResult { System = system, Error = error, ErrorDetail = detail }; });
        }

        public static Task<ReadResult> ReadAsync(ReadRequest request, Action<ReaderMessage> onMessage, CancellationToken ct)
        {
            // A read has no timeout, only cancellation. Error and detail are joined into a single
            // Error string.
            return RunAsync<ReadResult>("--read", request.System, request, onMessage, Timeout.InfiniteTimeSpan, ct,
                delegate(string error, string detail) { return new ReadResult { Error = detail == null ? error : error + " " + detail }; });
        }

        // A reader should answer in well under a second; if it doesn't within this long it's
        // wedged (a dialog behind the model's window, a command that won't return), and left
        // alone it stops everything - Tekla won't let a command start until the last one has
        // finished. Generous, so a genuinely slow read isn't cut off.
        private static async Task<T> RunAsync<T>(string verb, string system, ReadRequest request,
                                                 Action<ReaderMessage> onMessage, TimeSpan timeout, CancellationToken ct,
                                                 Func<string, string, T> failed) where T : class
        {
            // A fresh id per job keeps concurrent readers from sharing request or result files.
            string jobId = Guid.NewGuid().ToString("N");
            string requestPath = Path.Combine(WorkFolder, jobId + ".request.json");
            string outPath = Path.Combine(WorkFolder, jobId + ".result.json");
            File.WriteAllText(requestPath, JsonConvert.SerializeObject(request));

            // Stray stdout lines and stderr lines, used only for the log when no result file
            // appears.
            var lastLines = new Queue<string>();
            Process p = null;
            try {
                // Paths are quoted because the temp folder may contain spaces.
                var args = ExeArgs + verb + " " + system
                    + " --request \"" + requestPath + "\" --out \"" + outPath + "\"";
                // WorkingDirectory = our folder: the Interop launcher resolves the version's
                // interop assemblies relative to the current directory.
                var psi = new ProcessStartInfo(Exe, args) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = AppContext.BaseDirectory
                };

                p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // An event fires once, on its own thread, any time after - so the waiting
                // task is completed from it rather than polled for.
                var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // TrySetResult, because cancellation may already have completed this task.
                p.Exited += delegate { exited.TrySetResult(true); };
                p.OutputDataReceived += delegate(object _, DataReceivedEventArgs e) {
                    // Null Data marks the end of the stream, and blank lines carry nothing.
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    try {
                        var m = JsonConvert.DeserializeObject<ReaderMessage>(e.Data);
                        // One JSON message per line. onMessage runs on the output-reading thread,
                        // not the caller's.
                        if (m != null && onMessage != null) onMessage(m);
                    } catch { Keep(lastLines, e.Data); }   // not one of ours - PCS prints to our console
                };
                p.ErrorDataReceived += delegate(object _, DataReceivedEventArgs e) {
                    if (!string.IsNullOrWhiteSpace(e.Data)) Keep(lastLines, e.Data);
                };

                try {
                    // Handlers are attached before Start so no early line or exit is missed. The
                    // Begin…ReadLine calls must come after Start.
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // Waits for a reader to exit, but not forever: Tekla refuses to start a
                    // new command until the last one returns, so a wedged reader would
                    // otherwise stop every model from being read afterwards.
                    using (ct.Register(delegate() { exited.TrySetCanceled(); })) {
                        // With no timeout, a cancellation makes the await throw straight to the
                        // catch below. With a timeout, finished is true only when the exit won the
                        // race.
                        bool finished = timeout == Timeout.InfiniteTimeSpan
                            ? await exited.Task.ConfigureAwait(false)
                            : ReferenceEquals(await Task.WhenAny(exited.Task, Task.Delay(timeout)).ConfigureAwait(false), exited.Task);
                        // Cancellation also completes the exit task, so it must be checked before
                        // finished.
                        if (exited.Task.IsCanceled) throw new TaskCanceledException(exited.Task);
                        if (!finished) {
                            // The wedged reader is killed so it stops holding up the model.
                            Kill(p);
                            return failed(string.Format("{0} didn't answer within {1:F0} seconds.", Systems.Label(system), timeout.TotalSeconds),
                                "It may be busy (a dialog open, or a long command running). Try again in a moment.");
                        }
                    }
                    // The parameterless wait also drains the redirected streams, so lastLines is
                    // complete before it's logged.
                    p.WaitForExit();

                    // Only the result file counts as success; the exit code isn't checked when
                    // it's present.
                    if (File.Exists(outPath)) {
                        var result = JsonConvert.DeserializeObject<T>(File.ReadAllText(outPath));
                        // A file holding "null" deserialises to null and is reported as a failure.
                        return result ?? failed("The reader returned nothing.", null);
                    }
                    Logger.Warn(string.Format("Reader {0} {1} exited {2} without a result. Last output: {3}",
                        verb, system, p.ExitCode, string.Join(" | ", lastLines)));
                    return failed(string.Format("The {0} reader stopped unexpectedly (exit code {1}).",
                        Systems.Label(system), p.ExitCode),
                        "Details are in the reader's log. Try again; if it keeps happening, send the log to TorteVo support.");
                }
                catch (TaskCanceledException) { Kill(p); throw new OperationCanceledException(ct); }
                finally { TryDelete(requestPath); TryDelete(outPath); }
            }
            finally {
                // Disposed only after the inner finally has removed both files.
                if (p != null) p.Dispose();
            }
        }

        private static void Keep(Queue<string> q, string line)
        {
            // Locked because the stdout and stderr handlers run on different threads. Keeps the
            // last 20 lines, each cut to 300 characters.
            lock (q) {
                q.Enqueue(line.Length > 300 ? line.Substring(0, 300) : line);
                while (q.Count > 20) q.Dequeue();
            }
        }

        private static void Kill(Process p)
        {
            // The process can exit between the check and Kill; the resulting exception is ignored.
            try { if (!p.HasExited) p.Kill(); } catch { }
        }

        private static void TryDelete(string path)
        {
            // Failures are ignored, which can leave a file behind in the temp folder.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ---- which systems are running ---------------------------------------------------
        // The monitor asks this on every poll, so it has to be quick: a process lookup, plus
        // - for SDS/2 - one COM class lookup per release run (registry only, never a launch).

        public static Dictionary<string, string> Running()
        {
            // Each check is wrapped so one that throws shows that program as not running (null)
            // instead of failing the whole poll.
            return new Dictionary<string, string> {
                { "sds2", Safe(delegate() { return RunningSds2(); }) },
                { "tekla", Safe(delegate() { return RunningTekla(); }) },
                { "solidworks", Safe(delegate() { return RunningSolidWorks(); }) }
            };
        }

        private static string Safe(Func<string> f)
        {
            try { return f(); } catch (Exception ex) { Logger.Warn("Running-program check failed: " + ex.Message); return null; }
        }

        // Each is a separate method so no reader assembly is found unless it's probed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RunningSds2()
        {
            var runs = FabConnector.Sds2.Sds2Link.RunningReleases();
            // No releases gives null; several are joined as "a, b".
            return runs.Count == 0 ? null : string.Join(", ", runs.ToArray());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RunningTekla() { return FabConnector.Tekla.TeklaReader.RunningVersion(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RunningSolidWorks() { return FabConnector.SolidWorks.SolidWorksReader.RunningVersion(); }
    }
}
