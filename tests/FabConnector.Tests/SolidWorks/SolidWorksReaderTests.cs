/*
 * Reads the example stair assembly through SolidWorksReader while the SLDWORKS program from stubs
 * runs. It checks the mapped release, the property probe, a saved property mapping and the
 * selection scope. Reads and probes start the program inside a using block, so it has stopped
 * before any later step that expects no program.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FabConnector.SolidWorks;
using Xunit;

namespace FabConnector.Tests.SolidWorks
{
    // Reads of the stand-in's example stair (stubs/SolidWorks/model) through SolidWorksReader, with the
    // SLDWORKS stand-in started by the test. One collection with every test that starts a program:
    // "not running" must see none.
    [Collection("Machine state")]
    public class SolidWorksReaderTests
    {
        // The saved property mapping lives in the user folder.
        static readonly string Home = TestFolders.Home;

        /// <summary>
        /// Progress callbacks are ignored; these tests check only the result.
        /// </summary>
        sealed class Progress : IReadProgress
        {
            public void Log(string message) { }
            public void Stage(string stage, int done, int total) { }
        }

        /// <summary>
        /// The program is disposed, and so stopped, as soon as Read returns or throws.
        /// </summary>
        static ReadResult Read(string scope = "full_model")
        {
            using (new RunningProgram(RunningProgram.SolidWorks, RunningProgram.StairAssembly))
                return SolidWorksReader.Read(new ReadRequest { System = "solidworks", Scope = scope, ExpectedModel = "stair" }, new Progress());
        }

        [Fact]
        public void TheOpenAssemblyIsReadPieceByPiece()
        {
            var result = Read();

            Assert.True(result.Ok, result.Error);
            var release = result.Release;
            // Copy ids are "derived", so occurrence GUIDs are computed, as checked for T1 below.
            Assert.Equal(("solidworks", "32.1.0", "Stair", "derived"), (release.Source.System, release.Source.SystemVersion, release.Source.JobName, release.Source.CopyIds));
            // Members are listed by piece mark, each with its type and the number of occurrences
            // in the assembly.
            Assert.Equal(new[] { ("G1", "Tagged", 1), ("L1", "Assembly", 1), ("ST1", "Weldment", 2), ("T1", "Part", 3) },
                release.Members.Select(m => (m.PieceMark, m.MemberType, m.Occurrences.Count)));
            var byMark = release.Members.ToDictionary(m => m.PieceMark);

            Assert.Equal(new[] { ("p1", 2), ("r1", 1) }, byMark["G1"].Parts.Select(p => (p.PartMark, p.QuantityPerMember)));
            var landing = byMark["L1"];
            Assert.Equal(new[] { "d1", "f1" }, landing.Parts.Select(p => p.PartMark));
            Assert.Equal(("Powder coat RAL 9005", "Landing"), (landing.Finish, landing.Description));
            // A missing fastener length counts as 0 in this comparison, which is what the nut
            // expects.
            Assert.Equal(new[] { ("bolt", 2, 12.0, 40.0), ("nut", 2, 12.0, 0.0) },
                landing.Fasteners.Select(f => (f.Kind, f.QuantityPerMember, f.Diameter.Value, f.Length ?? 0)));
            Assert.Equal(new[] { ("st1-c", 1, 3200.0, 80.6, "C200 channel"), ("st1-p", 2, 200.0, 3.1, "PL10x200") },
                byMark["ST1"].Parts.Select(p => (p.PartMark, p.QuantityPerMember, p.PartLength.Value, p.UnitWeight.Value, p.Description)));
            var tread = byMark["T1"];
            Assert.Equal(("PL6x250", "Powder coat RAL 7016", "S275JR", 6.0, 250.0, 1000.0), (tread.Profile, tread.Finish, tread.Grade, tread.Parts[0].Thickness.Value, tread.Parts[0].Width.Value, tread.Length.Value));
            // The third tread's GUID must equal DerivedIds.For over system, job, mark and
            // occurrence "3".
            Assert.Equal(DerivedIds.For("solidworks", "Stair", "T1", "3"), tread.Occurrences[2].Guid);

            var drawing = Assert.Single(release.Drawings);
            Assert.Equal(("Landing", "detail", "L1"), (drawing.Sheet, drawing.Type, drawing.Marks.Single()));
            // KnownPdfs maps a drawing sheet to the PDF of that name beside the assembly file.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(RunningProgram.StairAssembly), "Landing.pdf"), result.KnownPdfs["Landing"]);

            var f = release.Fidelity;
            // Three items were skipped, so the read is marked incomplete and the summary lists
            // why.
            Assert.Equal((3, false), (f.ItemsSkipped, f.Complete));
            Assert.Contains(f.Warnings, w => w.StartsWith("1 component(s) are lightweight"));
            Assert.Contains(f.Warnings, w => w.StartsWith("1 hardware item(s) sit outside any assembly"));
            Assert.EndsWith("; 1 layout part(s) with no solid body left out; 1 component(s) excluded from the BOM.", f.Summary);
        }

        [Fact]
        public void TheProbeOffersThePropertiesAndASavedMappingIsReadFirst()
        {
            ProbeResult probe;
            using (new RunningProgram(RunningProgram.SolidWorks, RunningProgram.StairAssembly)) probe = SolidWorksReader.Probe();
            // A part's own property, and one only a cut list holds.
            Assert.Contains("RAL Colour", probe.PropertyNames);
            Assert.Contains("LENGTH", probe.PropertyNames);
            // Picks give the property each field is read from by default; Weight's pick is a
            // description rather than a single property name.
            Assert.Equal(("Coating", "Profile", "measured from the model, else MASS"),
                (probe.PropertyPicks["Coating"], probe.PropertyPicks["Profile"], probe.PropertyPicks["Weight"]));

            // A saved mapping overrides the probe's pick, here reading Profile from Description.
            // The finally block saves an empty mapping so later tests read with the defaults.
            PropertyMap.Save(new Dictionary<string, string> { ["Profile"] = "Description" });
            try { Assert.Equal("Tread plate", Read().Release.Members.Single(m => m.PieceMark == "T1").Profile); }
            finally { PropertyMap.Save(new Dictionary<string, string>()); }
        }

        [Fact]
        public void TheSelectionOrAProbeOrNoSolidWorks()
        {
            // With the selection scope only the selected L1 is read, and the scope becomes a list
            // of marks.
            var selected = Read("selection").Release;
            Assert.Equal(("marks", "L1"), (selected.ReleaseInfo.Scope.Kind, Assert.Single(selected.Members).PieceMark));

            ProbeResult probe;
            using (new RunningProgram(RunningProgram.SolidWorks, RunningProgram.StairAssembly)) probe = SolidWorksReader.Probe();
            Assert.True(probe.Ok, probe.Error);
            Assert.Equal(("SolidWorks 2024", "Stair", true, 1), (probe.Program, probe.ModelName, probe.CanReadSelection, probe.SelectedCount));

            // Outside every using block no program is running, so there is no version, and both
            // probe and read fail with the same message.
            Assert.Null(SolidWorksReader.RunningVersion());
            Assert.Equal("SolidWorks isn't running.", SolidWorksReader.Probe().Error);
            Assert.StartsWith("SolidWorks isn't running.", SolidWorksReader.Read(new ReadRequest(), new Progress()).Error);
        }
    }
}
