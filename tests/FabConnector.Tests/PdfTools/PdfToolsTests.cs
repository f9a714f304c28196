/*
 * Builds a small three-page PDF by hand, each page with a large mark near the top right and a
 * small note near the bottom. It checks rendering and mark reading through PageRenderer and
 * MarkOcr, and splitting by mark through PdfSplitter. After a split, pages are told apart by the
 * note found in their content streams, which is why notes are unique while marks repeat.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using FabConnector.PdfTools;
using PdfSharp.Pdf.IO;
using Xunit;

namespace FabConnector.Tests.PdfTools
{
    // A PDF of drawings made here, each page with its mark in the top right corner and a note.
    public class PdfToolsTests
    {
        /// <summary>
        /// The first and third pages share mark B2, so splitting can either join them or keep them
        /// apart.
        /// </summary>
        static readonly (string Mark, string Note)[] Pages = { ("B2", "sheet 1"), ("C34", "sheet 2"), ("B2", "sheet 3") };
        static readonly string Pdf = MakePdf(Pages);

        static string MakePdf((string Mark, string Note)[] pages)
        {
            // Objects 1 to 3 are the catalog, the page tree and the font. The page tree is left
            // empty here and filled once the page objects' numbers are known.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>" };
            var kids = new List<string>();
            foreach (var (mark, note) in pages)
            {
                var content = $"BT /F1 48 Tf 620 520 Td ({mark}) Tj ET BT /F1 12 Tf 72 72 Td ({note}) Tj ET";
                // Length counts characters, which equals bytes because the file is written as
                // ASCII.
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                // Object numbers are list positions plus one. So objects.Count just after adding
                // the content stream is that stream's number, and after adding the page it is the
                // page's number, used in kids.
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Contents {objects.Count} 0 R /Resources << /Font << /F1 3 0 R >> >> >>");
                kids.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            // Each offset is taken before its object is appended; as the text is ASCII, these
            // character offsets are the byte offsets the xref table needs.
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            // Entry 0 is the free-list head; each following line is a ten-digit offset, generation
            // 00000 and "n".
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            var path = Path.Combine(TestFolders.Fresh("pdf"), "drawings.pdf");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        [Fact]
        public void EachPageIsDrawnAtTheAskedSizeAndItsMarkRead()
        {
            using var renderer = PageRenderer.Open(Pdf);
            using var ocr = MarkOcr.Create();
            Assert.Equal(3, renderer.PageCount);

            var read = new List<string>();
            for (var page = 0; page < renderer.PageCount; page++)
            {
                // At 144 dpi, twice the 72 points per inch, the 842 by 595 point page becomes 1684
                // by 1190 pixels. The mark drawn at 620,520 points from the bottom left lands at
                // 1240,150 pixels from the top left, inside the crop below.
                using var bitmap = renderer.RenderPage(page, 144);
                Assert.Equal(new Size(1684, 1190), bitmap.Size);
                // The mark's corner, as the person would drag it.
                using var crop = bitmap.Clone(new Rectangle(1180, 80, 420, 200), bitmap.PixelFormat);
                read.Add(ocr.Read(crop));
            }
            Assert.Equal(Pages.Select(p => p.Mark), read);
        }

        static string[] NotesIn(string pdf)
        {
            // Each page's content streams are joined into one, and the note in parentheses tells
            // which source page it was.
            using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
            return document.Pages.Cast<PdfSharp.Pdf.PdfPage>()
                .Select(p => Encoding.ASCII.GetString(p.Contents.CreateSingleContent().Stream.Value))
                .Select(text => Pages.First(x => text.Contains("(" + x.Note + ")")).Note).ToArray();
        }

        [Fact]
        public void SplitWritesOneFilePerMarkWithItsPagesInOrder()
        {
            var marks = Pages.Select((p, i) => new PageMark { PageNumber = i + 1, Text = p.Mark }).ToList();

            // Together, both B2 pages go into one file in page order; apart, the repeated mark
            // gets " (2)".
            var together = PdfSplitter.Split(Pdf, marks, TestFolders.Fresh("together"), true);
            Assert.Equal(new[] { "B2.pdf", "C34.pdf" }, together.Select(Path.GetFileName));
            Assert.Equal(new[] { "sheet 1", "sheet 3" }, NotesIn(together[0]));

            var apart = PdfSplitter.Split(Pdf, marks, TestFolders.Fresh("apart"), false);
            Assert.Equal(new[] { "B2.pdf", "C34.pdf", "B2 (2).pdf" }, apart.Select(Path.GetFileName));
            Assert.Equal(new[] { "sheet 3" }, NotesIn(apart[2]));

            // An unread page is named for its number; a page that isn't in the PDF is left out.
            marks[1].Text = " ";
            marks.Add(new PageMark { PageNumber = 9, Text = "X9" });
            // With joining on, pages 1 and 3 still share B2.pdf, and page 2's blank mark gives
            // page_2.pdf.
            Assert.Equal(new[] { "B2.pdf", "page_2.pdf" }, PdfSplitter.Split(Pdf, marks, TestFolders.Fresh("unread"), true).Select(Path.GetFileName));
            // The name is trimmed, the slash becomes an underscore, the run of space and tab
            // becomes one space, and the trailing dots are dropped.
            Assert.Equal("B1_ rev A", PdfSplitter.SafeFileName("  B1/ rev \t A.. "));
        }
    }
}
