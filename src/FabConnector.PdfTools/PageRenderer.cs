using System;
using System.Drawing;
using PdfiumViewer;

namespace FabConnector.PdfTools
{
    /// <summary>Draws PDF pages as bitmaps.</summary>
    internal sealed class PageRenderer : IDisposable
    {
        private readonly PdfDocument _document;

        private PageRenderer(PdfDocument document) => _document = document;

        public static PageRenderer Open(string pdfPath)
        {
            NativeSetup.Ensure();
            return new PageRenderer(PdfDocument.Load(pdfPath));
        }

        public int PageCount => _document.PageCount;

        /// <summary>Renders a page at the given resolution.</summary>
        public Bitmap RenderPage(int pageIndex, float dpi)
        {
            // pageIndex is zero-based, unlike PageMark.PageNumber.
            SizeF size = _document.PageSizes[pageIndex]; // In points; 72 points to the inch.
            // Points to pixels: a 612-point-wide page at 300 dpi gives 612 * 300 / 72 = 2550
            // pixels. Each side is at least 1 pixel.
            int width = Math.Max(1, (int)Math.Round(size.Width * dpi / 72f));
            int height = Math.Max(1, (int)Math.Round(size.Height * dpi / 72f));
            using (Image page = _document.Render(pageIndex, width, height, dpi, dpi, PdfRenderFlags.ForPrinting))
                return new Bitmap(page); // Copy out, so disposing the page does not take the image with it.
        }

        public void Dispose() => _document.Dispose();
    }
}
