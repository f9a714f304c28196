/*
 * Checks SolidWorks rules with small hand-built inputs. SwRelease.Build turns read members into a
 * release; the test covers mark clashes, unmarked pieces, order quantity and export time under
 * another calendar. SwRelease.FinishOf builds a finish text from properties, and SwProperties
 * resolves properties by candidate names. Piece builds the one-part members that Build receives,
 * and NoProgress lets Build run without output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FabConnector.SolidWorks;
using Xunit;

namespace FabConnector.Tests.SolidWorks
{
    public class SwRulesTests
    {
        /// <summary>
        /// Both methods are empty, so every log line and stage report from Build is dropped.
        /// </summary>
        sealed class NoProgress : IReadProgress
        {
            public void Log(string message) { }
            public void Stage(string stage, int done, int total) { }
        }

        /// <summary>
        /// Builds a one-part member whose item is keyed by the source path. The rename test treats
        /// calls with the same path as one design, and the same mark on a different path as another
        /// design.
        /// </summary>
        static MemberBuild Piece(string mark, string path, double length, int count = 1)
        {
            var piece = new MemberBuild { Kind = "Part", Mark = mark, SourcePath = path, Count = count };
            piece.AddPart(new Item { Key = path, Mark = mark.ToLowerInvariant(), Profile = "SHS50x5", LengthMm = length, WeightKg = 6 }, 1);
            return piece;
        }

        [Fact]
        public void AMarkUsedByTwoDesignsIsRenamedAndTheOrderMultipliesPieces()
        {
            // The inputs are two P1 pieces from the same file, a P1 from another file, a P1-2 that
            // already takes the next suffix, and a piece whose mark is only a space.
            var model = new ModelRead { Members = { Piece("P1", "/m/Post.SLDPRT", 1100), Piece("P1", "/m/Post.SLDPRT", 1100), Piece("P1", "/m/Tall post.SLDPRT", 1500), Piece("P1-2", "/m/Other.SLDPRT", 900), Piece(" ", "/m/Loose.SLDPRT", 10) } };

            // On a machine with a Buddhist calendar, the export time is still the UTC time of the contract.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            ReleaseContract.Release release;
            try { release = SwRelease.Build(model, new SwRelease.Context { JobName = "Guard", OrderQuantity = 3 }, new Dictionary<string, string>(), new NoProgress()); }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.StartsWith(DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T", release.Source.ExportedAt);

            // With order quantity 3, the two Post pieces give 2 × 3 = 6 occurrences of P1 and P1-2
            // keeps 3. The tall post can't take the used P1-2, so it becomes P1-3 with 3
            // occurrences.
            Assert.Equal(new[] { ("P1", 6), ("P1-2", 3), ("P1-3", 3) }, release.Members.Select(m => (m.PieceMark, m.Occurrences.Count)));
            // Members[2] is the renamed P1-3, so its length is the tall post's 1500 rather than
            // the 1100 of the kept P1.
            Assert.Equal(1500, release.Members[2].Length);
            Assert.Contains("Mark P1 is used by 2 different designs (Post.SLDPRT kept it); renamed: P1-3 (Tall post.SLDPRT).", release.Fidelity.Warnings[0]);
            // The blank-marked piece is counted in this warning and appears in no member.
            Assert.Contains("1 piece(s) had no mark and were left out.", release.Fidelity.Warnings);
            Assert.EndsWith(", order quantity 3.", release.Fidelity.Summary);
        }

        [Fact]
        public void AnAssemblysFinishCarriesItsRalColour()
        {
            // Reads the arguments as key, value pairs; with no arguments it gives an empty
            // dictionary.
            Dictionary<string, string> Props(params string[] pairs) =>
                Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => pairs[2 * i], i => pairs[2 * i + 1]);
            Assert.Equal("Powder coat RAL 7016", SwRelease.FinishOf(Props("Finish", "Powder coat", "RAL", "7016")));
            // A colour key on its own still gets the RAL prefix.
            Assert.Equal("RAL 9005", SwRelease.FinishOf(Props("RAL Color", "9005")));
            // A colour with no RAL key is joined to the coating as plain text.
            Assert.Equal("Galvanized Signal red", SwRelease.FinishOf(Props("Coating", "Galvanized", "Colour", "Signal red")));
            Assert.Null(SwRelease.FinishOf(Props()));
        }

        [Fact]
        public void PropertiesAreFoundByTheirCandidateNamesInOrder()
        {
            // With the default map, the field's candidate names come back in lookup order and end
            // with the field's own name.
            Assert.Equal(new[] { "AS ID MARK", "Assembly Mark", "AssemblyMark" }, SwProperties.Names(new PropertyMap(), "AssemblyMark"));

            var props = new Dictionary<string, string> { ["SP ID MARK"] = " B7 ", ["Part Number"] = "  " };
            // The expected B7 shows that the spaces around the stored value are removed.
            Assert.Equal("B7", SwProperties.Get(props, SwProperties.Candidates["PartNumber"]));
            Assert.Null(SwProperties.Get(props, "Mark"));

            // Only these three names exist, yet the picks hold one entry per field. The expected
            // values show that a candidate matches regardless of case and that weight falls back
            // to the property after the measured value. A field with no match is marked as none
            // found.
            var picks = SwProperties.AutomaticPicks(new[] { "mark", "PART WEIGHT", "Finish" });
            Assert.Equal(PropertyFields.All.Count, picks.Count);
            Assert.Equal(("Mark", "measured from the model, else PART WEIGHT", "Finish", "measured from the model", "(none found)"),
                (picks["PartNumber"], picks["Weight"], picks["Coating"], picks["Length"], picks["Supplier"]));
        }
    }
}
