/*
 * Tests for gathering release files and for finding a drawing PDF by sheet name. The first writes
 * real files in a fresh folder and collects them with an IFC model into a zip. It then checks the
 * names, progress, skips and that every zip entry's bytes hash to the SHA-256 recorded on its
 * file. The second builds LocalFile entries in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace FabConnector.Tests.Core
{
    public class ReleaseFilesTests
    {
        static string Sha(byte[] bytes)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void CollectBundlesEveryReadableFileUnderItsFolder()
        {
            var dir = TestFolders.Fresh("collect");
            string Write(string rel, string text)
            {
                var path = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
                return path;
            }
            // "B1.pdf" and "b1.pdf" differ only in case, so the second is renamed with " (2)". The
            // padded " nc " folder comes back trimmed, and gone.pdf is never written, so it is
            // skipped.
            var found = new[]
            {
                new FoundFile { Path = Write("a/B1.pdf", "first"), Kind = "drawing_pdf" },
                new FoundFile { Path = Write("b/b1.pdf", "second"), Kind = "drawing_pdf" },
                new FoundFile { Path = Write("nc/B1.nc1", "ST\nB1"), Kind = "nc", Folder = " nc " },
                new FoundFile { Path = Path.Combine(dir, "gone.pdf"), Kind = "drawing_pdf" },
            };
            var ifc = Write("model.ifc", "ISO-10303-21;");
            var skipped = new List<string>();
            var steps = new List<int>();
            var bundle = Path.Combine(dir, "bundle.zip");

            // "Job/1" becomes "Job_1.ifc". Progress fires once per input: five calls for four
            // found files and the model, the skipped file included.
            var files = ReleaseFiles.Collect(found, ifc, "Job/1", (done, total) => steps.Add(done), CancellationToken.None, skipped, bundle);

            Assert.Equal(new[] { "B1.pdf", "b1 (2).pdf", "B1.nc1", "Job_1.ifc" }, files.Select(f => f.Name));
            Assert.Equal("nc", files[2].Folder);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, steps);
            Assert.StartsWith("gone.pdf: ", Assert.Single(skipped));
            using var zip = ZipFile.OpenRead(bundle);
            Assert.Equal(new[] { "B1.pdf", "b1 (2).pdf", "nc/B1.nc1", "Job_1.ifc" }, zip.Entries.Select(e => e.FullName));
            // Pairing by position relies on the zip entry order matching the returned file order.
            foreach (var (file, entry) in files.Zip(zip.Entries, (f, e) => (f, e)))
            {
                using var ms = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(ms);
                Assert.Equal(Sha(File.ReadAllBytes(file.Path)), file.Sha256);
                Assert.Equal(file.Sha256, Sha(ms.ToArray()));
                Assert.Equal(ms.Length, file.Bytes);
            }
            Assert.Equal("drawing_pdf", ReleaseFiles.Entries(files)[1].Kind);
        }

        [Fact]
        public void PdfForSheetMatchesNormalisedNamesAndPrefersTheRoot()
        {
            var files = new[]
            {
                new LocalFile { Name = "B1.pdf", Folder = "old", Kind = "drawing_pdf" },
                new LocalFile { Name = "B1 rev2.pdf", Kind = "drawing_pdf" },
                new LocalFile { Name = "C-10.pdf", Kind = "drawing_pdf" },
                new LocalFile { Name = "D1.pdf", Kind = "nc" },
            };

            // Normalised, "c10" finds "C-10.pdf", a file of Kind "nc" is never returned and a
            // blank sheet gives null. For "B1" the file with no folder wins over "B1.pdf" in
            // "old".
            var normalised = ReleaseFiles.PdfForSheet(files, true);
            Assert.Equal("B1 rev2.pdf", normalised("B1"));
            Assert.Equal("C-10.pdf", normalised("c10"));
            Assert.Null(normalised("D1"));
            Assert.Null(normalised(" "));

            // Exact, "B1" finds the "B1.pdf" in "old" and "c10" finds nothing.
            var exact = ReleaseFiles.PdfForSheet(files, false);
            Assert.Equal("B1.pdf", exact("B1"));
            Assert.Null(exact("c10"));
        }
    }
}
