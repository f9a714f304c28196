// STAND-IN for PdfiumViewer (the NuGet package, not served here): only the members FabConnector's
// PageRenderer calls. The PDF is measured by poppler's pdfinfo and drawn by its pdftoppm, from
// Debian's poppler-utils.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags { ForPrinting = 0x800 }

    public sealed class PdfDocument : IDisposable
    {
        readonly string _path;

        PdfDocument(string path, List<SizeF> sizes)
        {
            _path = path;
            PageSizes = sizes;
        }

        public static PdfDocument Load(string path)
        {
            var pages = int.Parse(Regex.Match(Run("pdfinfo", $"\"{path}\""), @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value);
            var info = Run("pdfinfo", $"-f 1 -l {pages} \"{path}\"");
            // A page turned a quarter is as wide as it is tall unturned.
            var rotations = Regex.Matches(info, @"^Page\s+\d+\s+rot:\s+(\d+)", RegexOptions.Multiline).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value) % 180 == 90).ToList();
            var sizes = Regex.Matches(info, @"^Page\s+\d+\s+size:\s+([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline).Cast<Match>()
                .Select((m, i) =>
                {
                    float w = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), h = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    return rotations.ElementAtOrDefault(i) ? new SizeF(h, w) : new SizeF(w, h);
                }).ToList();
            return new PdfDocument(path, sizes);
        }

        public int PageCount => PageSizes.Count;

        /// <summary>Each page's size in points, 72 to the inch.</summary>
        public IList<SizeF> PageSizes { get; }

        /// <summary>One page drawn at the given size in pixels.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            var prefix = Path.Combine(Path.GetTempPath(), "fabconnector-page-" + Guid.NewGuid().ToString("N"));
            // The flags argument is never read, so ForPrinting changes nothing in this stub,
            // whereas PdfiumViewer passes the flags on to pdfium's renderer.
            Run("pdftoppm", $"-f {page + 1} -l {page + 1} -scale-to-x {width} -scale-to-y {height} -png -singlefile \"{_path}\" \"{prefix}\"");
            try
            {
                using (var drawn = new Bitmap(prefix + ".png"))
                {
                    var image = new Bitmap(drawn);
                    image.SetResolution(dpiX, dpiY);
                    return image;
                }
            }
            finally { File.Delete(prefix + ".png"); }
        }

        /// <summary>
        /// An empty body: nothing is held open between calls, unlike PdfiumViewer, whose Dispose
        /// closes the pdfium document.
        /// </summary>
        public void Dispose() { }

        static string Run(string program, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var errors = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException($"{program} failed: {errors.Result.Trim()}");
                return output;
            }
        }
    }
}
