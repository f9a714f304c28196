/*
 * Maps Tekla assembly data into FabConnector release members: shape and profile-type lookups,
 * tidying of names and drawing marks, and the grouping of assembly copies into one member per
 * mark. Members groups the copies case-insensitively. For each copy it builds merged parts,
 * fasteners and welds with Parts, MergeFasteners and MergeWelds, then compares copies by Signature
 * and reads the member from the most common one. It also writes each piece mark into the Marks
 * list of the drawings passed in, so those drawing objects change as a side effect. Text fields go
 * through Cut to keep them within 500 characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FabConnector.Tekla
{
    /// <summary>The Tekla-to-FabConnector translation tables, plus the grouping and the merges.</summary>
    internal static class TeklaMapper
    {
        /// <summary>
        /// Keyed by the leading letters of a profile name, compared without regard to case, so
        /// "w12x26" and "W12X26" both look up "W".
        /// </summary>
        static readonly Dictionary<string,string> ShapeClass = new(StringComparer.OrdinalIgnoreCase) {
            ["W"]="W flange", ["M"]="W flange", ["S"]="S beam", ["HP"]="H pile", ["C"]="Channel",
            ["MC"]="Channel", ["L"]="Angle", ["WT"]="Tee", ["MT"]="Tee", ["ST"]="Tee", ["HSS"]="Tube",
            ["PIPE"]="Pipe", ["PL"]="Plate", ["FL"]="Flat bar", ["BPL"]="Bent plate", ["SHT"]="Sheet",
            ["D"]="Rebar", ["ROD"]="Round bar", ["RB"]="Round bar", ["GRT"]="Grating" };

        /// <summary>
        /// Fallback keyed by the Tekla profile-type code, used only when the profile prefix is not
        /// in the shape map.
        /// </summary>
        static readonly Dictionary<string,string> TeklaProfileType = new(StringComparer.OrdinalIgnoreCase) {
            ["I"]="I beam", ["L"]="Angle", ["U"]="Channel", ["C"]="Channel", ["T"]="Tee", ["Z"]="Z section",
            ["B"]="Plate", ["RO"]="Pipe", ["RU"]="Round bar", ["M"]="Tube" };

        /// <summary>
        /// Words kept in capitals when MemberType title-cases an all-caps name; the set is
        /// case-sensitive, which is enough because it is only consulted for all-caps names.
        /// </summary>
        static readonly HashSet<string> Acronyms = new HashSet<string> {
            "HSS","AESS","GA","PL","HP","WT","TS","CMU","EPX","TC" };

        /// <summary>Profile prefix → FabConnector material class (shape map first,
        /// else the profile-type map, else the profile type as given).</summary>
        public static string MaterialClass(string? profile, string? profileType)
        {
            // Only the leading run of ASCII letters counts: "HSS6X6X1/4" gives "HSS" (Tube) and
            // "PL1/2" gives "PL" (Plate); a profile starting with a digit gives an empty prefix
            // and skips the shape map.
            string pre = Regex.Match(profile ?? "", @"^[A-Za-z]+").Value;
            if (pre.Length > 0 && ShapeClass.TryGetValue(pre, out var c)) return c;
            if (!string.IsNullOrWhiteSpace(profileType) &&
                TeklaProfileType.TryGetValue(profileType!.Trim(), out var t)) return t;
            // Neither map matched, so the profile type itself is passed back through
            // ReleaseContract.Blank.
            return ReleaseContract.Blank(profileType)!;
        }

        /// <summary>Plate or flat bar — the plate extents apply.</summary>
        public static bool IsPlate(string? profile, string? profileType) =>
            string.Equals(profileType?.Trim(), "B", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(profile ?? "", @"^(PL|FL|BPL)", RegexOptions.IgnoreCase);

        /// <summary>The Tekla member name, tidied (Titlecase when the fitter shouted it).</summary>
        public static string? MemberType(string? name)
        {
            // Underscores count as spaces, and splitting on null separators breaks on any
            // whitespace run, so "MAIN__BEAM  X" becomes three words.
            var words = (name ?? "").Replace('_', ' ')
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            // Names with no letters, or with any lowercase letter, are only re-spaced. All-caps
            // names are title-cased word by word, except for acronyms and words with digits:
            // "MAIN_BEAM HSS W12" becomes "Main Beam HSS W12".
            if (!name!.Any(char.IsLetter) || name.Any(char.IsLower)) return Cut(string.Join(" ", words));
            return Cut(string.Join(" ", words.Select(w =>
                !Acronyms.Contains(w) && !w.Any(char.IsDigit)
                    ? char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()
                    : w)));
        }

        /// <summary>The drawing reference when it names a drawing; the fitter's
        /// usual [piecemark] echo falls back to the piece mark.</summary>
        public static string SheetName(string drawingMark, string pieceMark, string fallback)
        {
            // The outer brackets are stripped from both ends of the mark, so "[B12]" and "]]B12["
            // both reduce to "B12" before comparison.
            string mark = (drawingMark ?? "").Trim();
            while (mark.Length > 0 && (mark[0] == '[' || mark[0] == ']')) mark = mark.Substring(1);
            while (mark.Length > 0 && (mark[mark.Length - 1] == '[' || mark[mark.Length - 1] == ']'))
                mark = mark.Substring(0, mark.Length - 1);
            mark = mark.Trim();
            string piece = (pieceMark ?? "").Trim();
            if (piece.Length > 0)
            {
                // An empty drawing mark, or one equal to the piece mark ignoring case, resolves to
                // the piece mark.
                if (mark.Length == 0 || Same(mark, piece)) return piece;
                // Drops a one- or two-letter prefix followed by a dot, so "A. B-12" becomes
                // "B-12". The following check then also compares letters and digits only, so
                // "B-12" still matches piece mark "B12".
                string unprefixed = Regex.Replace(mark, @"^[A-Za-z]{1,2}\.\s*", "");
                if (Same(unprefixed, piece) || Same(Alnum(mark), Alnum(piece)) || Same(Alnum(unprefixed), Alnum(piece)))
                    return piece;
            }
            // Reached when there is no piece mark or the mark names a different drawing; the
            // fallback is used only if the cleaned mark is empty.
            return mark.Length > 0 ? mark : (fallback ?? "").Trim();
        }

        /// <summary>
        /// An empty first string never matches, so two marks that reduce to nothing under Alnum are
        /// not treated as the same.
        /// </summary>
        static bool Same(string a, string b) =>
            a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string Alnum(string s) => Regex.Replace(s, "[^A-Za-z0-9]", "");

        /// <summary>Groups the copies by mark (marks differing only in capitals are one),
        /// reads each mark from its most common copy and attaches its drawings.</summary>
        public static List<ReleaseContract.Member> Members(
            List<AsmCopy> copies, IReadOnlyDictionary<string,List<ReleaseContract.Drawing>> drawingsByMark,
            List<string> warnings)
        {
            // Maps each mark, ignoring case, to the spelling seen first; that spelling becomes the
            // member's piece mark.
            var spell = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            var byMark = new Dictionary<string,List<AsmCopy>>(StringComparer.OrdinalIgnoreCase);
            var merged = new List<string>();
            foreach (var c in copies)
            {
                if (spell.TryGetValue(c.Mark, out var seen))
                {
                    // Warns once per distinct alternative spelling: "b12" after "B12" adds one
                    // warning, and a second "b12" adds none.
                    if (seen != c.Mark && !merged.Contains(c.Mark))
                    { merged.Add(c.Mark); warnings.Add($"Marks {seen} and {c.Mark} differ only in capitals: read as one mark, {seen}."); }
                    byMark[c.Mark].Add(c);
                }
                else { spell[c.Mark] = c.Mark; byMark[c.Mark] = new List<AsmCopy> { c }; }
            }

            var members = new List<ReleaseContract.Member>();
            var divergent = new List<string>();
            foreach (var entry in byMark)
            {
                string pieceMark = spell[entry.Key];
                // Each copy is merged on its own, so copies can later be compared by signature.
                var reads = entry.Value.Select(c => (Copy: c,
                    Parts: Parts(c), Fasteners: MergeFasteners(c.Fasteners), Welds: MergeWelds(c.Welds))).ToList();
                var sigs = reads.Select(p => Signature(p.Parts, p.Fasteners)).ToList();
                // Picks the most frequent signature, breaking ties by first appearance. For
                // signatures [A, B, B], B wins and the copy at index 1 is read; for [A, B], A
                // wins.
                string signature = sigs.GroupBy(s => s).OrderByDescending(s => s.Count())
                    .ThenBy(s => sigs.IndexOf(s.Key)).First().Key;
                if (sigs.Distinct().Count() > 1) divergent.Add(pieceMark);
                var pick = reads[sigs.IndexOf(signature)];
                // The member's profile and grade come from the first main part, or from the first
                // part when none is flagged main.
                var main = pick.Parts.FirstOrDefault(p => p.IsMain) ?? pick.Parts.FirstOrDefault();
                // Taken from the copy's raw parts so the member length uses the raw main part's
                // length; if the raw copy has no main part, the merged part's PartLength is used.
                var mainCopy = pick.Copy.Parts.FirstOrDefault(p => p.IsMain);
                var finishes = pick.Parts.Select(p => p.Finish).Where(f => f != null)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                drawingsByMark.TryGetValue(pieceMark, out var dwgs);
                var assembly = dwgs?.FirstOrDefault(d => d.Type == "assembly");
                // Mutates the shared drawing objects so every drawing found under this mark lists
                // the piece mark, without duplicates.
                foreach (var d in dwgs ?? new List<ReleaseContract.Drawing>())
                    if (!d.Marks.Contains(pieceMark)) d.Marks.Add(pieceMark);
                members.Add(new ReleaseContract.Member {
                    PieceMark   = pieceMark,
                    MemberType  = MemberType(pick.Copy.Name),
                    Description = ReleaseContract.Blank(assembly?.Title) ?? Cut(ReleaseContract.Blank(pick.Copy.Name)),
                    Profile     = main?.Description,
                    Grade       = main?.Grade,
                    Finish      = main?.Finish ?? finishes.FirstOrDefault(),
                    MixedFinish = finishes.Count > 1,
                    Length      = mainCopy != null ? ReleaseContract.Measure(mainCopy.Length, 1e6) : main?.PartLength,
                    UnitWeight  = ReleaseContract.Measure(pick.Copy.Weight, 1e7),
                    Revision    = Cut(ReleaseContract.Blank(pick.Copy.Revision) ?? assembly?.Revision ?? "") ?? "",
                    Occurrences = entry.Value.Select(c => new ReleaseContract.Occurrence {
                        Guid = c.Guid, Sequence = c.Sequence,
                        PartGuids = c.Parts.Where(p => p.Guid.Length > 0)
                            .Select(p => new ReleaseContract.PartGuid { PartMark = p.Mark, Guid = p.Guid }).ToList()
                    }).ToList(),
                    Parts = pick.Parts, Fasteners = pick.Fasteners, Welds = pick.Welds,
                    DrawingSheets = (dwgs ?? new List<ReleaseContract.Drawing>())
                        .Where(d => d.Type == "assembly").Select(d => d.Sheet).ToList()
                });
            }
            // A single warning covers all divergent marks, naming at most 20 in natural order and
            // adding an ellipsis beyond that.
            if (divergent.Count > 0)
                warnings.Add($"{divergent.Count} marks have copies with different parts; each was read from its most common copy: " +
                             string.Join(", ", divergent.OrderBy(m => m, NaturalComparer.Instance).Take(20)) +
                             (divergent.Count > 20 ? " …" : ""));
            // Groups come out of a dictionary, so the final order is set here by natural
            // comparison of piece marks.
            members.Sort((a, b) => NaturalComparer.Instance.Compare(a.PieceMark, b.PieceMark));
            return members;
        }

        /// <summary>
        /// Collapses a copy's raw parts by part mark, ignoring case. Repeats raise
        /// QuantityPerMember and can promote the part to main; all other fields come from the first
        /// occurrence.
        /// </summary>
        static List<ReleaseContract.Part> Parts(AsmCopy c)
        {
            var byMark = new Dictionary<string,ReleaseContract.Part>(StringComparer.OrdinalIgnoreCase);
            var order = new List<ReleaseContract.Part>();
            foreach (var p in c.Parts)
            {
                if (byMark.TryGetValue(p.Mark, out var existing)) { existing.QuantityPerMember++; existing.IsMain |= p.IsMain; continue; }
                var part = new ReleaseContract.Part {
                    PartMark = Cut(p.Mark) ?? "", Description = Cut(ReleaseContract.Blank(p.Profile)),
                    MaterialClass = Cut(p.MaterialClass), Grade = Cut(ReleaseContract.Blank(p.Grade)),
                    IsMain = p.IsMain, QuantityPerMember = 1, Finish = Cut(ReleaseContract.Blank(p.Finish)),
                    UnitWeight = ReleaseContract.Measure(p.Weight, 1e7),
                    PartLength = ReleaseContract.Measure(p.Length, 1e6),
                    Width = ReleaseContract.Measure(p.Width, 1e6),
                    Thickness = ReleaseContract.Measure(p.Thickness, 1e6),
                    SurfaceArea = ReleaseContract.Measure(p.Area, 1e12) };
                byMark[p.Mark] = part; order.Add(part);
            }
            // Main parts come first (false sorts before true), then part marks in natural order.
            // This fixed order is what lets Signature compare copies part by part.
            return order.OrderBy(p => !p.IsMain).ThenBy(p => p.PartMark, NaturalComparer.Instance).ToList();
        }

        static string Signature(List<ReleaseContract.Part> parts, List<ReleaseContract.Fastener> fasteners)
        {
            // Part marks are lowercased so copies differing only in capitals give the same
            // signature, e.g. "p1×2|p3×1".
            string ps = string.Join("|", parts.Select(p => $"{p.PartMark.ToLowerInvariant()}×{p.QuantityPerMember}"));
            // Fastener entries are sorted ordinally, so two copies with the same fasteners in
            // different orders give the same signature.
            string fs = string.Join("|", fasteners.Select(f => FastenerKey(f) + "×" + f.QuantityPerMember).OrderBy(s => s, StringComparer.Ordinal));
            return ps + "‖" + fs;
        }

        /// <summary>
        /// Two fasteners are identical when every listed field matches, including nut and washer
        /// type and per-bolt count; quantity is excluded so it can be summed.
        /// </summary>
        static string FastenerKey(ReleaseContract.Fastener f) =>
            $"{f.Kind}/{f.Standard}/{f.Diameter}/{f.Length}/{f.Grip}/{f.Field}/{f.TensionControl}/{f.Finish}/" +
            $"{f.Nuts?.Type}:{f.Nuts?.PerBolt}/{f.Washers?.Type}:{f.Washers?.PerBolt}";

        static string WeldKey(ReleaseContract.Weld w) =>
            $"{w.Type}/{w.Size}/{w.Length}/{w.Field}/{w.AllAround}/{w.Intermittent}/{w.Pitch}/{w.Note}/{string.Join(",", w.Parts)}";

        /// <summary>Sums identical fasteners, keeping their first order.</summary>
        public static List<ReleaseContract.Fastener> MergeFasteners(IEnumerable<ReleaseContract.Fastener> items)
        {
            var seen = new Dictionary<string,ReleaseContract.Fastener>();
            var order = new List<ReleaseContract.Fastener>();
            foreach (var f in items)
            {
                string key = FastenerKey(f);
                if (seen.TryGetValue(key, out var existing)) { existing.QuantityPerMember += f.QuantityPerMember; continue; }
                // A new object holds the running total, so summing never changes the caller's
                // fastener items.
                var clone = new ReleaseContract.Fastener {
                    Kind = f.Kind, Standard = f.Standard, Diameter = f.Diameter, Length = f.Length, Grip = f.Grip,
                    Field = f.Field, TensionControl = f.TensionControl, Finish = f.Finish,
                    QuantityPerMember = f.QuantityPerMember, Nuts = f.Nuts, Washers = f.Washers };
                seen[key] = clone; order.Add(clone);
            }
            return order;
        }

        /// <summary>Sums identical welds, shop welds first, then by size and length.</summary>
        public static List<ReleaseContract.Weld> MergeWelds(IEnumerable<ReleaseContract.Weld> items)
        {
            var seen = new Dictionary<string,ReleaseContract.Weld>();
            foreach (var w in items)
            {
                string key = WeldKey(w);
                if (seen.TryGetValue(key, out var existing)) { existing.QuantityPerMember += w.QuantityPerMember; continue; }
                // A new weld with its own copy of the parts list, so summing never changes the
                // input welds.
                seen[key] = new ReleaseContract.Weld {
                    Type = w.Type, Size = w.Size, Length = w.Length, Field = w.Field, AllAround = w.AllAround,
                    Intermittent = w.Intermittent, Pitch = w.Pitch, Note = w.Note, Parts = w.Parts.ToList(),
                    QuantityPerMember = w.QuantityPerMember };
            }
            // Sorting on Field puts false (shop) before true; a missing size or length sorts as 0.
            return seen.Values.OrderBy(w => w.Field).ThenBy(w => w.Size ?? 0).ThenBy(w => w.Length ?? 0).ToList();
        }

        /// <summary>The 500-character cap on the transfer's text fields.</summary>
        public static string? Cut(string? s) => s == null ? null : (s.Length <= 500 ? s : s.Substring(0, 500));
    }
}
