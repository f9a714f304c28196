using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FabConnector.SolidWorks
{
    /// <summary>
    /// The project's own mapping: per bundle field, the SolidWorks property name tried before the
    /// built-in candidates of <see cref="SwProperties.Candidates"/>, or "" when none is mapped.
    /// </summary>
    public sealed class PropertyMap
    {
        // Chosen in the monitor's mapping dialog and kept on this machine, beside the other saved state.
        private static string SavedPath => Path.Combine(AppInfo.UserFolder, "solidworks-properties.json");

        private readonly Dictionary<string, string> _names;

        public PropertyMap(IDictionary<string, string>? names = null)
        {
            // The names are copied with case-insensitive keys, and null gives an empty map. Keys
            // that differ only in case make the copy throw.
            _names = new Dictionary<string, string>(names ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unmapped field or a null name reads as "", and names are trimmed.
        /// </summary>
        public string this[string field] => _names.TryGetValue(field, out var name) ? (name ?? "").Trim() : "";

        /// <summary>The saved mapping; none when nothing was saved or the file can't be read.</summary>
        public static PropertyMap Load()
        {
            try
            {
                // A missing file gives an empty map, and so does a file holding JSON null, since
                // the constructor treats null as empty.
                return File.Exists(SavedPath)
                    ? new PropertyMap(JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(SavedPath)))
                    : new PropertyMap();
            }
            catch (Exception ex)
            {
                // Any read or parse failure falls back to no mapping instead of stopping the read.
                Logger.Warn("The saved property mapping could not be read; reading without it: " + ex.Message);
                return new PropertyMap();
            }
        }

        /// <summary>Saves the property name mapped per field; a field left out is not mapped.</summary>
        public static void Save(IDictionary<string, string> names)
        {
            // The whole file is replaced. Failures are not caught here and go to the caller.
            Directory.CreateDirectory(AppInfo.UserFolder);
            File.WriteAllText(SavedPath, JsonConvert.SerializeObject(names, Formatting.Indented));
        }
    }

    /// <summary>The bundle fields a SolidWorks property can fill, one per <see cref="SwProperties.Candidates"/> entry.</summary>
    public static class PropertyFields
    {
        /// <summary>
        /// Built once, when the type is first used, from the keys of the candidates.
        /// </summary>
        public static readonly IReadOnlyList<PropertyField> All =
            SwProperties.Candidates.Keys.Select(key => new PropertyField(key)).ToList();
    }

    public sealed class PropertyField
    {
        public PropertyField(string key) => Key = key;
        public string Key { get; }
    }
}
