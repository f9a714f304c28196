/*
 * Records a job's identifying names and paths alongside per-category counts. The export time is
 * kept as a UTC timestamp.
 */
using System;

namespace FabConnector.Sds2
{
    /// <summary>
    /// What a job held when an export ran.
    /// </summary>
    public sealed class JobSnapshot
    {
        public string JobName { get; set; } = "";
        public string RepositoryName { get; set; } = "";
        public string DataDirectory { get; set; } = "";
        public string Sds2Version { get; set; } = "";
        /// <summary>
        /// Defaults to the moment the object is constructed, not the moment it is filled in.
        /// </summary>
        public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
        public int MemberCount { get; set; }
        public int MaterialCount { get; set; }
        public int BoltCount { get; set; }
        public int DrawingCount { get; set; }
        public int FileCount { get; set; }
    }
}
