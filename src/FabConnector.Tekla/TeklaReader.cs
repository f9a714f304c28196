/*
 * Finds the running Tekla Structures through TeklaLink.Choose, binds to it with TeklaLink.Bind,
 * and only then calls TeklaSession. The calls go through methods that are never inlined, so no
 * Tekla type loads before binding. Probe and Read catch every exception, log it, and turn it into
 * a readable message with Explain. Read also times the whole attempt and passes any error to the
 * progress log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FabConnector.Tekla
{
    /// <summary>Reads a live Tekla model into the FabConnector release.</summary>
    public static class TeklaReader
    {
        /// <summary>The version of the running Tekla Structures, or null when
        /// none is found.</summary>
        public static string? RunningVersion()
        {
            // Choose's error and detail are discarded; any exception is logged as a warning and
            // reported as no version.
            try { return TeklaLink.Choose(out _, out _)?.Version; }
            catch (Exception e) { Logger.Warn("Looking for Tekla Structures failed: " + e.Message); return null; }
        }

        /// <summary>Is a model open, and which one.</summary>
        public static ProbeResult Probe()
        {
            var result = new ProbeResult { System = "tekla" };
            try
            {
                var running = TeklaLink.Choose(out string error, out string detail);
                // No running Tekla found: the error and detail from Choose are returned as they
                // are, without binding.
                if (running == null) { result.Error = error; result.ErrorDetail = detail; return result; }
                TeklaLink.Bind(running);
                return ProbeBound(running.Version);
            }
            catch (Exception e)
            {
                Logger.Error("Tekla probe failed.", e);
                result.Ok = false;
                result.Error = "Could not talk to Tekla Structures.";
                result.ErrorDetail = Explain(e);
                return result;
            }
        }

        /// <summary>Reads the open model.</summary>
        public static ReadResult Read(ReadRequest request, IReadProgress progress)
        {
            var watch = Stopwatch.StartNew();
            ReadResult result;
            try
            {
                var running = TeklaLink.Choose(out string error, out string detail);
                // Unlike Probe, the error and detail are joined into one message.
                if (running == null) result = new ReadResult { Error = error + " " + detail };
                else
                {
                    TeklaLink.Bind(running);
                    result = ReadBound(running.Version, request, progress);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Tekla read failed.", e);
                result = new ReadResult { Error = "The read from Tekla Structures failed: " + Explain(e) };
            }
            // Set on every path, including failures, so callers always get the elapsed time to one
            // decimal place.
            result.Seconds = Math.Round(watch.Elapsed.TotalSeconds, 1);
            if (!result.Ok && result.Error != null) progress.Log(result.Error);
            return result;
        }

        // [MethodImpl(NoInlining)]: no Tekla type may be resolved before
        // TeklaLink.Bind has run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ProbeResult ProbeBound(string version) => TeklaSession.Probe(version);
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ReadResult ReadBound(string version, ReadRequest request, IReadProgress progress) =>
            new TeklaSession(version, request, progress).Read();

        /// <summary>Turns the reflection/assembly exceptions of a failed
        /// Tekla call into a readable sentence.</summary>
        static string Explain(Exception ex)
        {
            // Unwraps one level of TypeInitializationException or TargetInvocationException, since
            // the real cause of a failed reflective or static-initializer call sits in
            // InnerException.
            Exception leaf = (ex is TypeInitializationException or TargetInvocationException) && ex.InnerException != null
                ? ex.InnerException : ex;
            switch (leaf)
            {
                case FileNotFoundException fnf when IsTeklaFile(fnf.FileName):
                    // Splitting the assembly display name at the first comma leaves only the
                    // simple name, e.g. "Tekla.Structures.Model, Version=…" becomes
                    // "Tekla.Structures.Model".
                    return $"the Tekla Open API ({fnf.FileName?.Split(',').First()}) could not be found in the running Tekla " +
                           $"({TeklaLink.SearchedFolders}). Check that Tekla Structures is fully started, then try again; if it keeps " +
                           "happening, send the reader_tekla log to TorteVo.";
                case FileLoadException fle when IsTeklaFile(fle.FileName):
                    return $"the Tekla Open API ({fle.FileName?.Split(',').First()}) was found but could not be loaded: {fle.Message}";
                case MissingMemberException or TypeLoadException:
                    return "this Tekla Structures version lacks something FabConnector uses (" + leaf.Message + ").";
                default:
                    return leaf.Message;
            }
        }

        /// <summary>
        /// Only file names starting with "Tekla" or "Trimble" (any case) get the Open API messages;
        /// other missing files fall through to the plain exception message.
        /// </summary>
        static bool IsTeklaFile(string? fileName) =>
            (fileName ?? "").StartsWith("Tekla", StringComparison.OrdinalIgnoreCase) ||
            (fileName ?? "").StartsWith("Trimble", StringComparison.OrdinalIgnoreCase);
    }
}
