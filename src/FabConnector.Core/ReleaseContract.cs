using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace FabConnector
{
    /// <summary>
    /// The data contract for the release package. The on-disk JSON is the wire
    /// format and is what the contract documents field by field.
    ///
    /// Lengths leave this package in millimetres and weights in kilograms;
    /// conversion happens here and nowhere else.
    /// </summary>
    public static class ReleaseContract
    {
        /// <summary>The contract identifier every release must carry.</summary>
        public const string Id = "tortevo.release/1";

        /// <summary>1 inch is exactly 25.4mm.</summary>
        public const double MmPerInch = 25.4;

        /// <summary>1 lb is exactly 0.45359237 kg.</summary>
        public const double KgPerLb = 0.45359237;

        /// <summary>The released purposes, in the order the interface offers them.</summary>
        public static readonly string[] Purposes = { "for_approval", "for_fabrication", "for_record" };

        /// <summary>
        /// Copies the draft and stamps the release decision onto it. A draft
        /// that claims the whole model is released as a "marks" scope.
        /// </summary>
        public static Release Finish(Release draft, Options o)
        {
            // The check runs before any copying and uses exact, case-sensitive string equality, so
            // "For_Fabrication" is rejected.
            if (!Purposes.Contains(o.Purpose))
                throw new ArgumentException("purpose must be one of " + string.Join(", ", Purposes));

            // Serialising the draft and reading it back gives a separate object graph, so the
            // edits below never reach the caller's draft. Only what Json.NET writes survives the
            // copy.
            var release = JsonConvert.DeserializeObject<Release>(JsonConvert.SerializeObject(draft));
            // A new Scope also drops any sequence list, and a null Sequences is left out of the
            // JSON.
            if (release.ReleaseInfo.Scope.Kind == "full_model")
                release.ReleaseInfo.Scope = new Scope { Kind = "marks" };

            release.ReleaseInfo.Purpose = o.Purpose;
            // The label is never null on output. Transmittal number and notes are trimmed, and
            // become null when blank.
            release.ReleaseInfo.Label = o.Label ?? "";
            release.ReleaseInfo.TransmittalNo = Blank(o.TransmittalNo);
            release.ReleaseInfo.Notes = Blank(o.Notes);
            // The caller's files replace the draft's files outright. A null list gives an empty
            // one, not the draft's.
            release.Files = o.Files ?? new List<FileEntry>();

            // Only entries with no folder count as root files. Names match ignoring case, so
            // "S1.PDF" matches a request for "s1.pdf".
            var rootFiles = new HashSet<string>(
                release.Files.Where(f => f.Folder == null).Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);
            foreach (var drawing in release.Drawings)
            {
                // Without a PdfForSheet callback every drawing ends with a null file, even one the
                // draft had already set.
                string file = o.PdfForSheet?.Invoke(drawing.Sheet);
                // The stored value is the caller's spelling of the name, not the file entry's.
                drawing.File = file != null && rootFiles.Contains(file) ? file : null;
            }
            return release;
        }

        /// <summary>What stops a release from being sent, at most ten names per kind.</summary>
        public static List<string> Problems(Release r)
        {
            var problems = new List<string>();
            if (r.Members.Count == 0)
                problems.Add("nothing was read: the release has no steel in it");

            // Marks are compared trimmed and case-folded, so "B1" and " b1 " collide, and the
            // first member's mark as typed is reported. A null mark groups with blank ones, so two
            // unmarked members are also listed here as a repeat of an empty mark.
            var repeatedMarks = r.Members
                .GroupBy(m => (m.PieceMark ?? "").Trim().ToLowerInvariant())
                .Where(g => g.Count() > 1)
                .Select(g => g.First().PieceMark)
                .Take(10)
                .ToList();
            if (repeatedMarks.Count > 0)
                problems.Add("piece marks must be unique; repeated: " + string.Join(", ", repeatedMarks));

            // Ids are case-folded but not trimmed, so "ABC" and "abc" collide while "abc " does
            // not. Blank and null ids share the empty key and can be reported here as well as
            // below.
            var repeatedIds = r.Members
                .SelectMany(m => m.Occurrences)
                .GroupBy(o => (o.Guid ?? "").ToLowerInvariant())
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .Take(10)
                .ToList();
            if (repeatedIds.Count > 0)
                problems.Add("each copy needs its own id; repeated: " + string.Join(", ", repeatedIds));

            // A member with no copies at all is reported here too, because it has no id to give.
            var missingIds = r.Members
                .Where(m => m.Occurrences.Count == 0 || m.Occurrences.Any(o => string.IsNullOrWhiteSpace(o.Guid)))
                .Select(m => m.PieceMark)
                .Take(10)
                .ToList();
            if (missingIds.Count > 0)
                problems.Add("these marks have a copy with no id: " + string.Join(", ", missingIds));

            // This count is not capped at ten, unlike the name lists.
            int unmarked = r.Members.Count(m => string.IsNullOrWhiteSpace(m.PieceMark));
            if (unmarked > 0)
                problems.Add(string.Format("{0} member(s) have no piece mark", unmarked));

            // Only a "sequences" scope restricts copies. "marks" and "full_model" scopes skip this
            // check.
            if (r.ReleaseInfo.Scope.Kind == "sequences")
            {
                // A null sequence list allows nothing, so every copy is reported as outside.
                // Sequence ids match ignoring case.
                var allowed = new HashSet<string>(r.ReleaseInfo.Scope.Sequences ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                var outside = r.Members
                    .SelectMany(m => m.Occurrences)
                    .Select(o => o.Sequence ?? "")
                    .Where(s => !allowed.Contains(s))
                    .Distinct()
                    .Take(10)
                    .ToList();
                if (outside.Count > 0)
                    problems.Add("a sequence release may only hold copies in its sequences; found: " + string.Join(", ", outside));
            }
            // An empty list means nothing stops the release from being sent.
            return problems;
        }

        /// <summary>
        /// Math.Round defaults to rounding halves to even. For example, 12 in gives 304.8 mm.
        /// </summary>
        public static double Mm(double inches) => Math.Round(inches * MmPerInch, 4);

        /// <summary>
        /// For example, 10 lb gives 4.5359237, stored as 4.5359 kg.
        /// </summary>
        public static double Kg(double lb) => Math.Round(lb * KgPerLb, 4);

        /// <summary>Trimmed text, or null for blank text.</summary>
        public static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>A measure rounded to four places, or null when it is missing,
        /// not a finite number, negative or above <paramref name="max"/>.</summary>
        public static double? Measure(double? v, double max = 1e6)
        {
            // Both bounds are inclusive, so 0 and max itself pass. For example, 2.345678 gives
            // 2.3457, -0.1 gives null, and 1e7 gives null under the default max.
            if (!v.HasValue || double.IsNaN(v.Value) || double.IsInfinity(v.Value) || !(v.Value >= 0) || !(v.Value <= max))
                return null;
            return Math.Round(v.Value, 4);
        }

        public static string ToJson(Release r, bool indented = true)
        {
            // Nulls are written by default. Properties marked NullValueHandling.Ignore (sequences,
            // ifc_guid, holes, surface_area, folder, context) override this and are left out when
            // null.
            return JsonConvert.SerializeObject(r, indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
        }

        public static Release FromJson(string json)
        {
            // Fields absent from the JSON keep their initialiser values, so a file with no
            // "contract" still reads back with the current Id. JSON that reads as null throws.
            return JsonConvert.DeserializeObject<Release>(json) ?? throw new InvalidOperationException("empty release");
        }

        /// <summary>
        /// What the person decides at release time.
        /// </summary>
        public sealed class Options
        {
            /// <summary>
            /// The default purpose is one of Purposes, so untouched Options pass Finish's check.
            /// </summary>
            public string Purpose { get; set; } = "for_fabrication";
            public string Label { get; set; } = "";
            /// <summary>
            /// Blank values here end up as null on the release.
            /// </summary>
            public string TransmittalNo { get; set; }
            public string Notes { get; set; }
            /// <summary>The files being filed.</summary>
            public List<FileEntry> Files { get; set; }
            /// <summary>Sheet number -> the file that holds it, given by the
            /// caller. A drawing only gets it when that file is among the files
            /// at the package root.</summary>
            public Func<string, string> PdfForSheet { get; set; }
        }

        /// <summary>
        /// The package in C# form - what Finish returns and ToJson serialises. Every member carries an explicit
        /// JsonProperty name, which is the on-disk JSON contract spelled out; the order is the order on disk.
        /// </summary>
        public sealed class Release
        {
            /// <summary>
            /// Order applies only at this top level. It fixes the sequence of the package's
            /// sections on disk.
            /// </summary>
            [JsonProperty("contract", Order = 0)] public string Contract { get; set; } = Id;
            [JsonProperty("source", Order = 1)] public SourceInfo Source { get; set; } = new SourceInfo();
            [JsonProperty("release", Order = 2)] public ReleaseHeader ReleaseInfo { get; set; } = new ReleaseHeader();
            [JsonProperty("units", Order = 3)] public Units Units { get; set; } = new Units();
            [JsonProperty("members", Order = 4)] public List<Member> Members { get; set; } = new List<Member>();
            [JsonProperty("drawings", Order = 5)] public List<Drawing> Drawings { get; set; } = new List<Drawing>();
            [JsonProperty("files", Order = 6)] public List<FileEntry> Files { get; set; } = new List<FileEntry>();
            /// <summary>
            /// ToJson keeps a null section as an explicit null rather than omitting it.
            /// </summary>
            [JsonProperty("fidelity", Order = 7)] public Fidelity Fidelity { get; set; } = new Fidelity();
        }

        /// <summary>Where the model was read out of.</summary>
        public sealed class SourceInfo
        {
            [JsonProperty("system")] public string System { get; set; } = "";
            [JsonProperty("system_version")] public string SystemVersion { get; set; } = "";
            [JsonProperty("connector")] public string Connector { get; set; } = AppInfo.ConnectorId;
            [JsonProperty("job_name")] public string JobName { get; set; } = "";
            [JsonProperty("exported_at")] public string ExportedAt { get; set; } = "";
            [JsonProperty("copy_ids")] public string CopyIds { get; set; } = "model";
            [JsonProperty("repository")] public string Repository { get; set; }
        }

        /// <summary>The release header the person typed. Every piece but the
        /// purpose is optional.</summary>
        public sealed class ReleaseHeader
        {
            /// <summary>One of <see cref="Purposes"/> - what the drawings are
            /// being issued for.</summary>
            [JsonProperty("purpose")] public string Purpose { get; set; } = "for_fabrication";

            [JsonProperty("label")] public string Label { get; set; } = "";
            [JsonProperty("transmittal_no")] public string TransmittalNo { get; set; }
            [JsonProperty("notes")] public string Notes { get; set; }

            /// <summary>What this release holds.</summary>
            [JsonProperty("scope")] public Scope Scope { get; set; } = new Scope();
        }

        public sealed class Scope
        {
            /// <summary>"full_model", "marks", or "sequences": only the listed
            /// fabrication sequences are in this release.</summary>
            [JsonProperty("kind")] public string Kind { get; set; } = "full_model";

            /// <summary>The sequence ids. Only present for a "sequences" kind.</summary>
            [JsonProperty("sequences", NullValueHandling = NullValueHandling.Ignore)] public List<string> Sequences { get; set; }
        }

        /// <summary>Always millimetres and kilograms.</summary>
        public sealed class Units
        {
            [JsonProperty("length")] public string Length { get; set; } = "mm";
            [JsonProperty("weight")] public string Weight { get; set; } = "kg";
        }

        public sealed class Member
        {
            /// <summary>
            /// Problems treats blank or whitespace marks as unmarked, and compares marks trimmed
            /// and ignoring case.
            /// </summary>
            [JsonProperty("piece_mark")] public string PieceMark { get; set; } = "";
            [JsonProperty("revision")] public string Revision { get; set; } = "";
            [JsonProperty("member_type")] public string MemberType { get; set; }
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("profile")] public string Profile { get; set; }
            [JsonProperty("grade")] public string Grade { get; set; }
            [JsonProperty("finish")] public string Finish { get; set; }
            [JsonProperty("mixed_finish")] public bool MixedFinish { get; set; }
            [JsonProperty("length")] public double? Length { get; set; }
            [JsonProperty("unit_weight")] public double? UnitWeight { get; set; }
            [JsonProperty("approval")] public string Approval { get; set; }
            [JsonProperty("is_existing")] public bool IsExisting { get; set; }
            [JsonProperty("occurrences")] public List<Occurrence> Occurrences { get; set; } = new List<Occurrence>();
            [JsonProperty("parts")] public List<Part> Parts { get; set; } = new List<Part>();
            [JsonProperty("fasteners")] public List<Fastener> Fasteners { get; set; } = new List<Fastener>();
            [JsonProperty("welds")] public List<Weld> Welds { get; set; } = new List<Weld>();
            [JsonProperty("drawing_sheets")] public List<string> DrawingSheets { get; set; } = new List<string>();
        }

        public sealed class Occurrence
        {
            /// <summary>The copy's id; every copy needs its own, and a blank one
            /// stops the release.</summary>
            [JsonProperty("guid")] public string Guid { get; set; } = "";
            /// <summary>GUID -> part mark for one copy's internal parts. Carried on
            /// the copy and not on the member: copies of a member can differ.</summary>
            [JsonProperty("part_guids")] public List<PartGuid> PartGuids { get; set; } = new List<PartGuid>();
            /// <summary>An ordinal within this member, or null.</summary>
            [JsonProperty("member_number")] public int? MemberNumber { get; set; }
            /// <summary>
            /// In a "sequences" release this must be one of the scope's ids, compared ignoring
            /// case.
            /// </summary>
            [JsonProperty("sequence")] public string Sequence { get; set; }
            [JsonProperty("held")] public bool Held { get; set; }
            /// <summary>IfcRoot.GlobalId where the model carries one - optional,
            /// and kept apart from <see cref="Guid"/>.</summary>
            [JsonProperty("ifc_guid", NullValueHandling = NullValueHandling.Ignore)] public string IfcGuid { get; set; }
        }

        public sealed class PartGuid
        {
            [JsonProperty("part_mark")] public string PartMark { get; set; } = "";
            [JsonProperty("guid")] public string Guid { get; set; } = "";
        }

        public sealed class Part
        {
            [JsonProperty("part_mark")] public string PartMark { get; set; } = "";
            /// <summary>More than 1 for a repeated part such as a stiffener group.</summary>
            [JsonProperty("quantity_per_member")] public int QuantityPerMember { get; set; } = 1;
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("material_class")] public string MaterialClass { get; set; }
            [JsonProperty("grade")] public string Grade { get; set; }
            [JsonProperty("is_main")] public bool IsMain { get; set; }
            [JsonProperty("finish")] public string Finish { get; set; }
            [JsonProperty("unit_weight")] public double? UnitWeight { get; set; }
            [JsonProperty("part_length")] public double? PartLength { get; set; }
            [JsonProperty("order_length")] public double? OrderLength { get; set; }
            [JsonProperty("width")] public double? Width { get; set; }
            [JsonProperty("thickness")] public double? Thickness { get; set; }
            [JsonProperty("revision_date")] public string RevisionDate { get; set; }
            /// <summary>Left out of the JSON when unknown.</summary>
            [JsonProperty("holes", NullValueHandling = NullValueHandling.Ignore)] public int? Holes { get; set; }
            [JsonProperty("surface_area", NullValueHandling = NullValueHandling.Ignore)] public double? SurfaceArea { get; set; }
        }

        public sealed class Fastener
        {
            /// <summary>"bolt" or "anchor".</summary>
            [JsonProperty("kind")] public string Kind { get; set; } = "bolt";

            [JsonProperty("standard")] public string Standard { get; set; }
            [JsonProperty("diameter")] public double? Diameter { get; set; }
            [JsonProperty("length")] public double? Length { get; set; }
            [JsonProperty("grip")] public double? Grip { get; set; }
            [JsonProperty("field")] public bool Field { get; set; }
            [JsonProperty("quantity_per_member")] public int QuantityPerMember { get; set; } = 1;
            [JsonProperty("tension_control")] public bool TensionControl { get; set; }
            [JsonProperty("finish")] public string Finish { get; set; }
            [JsonProperty("nuts")] public NutSpec Nuts { get; set; }
            [JsonProperty("washers")] public WasherSpec Washers { get; set; }
        }

        public sealed class NutSpec
        {
            [JsonProperty("type")] public string Type { get; set; }
            /// <summary>
            /// Defaults to 0 when the JSON omits it.
            /// </summary>
            [JsonProperty("per_bolt")] public int PerBolt { get; set; }
        }

        public sealed class WasherSpec
        {
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("per_bolt")] public int PerBolt { get; set; }
        }

        public sealed class Weld
        {
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("size")] public double? Size { get; set; }
            [JsonProperty("length")] public double? Length { get; set; }
            [JsonProperty("field")] public bool Field { get; set; }
            [JsonProperty("all_around")] public bool AllAround { get; set; }
            [JsonProperty("intermittent")] public bool Intermittent { get; set; }
            [JsonProperty("pitch")] public double? Pitch { get; set; }
            [JsonProperty("note")] public string Note { get; set; }
            [JsonProperty("parts")] public List<string> Parts { get; set; } = new List<string>();
            /// <summary>A grouped weld stands for one identical weld per
            /// assembly, the way a repeated part stands for its count.</summary>
            [JsonProperty("quantity_per_member")] public int QuantityPerMember { get; set; } = 1;
        }

        public sealed class Drawing
        {
            /// <summary>
            /// Passed as is to PdfForSheet when Finish resolves the drawing's file.
            /// </summary>
            [JsonProperty("sheet")] public string Sheet { get; set; } = "";
            [JsonProperty("table")] public string Table { get; set; }
            [JsonProperty("revision")] public string Revision { get; set; } = "";
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("approval_status")] public string ApprovalStatus { get; set; }
            [JsonProperty("marks")] public List<string> Marks { get; set; } = new List<string>();
            /// <summary>The package file holding this sheet: set by Finish only
            /// when the caller named one that is among the files at the package
            /// root, otherwise null.</summary>
            [JsonProperty("file")] public string File { get; set; }
        }

        /// <summary>
        /// One file in the package - a name plus how it is classified.
        /// </summary>
        public sealed class FileEntry
        {
            /// <summary>The file's name inside the package.</summary>
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("kind")] public string Kind { get; set; } = "";
            [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
            [JsonProperty("bytes")] public long Bytes { get; set; }
            /// <summary>
            /// Null marks a root file. Only root files can back a drawing's file.
            /// </summary>
            [JsonProperty("folder", NullValueHandling = NullValueHandling.Ignore)] public string Folder { get; set; }
            [JsonProperty("context", NullValueHandling = NullValueHandling.Ignore)] public string Context { get; set; }
        }

        /// <summary>
        /// What the connector could NOT resolve from its host - reporting what is unknown
        /// rather than inventing it is the whole contract.
        /// </summary>
        public sealed class Fidelity
        {
            [JsonProperty("members_seen")] public int MembersSeen { get; set; }
            [JsonProperty("members_captured")] public int MembersCaptured { get; set; }
            [JsonProperty("members_skipped")] public int MembersSkipped { get; set; }
            [JsonProperty("members_missing_details")] public int MembersMissingDetails { get; set; }
            [JsonProperty("items_skipped")] public int ItemsSkipped { get; set; }
            /// <summary>
            /// True unless the JSON or the code filling this sets it false.
            /// </summary>
            [JsonProperty("complete")] public bool Complete { get; set; } = true;
            [JsonProperty("summary")] public string Summary { get; set; } = "";
            [JsonProperty("warnings")] public List<string> Warnings { get; set; } = new List<string>();
        }
    }

    /// <summary>A file on disk with its classification.</summary>
    public sealed class LocalFile
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Bytes { get; set; }
        public string Folder { get; set; }
    }

    /// <summary>A file a connector found, with its classification.</summary>
    public sealed class FoundFile
    {
        public string Folder { get; set; }
        public long Bytes { get; set; }
        /// <summary>
        /// Path defaults to "", which gives an empty name. Only a null path gives a null name.
        /// </summary>
        public string Name => Path != null ? System.IO.Path.GetFileName(Path) : null;
        public string Path { get; set; } = "";
        public string Kind { get; set; } = "";
    }
}
