using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace FabConnector;

/// <summary>
/// Turns what the user picked into the real payload, and the list of every file that goes up.
/// </summary>
public static class ReleaseFiles
{
    /// <summary>
    /// Collect every file in the picked scope, plus the model when there is one, each named, sized
    /// and hashed for the release. When a bundle path is given every file is also written into
    /// that zip, under its folder, and hashed from the same bytes that go in. A file that cannot be
    /// read is left out and noted in <paramref name="skipped"/>.
    /// </summary>
    public static List<LocalFile> Collect(IEnumerable<FoundFile> found, string ifcPath, string jobName, Action<int, int> progress, CancellationToken ct, List<string> skipped, string? bundlePath = null)
    {
        // Everything is planned first so the progress total is known before the first file is
        // handled.
        var planned = new List<(string Path, string Name, string Kind, string? Folder)>();
        foreach (var f in found ?? Enumerable.Empty<FoundFile>())
        {
            // A blank folder becomes null, which puts the file at the bundle's root; any other
            // folder is trimmed.
            var folder = string.IsNullOrWhiteSpace(f.Folder) ? null : f.Folder!.Trim();
            planned.Add((f.Path, f.Name, f.Kind, folder));
        }
        // The model goes in only when its file exists. It is named after the job, or "model" when
        // the job name is blank.
        if (!string.IsNullOrEmpty(ifcPath) && File.Exists(ifcPath))
            planned.Add((ifcPath, SafeName(jobName.Trim().Length > 0 ? jobName.Trim() : "model") + ".ifc", "ifc", null));

        var collected = new List<LocalFile>();
        // Keys are folder + "/" + name, compared without case; a file with no folder is keyed as
        // "/name".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var done = 0;
        // FileMode.Create overwrites a bundle already at that path, and FileShare.None keeps
        // others out while it is written.
        var bundle = bundlePath == null
            ? null
            : new ZipArchive(new FileStream(bundlePath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20), ZipArchiveMode.Create);
        try
        {
            foreach (var p in planned)
            {
                var (src, name, kind, folder) = p;
                // Cancelling throws before the next file, and the finally block still closes the
                // bundle.
                ct.ThrowIfCancellationRequested();
                // Counted once per source file as it is handled.
                progress?.Invoke(++done, planned.Count);

                try
                {
                    // One file per name within a folder; where two would collide on a
                    // case-insensitive disk the second gains a number so both are kept.
                    name = Unique(name, folder, taken);

                    long bytes;
                    string sha;
                    // With a bundle, the size and hash come from the bytes written into it.
                    // Without one, the size comes from the disk and the hash from a separate read.
                    if (bundle != null)
                    {
                        (bytes, sha) = HashInto(src, bundle, folder != null ? folder + "/" + name : name, LevelFor(name));
                    }
                    else
                    {
                        bytes = new FileInfo(src).Length;
                        sha = Hash(src);
                    }
                    collected.Add(new LocalFile { Path = src, Name = name, Folder = folder, Kind = kind, Bytes = bytes, Sha256 = sha });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The name is free again for a file that can be read.
                    taken.Remove(folder + "/" + name);
                    // The note uses the planned name, not the numbered one the file would have
                    // had.
                    skipped.Add(p.Name + ": " + ex.Message);
                    Logger.Warn("File left out of the release: " + src + ": " + ex.Message);
                }
            }
            return collected;
        }
        finally
        {
            // Disposing the archive writes the zip's central directory; without it the bundle
            // cannot be opened.
            bundle?.Dispose();
        }
    }

    /// <summary>
    /// Compression is chosen per file. PDFs, images and zip archives are already compressed and
    /// are stored as they are; everything else is compressed at the fastest level.
    /// </summary>
    static CompressionLevel LevelFor(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        // The extension is lower-cased first, so ".PDF" is stored uncompressed too.
        return ext is ".pdf" or ".zip" or ".png" or ".jpg" or ".jpeg"
            ? CompressionLevel.NoCompression
            : CompressionLevel.Fastest;
    }

    /// <summary>Writes a file into a bundle entry and hashes the same bytes in one pass.</summary>
    static (long Bytes, string Sha256) HashInto(string path, ZipArchive bundle, string entryName, CompressionLevel level)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // The entry only once the file is open: one that can't be read leaves nothing in the bundle.
        using var target = bundle.CreateEntry(entryName, level).Open();
        var buffer = new byte[1 << 20];
        long total = 0;
        int read;
        while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The output buffer is null because only the running hash is needed; the same bytes
            // are then written to the entry.
            sha.TransformBlock(buffer, 0, read, null, 0);
            target.Write(buffer, 0, read);
            total += read;
        }
        // Finishing with an empty block completes the hash so sha.Hash is set.
        sha.TransformFinalBlock(buffer, 0, 0);
        // 64 lower-case hex characters with no dashes, the same form that Hash returns.
        return (total, BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant());
    }

    /// <summary>
    /// The flat-list contract: name, folder, kind, size and hash of each file.
    /// </summary>
    public static List<ReleaseContract.FileEntry> Entries(IEnumerable<LocalFile> files)
        => files.Select(f => new ReleaseContract.FileEntry
        {
            Name = f.Name,
            Folder = f.Folder,
            Kind = f.Kind,
            Bytes = f.Bytes,
            Sha256 = f.Sha256
        }).ToList();

    /// <summary>
    /// Which PDF each sheet name adopts. PDFs are indexed by the stem they are saved under and,
    /// when normalised matching is on, also by the normalised stem and its leading token, so the
    /// file is keyed the same way the sheet is looked up. A PDF outside a folder is seen before a
    /// folder's when the two would claim the same key.
    /// </summary>
    public static Func<string?, string?> PdfForSheet(IEnumerable<LocalFile> files, bool normalized)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // OrderBy is stable, so files with no folder come first and otherwise keep their order.
        // The first file to claim a key keeps it.
        foreach (var f in files.Where(f => f.Kind == "drawing_pdf").OrderBy(f => f.Folder != null ? 1 : 0))
        {
            var stem = Path.GetFileNameWithoutExtension(f.Name);
            // For a stem "S-101 rev A" the keys are "S-101 rev A", "S101revA" and "S".
            var keys = normalized
                ? new[] { stem, Normalize(stem), FirstToken(stem) }
                : new[] { stem };
            foreach (var k in keys)
                if (k.Length > 0 && !map.ContainsKey(k)) map[k] = f.Name;
        }
        // The exact name is tried first, then the normalised name, then the leading token, and the
        // last two only when normalised matching is on. All lookups ignore case.
        return sheet => string.IsNullOrWhiteSpace(sheet) ? null
            : map.TryGetValue(sheet, out var n) ? n
            : !normalized ? null
            : map.TryGetValue(Normalize(sheet), out var m) ? m
            : map.TryGetValue(FirstToken(sheet), out var t) ? t
            : null;
    }

    /// <summary>Every character that is not a letter or a digit removed.</summary>
    public static string Normalize(string s)
        => Regex.Replace(s, "[^A-Za-z0-9]", "");

    /// <summary>The leading token the web's loader indexes a PDF under.</summary>
    public static string FirstToken(string s)
    {
        var m = Regex.Match(s, "^[A-Za-z0-9]+");
        // A string that doesn't start with an ASCII letter or digit falls back to its whole
        // normalised form: "_A1" gives "A1".
        return m.Success ? m.Value : Normalize(s);
    }

    /// <summary>
    /// A name that is not already taken by another file in the same folder. A taken name gains a
    /// number before its extension.
    /// </summary>
    static string Unique(string name, string? folder, HashSet<string> taken)
    {
        var candidate = name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var n = 2;
        // Add both checks the name and reserves it. Because the set ignores case, "Plan.PDF"
        // collides with "plan.pdf".
        while (!taken.Add(folder + "/" + candidate))
        {
            // "plan.pdf" taken twice becomes "plan (2).pdf" and then "plan (3).pdf".
            candidate = $"{stem} ({n}){ext}";
            n++;
        }
        return candidate;
    }

    /// <summary>
    /// Where a release lives: one folder per job under the output folder, so the same job over
    /// the same output folder is always the same folder.
    /// </summary>
    public static string JobFolder(string outputDir, string jobName)
        => Path.Combine(Path.GetFullPath(outputDir), SafeName(jobName.Trim().Length > 0 ? jobName.Trim() : "job"));

    public static string SafeName(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Each character Windows forbids in a file name becomes '_'; the result is trimmed and cut
        // to 200 characters.
        var clean = new string((s.Select(c => bad.Contains(c) ? '_' : c)).ToArray()).Trim();
        return clean.Length > 200 ? clean.Substring(0, 200) : clean;
    }

    static string Hash(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }
}
