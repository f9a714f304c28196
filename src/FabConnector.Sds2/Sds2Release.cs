using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FabConnector.Sds2
{
    /// <summary>
    /// Turns what <see cref="Sds2Extractor"/> read into the release draft: one member per piece mark,
    /// one occurrence per SDS2 member number. SDS2's records are inches and pounds; the release is
    /// millimetres and kilograms, converted through <see cref="ReleaseContract.Mm"/> and
    /// <see cref="ReleaseContract.Kg"/>.
    /// </summary>
    internal static class Sds2Release
    {
        /// <summary>
        /// Builds one member per piece mark, with one occurrence per SDS2 member number.
        /// </summary>
        public static ReleaseContract.Release Map(ExtractionResult extracted, string jobName, string repository, string version,
            DateTime exportedAtUtc, List<string> sequences)
        {
            var release = new ReleaseContract.Release
            {
                Source = new ReleaseContract.SourceInfo
                {
                    System = "sds2",
                    SystemVersion = version,
                    Connector = AppInfo.ConnectorId,
                    JobName = jobName,
                    ExportedAt = exportedAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    CopyIds = "model",
                    Repository = ReleaseContract.Blank(repository),
                },
            };
            // With no sequences the default scope stands for the whole job.
            release.ReleaseInfo.Scope = sequences == null
                ? new ReleaseContract.Scope()
                : new ReleaseContract.Scope { Kind = "sequences", Sequences = sequences.ToList() };

            release.Drawings = Drawings(extracted.Drawings);
            // Parts and fasteners are looked up by member number and taken only from the
            // lowest-numbered copy.
            var materials = extracted.Materials.ToLookup(m => m.MemberNumber);
            var bolts = extracted.Bolts.ToLookup(b => b.MemberNumber);

            // Copies of a mark are one member; it is read from its lowest member number.
            foreach (var copies in extracted.Members
                         .GroupBy(m => m.Piecemark.Trim(), StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.OrderBy(m => m.Number).ToList()))
            {
                var first = copies[0];
                // A sheet belongs to the mark when its marks contain the piecemark, compared
                // case-insensitively.
                var sheets = release.Drawings
                    .Where(d => d.Marks.Contains(first.Piecemark, StringComparer.OrdinalIgnoreCase)).ToList();
                release.Members.Add(new ReleaseContract.Member
                {
                    PieceMark = first.Piecemark,
                    Revision = first.Revision,
                    MemberType = ReleaseContract.Blank(first.MemberType),
                    Description = ReleaseContract.Blank(extracted.Drawings
                        .FirstOrDefault(d => d.DrawingType == "AssemblyDrawing" && copies.Any(c => c.Number == d.MemberNumber))?.Description),
                    Profile = ReleaseContract.Blank(first.Shape),
                    Grade = ReleaseContract.Blank(first.Grade),
                    Finish = ReleaseContract.Blank(first.Finish),
                    MixedFinish = first.HasMixedFinish,
                    Length = Mm(first.Length),
                    UnitWeight = Kg(first.TotalWeight),
                    Approval = ReleaseContract.Blank(first.Approval),
                    IsExisting = first.IsExisting,
                    Occurrences = copies.Select(c => new ReleaseContract.Occurrence
                    {
                        Guid = c.Guid,
                        MemberNumber = c.Number,
                        Sequence = ReleaseContract.Blank(c.Sequence),
                        Held = c.IsHeld,
                    }).ToList(),
                    Parts = materials[first.Number].Select(Part).ToList(),
                    Fasteners = bolts[first.Number].Select(Fastener).ToList(),
                    DrawingSheets = sheets.Select(d => d.Sheet).ToList(),
                });
            }

            // The counts go through ExtractionFidelity to get its IsComplete and Summary.
            var fidelity = new ExtractionFidelity
            {
                MemberHandlesSeen = extracted.MembersAttempted,
                MembersCaptured = extracted.Members.Count,
                MembersSkipped = extracted.NativeCrashSkipped,
                MembersMissingDetails = extracted.DetailsUnavailable,
                ItemsSkipped = extracted.PartialItems,
                DuplicateHandlesSkipped = extracted.DuplicatesSkipped,
                MaterialsCaptured = extracted.Materials.Count,
                BoltsCaptured = extracted.Bolts.Count,
                DrawingsCaptured = extracted.Drawings.Count,
                DrawingTablesRead = extracted.DrawingTablesRead,
                ConnectorVersion = AppInfo.ConnectorId,
            };
            release.Fidelity = new ReleaseContract.Fidelity
            {
                MembersSeen = fidelity.MemberHandlesSeen,
                MembersCaptured = fidelity.MembersCaptured,
                MembersSkipped = fidelity.MembersSkipped,
                MembersMissingDetails = fidelity.MembersMissingDetails,
                ItemsSkipped = fidelity.ItemsSkipped,
                Complete = fidelity.IsComplete,
                Summary = string.Format("{0} pieces of {1} marks and {2} drawings read from {3} in SDS2 {4}",
                              fidelity.MembersCaptured, release.Members.Count, release.Drawings.Count, jobName, version)
                          + (fidelity.IsComplete ? "." : "; " + fidelity.Summary + "."),
            };
            return release;
        }

        /// <summary>One drawing per sheet; its marks are its member's piecemark, or the piecemarks it is
        /// linked to when it belongs to no member.</summary>
        private static List<ReleaseContract.Drawing> Drawings(List<DrawingStatusRecord> records)
        {
            var bySheet = new Dictionary<string, ReleaseContract.Drawing>(StringComparer.OrdinalIgnoreCase);
            var drawings = new List<ReleaseContract.Drawing>();
            // Records without a sheet are dropped.
            foreach (var d in records.Where(d => d.Sheet.Length > 0))
            {
                // The first record of a sheet sets its table, revision, type, title and approval;
                // later records only add marks.
                if (!bySheet.TryGetValue(d.Sheet, out var drawing))
                {
                    bySheet[d.Sheet] = drawing = new ReleaseContract.Drawing
                    {
                        Sheet = d.Sheet,
                        Table = ReleaseContract.Blank(d.DrawingTable),
                        Revision = d.SheetRevision,
                        Type = ReleaseContract.Blank(d.DrawingType),
                        Title = ReleaseContract.Blank(d.Description),
                        ApprovalStatus = ReleaseContract.Blank(d.ApprovalStatus),
                    };
                    drawings.Add(drawing);
                }
                // A drawing's own mark wins. Otherwise the linked list is split on commas and
                // trimmed, so " B1, ,B2" yields B1 and B2.
                var marks = d.Mark.Length > 0 ? new[] { d.Mark } : d.LinkedPiecemarks.Split(',').Select(m => m.Trim());
                foreach (var mark in marks.Where(m => m.Length > 0))
                    if (!drawing.Marks.Contains(mark, StringComparer.OrdinalIgnoreCase)) drawing.Marks.Add(mark);
            }
            return drawings;
        }

        private static ReleaseContract.Part Part(MaterialRecord m) => new ReleaseContract.Part
        {
            PartMark = m.Piecemark,
            QuantityPerMember = Math.Max(1, m.Quantity),
            Description = ReleaseContract.Blank(m.Description),
            MaterialClass = ReleaseContract.Blank(m.MaterialClass),
            Grade = ReleaseContract.Blank(m.Grade),
            IsMain = m.IsMain,
            Finish = ReleaseContract.Blank(m.Finish),
            UnitWeight = Kg(m.Weight),
            PartLength = Mm(m.PartLength),
            OrderLength = Mm(m.OrderLength),
            Width = Mm(m.Width),
            Thickness = Mm(m.Thickness),
            RevisionDate = m.RevisionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };

        private static ReleaseContract.Fastener Fastener(BoltRecord b) => new ReleaseContract.Fastener
        {
            Kind = b.BoltType.IndexOf("anchor", StringComparison.OrdinalIgnoreCase) >= 0 ? "anchor" : "bolt",
            Standard = ReleaseContract.Blank(b.BoltType),
            Diameter = Mm(b.Diameter),
            Length = Mm(b.Length),
            Grip = Mm(b.GripLength),
            Field = b.IsFieldBolt,
            QuantityPerMember = Math.Max(1, b.Quantity),
            TensionControl = b.IsTensionControl,
            Finish = ReleaseContract.Blank(b.BoltFinish),
            Nuts = b.NutCount > 0 ? new ReleaseContract.NutSpec { Type = ReleaseContract.Blank(b.NutType), PerBolt = b.NutCount } : null,
            Washers = b.WasherCount > 0 ? new ReleaseContract.WasherSpec { Type = ReleaseContract.Blank(b.WasherType), PerBolt = b.WasherCount } : null,
        };

        // An SDS2 zero is "not set", not a measured zero.
        private static double? Mm(double? inches) =>
            inches > 0 ? ReleaseContract.Measure(ReleaseContract.Mm(inches.Value)) : null;

        /// <summary>
        /// A zero or negative weight is "not set" and maps to null.
        /// </summary>
        private static double? Kg(double pounds) =>
            pounds > 0 ? ReleaseContract.Measure(ReleaseContract.Kg(pounds), 1e7) : null;
    }
}
