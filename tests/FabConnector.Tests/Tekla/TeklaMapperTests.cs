/*
 * Tests TeklaMapper's pure helpers with inline data. They cover drawing sheet names, tidying
 * member type text, and merging identical fasteners and welds into summed quantities. The last
 * test groups assembly copies whose marks differ only in capitals and checks the warning this
 * raises.
 */
using System.Collections.Generic;
using System.Linq;
using FabConnector.Tekla;
using Xunit;
using static FabConnector.ReleaseContract;

namespace FabConnector.Tests.Tekla
{
    public class TeklaMapperTests
    {
        /// <summary>
        /// The cases expect these results. A bracketed mark naming the piece gives the piece mark,
        /// and a prefixed lowercase form also gives it. An unrelated mark is kept, and an empty
        /// bracket pair with no piece mark gives the fallback.
        /// </summary>
        [Theory]
        [InlineData("[B1]", "B1", "x", "B1")]
        [InlineData("A. b1", "B1", "", "B1")]
        [InlineData("D-100", "B1", "", "D-100")]
        [InlineData("[]", "", "GA-1", "GA-1")]
        public void SheetNameFallsBackToThePieceMarkForTheFittersEcho(string drawingMark, string pieceMark, string fallback, string sheet) =>
            Assert.Equal(sheet, TeklaMapper.SheetName(drawingMark, pieceMark, fallback));

        [Fact]
        public void MemberTypeTidiesAShoutedName()
        {
            // An all-capital name loses its underscores and doubled spaces and gets capitalised
            // words, while HSS and 2B stay as they are.
            Assert.Equal("HSS Brace Frame 2B", TeklaMapper.MemberType("HSS_BRACE  FRAME 2B"));
            // Mixed-case text keeps its casing; only the underscore becomes a space.
            Assert.Equal("column as typed", TeklaMapper.MemberType("column_as typed"));
            Assert.Null(TeklaMapper.MemberType("  "));
        }

        [Fact]
        public void IdenticalFastenersAndWeldsAreSummed()
        {
            Fastener Bolt(string finish) => new Fastener { Standard = "A325N", Diameter = 20, Finish = finish, QuantityPerMember = 4 };
            // The two HDG groups sum to 4 + 4 = 8 and stay ahead of the black group.
            Assert.Equal(new[] { (8, "HDG"), (4, "BLACK") }, TeklaMapper.MergeFasteners(new[] { Bolt("HDG"), Bolt("BLACK"), Bolt("HDG") })
                .Select(f => (f.QuantityPerMember, f.Finish)));

            Weld Fillet(double size, bool field) => new Weld { Type = "Fillet", Size = size, Field = field, Parts = new List<string> { "b1", "p1" } };
            // Only the two 6 mm shop fillets are identical, giving a quantity of 2; the 8 mm and
            // the field weld stay single.
            Assert.Equal(new[] { (6.0, false, 2), (8.0, false, 1), (5.0, true, 1) },
                TeklaMapper.MergeWelds(new[] { Fillet(5, true), Fillet(8, false), Fillet(6, false), Fillet(6, false) })
                    .Select(w => (w.Size.Value, w.Field, w.QuantityPerMember)));
        }

        [Fact]
        public void MarksDifferingOnlyInCapitalsAreOneMember()
        {
            // Every copy carries one main part with the same part mark, so only the assembly marks
            // differ.
            AsmCopy Copy(int id, string mark) => new AsmCopy
            {
                Id = id, Mark = mark, Guid = "g" + id, Sequence = "1",
                Parts = { new PartRead { Id = id * 10, Mark = "b1", IsMain = true, Profile = "W310*39" } },
            };
            var warnings = new List<string>();

            var members = TeklaMapper.Members(new List<AsmCopy> { Copy(1, "B10"), Copy(2, "b10"), Copy(3, "B2") },
                new Dictionary<string, List<Drawing>>(), warnings);

            // B2 sorts before B10, and the B10 member holds both copies under the spelling B10.
            Assert.Equal(new[] { ("B2", 1), ("B10", 2) }, members.Select(m => (m.PieceMark, m.Occurrences.Count)));
            Assert.Equal("Marks B10 and b10 differ only in capitals: read as one mark, B10.", Assert.Single(warnings));
        }
    }
}
