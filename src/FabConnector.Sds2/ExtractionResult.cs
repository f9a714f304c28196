using System.Collections.Generic;

namespace FabConnector.Sds2
{
    /// <summary>What <see cref="Sds2Extractor"/> produced: the raw records plus its own bookkeeping.</summary>
    internal sealed class ExtractionResult
    {
        public List<MemberRecord> Members { get; } = new List<MemberRecord>();
        public List<MaterialRecord> Materials { get; } = new List<MaterialRecord>();
        public List<BoltRecord> Bolts { get; } = new List<BoltRecord>();
        public List<DrawingStatusRecord> Drawings { get; } = new List<DrawingStatusRecord>();

        /// <summary>Members handed to the extractor (after the scope filter).</summary>
        public int MembersAttempted { get; set; }

        /// <summary>Members deliberately skipped because reading them was known to crash SDS2.</summary>
        public int NativeCrashSkipped { get; set; }

        /// <summary>Same-mark duplicates skipped.</summary>
        public int DuplicatesSkipped { get; set; }

        /// <summary>Members whose Detail couldn't be read.</summary>
        public int DetailsUnavailable { get; set; }

        /// <summary>Members returned only partly read.</summary>
        public int PartialItems { get; set; }

        /// <summary>Drawings whose table content was read.</summary>
        public int DrawingTablesRead { get; set; }
    }
}
