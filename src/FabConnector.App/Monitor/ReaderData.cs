/*
 * Defines five property-only row types for members, materials, bolts, drawings and files, with no
 * behaviour beyond one derived size. Text properties start as empty strings and numbers that may
 * be absent are nullable, so a reader fills in what it finds and the rest stays empty or null.
 */
using System;

namespace FabConnector.App
{
    // What crosses the process boundary between the monitor and a reader.
    // Plain serialisable types - no references back into any model's API.

    public sealed class MemberRow
    {
        /// <summary>
        /// Nullable so a member without a number holds null rather than a zero that could pass for
        /// one.
        /// </summary>
        public int? Number { get; set; }
        /// <summary>
        /// Starts as "" so a row built without this value holds empty text instead of null; every
        /// string property on these rows does the same.
        /// </summary>
        public string Piecemark { get; set; } = "";
        public string MemberType { get; set; } = "";
        public string Shape { get; set; } = "";
        public string Grade { get; set; } = "";
        public string Finish { get; set; } = "";
        /// <summary>
        /// Plain int, so an unset count reads as 0 rather than as absent.
        /// </summary>
        public int Quantity { get; set; }
        public int MaterialCount { get; set; }
        public double? TotalWeight { get; set; }
        public double? Length { get; set; }
        public string Sequence { get; set; } = "";
        public bool HasDrawing { get; set; }
        public bool HasNcFile { get; set; }
        public bool IsHeld { get; set; }
        public bool IsExisting { get; set; }
        public bool HasMixedFinish { get; set; }
        public bool HasSubmaterialDrawing { get; set; }
        public string Approval { get; set; } = "";
        public string Revision { get; set; } = "";
        public string Guid { get; set; } = "";
    }

    public sealed class MaterialRow
    {
        public int? MemberNumber { get; set; }
        public string Piecemark { get; set; } = "";
        public string Description { get; set; } = "";
        public string MaterialClass { get; set; } = "";
        public string Grade { get; set; } = "";
        public string Finish { get; set; } = "";
        public int Quantity { get; set; }
        public bool IsMain { get; set; }
        public double? OrderLength { get; set; }
        public double? PartLength { get; set; }
        public double? Width { get; set; }
        public double? Thickness { get; set; }
        public double? Weight { get; set; }
    }

    public sealed class BoltRow
    {
        public int? MemberNumber { get; set; }
        public string Piecemark { get; set; } = "";
        public int Quantity { get; set; }
        public double? Diameter { get; set; }
        public double? Length { get; set; }
        public double? GripLength { get; set; }
        public string BoltType { get; set; } = "";
        public string BoltFinish { get; set; } = "";
        public string NutType { get; set; } = "";
        public string WasherType { get; set; } = "";
        public bool IsFieldBolt { get; set; }
        public bool IsTensionControl { get; set; }
        public int NutCount { get; set; }
        public int WasherCount { get; set; }
    }

    public sealed class DrawingRow
    {
        public bool HasPdf { get; set; }
        public string DrawingTable { get; set; } = "";
        public string Sheet { get; set; } = "";
        public string SheetRevision { get; set; } = "";
        public int? MemberNumber { get; set; }
        public string MemberType { get; set; } = "";
        /// <summary>
        /// Unlike Quantity on the other rows, this one is nullable, so a drawing row can leave it
        /// unset instead of reporting zero.
        /// </summary>
        public int? Quantity { get; set; }
        public string Description { get; set; } = "";
        public string ApprovalStatus { get; set; } = "";
        public string Marks { get; set; } = "";
    }

    public sealed class FileRow
    {
        public string FileName { get; set; } = "";
        public string FileType { get; set; } = "";
        public string Extension { get; set; } = "";
        public string Folder { get; set; } = "";
        public long SizeBytes { get; set; }
        /// <summary>
        /// Computed on each read with floating division, never stored: 1536 bytes gives 1.5, and
        /// 1000 bytes gives 0.9765625.
        /// </summary>
        public double SizeKb { get { return SizeBytes / 1024.0; } }
        /// <summary>
        /// Null when no modification time is set.
        /// </summary>
        public DateTime? LastModified { get; set; }
    }
}
