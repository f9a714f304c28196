using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace FabConnector.PdfTools
{
    /// <summary>Cuts the PDF into one file per mark, keeping every page in order.</summary>
    internal static class PdfSplitter
    {
        /// <summary>
        /// One file per distinct mark. With <paramref name="samePdfForSameMark"/> off, every mark gets its own file,
        /// and where two pages read the same text the later ones are numbered "name (2)", "name (3)".
        /// </summary>
        public static List<string> Split(string pdfPath, IList<PageMark> marks, string outputFolder, bool samePdfForSameMark)
        {
            // Creates the folder if it is missing and does nothing if it already exists.
            Directory.CreateDirectory(outputFolder);
            var written = new List<string>();

            using (PdfDocument input = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            {
                // Group by (already sanitised) name in order of first appearance, so pages stay in their original order.
                var groups = new List<(string Name, List<int> Pages)>();
                // Case-insensitive because Windows filenames ignore case, so "AB" and "ab" would
                // otherwise write to the same file.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Marks whose page number lies outside the document are dropped without notice.
                foreach (PageMark mark in marks.Where(m => m.PageNumber >= 1 && m.PageNumber <= input.PageCount))
                {
                    string stem = SafeFileName(mark.Text);
                    // Text that cleans down to nothing falls back to the page number, for example
                    // "page_4".
                    if (stem.Length == 0)
                        stem = $"page_{mark.PageNumber}";

                    if (samePdfForSameMark)
                    {
                        var existing = groups.FirstOrDefault(g => g.Name.Equals(stem, StringComparison.OrdinalIgnoreCase));
                        // When no group matches, FirstOrDefault returns the default tuple with
                        // null Pages. The group keeps the casing first seen.
                        if (existing.Pages != null)
                            existing.Pages.Add(mark.PageNumber);
                        else
                            groups.Add((stem, new List<int> { mark.PageNumber }));
                        continue;
                    }

                    string unique = stem;
                    // Add returns false while the name is taken, so suffixes are tried from " (2)"
                    // upward until one is free.
                    for (int suffix = 2; !used.Add(unique); suffix++)
                        unique = $"{stem} ({suffix})";
                    groups.Add((unique, new List<int> { mark.PageNumber }));
                }

                foreach (var (name, pages) in groups)
                {
                    using (var output = new PdfDocument())
                    {
                        // The output is never given a lower PDF version than the input.
                        output.Version = Math.Max(output.Version, input.Version);
                        foreach (int pageNumber in pages)
                            output.AddPage(input.Pages[pageNumber - 1]); // PDF is 1-based.

                        string path = Path.Combine(outputFolder, name + ".pdf");
                        output.Save(path);
                        written.Add(path);
                    }
                }
            }
            // Paths come in group order, which is the order each name first appeared.
            return written;
        }

        /// <summary>Strips characters Windows will not accept in a filename, and collapses whitespace.</summary>
        public static string SafeFileName(string text)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            string cleaned = new string((text ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray());
            // Trailing dots are removed because Windows drops them. "A:B. " becomes "A_B", and
            // "..." becomes empty.
            return Regex.Replace(cleaned, @"\s+", " ").Trim().TrimEnd('.');
        }
    }
}
