/*
 * Reads the Tekla Structures model that is open now and turns it into one release, plus a static
 * Probe that only reports connection, phases, selection size and default output folders. Read
 * checks the connection and the expected model name, works out the scope, then calls
 * ReadAssemblies, ReadBolts and ReadWelds, the drawing reader and the mapper, in that order.
 * ReadAssemblies fills _copies and the id maps. Bolts, welds and drawings are attached to pieces
 * through those maps. The counters and the warning list build up across every stage, nothing in
 * this class resets them, and at the end they feed the Fidelity block and the summary text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures;
using TM = Tekla.Structures.Model;
using TU = Tekla.Structures.Model.UI;

namespace FabConnector.Tekla;

/// <summary>One read of one Tekla model: pieces, parts and the releasable drawings.</summary>
internal sealed class TeklaSession
{
    private readonly string _version;
    /// <summary>
    /// Holds the scope, phases, expected model name, test cap, IFC flag and output folder that Read
    /// acts on.
    /// </summary>
    private readonly ReadRequest _request;
    private readonly IReadProgress _progress;

    /// <summary>
    /// Both names are requested, and Revision takes the first one that has a non-empty value.
    /// </summary>
    private static readonly string[] RevisionNames = ["DRAWING.REVISION_MARK", "DRAWING.REVISION.MARK"];

    /// <summary>
    /// Each PropSet holds string, double and integer report property names, which Report fetches in
    /// one GetAllReportProperties call.
    /// </summary>
    private static readonly PropSet AssemblyProps = new(
        new[] { "ASSEMBLY_POS" }.Concat(RevisionNames).ToArray(),
        new[] { "WEIGHT" }, Array.Empty<string>());

    private static readonly PropSet PartProps = new(
        new[] { "PART_POS", "PROFILE_TYPE" }.Concat(RevisionNames).ToArray(),
        new[] { "WEIGHT", "LENGTH", "WIDTH", "HEIGHT", "PROFILE.PLATE_THICKNESS", "AREA" },
        Array.Empty<string>());

    /// <summary>
    /// Only NUMBER_OF_BOLTS is in the integer list, so ReadFastener can look it up through
    /// Integers[0].
    /// </summary>
    private static readonly PropSet BoltProps = new(
        new[] { "FINISH" }, new[] { "LENGTH" }, new[] { "NUMBER_OF_BOLTS" });

    private sealed class PropSet
    {
        /// <summary>
        /// These are ArrayLists because GetAllReportProperties takes its three name lists in that
        /// form.
        /// </summary>
        public readonly ArrayList Strings, Doubles, Integers;

        public PropSet(string[] s, string[] d, string[] i)
        {
            Strings = new ArrayList(s);
            Doubles = new ArrayList(d);
            Integers = new ArrayList(i);
        }
    }

    private readonly TM.Model _model = new();
    private string _modelName = "";
    private string _modelPath = "";

    /// <summary>
    /// Holds the top-level pieces in enumeration order. Only pieces with a mark and at least one
    /// part are kept.
    /// </summary>
    private readonly List<AsmCopy> _copies = new();
    private readonly Dictionary<int, AsmCopy> _copyById = new();
    /// <summary>
    /// Maps the id of every collected part, sub-assembly parts included, to its top-level copy.
    /// ReadBolts and ReadWelds use it to find the piece a bolt group or weld belongs to.
    /// </summary>
    private readonly Dictionary<int, AsmCopy> _copyByPart = new();
    /// <summary>
    /// WeldsOf uses this to turn weld part ids into part marks, and the drawing reader receives it
    /// as well.
    /// </summary>
    private readonly Dictionary<int, PartRead> _partById = new();

    /// <summary>
    /// Counts top-level assemblies that passed the phase and mark filters, including ones left out
    /// afterwards.
    /// </summary>
    private int _seen;
    private int _membersSkipped;
    /// <summary>
    /// Counts pieces that were kept even though at least one of their parts failed to read.
    /// </summary>
    private int _missingDetails;
    private int _itemsSkipped;
    /// <summary>
    /// Set when MaxMembersForTest stops the assembly loop, which makes the release incomplete.
    /// </summary>
    private bool _capped;
    private readonly List<string> _warnings = new();

    public TeklaSession(string version, ReadRequest request, IReadProgress progress)
    {
        _version = version;
        _request = request;
        _progress = progress;
    }

    // --- Probe ----------------------------------------------------------------

    public static ProbeResult Probe(string version)
    {
        var model = new TM.Model();
        // A connection alone is not enough, because the probe only reports a model once it has a
        // non-empty name.
        var connected = model.GetConnectionStatus();
        var name = connected ? ModelName(model.GetInfo()) : "";
        var result = new ProbeResult { System = "tekla", Program = $"Tekla Structures {version}", ProgramVersion = version };
        if (name.Length == 0)
        {
            // Waiting tells the caller that no model is open yet, rather than that the read
            // failed.
            result.Waiting = true;
            result.Error = $"No model is open in Tekla Structures {version} yet.";
            result.ErrorDetail = "Open your model in Tekla Structures. FabConnector picks it up as soon as it is open.";
            return result;
        }

        var info = model.GetInfo();
        var modelPath = info.ModelPath ?? "";
        result.Ok = true;
        result.ModelName = name;
        result.ModelPath = ReleaseContract.Blank(modelPath);
        try
        {
            // If the phases cannot be read, this is only logged and the probe still succeeds.
            // Phases are returned sorted by number.
            foreach (TM.Phase p in model.GetPhases())
                result.Phases.Add(new PhaseInfo { Number = p.PhaseNumber, Name = (p.PhaseName ?? "").Trim() });
            result.Phases.Sort((a, b) => a.Number.CompareTo(b.Number));
        }
        catch (Exception e)
        {
            Logger.Warn($"Tekla phases could not be read: {e.Message}");
        }

        // This is set before the count is taken, so a failed count leaves SelectedCount unset but
        // selection still allowed.
        result.CanReadSelection = true;
        try { result.SelectedCount = new TU.ModelObjectSelector().GetSelectedObjects().GetSize(); }
        catch (Exception e) { Logger.Warn($"Tekla selection could not be counted: {e.Message}"); }

        if (modelPath.Length > 0)
        {
            // Uses PlotFiles only if it exists. For NC it takes the first existing folder of
            // NC_dstv and NC, in that order, or null if neither exists.
            var plots = Path.Combine(modelPath, "PlotFiles");
            result.DefaultPdfFolder = Directory.Exists(plots) ? plots : null;
            result.DefaultNcFolder = new[] { "NC_dstv", "NC" }.Select(d => Path.Combine(modelPath, d))
                .FirstOrDefault(Directory.Exists);
        }
        return result;
    }

    private static string ModelName(TM.ModelInfo info)
    {
        var name = (info.ModelName ?? "").Trim();
        // Removes a trailing .db1 in any letter case, so "Tower.DB1" becomes "Tower". Other names
        // are only trimmed.
        return name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
    }

    // --- Read -----------------------------------------------------------------

    public ReadResult Read()
    {
        // Both a broken connection and an empty model name count as no model open.
        if (!_model.GetConnectionStatus()) return Fail("No model is open in Tekla Structures.");
        var info = _model.GetInfo();
        _modelName = ModelName(info);
        _modelPath = info.ModelPath ?? "";
        if (_modelName.Length == 0) return Fail("No model is open in Tekla Structures.");
        // The check is skipped when no model is expected. Otherwise names are compared after
        // trimming and ignoring case, so "tower " matches "Tower".
        if (!string.IsNullOrWhiteSpace(_request.ExpectedModel) &&
            !string.Equals(_request.ExpectedModel.Trim(), _modelName, StringComparison.OrdinalIgnoreCase))
        {
            return Fail($"The model open in Tekla changed: FabConnector was showing {_request.ExpectedModel}, Tekla now has {_modelName} open. Check again, then read.");
        }

        _progress.Log($"Reading {_modelName} from Tekla Structures {_version}.");
        TM.ModelObjectEnumerator.AutoFetch = true;
        var scope = new ReleaseContract.Scope();
        HashSet<int>? phases = null;
        HashSet<string>? marks = null;
        // A missing scope means the whole model. The scope text is trimmed and lower-cased before
        // the match.
        switch ((_request.Scope ?? "full_model").Trim().ToLowerInvariant())
        {
            case "full_model":
                break;
            case "phases":
                if (_request.Phases == null || _request.Phases.Count == 0) return Fail("Choose at least one phase to read.");
                phases = new HashSet<int>(_request.Phases);
                // Sequences are the phase numbers sorted and written with invariant culture, so
                // phases {3, 1} give ["1", "3"].
                scope = new ReleaseContract.Scope { Kind = "sequences",
                    Sequences = phases.OrderBy(p => p).Select(p => p.ToString(CultureInfo.InvariantCulture)).ToList() };
                break;
            case "selection":
                // The selection only decides which marks to read. ReadAssemblies then reads every
                // copy of those marks in the model, selected or not.
                marks = SelectedMarks();
                if (marks.Count == 0) return Fail("Nothing selected in Tekla belongs to a piece. Select the parts or assemblies to send, then read again.");
                scope = new ReleaseContract.Scope { Kind = "marks" };
                break;
            default:
                return Fail($"Tekla Structures can't be read by {_request.Scope}: choose the whole model, phases or the selection.");
        }

        // Bolts and welds can only be attached through _copyByPart, so they are read only when
        // some copy exists.
        ReadAssemblies(phases, marks);
        if (_copies.Count > 0)
        {
            ReadBolts();
            ReadWelds();
        }

        // The full-model flag is true only when neither phases nor marks narrow the read.
        var drawings = TeklaDrawings.Read(_copyById, _partById, marks, phases == null && marks == null,
            _modelPath, MarkOfAssembly, Stage, _progress);
        _itemsSkipped += drawings.Skipped;
        _warnings.AddRange(drawings.Warnings);

        var members = TeklaMapper.Members(_copies, drawings.ByMark, _warnings);
        if (members.Count == 0)
        {
            // The message depends on whether phases were chosen and whether pieces were skipped,
            // so an empty phase reads differently from a model where every piece failed.
            return Fail(phases != null
                ? $"No pieces were found in phase {string.Join(", ", phases.OrderBy(p => p))}" +
                  (_membersSkipped > 0 ? $" ({_membersSkipped} could not be read; see the log)." : ".")
                : _membersSkipped > 0
                    ? $"None of the {_membersSkipped} pieces could be read; the log says why."
                    : "The model has no pieces to read.");
        }

        CheckNumbering();

        // Counts every occurrence across all marks. Fidelity reports it as the number of members
        // captured.
        var copyCount = members.Sum(m => m.Occurrences.Count);
        var release = new ReleaseContract.Release
        {
            ReleaseInfo = new ReleaseContract.ReleaseHeader { Scope = scope },
            Members = members,
            Drawings = drawings.Drawings,
            Source = new ReleaseContract.SourceInfo
            {
                System = "tekla",
                SystemVersion = _version,
                Connector = AppInfo.ConnectorId,
                JobName = _modelName,
                ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                CopyIds = "model",
            },
        };

        // Problems do not stop the release. Each becomes a warning, a log line and a logger
        // warning, and any problem makes Complete false.
        var problems = ReleaseContract.Problems(release);
        foreach (var problem in problems)
        {
            _warnings.Add("TorteVo will refuse this: " + problem);
            _progress.Log("Problem: " + problem);
            Logger.Warn("Release problem: " + problem);
        }

        // Any skipped piece, skipped item or piece missing details counts as a loss, even when the
        // release itself has no problems.
        var loss = _membersSkipped > 0 || _itemsSkipped > 0 || _missingDetails > 0;
        release.Fidelity = new ReleaseContract.Fidelity
        {
            Complete = !loss && !_capped && problems.Count == 0,
            MembersSeen = _seen,
            MembersCaptured = copyCount,
            MembersSkipped = _membersSkipped,
            MembersMissingDetails = _missingDetails,
            ItemsSkipped = _itemsSkipped,
            Summary = $"{copyCount} copies of {members.Count} marks and {release.Drawings.Count} drawings read from {_modelName} " +
                      $"in Tekla Structures {_version}" + (_membersSkipped > 0 ? $"; {_membersSkipped} pieces could not be read" : "") +
                      (_itemsSkipped > 0 ? $"; {_itemsSkipped} parts, bolts, welds or drawings could not be read" : "") + ".",
            Warnings = _warnings.Select(w => w.Length <= 2000 ? w : w.Substring(0, 2000)).Take(200).ToList(),
        };
        _progress.Log(release.Fidelity.Summary);

        // Reaching this point means the release has at least one member. Any remaining problems
        // only show as warnings and as Complete being false.
        var result = new ReadResult { Ok = true, Release = release, KnownPdfs = drawings.KnownPdfs };
        if (_request.ExportIfc)
        {
            // The export is told whether the read was limited by phases or a selection.
            var (ifc, note) = TeklaIfc.Export(_request.OutputDirectory, _modelName,
                phases != null || marks != null, _progress);
            result.IfcPath = ifc;
            result.IfcNote = note;
        }
        else
        {
            result.IfcNote = "IFC export was not asked for.";
        }
        return result;
    }

    private static ReadResult Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// Each selected object is resolved to its owning assembly. A part gives its own assembly, a
    /// bolt group gives the assembly of the part it bolts, and a weld gives the assembly of its
    /// main object when that is a part. Other objects are ignored. Each assembly is then raised to
    /// its top level and kept once by id.
    /// </summary>
    private HashSet<string> SelectedMarks()
    {
        var assemblies = new Dictionary<int, TM.Assembly>();
        var skipped = 0;
        var it = new TU.ModelObjectSelector().GetSelectedObjects();
        while (it.MoveNext())
        {
            try
            {
                var top = it.Current switch
                {
                    TM.Assembly a => a,
                    TM.Part p => p.GetAssembly(),
                    TM.BoltGroup b => b.PartToBeBolted?.GetAssembly(),
                    TM.BaseWeld w => (w.MainObject as TM.Part)?.GetAssembly(),
                    _ => null,
                };
                // Ignored objects only appear in the log line. Objects that throw are counted in
                // _itemsSkipped.
                if (top == null) { skipped++; continue; }
                top = Top(top);
                assemblies[top.Identifier.ID] = top;
            }
            catch (Exception e) { _itemsSkipped++; Logger.Warn($"Selected object skipped: {e.Message}"); }
        }
        // Empty marks are dropped, and marks are compared ignoring case, matching the check in
        // ReadAssemblies.
        var marks = new HashSet<string>(assemblies.Values.Select(a => Mark(a, null)).Where(m => m.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        _progress.Log($"Selection: {assemblies.Count} pieces, {marks.Count} marks" +
                      (skipped > 0 ? $" ({skipped} other selected objects ignored)" : "") +
                      ". Every copy of those marks in the model is read.");
        return marks;
    }

    /// <summary>Sub-assemblies are parts of their weldment, never pieces in their own right.</summary>
    private static bool IsSubAssembly(TM.Assembly a)
    {
        var parent = a.GetAssembly();
        // A parent that is missing, has id 0, or is the assembly itself means the assembly is
        // top-level.
        return parent != null && parent.Identifier.ID != 0 && parent.Identifier.ID != a.Identifier.ID;
    }

    private static TM.Assembly Top(TM.Assembly a)
    {
        // Climbs at most 32 levels, stopping on the same conditions IsSubAssembly uses, so a loop
        // of parents cannot run forever.
        for (var guard = 0; guard < 32; guard++)
        {
            var p = a.GetAssembly();
            if (p == null || p.Identifier.ID == 0 || p.Identifier.ID == a.Identifier.ID) break;
            a = p;
        }
        return a;
    }

    private void ReadAssemblies(HashSet<int>? phases, HashSet<string>? marks)
    {
        var selector = _model.GetModelObjectSelector();
        // All assemblies in the model are listed. Phase and mark filters are applied per item
        // inside the loop.
        var all = selector.GetAllObjectsWithType(TM.ModelObject.ModelObjectEnum.ASSEMBLY);
        var total = all.GetSize();
        var done = 0;
        var seenGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var marksWithoutIds = new List<string>();
        var numberless = 0;
        var noParts = new List<string>();
        // A cap of zero or less means no limit. The cap counts kept copies, not assemblies seen.
        var cap = _request.MaxMembersForTest;

        while (all.MoveNext())
        {
            // Progress advances for every enumerated object, including ones that are not
            // assemblies.
            Stage("Assemblies", ++done, total);
            if (all.Current is not TM.Assembly asm) continue;
            // The cap is checked before reading, so exactly cap copies are kept and the first
            // extra assembly only sets _capped.
            if (cap > 0 && _copies.Count >= cap) { _capped = true; break; }
            var seenBefore = _seen;

            try
            {
                // Sub-assemblies are skipped here because CollectParts gathers their parts into
                // the parent piece.
                if (IsSubAssembly(asm)) continue;
                // An assembly whose phase cannot be read is treated as phase 0.
                var phase = asm.GetPhase(out var p) ? p.PhaseNumber : 0;
                if (phases != null && !phases.Contains(phase)) continue;
                var props = Report(asm, AssemblyProps);
                var mark = Mark(asm, props);
                // In selection mode an assembly with an empty mark never matches, because
                // SelectedMarks drops empty marks.
                if (marks != null && !marks.Contains(mark)) continue;

                _seen++;
                // Pieces without a mark count as seen and as skipped, and they get one summary
                // warning.
                if (mark.Length == 0) { numberless++; _membersSkipped++; continue; }

                var copy = new AsmCopy
                {
                    Id = asm.Identifier.ID,
                    Mark = mark,
                    Sequence = phase.ToString(CultureInfo.InvariantCulture),
                    Name = ReleaseContract.Blank(asm.Name),
                    Weight = Num(props, "WEIGHT"),
                    Revision = Revision(props),
                };
                // A new seen set for each copy means a part id is added at most once within one
                // copy.
                var incomplete = CollectParts(asm, copy, top: true, 0, new HashSet<int>());
                // A piece with no readable parts is left out. A piece with only some unreadable
                // parts is kept and counted as missing details.
                if (copy.Parts.Count == 0) { noParts.Add(mark); _membersSkipped++; continue; }
                if (incomplete) _missingDetails++;

                // An empty global id would collapse every occurrence of the member into one.
                var guid = AssemblyGuid(asm);
                if (guid == null || !seenGuids.Add(guid))
                {
                    // The derived id is built from the model name, the mark and a one-based
                    // counter among earlier derived ids for that mark. For example, the second
                    // copy of "B12" that needs one gets "2".
                    guid = DerivedIds.For("tekla", _modelName, mark,
                        (marksWithoutIds.Count(m => m.Equals(mark, StringComparison.OrdinalIgnoreCase)) + 1)
                        .ToString(CultureInfo.InvariantCulture));
                    marksWithoutIds.Add(mark);
                    seenGuids.Add(guid);
                }
                copy.Guid = guid;

                _copies.Add(copy);
                _copyById[copy.Id] = copy;
                // If two copies claim the same part id, the copy read last keeps it.
                foreach (var part in copy.Parts) _copyByPart[part.Id] = copy;
            }
            catch (Exception e)
            {
                // Counted once, whether or not it was counted before the throw.
                _seen = seenBefore + 1;
                _membersSkipped++;
                Logger.Warn($"Assembly {SafeId(asm)} skipped: {e.Message}");
            }
        }

        // Forces a final 100% report, because Stage may have throttled the last real item.
        Stage("Assemblies", total, total);
        if (_capped) _warnings.Add($"Only the first {cap} pieces were read (test limit).");
        if (numberless > 0)
            _warnings.Add($"{numberless} pieces have no assembly mark and were left out. Number the model in Tekla, then read again.");
        if (noParts.Count > 0)
            _warnings.Add($"{noParts.Count} assemblies have no parts and were left out: {string.Join(", ", noParts.Distinct().Take(20))}");
        if (marksWithoutIds.Count > 0)
            _warnings.Add($"Tekla gave {marksWithoutIds.Count} copies no id of their own (or the same id twice); " +
                          $"they were given stable stand-in ids: " + string.Join(", ", marksWithoutIds.Distinct(StringComparer.OrdinalIgnoreCase).Take(20)));
        _progress.Log($"Pieces: {_copies.Count} copies read" +
                      (_membersSkipped > 0 ? $", {_membersSkipped} left out" : "") + ".");
    }

    /// <summary>Every part of every nesting level; true when some of them could not be read.</summary>
    private bool CollectParts(TM.Assembly asm, AsmCopy copy, bool top, int depth, HashSet<int> seen)
    {
        if (depth > 32) return true;   // a cycle in a corrupt model must not hang the read
        var incomplete = false;
        // Only Part objects are recorded. The shared seen set skips part ids already taken at any
        // nesting level, and a failing part sets incomplete instead of stopping the collection.
        void Add(TM.ModelObject? o, bool isMain)
        {
            if (o is not TM.Part part) return;
            try
            {
                if (!seen.Add(part.Identifier.ID)) return;
                var pr = ReadPart(part, isMain);
                copy.Parts.Add(pr);
                _partById[pr.Id] = pr;
            }
            catch (Exception e)
            {
                incomplete = true; _itemsSkipped++;
                Logger.Warn($"Part {SafeId(part)} of {copy.Mark} skipped: {e.Message}");
            }
        }

        // Only the main part of the top-level assembly is marked as main. Main parts of
        // sub-assemblies are recorded as secondary.
        Add(asm.GetMainPart(), top);
        // A null collection of secondaries or sub-assemblies is treated as empty.
        foreach (var s in (IEnumerable?)asm.GetSecondaries() ?? Array.Empty<object>()) Add(s as TM.ModelObject, false);
        foreach (var sub in (IEnumerable?)asm.GetSubAssemblies() ?? Array.Empty<object>())
            if (sub is TM.Assembly child) incomplete |= CollectParts(child, copy, false, depth + 1, seen);
        return incomplete;
    }

    private PartRead ReadPart(TM.Part p, bool isMain)
    {
        var props = Report(p, PartProps);
        var profile = p.Profile?.ProfileString?.Trim();
        var profileType = Text(props, "PROFILE_TYPE");
        var number = Text(props, "PART_POS");
        var pos = "";
        // When the batched report has no PART_POS, the property is asked for on its own.
        if (number.Length == 0 &&
            p.GetReportProperty("PART_POS", ref pos))
            number = (pos ?? "").Trim();

        var part = new PartRead
        {
            Id = p.Identifier.ID,
            Mark = number,
            Guid = PartGuid(p),
            IsMain = isMain,
            Profile = profile,
            Grade = p.Material?.MaterialString?.Trim(),
            Finish = p.Finish?.Trim(),
            MaterialClass = TeklaMapper.MaterialClass(profile, profileType),
            Weight = Num(props, "WEIGHT"),
            Length = Num(props, "LENGTH"),
            Area = Num(props, "AREA"),
            Revision = Revision(props),
        };
        if (TeklaMapper.IsPlate(profile, profileType))
        {
            // For plates, thickness is PROFILE.PLATE_THICKNESS if it is positive, otherwise the
            // smaller positive value of WIDTH and HEIGHT. Width is the largest dimension that
            // differs from the thickness by more than 0.01. If none does, width is the larger of
            // the two only when both are present. For example, width 200 and height 12 with no
            // plate thickness give thickness 12 and width 200.
            var dims = new[] { Num(props, "WIDTH"), Num(props, "HEIGHT") }
                .Where(v => v > 0).Select(v => v!.Value).ToList();
            part.Thickness = Num(props, "PROFILE.PLATE_THICKNESS") is > 0 and var t ? t
                : (dims.Count > 0 ? dims.Min() : null);
            part.Width = dims.Where(d => part.Thickness == null || Math.Abs(d - part.Thickness.Value) > 0.01).ToList() is { Count: > 0 } f
                ? f.Max()
                : (dims.Count > 1 ? dims.Max() : null);
        }
        return part;
    }

    // --- Bolts and welds ------------------------------------------------------

    private void ReadBolts()
    {
        // Bolt groups are kept once by id. Groups marked as not real bolts are skipped, and so are
        // groups whose bolted part belongs to no copy that was read; those are not counted as
        // skipped.
        var all = _model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(TM.BoltGroup) });
        var total = all.GetSize();
        var done = 0;
        var seen = new HashSet<int>();
        var read = 0;
        while (all.MoveNext())
        {
            Stage("Bolts", ++done, total);
            if (all.Current is not TM.BoltGroup b) continue;
            try
            {
                if (!seen.Add(b.Identifier.ID) || !b.Bolt) continue;
                if (b.PartToBeBolted?.Identifier?.ID is not int pid || !_copyByPart.TryGetValue(pid, out var copy)) continue;
                var fastener = ReadFastener(b);
                // A group whose bolt count comes out as zero counts as a skipped item.
                if (fastener == null) { _itemsSkipped++; continue; }
                copy.Fasteners.Add(fastener);
                read++;
            }
            catch (Exception e)
            {
                _itemsSkipped++;
                Logger.Warn($"Bolt group {SafeId(b)} skipped: {e.Message}");
            }
        }
        _progress.Log($"Bolts: {read} bolt groups on the pieces read.");
    }

    private static ReleaseContract.Fastener? ReadFastener(TM.BoltGroup b)
    {
        var props = Report(b, BoltProps);
        // The reported NUMBER_OF_BOLTS is used first. If it is missing or not positive, the count
        // comes from geometry: a circle's NumberOfBolts, an array's (x distances + 1) times (y
        // distances + 1), so 2 and 1 give 6, or an XY list's x distance count.
        var count = props[BoltProps.Integers[0]] is int it ? it : 0;
        if (count <= 0)
            count = b switch
            {
                TM.BoltCircle c => (int)c.NumberOfBolts,
                TM.BoltArray a => (a.GetBoltDistXCount() + 1) * (a.GetBoltDistYCount() + 1),
                TM.BoltXYList l => l.GetBoltDistXCount(),
                _ => 0,
            };
        if (count <= 0) return null;

        var standard = (b.BoltStandard ?? "").Trim();
        // The kind and tension control are found by searching the upper-cased standard text. STUD
        // is checked before ANCHOR, and any other standard counts as a bolt.
        var up = standard.ToUpperInvariant();
        // Nuts and washers per bolt are counts of the nut and washer flags that are set. When the
        // count is zero the spec is omitted rather than sent as zero.
        var nuts = (b.Nut1 ? 1 : 0) + (b.Nut2 ? 1 : 0);
        var washers = (b.Washer1 ? 1 : 0) + (b.Washer2 ? 1 : 0) + (b.Washer3 ? 1 : 0);
        // The reported length is used when positive, then the group's own Length when positive,
        // otherwise the length is left empty.
        var reportedLength = Num(props, "LENGTH");
        return new ReleaseContract.Fastener
        {
            Kind = up.Contains("STUD") ? "stud" : up.Contains("ANCHOR") ? "anchor" : "bolt",
            Standard = TeklaMapper.Cut(ReleaseContract.Blank(standard)),
            Diameter = ReleaseContract.Measure(b.BoltSize, 1_000_000),
            Length = ReleaseContract.Measure(reportedLength is > 0 ? reportedLength : (b.Length > 0 ? b.Length : null), 1_000_000),
            Field = b.BoltType == TM.BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE,
            TensionControl = up.Contains("TC"),
            Finish = TeklaMapper.Cut(ReleaseContract.Blank(Text(props, "FINISH"))),
            QuantityPerMember = count,
            Nuts = nuts > 0 ? new ReleaseContract.NutSpec { PerBolt = nuts } : null,
            Washers = washers > 0 ? new ReleaseContract.WasherSpec { PerBolt = washers } : null,
        };
    }

    private void ReadWelds()
    {
        var welds = 0;
        // Plain welds and polygon welds are enumerated one after the other, and their counts go
        // into the same total.
        foreach (var type in new[] { TM.ModelObject.ModelObjectEnum.WELD, TM.ModelObject.ModelObjectEnum.POLYGON_WELD })
        {
            var all = _model.GetModelObjectSelector().GetAllObjectsWithType(type);
            var total = all.GetSize();
            var done = 0;
            while (all.MoveNext())
            {
                Stage("Welds", ++done, total);
                if (all.Current is not TM.BaseWeld w) continue;
                try
                {
                    // A weld is attached to the copy that owns its main part. Welds on parts that
                    // were not read are dropped without being counted.
                    if (w.MainObject?.Identifier?.ID is not int mid || !_copyByPart.TryGetValue(mid, out var copy)) continue;
                    foreach (var weld in WeldsOf(w))
                    {
                        copy.Welds.Add(weld);
                        welds++;
                    }
                }
                catch (Exception e)
                {
                    _itemsSkipped++;
                    Logger.Warn($"Weld {SafeId(w)} skipped: {e.Message}");
                }
            }
        }
        _progress.Log($"Welds: {welds} on the pieces read.");
    }

    /// <summary>A weld reports up to two seams: the one above the reference line and the one below.</summary>
    private IEnumerable<ReleaseContract.Weld> WeldsOf(TM.BaseWeld w)
    {
        // Keeps the marks of the main and secondary parts that were read and have a mark, once
        // each ignoring case, so a weld between two parts of the same mark lists that mark once.
        var pieces = new[] { w.MainObject, w.SecondaryObject }
            .Select(o => o?.Identifier?.ID is int id && _partById.TryGetValue(id, out var pr) ? pr.Mark : null)
            .Where(m => !string.IsNullOrEmpty(m)).Distinct(StringComparer.OrdinalIgnoreCase).Select(m => m!).ToList();
        var intermittent = w.IntermittentType != TM.BaseWeld.WeldIntermittentTypeEnum.CONTINUOUS;
        double? weldLength = null;

        foreach (var (type, size, length, pitch) in new[]
                 {
                     (w.TypeAbove, w.SizeAbove, w.LengthAbove, w.PitchAbove),
                     (w.TypeBelow, w.SizeBelow, w.LengthBelow, w.PitchBelow),
                 })
        {
            if (type == TM.BaseWeld.WeldTypeEnum.WELD_TYPE_NONE) continue;
            // The LENGTH report property is fetched only when a seam has no length of its own, and
            // at most once per weld, so the other seam can reuse it.
            if (length <= 0 && !weldLength.HasValue)
            {
                var wl = 0d;
                weldLength = w.GetReportProperty("LENGTH", ref wl) ? wl : 0;
            }
            yield return new ReleaseContract.Weld
            {
                Type = WeldType(type.ToString()),
                Size = ReleaseContract.Measure(size > 0 ? size : null, 1_000_000),
                Length = ReleaseContract.Measure(length > 0 ? length : (weldLength is > 0 ? weldLength : null), 1_000_000),
                Field = !w.ShopWeld,
                AllAround = w.AroundWeld,
                Intermittent = intermittent,
                Pitch = intermittent ? ReleaseContract.Measure(pitch > 0 ? pitch : null, 1_000_000) : null,
                Note = TeklaMapper.Cut(ReleaseContract.Blank(w.ReferenceText)),
                Parts = pieces,
            };
        }
    }

    // --- Helpers --------------------------------------------------------------

    private static string WeldType(string name) => name switch
    {
        "WELD_TYPE_BEVEL_GROOVE_SINGLE_BEVEL_BUTT" => "Bevel groove",
        "WELD_TYPE_BEVEL_GROOVE_SINGLE_V_BUTT" => "V groove",
        "WELD_TYPE_SQUARE_GROOVE_SQUARE_BUTT" => "Square groove",
        "WELD_TYPE_PARTIAL_PENETRATION_SINGLE_BEVEL_BUTT_PLUS_FILLET" => "Bevel groove + fillet",
        "WELD_TYPE_PARTIAL_PENETRATION_SQUARE_GROOVE_PLUS_FILLET" => "Square groove + fillet",
        _ => Words(name),
    };

    private static string Words(string enumName)
    {
        // Removes the WELD_TYPE_ prefix, turns underscores into spaces and capitalises the first
        // letter, so "WELD_TYPE_ABC_DEF" becomes "Abc def". If nothing is left, the raw name is
        // returned.
        var words = enumName.Replace("WELD_TYPE_", "").Replace('_', ' ').ToLowerInvariant();
        return words.Length == 0 ? enumName : char.ToUpperInvariant(words[0]) + words.Substring(1);
    }

    /// <summary>
    /// Passed to the drawing reader to look up an assembly's mark by id. It returns null for a
    /// non-assembly or on any failure.
    /// </summary>
    private string? MarkOfAssembly(int id)
    {
        try
        {
            return _model.SelectModelObject(new Identifier(id)) is TM.Assembly a ? Mark(a, null) : null;
        }
        catch { return null; }
    }

    private void CheckNumbering()
    {
        try
        {
            // A numbering state that is out of date only adds a warning. If the state cannot be
            // read, that is only logged.
            if (!TM.Operations.Operation.IsNumberingUpToDateAll())
                _warnings.Add("Numbering isn't up to date in Tekla: marks may change when the model is numbered. Number the model in Tekla, then read again.");
        }
        catch (Exception e) { Logger.Warn($"Tekla numbering status unknown: {e.Message}"); }
    }

    /// <summary>
    /// Uses the batched ASSEMBLY_POS when a table is given, otherwise or when that is empty it asks
    /// for the property on its own.
    /// </summary>
    private static string Mark(TM.Assembly a, Hashtable? props)
    {
        var mark = props != null ? Text(props, "ASSEMBLY_POS") : "";
        var pos = "";
        if (mark.Length == 0 && a.GetReportProperty("ASSEMBLY_POS", ref pos))
            mark = (pos ?? "").Trim();
        return mark;
    }

    private static string? AssemblyGuid(TM.Assembly a)
    {
        var g = a.Identifier.GUID;
        // Only a selected model object knows its GUID: enumerated ones come back empty.
        if (g == Guid.Empty && a.Select()) g = a.Identifier.GUID;
        // When the identifier has no GUID even after Select, the GUID report property is tried. A
        // null result makes ReadAssemblies derive an id.
        return (g != Guid.Empty ? g.ToString() : ReportGuid(a));
    }

    /// <summary>
    /// Returns an empty string when neither the identifier nor the report property gives a GUID.
    /// </summary>
    private static string PartGuid(TM.Part p) =>
        (p.Identifier.GUID != Guid.Empty ? p.Identifier.GUID.ToString() : ReportGuid(p)) ?? "";

    private static string? ReportGuid(TM.ModelObject o)
    {
        var g = "";
        if (!o.GetReportProperty("GUID", ref g) || string.IsNullOrWhiteSpace(g)) return null;
        g = g.Trim();
        // A leading "ID" is removed in any letter case before parsing. Unparsable values and the
        // empty GUID give null.
        if (g.StartsWith("ID", StringComparison.OrdinalIgnoreCase)) g = g.Substring(2);
        return Guid.TryParse(g, out var parsed) && parsed != Guid.Empty ? parsed.ToString() : null;
    }

    private static Hashtable Report(TM.ModelObject o, PropSet set)
    {
        var table = new Hashtable();
        o.GetAllReportProperties(set.Strings, set.Doubles, set.Integers, ref table);
        // A null table from the call is replaced by an empty one, so lookups return null instead
        // of throwing.
        return table ?? new Hashtable();
    }

    private static string Text(Hashtable h, string key) => (h[key] as string ?? "").Trim();

    /// <summary>
    /// NaN becomes null, integer values are widened to double, and a missing key gives null.
    /// </summary>
    private static double? Num(Hashtable h, string key) => h[key] switch
    {
        double d when !double.IsNaN(d) => d,
        int i => i,
        _ => null,
    };

    private static string Revision(Hashtable h) =>
        RevisionNames.Select(n => Text(h, n)).FirstOrDefault(v => v.Length > 0) ?? "";

    private static string SafeId(TM.ModelObject? o)
    {
        // Used only in log messages, so it falls back to "?" instead of throwing.
        try { return o?.Identifier?.ID.ToString(CultureInfo.InvariantCulture) ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>
    /// One timestamp is shared by all stages, so a new stage's first report is never held back,
    /// because done is 1.
    /// </summary>
    private DateTime _lastStage = DateTime.MinValue;

    private void Stage(string stage, int done, int total)
    {
        var now = DateTime.UtcNow;
        // Throttling the stage report must not keep the first and last items from showing.
        if (done != total && done != 1 && (now - _lastStage).TotalMilliseconds < 250) return;
        _lastStage = now;
        _progress.Stage(stage, done, total);
    }
}
