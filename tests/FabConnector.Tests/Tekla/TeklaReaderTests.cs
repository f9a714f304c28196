/*
 * Runs TeklaReader against an example model while a program started through RunningProgram is up.
 * It checks what a full read, a phase read and a probe report. Read starts the program around each
 * read and disposes it afterwards. The probe test also checks the answers when nothing is running
 * and when two versions are open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FabConnector.Tekla;
using Xunit;

namespace FabConnector.Tests.Tekla
{
    // Reads of the stand-in's example model (stubs/Tekla/model/Harbour) through TeklaReader, as the
    // reader process makes them. One collection with every test that starts a program: "no Tekla
    // running" must see none.
    [Collection("Machine state")]
    public class TeklaReaderTests
    {
        /// <summary>
        /// Ignores progress, since the assertions only look at the result.
        /// </summary>
        sealed class Progress : IReadProgress
        {
            public void Log(string message) { }
            public void Stage(string stage, int done, int total) { }
        }

        static ReadResult Read(ReadRequest request)
        {
            // The using keeps the program up only while the read runs.
            using (RunningProgram.Tekla())
                return TeklaReader.Read(request, new Progress());
        }

        [Fact]
        public void AWholeModelReadGivesMarksCopiesPartsBoltsWeldsAndDrawings()
        {
            // A fresh folder, so an IFC file left over from another run can't satisfy the IFC
            // assertions.
            var output = TestFolders.Fresh("tekla-ifc");
            var result = Read(new ReadRequest { System = "tekla", ExpectedModel = "harbour", ExportIfc = true, OutputDirectory = output });

            // When the read fails, the reader's error becomes the failure message.
            Assert.True(result.Ok, result.Error);
            var release = result.Release;
            Assert.Equal(("tekla", "2024.0", "Harbour", "full_model"), (release.Source.System, release.Source.SystemVersion, release.Source.JobName, release.ReleaseInfo.Scope.Kind));
            Assert.Equal(new[] { "B1", "C1" }, release.Members.Select(m => m.PieceMark));

            var b1 = release.Members[0];
            // The third copy gets a derived id built from system, job, mark and sequence. This
            // matches the warning below about copies with no id of their own.
            Assert.Equal(new[] { "5e1a0c1e-0000-4000-8000-000000001000", "5e1a0c1e-0000-4000-8000-000000001100", DerivedIds.For("tekla", "Harbour", "B1", "1") },
                b1.Occurrences.Select(o => o.Guid));
            Assert.Equal(new[] { "1", "1", "1" }, b1.Occurrences.Select(o => o.Sequence));
            // Read from its most common copy: two end plates, not three.
            Assert.Equal(new[] { ("b1", 1, true), ("p1", 2, false) }, b1.Parts.Select(p => (p.PartMark, p.QuantityPerMember, p.IsMain)));
            // Parts[0] is the main part b1; its material class is checked beside the member's
            // profile, grade, length, weight, description and revision.
            Assert.Equal(("W310*39", "S355", "W flange", 6000.0, 238.8, "Beam B1", "A"), (b1.Profile, b1.Grade, b1.Parts[0].MaterialClass, b1.Length.Value, b1.UnitWeight.Value, b1.Description, b1.Revision));
            Assert.Equal(("Plate", 150.0, 10.0), (b1.Parts[1].MaterialClass, b1.Parts[1].Width.Value, b1.Parts[1].Thickness.Value));
            var bolts = Assert.Single(b1.Fasteners);
            // One bolt group of four, each bolt with one nut and one washer.
            Assert.Equal(("bolt", 4, 20.0, 60.0, true, "HDG", 1, 1), (bolts.Kind, bolts.QuantityPerMember, bolts.Diameter.Value, bolts.Length.Value, bolts.Field, bolts.Finish, bolts.Nuts.PerBolt, bolts.Washers.PerBolt));
            var weld = Assert.Single(b1.Welds);
            Assert.Equal(("Fillet", 6.0, 150.0, false, "b1,p1"), (weld.Type, weld.Size.Value, weld.Length.Value, weld.Field, string.Join(",", weld.Parts)));

            // The column's base plate is a sub-assembly: its parts, anchors and welds are the column's.
            var c1 = release.Members[1];
            // The base plate bp1 follows the column part c1 among the column's own parts.
            Assert.Equal(new[] { "c1", "bp1" }, c1.Parts.Select(p => p.PartMark));
            // The anchors count two nuts per bolt, against one for the beam's bolts.
            Assert.Equal(("anchor", 4, 2), (c1.Fasteners[0].Kind, c1.Fasteners[0].QuantityPerMember, c1.Fasteners[0].Nuts.PerBolt));
            Assert.Equal(new[] { ("Fillet", true, "CJP"), ("Bevel groove", true, "CJP") }, c1.Welds.Select(w => (w.Type, w.AllAround, w.Note)));

            // Assembly drawings come first, then the part drawing, then the general arrangement.
            Assert.Equal(new[] { ("B1", "assembly"), ("C1", "assembly"), ("p1", "part"), ("GA-1", "ga") }, release.Drawings.Select(d => (d.Sheet, d.Type)));
            // The part drawing of p1 lists the member that uses it.
            Assert.Equal(new[] { "B1" }, release.Drawings[2].Marks);
            Assert.Equal(new[] { "B1" }, b1.DrawingSheets);
            // KnownPdfs is keyed by sheet, and only two sheets have a PDF.
            Assert.Equal(new[] { "B1", "GA-1" }, result.KnownPdfs.Keys.OrderBy(k => k));
            // The PDF's file name carries the drawing's revision.
            Assert.Equal("B1 - Rev A.pdf", Path.GetFileName(result.KnownPdfs["B1"]));

            var warnings = release.Fidelity.Warnings;
            // Names B1, whose copies don't all have the same parts.
            Assert.Contains(warnings, w => w.StartsWith("1 marks have copies with different parts") && w.EndsWith(": B1"));
            Assert.Contains(warnings, w => w.StartsWith("Tekla gave 1 copies no id of their own"));
            Assert.Contains(warnings, w => w.StartsWith("1 drawings are not up to date with the model: C1."));
            Assert.True(release.Fidelity.Complete);
            // Three copies of B1 plus one of C1 give 4.
            Assert.Equal(4, release.Fidelity.MembersCaptured);
            // An empty list means ReleaseContract finds nothing wrong with the release.
            Assert.Empty(ReleaseContract.Problems(release));

            Assert.Equal(Path.Combine(output, "Harbour.ifc"), result.IfcPath);
            // The IFC text holds an entity for mark B1 with the FACTORY keyword.
            Assert.Contains(",#1,'B1',$,$,$,$,$,.FACTORY.", File.ReadAllText(result.IfcPath));
        }

        [Fact]
        public void APhaseReadNeedsAPhaseThatHasPieces()
        {
            // A phase scope with no phase list is refused before anything is read.
            Assert.Equal("Choose at least one phase to read.", Read(new ReadRequest { Scope = "phases" }).Error);
            // Phase 7 has no pieces, so the read ends with this error.
            Assert.Equal("No pieces were found in phase 7.", Read(new ReadRequest { Scope = "phases", Phases = new List<int> { 7 } }).Error);
        }

        [Fact]
        public void AProbeSaysWhatIsOpenOrWhyNothingCanBeRead()
        {
            ProbeResult probe;
            // The probe runs while the program is up, inside the using.
            using (RunningProgram.Tekla()) probe = TeklaReader.Probe();
            Assert.True(probe.Ok, probe.Error);
            Assert.Equal(("Tekla Structures 2024.0", "Harbour", true, 1), (probe.Program, probe.ModelName, probe.CanReadSelection, probe.SelectedCount));
            Assert.Equal(new[] { (1, "Level 1"), (2, "Columns") }, probe.Phases.Select(p => (p.Number, p.Name)));
            // The default PDF folder is PlotFiles inside the model folder.
            Assert.Equal(Path.Combine(RunningProgram.TeklaModel, "PlotFiles"), probe.DefaultPdfFolder);

            // Once the using block has disposed the program, no running version is reported.
            Assert.Null(TeklaReader.RunningVersion());
            var none = TeklaReader.Probe();
            Assert.Equal(("Tekla Structures isn't running.", false), (none.Error, none.Ok));

            // Two versions open: the connector can't tell which holds the model.
            var other = Path.Combine(TestFolders.Fresh("tekla"), "2025.0", "bin");
            Directory.CreateDirectory(other);
            File.Copy(Path.Combine(RunningProgram.TeklaBin, "TeklaStructures"), Path.Combine(other, "TeklaStructures"));
            System.Diagnostics.Process.Start("chmod", $"+x \"{other}/TeklaStructures\"").WaitForExit();
            using (RunningProgram.Tekla())
            using (RunningProgram.Tekla(program: Path.Combine(other, "TeklaStructures")))
            {
                var two = TeklaReader.Probe();
                Assert.Equal("More than one version of Tekla Structures is open.", two.Error);
                // The detail names the second version.
                Assert.Contains("Tekla Structures 2025.0", two.ErrorDetail);
            }
        }
    }
}
