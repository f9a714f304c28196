/*
 * Tallies what an extraction captured and what it failed to read. Completeness is computed from
 * three of the failure counters alone, and Summary turns those same counters into a readable
 * sentence. The capture counts and the duplicate count are recorded but never affect either
 * result.
 */
using System.Collections.Generic;

namespace FabConnector.Sds2
{
    /// <summary>
    /// How complete the JSON is.
    /// </summary>
    public sealed class ExtractionFidelity
    {
        public int MemberHandlesSeen { get; set; }
        public int MembersCaptured { get; set; }

        /// <summary>Could not be read at all.</summary>
        public int MembersSkipped { get; set; }

        /// <summary>Read, but the record is incomplete.</summary>
        public int MembersMissingDetails { get; set; }
        public int ItemsSkipped { get; set; }
        /// <summary>
        /// Skipped duplicates are not treated as a shortfall and do not affect IsComplete.
        /// </summary>
        public int DuplicateHandlesSkipped { get; set; }

        public int MaterialsCaptured { get; set; }
        public int BoltsCaptured { get; set; }
        public int DrawingsCaptured { get; set; }
        public int DrawingTablesRead { get; set; }
        public bool IfcExported { get; set; }

        public string ConnectorVersion { get; set; } = "";

        /// <summary>
        /// A negative counter also counts as complete here, because the test is equality with zero.
        /// For example, ItemsSkipped = 2 with the others at 0 gives false.
        /// </summary>
        public bool IsComplete =>
            MembersSkipped == 0
            && MembersMissingDetails == 0
            && ItemsSkipped == 0;

        /// <summary>One clause per shortfall. Empty when complete.</summary>
        public string Summary
        {
            get
            {
                // The early return is why a complete result yields an empty string rather than an
                // empty join.
                if (IsComplete) return "";
                var parts = new List<string>();
                if (MembersSkipped > 0)
                    parts.Add($"{MembersSkipped} member(s) could not be read at all");
                if (MembersMissingDetails > 0)
                    parts.Add($"{MembersMissingDetails} member(s) are missing their materials and bolts");
                if (ItemsSkipped > 0)
                    parts.Add($"{ItemsSkipped} individual part(s) were unreadable");
                // With MembersSkipped = 1 and ItemsSkipped = 3, this gives "1 member(s) could not
                // be read at all; 3 individual part(s) were unreadable".
                return string.Join("; ", parts);
            }
        }
    }
}
