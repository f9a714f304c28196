/*
 * Reads the SDS2 job that is open on this computer, for two callers: a probe for the connection
 * screen and a full read into a release. Both first link the API through Sds2Link.Link, then hand
 * over to a NoInlining worker. That worker checks out a licence, opens the data directory, and
 * treats a job as open when its .uselock file can't be opened exclusively. It then finds the job's
 * repository and opens the job. The probe lists the job's sequences, while the read extracts
 * records inside a read-only transaction, maps them to a release, optionally writes an enriched
 * IFC, and adds contract problems as warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using DesignData.SDS2.Database;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.WinForms;

namespace FabConnector.Sds2
{
    /// <summary>Reads the job open in SDS2 through the linked .NET API. The methods that name API
    /// types are NoInlining, so nothing of the API is resolved before <see cref="Sds2Link.Link"/>.</summary>
    public static class Sds2Reader
    {
        /// <summary>Reports which SDS2 and which jobs are open, and the open job's sequences, without
        /// reading the model.</summary>
        public static ProbeResult Probe(ReadRequest hint)
        {
            // Linking runs on every call and before any API type is named; a failed link returns
            // its message without reaching ProbeLinked.
            var outcome = Sds2Link.Link(hint.Sds2BinDirectory);
            if (!outcome.Ok)
                return new ProbeResult { System = "sds2", Error = outcome.Error, ErrorDetail = outcome.Detail };
            try
            {
                // Any exception the worker lets escape becomes an error probe instead of leaving
                // Probe.
                return ProbeLinked(hint, outcome.Linked);
            }
            catch (Exception ex)
            {
                Logger.Error("SDS2 probe failed.", ex);
                return new ProbeResult
                {
                    System = "sds2",
                    Error = "Couldn't read SDS2.",
                    ErrorDetail = ex.GetType().Name + ": " + ex.Message
                };
            }
        }

        /// <summary>Reads the open job into a release, and exports its IFC when asked.</summary>
        public static ReadResult Read(ReadRequest request, IReadProgress progress)
        {
            // The clock starts before linking, so Seconds includes the link, the licence checkout
            // and any IFC export.
            var clock = Stopwatch.StartNew();
            var outcome = Sds2Link.Link(request.Sds2BinDirectory);
            // Unlike Probe, Read joins the error and its detail into one string.
            if (!outcome.Ok)
                return new ReadResult { Error = outcome.Error + " " + outcome.Detail };
            try
            {
                var result = ReadLinked(request, outcome.Linked, progress);
                result.Seconds = clock.Elapsed.TotalSeconds;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("SDS2 read failed.", ex);
                return new ReadResult { Error = "The read stopped: " + ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>The version label for the UI and the report: the release folder and its registry
        /// key when known, otherwise the version the API reports.</summary>
        private static string VersionLabel(Sds2Link.Install linked, string programVersion)
        {
            // A pinned install carries the VersionKey "(pinned)" and has no registry key to show,
            // so it, like an empty release folder name, falls back to the version the API reports.
            return linked.VersionKey != "(pinned)" && linked.Release.Length > 0
                ? linked.Release + " (" + linked.VersionKey + ")"
                : programVersion;
        }

        /// <summary>
        /// NoInlining keeps the JIT from resolving DesignData types while compiling Probe; the
        /// corrupted-state attribute lets this method's catch blocks receive faults raised inside
        /// the native API.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static ProbeResult ProbeLinked(ReadRequest hint, Sds2Link.Install linked)
        {
            var probe = new ProbeResult { System = "sds2" };
            var apiVersion = DesignData.SDS2.Database.Version.ProgramVersion.ToString();
            probe.ProgramVersion = VersionLabel(linked, apiVersion);
            probe.Program = "SDS2 " + probe.ProgramVersion;

            // The version is filled in before the licence check, so a probe without a licence
            // still names the SDS2 it found.
            if (!LicensingInitialization.Checkout())
            {
                probe.Error = "No SDS2 API licence is available.";
                probe.ErrorDetail = "The connector needs an SDS2 .NET API licence on this seat.";
                return probe;
            }

            // OpenDataDirectory throws when there is no directory or it won't open; Probe's catch
            // reports that as "Couldn't read SDS2."
            var dataDirectory = OpenDataDirectory(hint.Sds2DataDirectory);
            probe.ModelPath = dataDirectory;
            probe.OpenJobs = OpenJobs(dataDirectory);
            // Waiting marks "SDS2 found but no job open" apart from hard errors; Ok stays false.
            if (probe.OpenJobs.Count == 0)
            {
                probe.Waiting = true;
                probe.Error = "No job is open in " + probe.Program + ".";
                probe.ErrorDetail = "Open the job you want to send in SDS2; the connector picks it up. "
                    + "If it's open in a different SDS2 version, close that version's other windows first.";
                return probe;
            }

            // The expected model wins when it is among the open jobs, compared ignoring case;
            // otherwise the first locked file in Directory.GetFiles order is used.
            var jobName = probe.OpenJobs.FirstOrDefault(j =>
                              string.Equals(j, hint.ExpectedModel, StringComparison.OrdinalIgnoreCase))
                          ?? probe.OpenJobs[0];
            var (id, repository) = FindJob(jobName);
            if (id is null)
            {
                probe.Error = jobName + " is open in SDS2 but isn't in any repository.";
                probe.ErrorDetail = "Data directory: " + dataDirectory;
                return probe;
            }
            probe.ModelName = id.Name;
            probe.Repository = repository;

            var job = Job.FindJob(id);
            // When the job won't open, the probe still succeeds with an empty sequence list; the
            // job is disposed on both branches.
            if (job.Open())
            {
                try
                {
                    using (new ReadOnlyTransaction(job, false))
                    {
                        var setup = DesignData.SDS2.Setup.Job.Get();
                        foreach (var sequence in setup.Sequences)
                        {
                            // Blank names are dropped, but List.Contains compares with case, so
                            // "Seq1" and "SEQ1" are both kept.
                            if (!string.IsNullOrWhiteSpace(sequence.Name) && !probe.Sequences.Contains(sequence.Name))
                                probe.Sequences.Add(sequence.Name);
                        }
                        Sds2Extractor.TryDispose(setup);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; the probe still reports Ok with any sequences
                    // added before the throw.
                    Logger.Warn("Sequences couldn't be listed: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    Sds2Extractor.TryDispose(job);
                }
            }
            else
            {
                Sds2Extractor.TryDispose(job);
            }

            probe.Ok = true;
            Logger.Info(string.Format("Probe: {0}, job {1} ({2}), {3} sequences, open: {4}",
                probe.Program, probe.ModelName, repository, probe.Sequences.Count, string.Join(", ", probe.OpenJobs)));
            return probe;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static ReadResult ReadLinked(ReadRequest request, Sds2Link.Install linked, IReadProgress progress)
        {
            if (!LicensingInitialization.Checkout())
                return new ReadResult { Error = "No SDS2 API licence is available on this seat." };

            var version = VersionLabel(linked, DesignData.SDS2.Database.Version.ProgramVersion.ToString());
            var dataDirectory = OpenDataDirectory(request.Sds2DataDirectory);
            var openJobs = OpenJobs(dataDirectory);
            // The requested model takes priority; only when it is null is the first open job used.
            var jobName = request.ExpectedModel ?? openJobs.FirstOrDefault();

            // The job must still hold its lock. For example, expecting "Plant" while only "Annex"
            // is open gives "The job open in SDS2 is now Annex, not Plant."
            if (jobName == null || !openJobs.Contains(jobName, StringComparer.OrdinalIgnoreCase))
            {
                return new ReadResult
                {
                    Error = openJobs.Count == 0
                        ? (jobName ?? "The job") + " is no longer open in SDS2 " + version + ". Open it in SDS2, then read again."
                        : "The job open in SDS2 is now " + string.Join(", ", openJobs) + ", not " + jobName
                          + ". Check the job shown, then read again."
                };
            }

            var (id, repository) = FindJob(jobName);
            if (id is null)
                return new ReadResult { Error = jobName + " isn't in any repository of " + dataDirectory + "." };

            var job = Job.FindJob(id);
            try
            {
                // This return sits inside the try, so the finally below still disposes the job.
                if (!job.Open())
                    return new ReadResult { Error = "SDS2 couldn't open " + id.Name + " for reading." };

                progress.Log("Reading " + id.Name + " from SDS2 " + version + ".");

                // A sequence filter applies only when Scope is "sequences" and the list is
                // non-empty. Entries are trimmed, blanks dropped and repeats removed ignoring
                // case, so [" A ", "a", ""] becomes ["A"].
                var sequences = request.Scope == "sequences" && request.Sequences != null && request.Sequences.Count > 0
                    ? request.Sequences.Select(s => s.Trim()).Where(s => s.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                    : null;
                // A null scope passes no sequence filter to the extractor.
                var scope = sequences == null ? null : new HashSet<string>(sequences, StringComparer.OrdinalIgnoreCase);

                ExtractionResult extracted;
                // The read-only transaction covers extraction only; mapping and IFC export run
                // after it has been disposed.
                using (new ReadOnlyTransaction(job, false))
                {
                    extracted = Sds2Extractor.Extract(job, scope, request.MaxMembersForTest, new ProgressAdapter(progress));
                }

                var release = Sds2Release.Map(extracted, id.Name, repository, version, DateTime.UtcNow, sequences);
                var result = new ReadResult { Ok = true, Release = release };
                // An empty read still returns Ok; the note says whether the job or the sequence
                // filter left it empty.
                if (extracted.Members.Count == 0)
                    result.Notes.Add(sequences == null
                        ? "No members were read from the job."
                        : "No members are in sequence(s) " + string.Join(", ", sequences) + ".");

                // The IFC path works on collapsed copies of the records, while the release was
                // mapped from the uncollapsed lists.
                if (request.ExportIfc && extracted.Members.Count > 0)
                {
                    progress.Stage("IFC", 0, 0);
                    Sds2Extractor.CollapseMembers(extracted.Members, extracted.Materials, extracted.Bolts,
                        out var members, out var materials, out var bolts);
                    // Anything that still escapes ExportIfc is reported as the export being
                    // unavailable, and the read itself stays Ok.
                    try
                    {
                        result.IfcPath = ExportIfc(job, request.OutputDirectory, id.Name, members, materials, progress, out var note);
                        result.IfcNote = note;
                    }
                    catch (Exception ex)
                    {
                        result.IfcNote = "IFC: not available in this SDS2 version";
                        Logger.Warn("IFC export unavailable: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // Contract problems don't fail the read; they are appended to the release's
                // fidelity warnings, after any IFC export.
                var problems = ReleaseContract.Problems(release);
                foreach (var problem in problems)
                    release.Fidelity.Warnings.Add(problem);

                Logger.Info(string.Format("Read {0}: {1} marks, {2} pieces, ",
                                id.Name, release.Members.Count, release.Members.Sum(m => m.Occurrences.Count))
                            + string.Format("{0} drawings, complete={1}, problems={2}",
                                release.Drawings.Count, release.Fidelity.Complete, problems.Count));
                return result;
            }
            finally
            {
                // The job is disposed whether the read returns normally, returns early or throws.
                Sds2Extractor.TryDispose(job);
            }
        }

        private static string OpenDataDirectory(string configured)
        {
            // A blank setting falls back to DataDirectory.Default; both failures below throw so
            // the caller's catch reports them.
            var directory = string.IsNullOrWhiteSpace(configured) ? DataDirectory.Default : configured.Trim();
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("SDS2 has no data directory. Set Sds2.DataDirectory in appsettings.json.");
            if (!DataDirectory.Open(directory))
                throw new InvalidOperationException("SDS2 couldn't open the data directory " + directory + ".");
            return directory;
        }

        private static (Identifier, string) FindJob(string jobName)
        {
            // The first repository holding a matching name wins, compared ignoring case; (null,
            // "") means no repository has it.
            foreach (var repository in Repository.GetAllRepositories())
            {
                var id = repository.JobIdentifiers.FirstOrDefault(i =>
                    string.Equals(i.Name, jobName, StringComparison.OrdinalIgnoreCase));
                if (!(id is null))
                    return (id, repository.Name);
            }
            return (null, "");
        }

        /// <summary>Jobs whose use-lock file is held, which is how SDS2 marks a job as open.</summary>
        private static List<string> OpenJobs(string dataDirectory)
        {
            var open = new List<string>();
            // On failure the list gathered so far is returned, so detection can come back partial
            // rather than empty.
            try
            {
                var jobs = Path.Combine(dataDirectory, "jobs");
                if (!Directory.Exists(jobs)) return open;
                foreach (var lockFile in Directory.GetFiles(jobs, "*.uselock"))
                {
                    if (IsLocked(lockFile))
                        open.Add(Path.GetFileNameWithoutExtension(lockFile));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Open-job detection failed: " + ex.Message);
            }
            return open;
        }

        private static bool IsLocked(string path)
        {
            try
            {
                // Opening with FileShare.None succeeds only when no one else holds the file, so
                // success means "not open". Any IOException counts as locked, and that includes a
                // file removed since it was listed. Other failures count as not locked.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static string ExportIfc(Job job, string outputDir, string jobName, List<MemberRecord> members,
            List<MaterialRecord> materials, IReadProgress progress, out string note)
        {
            try
            {
                progress.Log("Exporting the IFC…");
                // IFC 2x3 Coordination View 2.0, with holes, bolts, welds and custom properties
                // included.
                var options = new IFCOptions(ModelViewDefinition.CoordinationView2)
                {
                    ExportHoles = true,
                    ExportBolts = true,
                    ExportWelds = true,
                    ExportCustomProperties = true
                };
                // The export takes all of job.Members, while the enricher gets the scoped,
                // collapsed records.
                var bytes = IFC2x3.Export(job.Members, options);
                // An empty export is reported through the note, not an exception, and no path is
                // returned.
                if (bytes == null || bytes.Length == 0)
                {
                    note = "IFC: SDS2's export came back empty";
                    return null;
                }
                bytes = IfcEnricher.Enrich(bytes, members, materials);
                Directory.CreateDirectory(outputDir);
                // SafeName turns the job name into the file name; WriteAllBytes replaces any
                // existing file of that name.
                var path = Path.Combine(outputDir, ReleaseFiles.SafeName(jobName) + ".ifc");
                File.WriteAllBytes(path, bytes);
                // For example, 3,145,728 bytes gives "IFC exported, 3.0 MB".
                note = string.Format("IFC exported, {0:F1} MB", bytes.Length / 1024d / 1024d);
                Logger.Info(string.Format("IFC exported: {0} bytes → {1}", bytes.Length, path));
                return path;
            }
            catch (NotLicensedException)
            {
                // Each catch sets the note and returns null, so IfcPath stays null while the read
                // still succeeds.
                note = "IFC: the ModelLink licence isn't available on this seat";
                return null;
            }
            catch (IFCException ex)
            {
                note = "IFC export failed: " + ex.Message;
                Logger.Warn("IFC export failed (IFCException): " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                note = "IFC export failed: " + ex.GetType().Name;
                Logger.Warn(string.Format("IFC export error: {0}", ex));
                return null;
            }
        }

        /// <summary>Turns the extractor's progress into read stages, at most every 150 ms.</summary>
        private sealed class ProgressAdapter : IExtractionProgress
        {
            private readonly IReadProgress _p;
            /// <summary>
            /// The stopwatch starts at construction, so no throttled update passes in the first 150
            /// ms.
            /// </summary>
            private readonly Stopwatch _since = Stopwatch.StartNew();

            public ProgressAdapter(IReadProgress p)
            {
                _p = p;
            }

            private bool Due()
            {
                // The clock restarts only when an update is let through, so updates are spaced at
                // least 150 ms apart.
                if (_since.ElapsedMilliseconds < 150) return false;
                _since.Restart();
                return true;
            }

            public void Log(string message)
            {
                _p.Log(message);
            }

            public void MembersStarted(int total, bool filtered)
            {
                _p.Stage("Members", 0, total);
            }

            public void MemberProcessed(int handlesWalked, int captured, int total, bool filtered, int materials, int bolts)
            {
                // The last member always passes, so the stage ends at total/total; captured,
                // filtered, materials and bolts are not forwarded.
                if (Due() || handlesWalked >= total)
                    _p.Stage("Members", handlesWalked, total);
            }

            public void DrawingsStarted(int total)
            {
                _p.Stage("Drawings", 0, total);
            }

            public void DrawingProcessed(int done, int total)
            {
                // As with members, reaching the total forces a final update past the throttle.
                if (Due() || done >= total)
                    _p.Stage("Drawings", done, total);
            }
        }
    }
}
