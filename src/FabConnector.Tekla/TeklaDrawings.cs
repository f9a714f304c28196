/*
 * Enumerates every drawing in the open Tekla model once and keeps those tied to the pieces read.
 * Assembly drawings match through their assembly's mark and single-part drawings through the
 * copies holding the part. GA drawings are kept only on a whole-model read. The local Add function
 * merges drawings by sheet name, lists each sheet once in Drawings, and indexes it under its piece
 * marks in ByMark. It also notes sheets that aren't up to date and looks up each sheet's PDF in
 * PlotFiles. A drawing that throws is counted in Skipped and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TD = Tekla.Structures.Drawing;

namespace FabConnector.Tekla
{
    /// <summary>The releasable drawings of the pieces read: each piece's assembly drawing, the part
    /// drawings of their parts, and for a whole-model read the general arrangements. A drawing's PDF
    /// is the one Tekla plotted into the model's PlotFiles folder.</summary>
    internal static class TeklaDrawings
    {
        public sealed class Result
        {
            /// <summary>Drawings that could not be read.</summary>
            public int Skipped;
            /// <summary>
            /// Warnings holds the one summary of sheets that aren't up to date.
            /// </summary>
            public List<string> Warnings = new List<string>();
            /// <summary>Piece mark → its drawings.</summary>
            public Dictionary<string, List<ReleaseContract.Drawing>> ByMark = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each sheet appears once, in the order its first drawing was enumerated.
            /// </summary>
            public List<ReleaseContract.Drawing> Drawings = new List<ReleaseContract.Drawing>();
            /// <summary>Sheet → the PDF found for it under PlotFiles.</summary>
            public Dictionary<string, string> KnownPdfs = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// copyById is keyed by assembly ID. markOfAssembly resolves the mark of an assembly that
        /// isn't among the copies read, and may return null.
        /// </summary>
        public static Result Read(Dictionary<int, AsmCopy> copyById, Dictionary<int, PartRead> partById, HashSet<string>? marks,
            bool wholeModel, string modelPath, Func<int, string?> markOfAssembly, Action<string, int, int> stage, IReadProgress progress)
        {
            var result = new Result();
            // A mark's drawing may hang on a copy outside the read (another phase): it is still the mark's drawing.
            var readMarks = new HashSet<string>(copyById.Values.Select(c => c.Mark), StringComparer.OrdinalIgnoreCase);
            // The PlotFiles PDFs are listed once, before the loop, and matched per sheet in Add.
            var pdfs = PlotFiles(modelPath);
            // Drawings that give the same sheet name, compared case-insensitively, merge into one
            // release drawing.
            var sheets = new Dictionary<string, ReleaseContract.Drawing>(StringComparer.OrdinalIgnoreCase);
            var outdated = new List<string>();

            // The size is taken up front so that progress can report done out of total.
            var all = new TD.DrawingHandler().GetDrawings();
            var total = all.GetSize();
            var done = 0;
            while (all.MoveNext())
            {
                // Progress advances before the try, so drawings that are skipped or ignored still
                // count as done.
                stage("Drawings", ++done, total);
                try
                {
                    var d = all.Current;
                    switch (d)
                    {
                        case TD.AssemblyDrawing a:
                            // An assembly outside the copies read still qualifies through its
                            // mark, as long as that mark was read.
                            var mark = copyById.TryGetValue(a.AssemblyIdentifier.ID, out var copy) ? copy.Mark : markOfAssembly(a.AssemblyIdentifier.ID);
                            // This continue moves on to the next drawing, leaving both the switch
                            // and this pass of the loop.
                            if (mark == null || !readMarks.Contains(mark)) continue;
                            // A drawing found through another copy takes its mark and revision
                            // from the first read copy with that mark.
                            copy ??= copyById.Values.First(c => string.Equals(c.Mark, mark, StringComparison.OrdinalIgnoreCase));
                            Add(d, "assembly", TeklaMapper.SheetName(d.Mark, copy.Mark, d.Name), new[] { copy.Mark }, copy.Revision);
                            break;
                        case TD.SinglePartDrawing s:
                            // Only drawings of parts that were read are kept.
                            if (!partById.TryGetValue(s.PartIdentifier.ID, out var part)) continue;
                            // The part's drawing is listed under the mark of every read copy that
                            // contains it, each mark once.
                            var pieces = copyById.Values.Where(c => c.Parts.Any(p => p.Id == part.Id)).Select(c => c.Mark)
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                            Add(d, "part", TeklaMapper.SheetName(d.Mark, part.Mark, d.Name), pieces, part.Revision);
                            break;
                        // Other drawing types, and GA drawings on a selection read, match no case
                        // and are ignored.
                        case TD.GADrawing when wholeModel:
                            Add(d, "ga", TeklaMapper.SheetName(d.Mark, "", d.Name), new string[0], "");
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A drawing that throws while being read only raises the skip count.
                    result.Skipped++;
                    Logger.Warn($"Drawing {done} of {total} skipped: {e.Message}");
                }
            }
            stage("Drawings", total, total);

            // At most 20 sheets are named, sorted with NaturalComparer, with "…" when there are
            // more.
            if (outdated.Count > 0)
                result.Warnings.Add($"{outdated.Count} drawings are not up to date with the model: " +
                                    string.Join(", ", outdated.OrderBy(s => s, NaturalComparer.Instance).Take(20)) +
                                    (outdated.Count > 20 ? " …" : "") + ". Update them in Tekla, then read again.");
            progress.Log($"Drawings: {result.Drawings.Count} read, {result.KnownPdfs.Count} with a PDF in PlotFiles.");
            return result;

            void Add(TD.Drawing d, string type, string sheet, string[] pieceMarks, string revision)
            {
                // A drawing with no sheet name can't be merged or released, so it counts as
                // skipped.
                if (sheet.Length == 0) { result.Skipped++; return; }
                // The first drawing to produce a sheet sets its type, title, revision, up-to-date
                // status and PDF; later ones only add piece marks.
                if (!sheets.TryGetValue(sheet, out var drawing))
                {
                    sheets[sheet] = drawing = new ReleaseContract.Drawing
                    {
                        Sheet = TeklaMapper.Cut(sheet)!,
                        Type = type,
                        Title = TeklaMapper.Cut(ReleaseContract.Blank(d.Title1) ?? ReleaseContract.Blank(d.Name)),
                        Revision = TeklaMapper.Cut(revision) ?? "",
                    };
                    result.Drawings.Add(drawing);
                    if (d.UpToDateStatus != TD.DrawingUpToDateStatus.DrawingIsUpToDate) outdated.Add(drawing.Sheet);
                    // The PDF is matched on the full sheet name but stored under the Cut one.
                    var pdf = pdfs.Match(sheet);
                    if (pdf != null) result.KnownPdfs[drawing.Sheet] = Path.Combine(pdfs.Folder, pdf);
                }
                // A GA passes no marks, so it sits in Drawings alone; each mark's list holds a
                // given drawing once.
                foreach (var mark in pieceMarks)
                {
                    if (!result.ByMark.TryGetValue(mark, out var list)) result.ByMark[mark] = list = new List<ReleaseContract.Drawing>();
                    if (!list.Contains(drawing)) list.Add(drawing);
                }
            }
        }

        /// <summary>The PDFs in the model's PlotFiles, matched to a sheet as the release matches them.</summary>
        private static (string Folder, Func<string?, string?> Match) PlotFiles(string modelPath)
        {
            // An empty model path gives an empty folder, and Directory.Exists("") is false, so no
            // PDFs are found.
            var folder = modelPath.Length == 0 ? "" : Path.Combine(modelPath, "PlotFiles");
            // The files are ordered by path, ignoring case, so the matcher sees them in a fixed
            // order.
            var pdfs = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.pdf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new LocalFile { Path = f, Name = Path.GetFileName(f), Kind = "drawing_pdf" })
                : Enumerable.Empty<LocalFile>();
            return (folder, ReleaseFiles.PdfForSheet(pdfs, true));
        }
    }
}
