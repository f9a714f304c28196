/*
 * Plain data records for SDS2 files, members, materials and drawing status, with no behaviour of
 * their own. Strings default to empty and Quantity defaults to 1.
 */
using System;
using System.IO;

namespace FabConnector.Sds2
{
    public sealed class FileRecord
    {
        public string FileName { get; set; } = "";
        public string FileType { get; set; } = "";
        public string Extension { get; set; } = "";
        public string Directory { get; set; } = "";
        public string Folder { get; set; } = "";
        public long SizeBytes { get; set; }
        public DateTime LastModified { get; set; }
    }

    public sealed class MemberRecord
    {
        /// <summary>
        /// IfcEnricher matches this against MaterialRecord.MemberNumber. With duplicate numbers,
        /// the first record wins.
        /// </summary>
        public int Number { get; set; }
        public int MaterialCount { get; set; }
        /// <summary>
        /// IfcEnricher writes this as TotalWeight_lbs and merges it as pounds when an element is
        /// named after the member's piecemark.
        /// </summary>
        public double TotalWeight { get; set; }
        public double ExtendedWeight { get; set; }
        /// <summary>
        /// Treated as inches (Length_in). Null or non-positive values are left out of the
        /// quantities.
        /// </summary>
        public double? Length { get; set; }
        /// <summary>
        /// Used as a case-insensitive key. IfcEnricher keeps the first member for duplicate
        /// piecemarks.
        /// </summary>
        public string Piecemark { get; set; } = "";
        public string MemberType { get; set; } = "";
        public string Shape { get; set; } = "";
        public string Grade { get; set; } = "";
        public string Finish { get; set; } = "";
        public string Sequence { get; set; } = "";
        /// <summary>
        /// Written as SDS2Guid only when it is not empty.
        /// </summary>
        public string Guid { get; set; } = "";
        public bool HasDrawing { get; set; }
        public bool HasSubmaterialDrawing { get; set; }
        public bool HasNcFile { get; set; }
        public string Approval { get; set; } = "";
        public DateTime? SubmittedForApproval { get; set; }
        public DateTime? ReceivedForApproval { get; set; }
        public DateTime? ModelCompleteDate { get; set; }
        public DateTime? FabricationCompleteDate { get; set; }
        public bool IsHeld { get; set; }
        public bool IsExisting { get; set; }
        public int Quantity { get; set; } = 1;
        public bool HasMixedFinish { get; set; }

        /// <summary>
        /// Written only when it is not empty.
        /// </summary>
        public string MemberNumbers { get; set; } = "";

        public string Revision { get; set; } = "";
    }

    public sealed class MaterialRecord
    {
        public int MemberNumber { get; set; }
        public string Piecemark { get; set; } = "";
        public string Description { get; set; } = "";
        public string MaterialClass { get; set; } = "";
        public string Grade { get; set; } = "";
        public int Quantity { get; set; } = 1;
        /// <summary>
        /// IfcEnricher uses this, rather than TotalWeight, as the per-piecemark weight in pounds.
        /// </summary>
        public double Weight { get; set; }
        public double TotalWeight { get; set; }
        public string Finish { get; set; } = "";
        public bool IsMain { get; set; }
        public DateTime? RevisionDate { get; set; }
        /// <summary>
        /// Used for the quantity length only when PartLength is null.
        /// </summary>
        public double? OrderLength { get; set; }
        public double? PartLength { get; set; }
        public double? Width { get; set; }
        public double? Thickness { get; set; }
    }

    public sealed class DrawingStatusRecord
    {
        public string DrawingTable { get; set; } = "";
        public string MemberType { get; set; } = "";
        public string Description { get; set; } = "";
        public string Sheet { get; set; } = "";
        public string SheetRevision { get; set; } = "";
        public string Material { get; set; } = "";
        public string Mark { get; set; } = "";
        public bool HasPdf { get; set; }
        public int MemberNumber { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Unlike the other strings here, this has no default and can be null.
        /// </summary>
        public string ApprovalStatus { get; set; }
        public DateTime? SentForApprovalDate { get; set; }
        public DateTime? ReceivedForApprovalDate { get; set; }
        public DateTime? DetailCompleteDate { get; set; }
        public DateTime? DetailFrozenDate { get; set; }
        public DateTime? FabricatedDate { get; set; }
        public DateTime? InShopDate { get; set; }
        public DateTime? ActualShipDate { get; set; }
        public DateTime? ErectedDate { get; set; }
        public DateTime? LastPlottedDate { get; set; }
        public string DrawingType { get; set; } = "";
        public string Name { get; set; } = "";
        public string LinkedPiecemarks { get; set; } = "";
    }
}
