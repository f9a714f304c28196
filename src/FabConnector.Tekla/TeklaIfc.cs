using System;
using System.IO;
using TO = Tekla.Structures.Model.Operations;

namespace FabConnector.Tekla
{
    /// <summary>The IFC of the model, written by Tekla itself.</summary>
    internal static class TeklaIfc
    {
        /// <summary>The IFC file and a note for the person, or no file and the note saying why.
        /// With <paramref name="selectedOnly"/> only the pieces selected in Tekla are exported.</summary>
        public static (string? Path, string Note) Export(string outputDirectory, string modelName, bool selectedOnly, IReadProgress progress)
        {
            try
            {
                progress.Log("Exporting the IFC…");
                progress.Stage("IFC", 0, 0);
                Directory.CreateDirectory(outputDirectory);
                var path = Path.Combine(outputDirectory, ReleaseFiles.SafeName(modelName) + ".ifc");
                // The old file goes first, so a leftover cannot pass the existence and size checks
                // below as this export.
                if (File.Exists(path)) File.Delete(path);
                if (!TO.Operation.ExportIFC(path, selectedOnly) || !File.Exists(path) || new FileInfo(path).Length == 0)
                    return (null, "IFC: Tekla Structures didn't write the export");
                var size = new FileInfo(path).Length;
                Logger.Info($"IFC exported: {size} bytes → {path}");
                // Megabytes to one decimal: 5,242,880 bytes shows as 5.0 MB.
                return (path, $"IFC exported, {size / 1024d / 1024d:F1} MB" + (selectedOnly ? ", the pieces selected in Tekla" : ""));
            }
            catch (Exception e)
            {
                // A failure becomes the note, and the caller gets no file instead of an exception.
                Logger.Warn("Tekla IFC export failed: " + e);
                return (null, "IFC export failed: " + e.Message);
            }
        }
    }
}
