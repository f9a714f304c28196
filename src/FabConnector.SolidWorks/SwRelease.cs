/*
 * Turns a read SolidWorks model into one release. Members are merged by mark, renaming marks that
 * clash, then sorted by mark and optionally capped. Each member is converted with its parts,
 * fasteners and per-piece occurrences. Drawings are then matched to members by file name, either
 * beside each model or anywhere under the top model's folder, and counts, warnings and a summary
 * are filled in at the end. Build must run the member conversion before AddDrawings, because
 * drawings look up the converted members by their shortened mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FabConnector.SolidWorks;

// Selected members, merged by mark, with drawings, one release.
internal static class SwRelease
{
    /// <summary>
    /// Cap on every text field written by Short; longer values are cut to this many characters and
    /// trailing spaces are trimmed.
    /// </summary>
    private const int MaxText = 500;

    public sealed class Context
    {
        /// <summary>true when the release covers only the marked members</summary>
        public bool Selection;
        /// <summary>
        /// Zero or less means no cap; a positive value keeps only that many marks, taken after
        /// sorting.
        /// </summary>
        public int MaxMembers;
        public string JobName = "";
        public string SystemVersion = "";
        /// <summary>pieces of each member within the whole order (1 when not an order release)</summary>
        public int OrderQuantity = 1;
        /// <summary>the model as opened, for finding drawings outside the tree</summary>
        public string TopPath = "";
        /// <summary>
        /// When non-empty, it is added in parentheses to the summary after the job name.
        /// </summary>
        public string ConfigLabel = "";
    }

    public static ReleaseContract.Release Build(ModelRead model, Context ctx,
        Dictionary<string, string> knownPdfs, IReadProgress progress)
    {
        var release = new ReleaseContract.Release
        {
            Source = new ReleaseContract.SourceInfo
            {
                System = "solidworks",
                SystemVersion = ctx.SystemVersion,
                Connector = AppInfo.ConnectorId,
                JobName = Short(ctx.JobName),
                ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                CopyIds = "derived",
            },
        };
        // The scope is "marks" for a selection release and "full_model" otherwise; nothing else
        // here depends on it.
        release.ReleaseInfo.Scope = new ReleaseContract.Scope { Kind = ctx.Selection ? "marks" : "full_model" };
        var warnings = release.Fidelity.Warnings;
        warnings.AddRange(model.Warnings);

        // Merging comes before sorting, so marks renamed for clashing designs are sorted and
        // capped along with the rest.
        var members = MergeAndName(model.Members, warnings);
        members.Sort((a, b) => NaturalComparer.Instance.Compare(a.Mark, b.Mark));
        // Counted after merging, so the skipped count below reflects only the test cap, not
        // duplicates folded together or unmarked pieces.
        int seen = members.Count;
        if (ctx.MaxMembers > 0 && members.Count > ctx.MaxMembers)
        {
            members = members.Take(ctx.MaxMembers).ToList();
            warnings.Add($"Test limit: only the first {ctx.MaxMembers} of {seen} marks were read.");
        }
        // Clamped so a zero or negative order quantity still yields one set of occurrences per
        // piece.
        int order = Math.Max(1, ctx.OrderQuantity);
        int missing = 0;
        foreach (var mb in members)
        {
            var member = ToMember(mb, ctx.JobName, order);
            // A member counts as missing details when its own weight could not be set or any of
            // its parts lacks a weight.
            if (!member.UnitWeight.HasValue || member.Parts.Any(p => !p.UnitWeight.HasValue)) missing++;
            release.Members.Add(member);
        }

        AddDrawings(release, members, ctx.TopPath, knownPdfs, progress);

        var f = release.Fidelity;
        f.MembersSeen = seen;
        f.MembersCaptured = release.Members.Count;
        f.MembersSkipped = seen - release.Members.Count;
        f.MembersMissingDetails = missing;
        // Excluded components are reported only in the summary text and are not added to this
        // count.
        f.ItemsSkipped = model.Lightweight.Count + model.SkippedLooseHardware + model.SkippedEmpty;
        if (model.Lightweight.Count > 0)
            warnings.Add($"{model.Lightweight.Count} component(s) are lightweight and were skipped: set them to Resolved in SolidWorks, then read again.");
        if (model.SkippedLooseHardware > 0)
            warnings.Add($"{model.SkippedLooseHardware} hardware item(s) sit outside any assembly and were left out (TorteVo keeps bolts with a piece).");
        // Complete requires no lightweight components and no marks cut by the test cap; loose
        // hardware and empty layout parts do not affect it.
        f.Complete = model.Lightweight.Count == 0 && f.MembersSkipped == 0;
        int occurrences = release.Members.Sum(m => m.Occurrences.Count);
        // Example: 12 marks with 30 occurrences, job "J1", config "Default" and order 2 gives "12
        // marks, 30 pieces from J1 (Default), order quantity 2".
        f.Summary = $"{release.Members.Count} marks, {occurrences} pieces from {ctx.JobName}"
                  + (ctx.ConfigLabel.Length > 0 ? $" ({ctx.ConfigLabel})" : "")
                  + (order > 1 ? $", order quantity {order}" : "")
                  + (model.SkippedEmpty > 0 ? $"; {model.SkippedEmpty} layout part(s) with no solid body left out" : "")
                  + (model.SkippedExcluded > 0 ? $"; {model.SkippedExcluded} component(s) excluded from the BOM" : "") + ".";
        // Keep each warning readable
        foreach (var w in warnings.ToList())
            if (w.Length > 2000) warnings[warnings.IndexOf(w)] = w.Substring(0, 1997) + "...";
        // Warnings longer than 2000 characters were cut just above to 1997 characters plus "...".
        return release;
    }

    // The mark identifies a member, so each mark gets one shape; identical copies add up.
    private static List<MemberBuild> MergeAndName(List<MemberBuild> members, List<string> warnings)
    {
        // Groups are keyed by the trimmed, lower-cased mark, so "B1", " b1" and "B1 " fall into
        // one group. Within a group, entries with the same Signature are folded into the first one
        // by adding their Count.
        var kept = new List<MemberBuild>();
        foreach (var group in members.Where(m => !string.IsNullOrWhiteSpace(m.Mark))
                                     .GroupBy(m => m.Mark.Trim().ToLowerInvariant()))
        {
            var dups = new List<MemberBuild>();
            foreach (var m in group)
            {
                // Signatures are compared exactly. The first entry with a given signature keeps
                // the mark, and later matches only add to its count.
                var same = dups.FirstOrDefault(d => d.Signature == m.Signature);
                if (same != null) same.Count += m.Count;
                else dups.Add(m);
            }
            // Only designs that differ within one mark reach this point. dups[0] keeps the mark,
            // and each other design is renamed.
            if (dups.Count > 1)
            {
                // A collision with another design is renamed so it cannot be mistaken for the same piece.
                var taken = new HashSet<string>(members.Where(x => !string.IsNullOrWhiteSpace(x.Mark))
                                                       .Select(x => x.Mark.Trim().ToLowerInvariant()));
                var renamed = new List<string>();
                for (int d = 1; d < dups.Count; d++)
                {
                    // Numbering starts at the design's position plus one, so the second design
                    // becomes "B1-2" and the third "B1-3". If a name is taken, n keeps rising
                    // until a free one is found, and each new name is reserved at once.
                    int n = d + 1;
                    string name;
                    do { name = $"{dups[d].Mark}-{n++}"; } while (taken.Contains(name.ToLowerInvariant()));
                    taken.Add(name.ToLowerInvariant());
                    // The renamed list records the source file name, so the warning shows which
                    // model received which new mark.
                    renamed.Add(name + " (" + Path.GetFileName(dups[d].SourcePath) + ")");
                    dups[d].Mark = name;
                }
                warnings.Add($"Mark {dups[0].Mark} is used by {dups.Count} different designs "
                    + $"({Path.GetFileName(dups[0].SourcePath)} kept it); renamed: {string.Join(", ", renamed)}. "
                    + "Give them their own marks in SolidWorks.");
            }
            kept.AddRange(dups);
        }
        // Unmarked pieces were filtered out before grouping and are only counted here for the
        // warning.
        int unmarked = members.Count(m => string.IsNullOrWhiteSpace(m.Mark));
        if (unmarked > 0) warnings.Add($"{unmarked} piece(s) had no mark and were left out.");
        return kept;
    }

    private static ReleaseContract.Member ToMember(MemberBuild mb, string jobName, int order)
    {
        var parts = mb.Parts.Values.ToList();
        // The main part is the heaviest one, with length breaking ties and missing values counted
        // as zero. It is null when the member has no parts.
        var main = parts.OrderByDescending(p => p.Item.WeightKg ?? 0).ThenByDescending(p => p.Item.LengthMm ?? 0)
                        .Select(p => p.Item).FirstOrDefault();
        // Assemblies and weldments take text from their own properties first and fall back to the
        // main part; other kinds use the main part only.
        bool isAssembly = mb.Kind == "Assembly" || mb.Kind == "Weldment";
        var finishes = parts.Select(p => p.Item.Finish).Where(s => !string.IsNullOrWhiteSpace(s))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Reads a member property through the candidate property names listed for that field.
        string? Text(string field) => SwProperties.Get(mb.Props, SwProperties.Candidates[field]);
        string? lotPhase = isAssembly ? SwModel.FirstNonEmptyOrNull(Text("LotPhase"), main?.LotPhase) : main?.LotPhase;
        string? description = isAssembly ? SwModel.FirstNonEmptyOrNull(Text("Description"), main?.Description) : main?.Description;
        // For non-assemblies, a missing main-part finish falls back to the first distinct finish
        // found among the parts.
        string? finish = isAssembly ? SwModel.FirstNonEmptyOrNull(FinishOf(mb.Props), main?.Finish)
                                    : main?.Finish ?? finishes.FirstOrDefault();
        // The weight is the quantity-weighted sum only when every part has a weight. Otherwise the
        // member uses the document mass, then a partial sum over the parts that have weights, and
        // otherwise null.
        double? weight = parts.All(p => p.Item.WeightKg.HasValue)
            ? parts.Sum(p => p.Item.WeightKg.Value * p.Qty) : (double?)null;
        var member = new ReleaseContract.Member
        {
            PieceMark = Short(mb.Mark),
            MemberType = mb.Kind,
            Description = Short(description),
            Profile = Short(main?.Profile),
            Grade = Short(main?.Grade),
            Finish = Short(finish),
            MixedFinish = finishes.Count > 1,
            Length = Measure(main?.LengthMm ?? parts.Max(p => p.Item.LengthMm)),
            UnitWeight = Measure(weight ?? mb.DocMassKg ?? (parts.Any(p => p.Item.WeightKg.HasValue)
                ? parts.Sum(p => p.Item.WeightKg.GetValueOrDefault() * p.Qty) : (double?)null), 1e7),
            Revision = Short(isAssembly ? SwModel.FirstNonEmptyOrNull(Text("Revision"), main?.Revision) : main?.Revision) ?? "",
        };
        // Parts are ordered by mark with NaturalComparer; IsMain is set by reference identity with
        // the chosen main item.
        foreach (var (item, count) in parts.OrderBy(p => p.Item.Mark, NaturalComparer.Instance))
        {
            member.Parts.Add(new ReleaseContract.Part
            {
                PartMark = Short(item.Mark) ?? "",
                Description = Short(item.Description ?? item.Profile),
                MaterialClass = ShapeClassOf(item),
                Grade = Short(item.Grade),
                IsMain = ReferenceEquals(item, main),
                QuantityPerMember = Math.Max(1, count),
                Finish = Short(item.Finish),
                UnitWeight = Measure(item.WeightKg, 1e7),
                PartLength = Measure(item.LengthMm),
                Width = Measure(item.WidthMm),
                Thickness = Measure(item.ThicknessMm),
                SurfaceArea = item.AreaMm2.HasValue && item.AreaMm2.Value >= 0 && item.AreaMm2.Value <= 1e9 * 1000
                    ? Math.Round(item.AreaMm2.Value, 1) : (double?)null, // mm2
            });
        }
        foreach (var (f, count) in mb.Fasteners.Values)
        {
            member.Fasteners.Add(new ReleaseContract.Fastener
            {
                Kind = f.Kind,
                Standard = Short(f.Standard),
                Diameter = Measure(f.DiameterMm),
                Length = Measure(f.LengthMm),
                Finish = Short(f.Finish),
                QuantityPerMember = Math.Max(1, count),
            });
        }
        // Example: a merged Count of 3 with an order quantity of 2 gives 6 occurrences, numbered 1
        // to 6. Each occurrence id is derived from the job name, the mark and its index, so the
        // same inputs give the same ids.
        int pieces = Math.Max(1, mb.Count) * order;
        for (int i = 1; i <= pieces; i++)
            member.Occurrences.Add(new ReleaseContract.Occurrence
            {
                Guid = DerivedIds.For("solidworks", jobName, mb.Mark, i.ToString(CultureInfo.InvariantCulture)),
                Sequence = Short(lotPhase),
            });
        return member;
    }

    private static readonly Dictionary<string, string> ShapeClass = new(StringComparer.OrdinalIgnoreCase)
    {
        ["W"] = "W flange", ["M"] = "W flange", ["S"] = "S beam", ["HP"] = "H pile", ["C"] = "Channel",
        ["MC"] = "Channel", ["L"] = "Angle", ["WT"] = "Tee", ["MT"] = "Tee", ["ST"] = "Tee",
        ["HSS"] = "Tube", ["PIPE"] = "Pipe", ["PL"] = "Plate", ["FL"] = "Flat bar", ["FB"] = "Flat bar",
        ["BPL"] = "Bent plate", ["SHT"] = "Sheet", ["ROD"] = "Round bar", ["RB"] = "Round bar",
        ["GRT"] = "Grating", ["SHS"] = "Tube", ["RHS"] = "Tube", ["CHS"] = "Pipe", ["UB"] = "I beam",
        ["UC"] = "I beam", ["HEA"] = "I beam", ["HEB"] = "I beam", ["IPE"] = "I beam",
        ["PFC"] = "Channel", ["UPN"] = "Channel", ["EA"] = "Angle", ["UA"] = "Angle"
    };

    private static string? ShapeClassOf(Item item)
    {
        // Plate items are classed as Plate whatever their profile text says.
        if (item.IsPlate) return "Plate";
        // Only the leading letters are looked up, so "HSS6X6X1/4" uses "HSS" and "W12X26" uses
        // "W". Unknown or empty prefixes give null.
        var prefix = Regex.Match(item.Profile ?? "", @"^[A-Za-z]+").Value;
        return prefix.Length > 0 && ShapeClass.TryGetValue(prefix, out var cls) ? cls : null;
    }

    internal static string? FinishOf(Dictionary<string, string> props)
    {
        string? finish = SwProperties.Get(props, SwProperties.Candidates["Coating"]);
        var ral = SwProperties.Get(props, SwProperties.Candidates["RalColour"]);
        if (string.IsNullOrWhiteSpace(ral)) return finish;
        // A four-digit colour gets a "RAL " prefix. For example, coating "Powder" with colour
        // "7016" gives "Powder RAL 7016", and colour "Grey" alone gives "Grey".
        var colour = Regex.IsMatch(ral, @"^\d{4}$") ? "RAL " + ral : ral;
        return !string.IsNullOrWhiteSpace(finish) ? finish + " " + colour : colour;
    }

    // -- Drawings --

    private static void AddDrawings(ReleaseContract.Release release, List<MemberBuild> pieces,
        string topPath, Dictionary<string, string> knownPdfs, IReadProgress progress)
    {
        progress.Stage("Drawings", 0, 0);
        // By file name, under the folder of the model as opened.
        var index = IndexDrawings(topPath);
        // Keyed by drawing file name without extension, ignoring case, so several members that
        // share one drawing file share a single Drawing entry.
        var sheets = new Dictionary<string, ReleaseContract.Drawing>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < pieces.Count; i++)
        {
            var mb = pieces[i];
            // Members are matched by their shortened mark, the same form ToMember stored. Pieces
            // cut by the test cap find no member and are skipped.
            var member = release.Members.FirstOrDefault(m => m.PieceMark == Short(mb.Mark));
            if (member is null) continue;
            var byNumber = index.TryGetValue(mb.Mark, out var numbered) ? numbered : null;
            // A tagged member prefers the drawing named for its mark; others prefer the one beside the model.
            string? sheetPath = mb.Kind == "Tagged" ? byNumber ?? BesideModel(mb.SourcePath)
                                                    : BesideModel(mb.SourcePath) ?? byNumber;
            if (sheetPath != null)
            {
                // A member's main sheet is typed "detail", titled with the member's description or
                // its mark, and recorded on the member's DrawingSheets.
                var d = DrawingFor(sheetPath, "detail", member.Description ?? mb.Mark);
                if (!d.Marks.Contains(member.PieceMark)) d.Marks.Add(member.PieceMark);
                if (!member.DrawingSheets.Contains(d.Sheet)) member.DrawingSheets.Add(d.Sheet);
            }
            // Extra sheets open in the same model: more views of the member
            foreach (var path in mb.DrawingSources.Skip(1))
            {
                var sheet = BesideModel(path);
                if (sheet != null && !string.Equals(sheet, sheetPath, StringComparison.OrdinalIgnoreCase))
                {
                    var more = DrawingFor(sheet, "part", Path.GetFileNameWithoutExtension(path));
                    if (!more.Marks.Contains(member.PieceMark)) more.Marks.Add(member.PieceMark);
                }
            }
            // Progress is reported at pieces 1, 51, 101 and so on to keep calls few on large
            // models.
            if (i % 50 == 0) progress.Stage("Drawings", i + 1, pieces.Count);
        }
        // Only detail sheets that belong to exactly one member take that member's revision; shared
        // sheets keep theirs unset.
        foreach (var d in sheets.Values)
            if (d.Marks.Count == 1 && d.Type == "detail")
                d.Revision = release.Members.First(m => m.PieceMark == d.Marks[0]).Revision;
        release.Drawings.AddRange(sheets.Values.OrderBy(d => d.Sheet, NaturalComparer.Instance));
        progress.Stage("Drawings", pieces.Count, pieces.Count);
        // The PDF count includes any entries the caller put in knownPdfs before this method ran.
        progress.Log($"Drawings: {release.Drawings.Count} found ({knownPdfs.Count} with a PDF beside them).");

        // SolidWorks draws a member to its own name.
        string? BesideModel(string modelPath)
        {
            if (string.IsNullOrEmpty(modelPath)) return null;
            // First tries a drawing with the model's path and the .SLDDRW extension; a failing
            // path is ignored, and the folder index by model file name is used instead.
            try { var path = Path.ChangeExtension(modelPath, ".SLDDRW"); if (File.Exists(path)) return path; } catch { }
            return index.TryGetValue(Path.GetFileNameWithoutExtension(modelPath), out var p) ? p : null;
        }

        ReleaseContract.Drawing DrawingFor(string drawingPath, string type, string title)
        {
            var sheet = Path.GetFileNameWithoutExtension(drawingPath);
            // Only the first call for a sheet sets its type and title; later callers get the
            // existing entry unchanged.
            if (!sheets.TryGetValue(sheet, out var d))
            {
                sheets[sheet] = d = new ReleaseContract.Drawing { Sheet = Short(sheet), Type = type, Title = Short(title) };
                try
                {
                    var pdf = Path.ChangeExtension(drawingPath, ".pdf");
                    // A PDF with the same path and name as the drawing is recorded under the
                    // shortened sheet name.
                    if (File.Exists(pdf)) knownPdfs[d.Sheet] = pdf;
                }
                catch { }
            }
            return d;
        }
    }

    private static Dictionary<string, string> IndexDrawings(string topPath)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? root = null;
        // Searches from the folder that holds the top model; an empty or unusable path gives an
        // empty index.
        try { root = string.IsNullOrEmpty(topPath) ? null : Path.GetDirectoryName(Path.GetFullPath(topPath)); }
        catch { }
        if (root is null || !Directory.Exists(root)) return map;
        var stack = new Stack<string>();
        stack.Push(root);
        int dirs = 0;
        // Depth-first walk using a stack, stopped after 20000 folders so that very large trees
        // cannot stall the read.
        while (stack.Count > 0 && dirs < 20000)
        {
            var dir = stack.Pop();
            dirs++;
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*.SLDDRW"))
                {
                    var n = Path.GetFileNameWithoutExtension(f);
                    // Names starting with "~$" are skipped and never indexed.
                    if (n.StartsWith("~$")) continue;
                    // The first drawing found for a name wins, and later ones are only logged.
                    // Which one is first depends on the stack's walk order.
                    if (!map.ContainsKey(n)) map[n] = f;
                    else Logger.Warn($"Two drawings named {n}: using {map[n]}, not {f}.");
                }
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    try
                    {
                        // Hidden, system and linked folders are skipped.
                        var attr = File.GetAttributes(sub);
                        // Reparse points are skipped, so linked folders cannot cause loops or lead
                        // out of the tree. A folder whose attributes cannot be read is also
                        // skipped.
                        if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    }
                    catch { continue; }
                    stack.Push(sub);
                }
            }
            catch (Exception ex) { Logger.Warn($"Drawing search skipped {dir}: {ex.Message}"); }
        }
        return map;
    }

    /// <summary>
    /// Part and member weights pass a bound of 1e7, and every other measure uses the default bound
    /// of 1e6.
    /// </summary>
    private static double? Measure(double? v, double max = 1e6) => ReleaseContract.Measure(v, max);

    internal static string? Short(string? s)
    {
        // Null, empty and whitespace-only text all become null, so callers that need a string add
        // "?? \"\"" themselves.
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        return t.Length > MaxText ? t.Substring(0, MaxText).TrimEnd() : t;
    }
}
