namespace FabConnector.Sds2
{
    /// <summary>What <see cref="Sds2Extractor"/> reports as it walks the job.</summary>
    internal interface IExtractionProgress
    {
        void Log(string message);

        /// <summary>The walk starts: <paramref name="total"/> member handles, or all of them when filtered by sequence.</summary>
        void MembersStarted(int total, bool filtered);

        /// <summary>One more handle walked; <paramref name="materials"/> and <paramref name="bolts"/> are the totals so far.</summary>
        void MemberProcessed(int handlesWalked, int captured, int total, bool filtered, int materials, int bolts);

        void DrawingsStarted(int total);

        void DrawingProcessed(int done, int total);
    }
}
