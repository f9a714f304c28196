/*
 * Exercises the static ReleaseContract helpers brought in by using static. Finish copies a draft
 * Release and stamps the scope, purpose, label, notes and drawing file links from Options.
 * Problems returns human-readable validation messages. Draft builds members B1 and B2, each with
 * one copy in sequence "1" and one drawing sheet, and each test alters it to trigger one rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static FabConnector.ReleaseContract;

namespace FabConnector.Tests.Core
{
    public class ReleaseContractTests
    {
        /// <summary>
        /// Each guid becomes one Occurrence in sequence "1"; with no guids the member has no copies
        /// at all, which Problems still lists as a mark with a copy with no id.
        /// </summary>
        static Member Piece(string mark, params string[] guids) => new Member
        {
            PieceMark = mark,
            Occurrences = guids.Select(g => new Occurrence { Guid = g, Sequence = "1" }).ToList(),
        };

        static Release Draft() => new Release
        {
            Members = { Piece("B1", "g1"), Piece("B2", "g2") },
            Drawings = { new Drawing { Sheet = "B1" }, new Drawing { Sheet = "B2" } },
        };

        [Fact]
        public void FinishStampsTheDecisionAndGivesDrawingsOnlyRootFiles()
        {
            var draft = Draft();
            // Only B1.pdf sits at the root, with no Folder; B2.pdf is in "old", so only sheet B1
            // gets a File.
            var release = Finish(draft, new Options
            {
                Purpose = "for_approval", Label = "Rev A", TransmittalNo = "  ", Notes = " first issue ",
                Files = new List<FileEntry>
                {
                    new FileEntry { Name = "B1.pdf", Kind = "drawing_pdf" },
                    new FileEntry { Name = "B2.pdf", Kind = "drawing_pdf", Folder = "old" },
                },
                PdfForSheet = sheet => sheet + ".pdf",
            });

            Assert.Equal("marks", release.ReleaseInfo.Scope.Kind);
            Assert.Equal("for_approval", release.ReleaseInfo.Purpose);
            // A whitespace-only TransmittalNo becomes null, and Notes are trimmed.
            Assert.Null(release.ReleaseInfo.TransmittalNo);
            Assert.Equal("first issue", release.ReleaseInfo.Notes);
            Assert.Equal("B1.pdf", release.Drawings[0].File);
            Assert.Null(release.Drawings[1].File);
            // The draft is copied, not changed.
            Assert.Equal("full_model", draft.ReleaseInfo.Scope.Kind);
            Assert.Null(draft.Drawings[0].File);
            // An unknown purpose throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Finish(Draft(), new Options { Purpose = "for_lunch" }));
        }

        [Fact]
        public void ProblemsNameRepeatedMarksAndIds()
        {
            var r = Draft();
            // "b1 " and "G1" repeat B1 and g1 only once trimmed and compared without case, and
            // both repeats are reported.
            r.Members.Add(Piece("b1 ", "G1"));
            // C1 has one copy whose id is blank and C2 has none; both appear in the no-id message,
            // in that order.
            r.Members.Add(Piece("C1", "g3", " "));
            r.Members.Add(Piece("C2"));

            var problems = Problems(r);

            Assert.Contains(problems, p => p.StartsWith("piece marks must be unique") && p.Contains("B1"));
            Assert.Contains(problems, p => p.StartsWith("each copy needs its own id") && p.Contains("g1"));
            Assert.Contains(problems, p => p.StartsWith("these marks have a copy with no id: C1, C2"));
            Assert.Empty(Problems(Draft()));
            // An empty Release yields only the nothing-read message, not the other checks.
            Assert.Equal(new[] { "nothing was read: the release has no steel in it" }, Problems(new Release()));
        }

        [Fact]
        public void ASequenceReleaseHoldsOnlyItsSequences()
        {
            var r = Draft();
            // Scope sequence "1" covers both draft copies, so there are no problems.
            r.ReleaseInfo.Scope = new Scope { Kind = "sequences", Sequences = new List<string> { "1" } };
            Assert.Empty(Problems(r));

            // Moving one copy to sequence 7 yields exactly one problem, and it names 7.
            r.Members[1].Occurrences[0].Sequence = "7";
            Assert.Equal("a sequence release may only hold copies in its sequences; found: 7", Assert.Single(Problems(r)));
        }
    }
}
