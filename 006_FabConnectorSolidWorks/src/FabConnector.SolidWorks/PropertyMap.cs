using System;
using System.Collections.Generic;
using System.Linq;

namespace FabConnector.SolidWorks
{
    /// <summary>
    /// The project's own mapping: per bundle field, the SolidWorks property name tried before the
    /// built-in candidates of <see cref="SwProperties.Candidates"/>, or "" when none is mapped.
    /// </summary>
    internal sealed class PropertyMap
    {
        private readonly Dictionary<string, string> _names;

        public PropertyMap(IDictionary<string, string>? names = null)
        {
            _names = new Dictionary<string, string>(names ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        public string this[string field] => _names.TryGetValue(field, out var name) ? (name ?? "").Trim() : "";
    }

    /// <summary>The bundle fields a SolidWorks property can fill, one per <see cref="SwProperties.Candidates"/> entry.</summary>
    internal static class PropertyFields
    {
        public static readonly IReadOnlyList<PropertyField> All =
            SwProperties.Candidates.Keys.Select(key => new PropertyField(key)).ToList();
    }

    internal sealed class PropertyField
    {
        public PropertyField(string key) => Key = key;
        public string Key { get; }
    }
}
