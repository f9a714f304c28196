using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FabConnector.Tekla
{
    /// <summary>
    /// Finds the running Tekla Structures and makes its Open API resolve from that Tekla's own bin
    /// folder. The connector ships no Tekla assembly: the API has to be the one of the version that
    /// is running, so nothing of it may be named before <see cref="Bind"/> has run.
    /// </summary>
    internal static class TeklaLink
    {
        /// <summary>One running Tekla Structures: its bin folder, and its version, the folder above bin.</summary>
        public sealed class Running
        {
            public string BinFolder = "";
            public string Version = "";
        }

        /// <summary>
        /// The bin folder bound by Bind, null until then.
        /// </summary>
        private static string? _bound;

        /// <summary>Where the Open API was looked for, for the message when it isn't found.</summary>
        public static string SearchedFolders => _bound ?? "no Tekla Structures folder yet";

        /// <summary>The running Tekla Structures, or null with why: none is running, or more than
        /// one version is, and the connector can't tell which holds the model to read.</summary>
        public static Running? Choose(out string error, out string detail)
        {
            error = detail = "";
            var found = new List<Running>();
            foreach (var p in Process.GetProcessesByName("TeklaStructures"))
            {
                try
                {
                    var bin = Path.GetDirectoryName(p.MainModule.FileName) ?? "";
                    // Several processes of one install count once, so only distinct install
                    // folders make the choice ambiguous.
                    if (found.Any(r => string.Equals(r.BinFolder, bin, StringComparison.OrdinalIgnoreCase))) continue;
                    // The version is the name of the folder above bin.
                    found.Add(new Running { BinFolder = bin, Version = Path.GetFileName(Path.GetDirectoryName(bin)) ?? "" });
                }
                // Another user's process, or one that is exiting: not one the connector can read.
                catch (Exception e) { Logger.Warn($"Tekla Structures process {p.Id} skipped: {e.Message}"); }
                finally { p.Dispose(); }
            }

            if (found.Count == 1) return found[0];
            if (found.Count == 0)
            {
                error = "Tekla Structures isn't running.";
                detail = "Start Tekla Structures and open your model; FabConnector reads the model that is open.";
            }
            else
            {
                error = "More than one version of Tekla Structures is open.";
                detail = "These are running:\n  " + string.Join("\n  ", found.Select(r => $"Tekla Structures {r.Version} — {r.BinFolder}")) +
                         "\n\nFabConnector reads the model you have open, so it has to know which Tekla that is. " +
                         "Close the version you aren't sending from.";
            }
            return null;
        }

        /// <summary>Resolves every assembly the connector doesn't carry from the running Tekla's bin
        /// folder. Once per process: a reader process talks to one Tekla.</summary>
        public static void Bind(Running running)
        {
            if (_bound != null) return;
            // Set before the handler is added, so a later call, even for another Tekla, changes
            // nothing.
            _bound = running.BinFolder;
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                // A requested name resolves to a dll of that name in the bin folder; null leaves
                // it to other resolvers.
                var path = Path.Combine(running.BinFolder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            Logger.Info($"Tekla Structures {running.Version}: the Open API resolves from {running.BinFolder}.");
        }
    }
}
