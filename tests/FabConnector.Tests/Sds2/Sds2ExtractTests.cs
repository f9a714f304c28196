/*
 * Reads the example job in stubs/Sds2/data through Sds2Extractor, then checks the raw records and
 * their mapping by Sds2Release into a release. It also covers collapsing identical members and
 * IfcEnricher's additions to an IFC file, whose records are built by hand. In the expected values,
 * lengths are multiplied by 25.4 and weights by about 0.4536.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DesignData.SDS2.Database;
using FabConnector.Sds2;
using Xunit;

namespace FabConnector.Tests.Sds2
{
    // Behind the licence: the stand-in's example job (stubs/Sds2/data) read as the reader reads it
    // once SDS2 has granted one.
    public class Sds2ExtractTests
    {
        /// <summary>
        /// Records every callback as a formatted string, so tests can assert on exact progress
        /// messages.
        /// </summary>
        sealed class Progress : IExtractionProgress
        {
            public readonly List<string> Seen = new List<string>();
            public void Log(string message) => Seen.Add(message);
            public void MembersStarted(int total, bool filtered) => Seen.Add($"members {total} {filtered}");
            public void MemberProcessed(int handlesWalked, int captured, int total, bool filtered, int materials, int bolts) =>
                Seen.Add($"member {handlesWalked}/{total} captured {captured}, {materials} materials, {bolts} bolts");
            public void DrawingsStarted(int total) => Seen.Add($"drawings {total}");
            public void DrawingProcessed(int done, int total) => Seen.Add($"drawing {done}/{total}");
        }

        /// <summary>
        /// Passing null sequences reads every member; a set such as {"2"} captures only members in
        /// those sequences.
        /// </summary>
        static ExtractionResult Extract(HashSet<string> sequences, Progress progress = null)
        {
            Assert.True(DataDirectory.Open(Repo.In("stubs", "Sds2", "data")));
            var id = Repository.GetAllRepositories().Single(r => r.Name == "Main").JobIdentifiers.Single(j => j.Name == "Tower");
            using var job = Job.FindJob(id);
            Assert.True(job.Open());
            using (new ReadOnlyTransaction(job, false))
                return Sds2Extractor.Extract(job, sequences, 0, progress ?? new Progress());
        }

        [Fact]
        public void ExtractReadsMembersTheirMaterialsBoltsAndDrawings()
        {
            var progress = new Progress();
            var r = Extract(null, progress);

            // Extract keeps one record per member, so 101 and 102 both appear with mark B1.
            Assert.Equal(new[] { (101, "B1"), (102, "B1"), (201, "C1") }, r.Members.Select(m => (m.Number, m.Piecemark)));
            var b1 = r.Members[0];
            Assert.Equal(("Beam", "W12x26", 3, 320.5, 143.5, "Rev 1"), (b1.MemberType, b1.Shape, b1.MaterialCount, b1.TotalWeight, b1.Length, b1.Revision));
            Assert.Equal((true, false), (b1.HasDrawing, r.Members[1].HasDrawing));
            Assert.Equal("", r.Members[2].Revision);
            Assert.True(r.Members[2].HasSubmaterialDrawing);
            Assert.True(r.Members[2].HasMixedFinish);
            Assert.Equal(new[] { ("b1", 1, "RolledSection"), ("p1", 2, "Plate") },
                r.Materials.Where(m => m.MemberNumber == 101).Select(m => (m.Piecemark, m.Quantity, m.MaterialClass)));
            Assert.Equal((5.0, 0.375, 8.5), (r.Materials[1].Width.Value, r.Materials[1].Thickness.Value, r.Materials[1].OrderLength.Value));
            var bolt = r.Bolts.Single(b => b.MemberNumber == 101);
            Assert.Equal((4, "A325N", 1, "Heavy hex", 1, "F436"), (bolt.Quantity, bolt.BoltType, bolt.NutCount, bolt.NutType, bolt.WasherCount, bolt.WasherType));
            Assert.Equal(new[] { "B1", "C1", "E1", "bp1" }, r.Drawings.Select(d => d.Sheet));
            Assert.Equal(("AssemblyDrawing", "B1", "SubmaterialDrawing"), (r.Drawings[0].DrawingType, r.Drawings[0].Mark, r.Drawings[3].DrawingType));
            // Three members walked and all captured, eight materials and eight bolt records in
            // all, then all four drawings.
            Assert.Contains("member 3/3 captured 3, 8 materials, 8 bolts", progress.Seen);
            Assert.Contains("drawing 4/4", progress.Seen);

            // With only sequence "2", C1 alone is captured, although MembersAttempted shows all
            // three members were still walked. Every material kept belongs to member 201.
            var second = Extract(new HashSet<string> { "2" });
            Assert.Equal("C1", Assert.Single(second.Members).Piecemark);
            Assert.Equal(3, second.MembersAttempted);
            Assert.All(second.Materials, m => Assert.Equal(201, m.MemberNumber));
        }

        [Fact]
        public void MapGivesOneMemberPerMarkInMillimetresAndKilograms()
        {
            var release = Sds2Release.Map(Extract(null), "Tower", "Main", "2025 (2025)", new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), new List<string> { "1", "2" });

            Assert.Equal(("sds2", "Tower", "Main", "2026-12-01T08:00:00Z"), (release.Source.System, release.Source.JobName, release.Source.Repository, release.Source.ExportedAt));
            Assert.Equal(("sequences", "1,2"), (release.ReleaseInfo.Scope.Kind, string.Join(",", release.ReleaseInfo.Scope.Sequences)));
            // Members are grouped by piece mark, so B1's two pieces become one entry with two
            // occurrences, while Fidelity still counts three pieces seen.
            Assert.Equal(new[] { "B1", "C1" }, release.Members.Select(m => m.PieceMark));
            var b1 = release.Members[0];
            Assert.Equal(new[] { (101, "1", false), (102, "1", true) }, b1.Occurrences.Select(o => (o.MemberNumber.Value, o.Sequence, o.Held)));
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3302", b1.Occurrences[1].Guid);
            // 143.5 inches × 25.4 gives 3644.9 mm, and 320.5 pounds × 0.45359237 gives about
            // 145.3764 kg.
            Assert.Equal((3644.9, 145.3764, "Beam B1", "Approved"), (b1.Length.Value, b1.UnitWeight.Value, b1.Description, b1.Approval));
            var plate = b1.Parts[1];
            // The plate's 5.0 by 0.375 from the extract become 127.0 and 9.525 mm.
            Assert.Equal(("p1", 2, 127.0, 9.525, 1.9278), (plate.PartMark, plate.QuantityPerMember, plate.Width.Value, plate.Thickness.Value, plate.UnitWeight.Value));
            var bolts = Assert.Single(b1.Fasteners);
            // 0.75 × 25.4 is 19.05; the length of 57.15 and grip of 25.4 mm are 2.25 and 1 inch.
            Assert.Equal((4, 19.05, 57.15, 25.4, true), (bolts.QuantityPerMember, bolts.Diameter.Value, bolts.Length.Value, bolts.Grip.Value, bolts.Field));
            Assert.Equal(("Heavy hex", 1, "F436", 1), (bolts.Nuts.Type, bolts.Nuts.PerBolt, bolts.Washers.Type, bolts.Washers.PerBolt));
            Assert.Equal(new[] { "B1" }, b1.DrawingSheets);
            Assert.Equal(new[] { "bp1" }, release.Drawings.Single(d => d.Sheet == "bp1").Marks);
            Assert.Equal((3, 3, true), (release.Fidelity.MembersSeen, release.Fidelity.MembersCaptured, release.Fidelity.Complete));
            Assert.Equal("3 pieces of 2 marks and 4 drawings read from Tower in SDS2 2025 (2025).", release.Fidelity.Summary);
            // No problems means the mapped release passes the release contract checks.
            Assert.Empty(ReleaseContract.Problems(release));
        }

        [Fact]
        public void CollapseGroupsIdenticalMembersAndSumsTheirChildren()
        {
            // Beams 3 and 1 share mark and sequence, beam 2 differs only in sequence, and only
            // beam 3 has an NC file.
            MemberRecord Beam(int number, string sequence) => new MemberRecord { Number = number, Piecemark = "B1", Sequence = sequence, TotalWeight = 10, HasNcFile = number == 3 };
            MaterialRecord Plate(int number) => new MaterialRecord { MemberNumber = number, Piecemark = "p1", Weight = 2.5 };
            BoltRecord Bolt(int number) => new BoltRecord { MemberNumber = number, BoltType = "A325N", Diameter = 0.75 };

            Sds2Extractor.CollapseMembers(
                new List<MemberRecord> { Beam(3, "1"), Beam(1, "1"), Beam(2, "2") },
                new List<MaterialRecord> { Plate(3), Plate(1), Plate(2) },
                new List<BoltRecord> { Bolt(3), Bolt(1), Bolt(1) },
                out var members, out var materials, out var bolts);

            // Members 3 and 1 merge under the lower number 1, listing both numbers in ascending
            // order. Their weight is 2 × 10 = 20, and the NC flag comes from member 3. Member 2
            // stays alone because its sequence differs.
            Assert.Equal(new[] { (1, 2, "1,3", 20.0, true), (2, 1, "2", 10.0, false) },
                members.Select(m => (m.Number, m.Quantity, m.MemberNumbers, m.ExtendedWeight, m.HasNcFile)));
            // Plates follow their members: those of 3 and 1 fold into member 1 with quantity 2 and
            // weight 2 × 2.5 = 5.0.
            Assert.Equal(new[] { (1, 2, 5.0), (2, 1, 2.5) }, materials.Select(m => (m.MemberNumber, m.Quantity, m.TotalWeight)));
            // The bolts, two on member 1 and one on member 3, become one record of quantity 3 on
            // member 1, taking the member's mark B1.
            Assert.Equal((1, 3, "B1"), (Assert.Single(bolts).MemberNumber, bolts[0].Quantity, bolts[0].Piecemark));
        }

        [Fact]
        public void EnrichAddsPropertiesAndQuantitiesBeforeTheLastEndsec()
        {
            const string ifc = "ISO-10303-21;\nHEADER;\nENDSEC;\nDATA;\n#2=IFCOWNERHISTORY($,$,$,$,$,$,$,0);\n" +
                               "#10=IFCBEAM('0aaaaaaaaaaaaaaaaaaaaa',#2,'B1',$,$,$,$,$);\n#11=IFCPLATE('0bbbbbbbbbbbbbbbbbbbbb',#2,'p1',$,$,$,$,$);\n" +
                               "#12=IFCPLATE('0ccccccccccccccccccccc',#2,'p2',$,$,$,$,$);\n#13=IFCWALL('0ddddddddddddddddddddd',#2,'W9',$,$,$,$,$);\nENDSEC;\nEND-ISO-10303-21;\n";
            // One member record stands for members 101 and 102, with plates p1 and p2; p2 appears
            // twice with different part lengths.
            var members = new List<MemberRecord> { new MemberRecord { Number = 101, Piecemark = "B1", Length = 143.5, TotalWeight = 320.5, Quantity = 2, MemberNumbers = "101,102" } };
            var materials = new List<MaterialRecord>
            {
                new MaterialRecord { MemberNumber = 101, Piecemark = "p1", Weight = 4.25, OrderLength = 8.5 },
                new MaterialRecord { MemberNumber = 101, Piecemark = "p2", Weight = 3, PartLength = 10 },
                new MaterialRecord { MemberNumber = 101, Piecemark = "p2", Weight = 3, PartLength = 12 },
            };

            var text = Encoding.UTF8.GetString(IfcEnricher.Enrich(Encoding.UTF8.GetBytes(ifc), members, materials));

            // Everything added is expected after the last original entity, #13, and before the
            // final ENDSEC.
            var added = text.Substring(text.IndexOf("#13=IFCWALL"));
            Assert.EndsWith("\nENDSEC;\nEND-ISO-10303-21;\n", text);
            Assert.StartsWith(ifc.Substring(0, ifc.IndexOf("ENDSEC;\nEND")), text);
            Assert.Contains("IFCPROPERTYSET(", added);
            // The property set reuses owner history #2 and relates the beam and both plates; the
            // wall W9 matches no record and is left out.
            Assert.Contains(",#2,'SDS2Connector',$,(#10,#11,#12),#", added);
            Assert.Contains("IFCPROPERTYSINGLEVALUE('MemberNumbers',$,IFCLABEL('101,102'),$)", added);
            // In millimetres; p2 is modelled at two lengths, so it gets none.
            Assert.Equal(new[] { 3644.9, 215.9 }, Regex.Matches(added, @"IFCQUANTITYLENGTH\('Length',\$,#\d+,([\d.]+)\)")
                .Cast<Match>().Select(m => Math.Round(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 4)));
            // The test expects three NetWeight quantities, as many as the elements related above.
            Assert.Equal(3, added.Split(new[] { "IFCQUANTITYWEIGHT('NetWeight'" }, StringSplitOptions.None).Length - 1);
            // Renaming every mark leaves nothing to match, and Enrich then returns the very same
            // array rather than a copy.
            var none = Encoding.UTF8.GetBytes(ifc.Replace("'B1'", "'X1'").Replace("'p1'", "'X2'").Replace("'p2'", "'X3'"));
            Assert.Same(none, IfcEnricher.Enrich(none, members, materials));
        }
    }
}
