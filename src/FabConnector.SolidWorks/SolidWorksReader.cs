/*
 * Reports what the running SolidWorks has open (Probe) or reads it into a release (Read). Both
 * paths first look for a SLDWORKS process, so no COM object is created when none exists. All COM
 * work runs inside a MessageFilter.Register scope. ReadRunning checks the scope and the expected
 * model, then walks the document with SwModel.Read and builds the release with SwRelease.Build,
 * adding each ReleaseContract problem as a warning. Failures reach the caller as Error strings in
 * the result, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SolidWorks.Interop.sldworks;

namespace FabConnector.SolidWorks
{
    /// <summary>Reads the document open in SolidWorks into the FabConnector release. It attaches only
    /// to a SolidWorks that is already running: reading must never start SolidWorks.</summary>
    public static class SolidWorksReader
    {
        /// <summary>The version of the running SolidWorks, "" when it can't be told, or null when
        /// none runs. A process lookup, no COM: the monitor asks on every poll.</summary>
        public static string? RunningVersion()
        {
            // Only the first SLDWORKS process is examined: the loop body returns on its first
            // pass, with a year, with "", or from the catch.
            foreach (var p in Process.GetProcessesByName("SLDWORKS"))
            {
                using (p)
                {
                    // Reading MainModule can throw for a process this one can't inspect; the catch
                    // then reports "" (running, version unknown). A file major of 32 gives "2024",
                    // and a major of 0 also gives "".
                    try { return Year(FileVersionInfo.GetVersionInfo(p.MainModule.FileName).FileMajorPart) ?? ""; }
                    catch (Exception e) { Logger.Warn("SolidWorks version unreadable: " + e.Message); return ""; }
                }
            }
            // Null is reserved for the case with no SLDWORKS process at all.
            return null;
        }

        // SolidWorks numbers its releases from 1992: 32 is SolidWorks 2024.
        private static string? Year(int major) => major > 0 ? (major + 1992).ToString() : null;

        /// <summary>
        /// Maps a revision such as "32.1.0" through its leading "32" to "SolidWorks 2024". A
        /// non-numeric head, or a head of 0 for which Year gives null, keeps the raw revision, so
        /// "0.5" becomes "SolidWorks 0.5".
        /// </summary>
        private static string Label(string revision) =>
            "SolidWorks " + (int.TryParse(revision.Split('.')[0], out var major) ? Year(major) ?? revision : revision);

        /// <summary>Which document is open, without reading it.</summary>
        public static ProbeResult Probe()
        {
            // System is set first so that every error result below still names the system.
            var result = new ProbeResult { System = "solidworks" };
            // This returns before any COM object is created, which keeps the probe from reaching
            // SolidWorks when it isn't running.
            if (RunningVersion() == null)
            {
                result.Error = "SolidWorks isn't running.";
                result.ErrorDetail = "Start SolidWorks and open the assembly or part to send. FabConnector never starts SolidWorks itself.";
                return result;
            }
            try
            {
                // The filter stays registered only while the COM calls run, and is disposed on
                // every return and on an exception.
                using (MessageFilter.Register())
                {
                    var sw = new SldWorks();
                    result.ProgramVersion = sw.RevisionNumber();
                    result.Program = Label(result.ProgramVersion);
                    // With no document open, Waiting is set and Ok stays false, so the caller can
                    // keep polling until a document appears.
                    if (!(sw.ActiveDoc is IModelDoc2 doc))
                    {
                        result.Waiting = true;
                        result.Error = $"No document is open in {result.Program} yet.";
                        result.ErrorDetail = "Open the assembly or part to send; FabConnector picks it up as soon as it is open.";
                        return result;
                    }
                    result.Ok = true;
                    result.ModelName = Path.GetFileNameWithoutExtension(doc.GetTitle());
                    result.ModelPath = doc.GetPathName();
                    result.DefaultPdfFolder = Path.GetDirectoryName(result.ModelPath);
                    // A selection can be read only from an assembly, which matches SwModel.Read
                    // walking components only for assemblies.
                    result.CanReadSelection = doc.GetType() == (int)global::SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY;
                    // The count uses mark -1, which covers every selection mark; a missing
                    // selection manager counts as 0.
                    result.SelectedCount = doc.SelectionManager?.GetSelectedObjectCount2(-1) ?? 0;
                    // The automatic picks are chosen from the property names just discovered, so
                    // Discover must run first.
                    result.PropertyNames = SwProperties.Discover(doc);
                    result.PropertyPicks = SwProperties.AutomaticPicks(result.PropertyNames);
                    return result;
                }
            }
            catch (Exception e)
            {
                // Any COM failure during the probe is logged with its exception and returned as a
                // not-Ok result that carries the message.
                Logger.Error("SolidWorks probe failed.", e);
                result.Error = "Could not talk to SolidWorks.";
                result.ErrorDetail = e.Message;
                return result;
            }
        }

        /// <summary>Reads the open document: the whole of it, or the components selected in it.</summary>
        public static ReadResult Read(ReadRequest request, IReadProgress progress)
        {
            // The timing covers the whole of ReadRunning, early error returns included.
            var watch = Stopwatch.StartNew();
            var result = ReadRunning(request, progress);
            // Seconds is rounded to one decimal, for example 12.34 s becomes 12.3.
            result.Seconds = Math.Round(watch.Elapsed.TotalSeconds, 1);
            // Only failures that carry an Error are echoed to the progress log.
            if (!result.Ok && result.Error != null) progress.Log(result.Error);
            return result;
        }

        /// <summary>
        /// The checks run from cheapest to dearest: the process lookup, then the scope, then COM.
        /// </summary>
        private static ReadResult ReadRunning(ReadRequest request, IReadProgress progress)
        {
            if (RunningVersion() == null)
                return new ReadResult { Error = "SolidWorks isn't running. Start it and open the assembly or part to send." };
            // A null scope means full_model; trimming and lower-casing let " Selection " pass as
            // selection.
            var scope = (request.Scope ?? "full_model").Trim().ToLowerInvariant();
            if (scope != "full_model" && scope != "selection")
                return new ReadResult { Error = $"SolidWorks can't be read by {request.Scope}: choose the whole model or the selection." };
            try
            {
                using (MessageFilter.Register())
                {
                    var sw = new SldWorks();
                    // Unlike Probe, a missing document here is a plain error with no waiting
                    // state.
                    if (!(sw.ActiveDoc is IModelDoc2 doc)) return new ReadResult { Error = "No document is open in SolidWorks." };
                    var name = Path.GetFileNameWithoutExtension(doc.GetTitle());
                    // This guards against the user switching documents between probe and read. The
                    // names are compared trimmed and case-insensitively against the title without
                    // its extension. A probe that showed "Frame" followed by "Frame2" now open
                    // fails; a blank ExpectedModel skips the check.
                    if (!string.IsNullOrWhiteSpace(request.ExpectedModel) &&
                        !string.Equals(request.ExpectedModel.Trim(), name, StringComparison.OrdinalIgnoreCase))
                        return new ReadResult { Error = $"The document open in SolidWorks changed: FabConnector was showing {request.ExpectedModel}, SolidWorks now has {name} open. Check again, then read." };

                    var revision = sw.RevisionNumber();
                    // A document with no active configuration reads under the label "".
                    var config = SwProperties.ActiveConfigName(doc) ?? "";
                    progress.Log($"Reading {name} ({config}) from {Label(revision)}.");
                    var model = SwModel.Read(doc, scope == "selection", PropertyMap.Load(), progress);
                    // A selection that yields no pieces is an error, while a full-model read with
                    // no pieces still builds a release.
                    if (scope == "selection" && model.Members.Count == 0)
                        return new ReadResult { Error = "Nothing selected in SolidWorks is a piece. Select the components to send, then read again." };

                    // The top document's quantity is how many of it the order is for.
                    var order = int.TryParse(SwProperties.Get(SwProperties.OfDocument(doc, config), SwProperties.Candidates["Quantity"]), out var q) && q > 0 ? q : 1;
                    // SwRelease.Build fills this dictionary of known PDFs, and the result returns
                    // it to the caller.
                    var knownPdfs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var release = SwRelease.Build(model, new SwRelease.Context
                    {
                        Selection = scope == "selection",
                        MaxMembers = request.MaxMembersForTest,
                        JobName = name,
                        SystemVersion = revision,
                        OrderQuantity = order,
                        TopPath = doc.GetPathName(),
                        ConfigLabel = config,
                    }, knownPdfs, progress);
                    // Contract problems don't fail the read: each one becomes a fidelity warning
                    // and a log line, and Ok stays true.
                    foreach (var problem in ReleaseContract.Problems(release))
                    {
                        release.Fidelity.Warnings.Add("TorteVo will refuse this: " + problem);
                        progress.Log("Problem: " + problem);
                    }
                    progress.Log(release.Fidelity.Summary);
                    // An IFC is never exported for SolidWorks; the note only tells whether one was
                    // asked for.
                    return new ReadResult
                    {
                        Ok = true, Release = release, KnownPdfs = knownPdfs,
                        IfcNote = request.ExportIfc ? "IFC: SolidWorks models are sent without an IFC." : "IFC export was not asked for.",
                    };
                }
            }
            catch (Exception e)
            {
                // By the time this runs, the using block has already unregistered the message
                // filter.
                Logger.Error("SolidWorks read failed.", e);
                return new ReadResult { Error = "The read from SolidWorks failed: " + e.Message };
            }
        }
    }
}
