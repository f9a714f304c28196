/*
 * Holds one bolt's settable properties, read and written freely with no checks between them. Text
 * fields start empty rather than null, and Quantity starts at 1 rather than 0.
 */
using DesignData.SDS2.Detail;

namespace FabConnector.Sds2
{
    /// <summary>One bolt.</summary>
    public sealed class BoltRecord
    {
        public int    MemberNumber    { get; set; }
        public string Piecemark       { get; set; } = "";
        public string BoltType        { get; set; } = "";
        public string BoltFinish      { get; set; } = "";
        public double Diameter        { get; set; }
        public double Length          { get; set; }
        /// <summary>
        /// Defaults to 1, so a record whose quantity is never set reports one bolt, not zero.
        /// </summary>
        public int    Quantity        { get; set; } = 1;
        public double GripLength      { get; set; }
        public string NutType         { get; set; } = "";
        public string WasherType      { get; set; } = "";
        public bool   IsFieldBolt     { get; set; }
        public bool   IsTensionControl { get; set; }
        public bool   IsSystemGenerated { get; set; }
        /// <summary>
        /// Unlike Quantity, the nut and washer counts start at 0 until assigned.
        /// </summary>
        public int    NutCount        { get; set; }
        public int    WasherCount     { get; set; }
    }
}
