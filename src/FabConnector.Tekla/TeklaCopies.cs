using System.Collections.Generic;

namespace FabConnector.Tekla
{
    /// <summary>One copy of a piece: a top-level Tekla assembly as read, with the parts of all its
    /// sub-assemblies and the bolts and welds on them.</summary>
    internal sealed class AsmCopy
    {
        public int Id;
        public string Mark = "";
        /// <summary>The phase number, the release's sequence.</summary>
        public string Sequence = "";
        public string? Name;
        public double? Weight;
        public string Revision = "";
        public string Guid = "";
        public List<PartRead> Parts = new List<PartRead>();
        /// <summary>
        /// Raw as read; TeklaMapper.MergeFasteners sums the identical ones per copy.
        /// </summary>
        public List<ReleaseContract.Fastener> Fasteners = new List<ReleaseContract.Fastener>();
        public List<ReleaseContract.Weld> Welds = new List<ReleaseContract.Weld>();
    }

    /// <summary>One Tekla part as read: millimetres and kilograms, as Tekla reports them.</summary>
    internal sealed class PartRead
    {
        /// <summary>
        /// Compared with the part from partById to find which copies hold a part drawing's part.
        /// </summary>
        public int Id;
        /// <summary>
        /// Parts of one copy with the same mark, compared case-insensitively, become one part with
        /// a quantity.
        /// </summary>
        public string Mark = "";
        /// <summary>
        /// An empty Guid leaves the part out of its occurrence's PartGuids.
        /// </summary>
        public string Guid = "";
        public bool IsMain;
        public string? Profile;
        public string? Grade;
        public string? Finish;
        public string? MaterialClass;
        public double? Weight;
        public double? Length;
        public double? Area;
        public string Revision = "";
        public double? Thickness;
        public double? Width;
    }
}
