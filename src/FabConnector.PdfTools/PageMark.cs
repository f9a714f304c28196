namespace FabConnector.PdfTools
{
    /// <summary>One page of the PDF and the text read from the area marked on it.</summary>
    public sealed class PageMark
    {
        /// <summary>
        /// 1-based. The splitter ignores marks outside 1 to the page count.
        /// </summary>
        public int PageNumber { get; set; }
        public string Text { get; set; } = "";
    }
}
