using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace FabConnector.SolidWorks
{
    /// <summary>
    /// Custom properties, found by trying the known names a shop gives each field in an order
    /// the user can change. The list is long on purpose, because every shop invents its own:
    /// names such as "SP ID MARK", "AS ID MARK", "PART WEIGHT", "End Prep 1" and "PROFILE"
    /// would never be found by a naive "Mark" / "Weight" probe.
    /// </summary>
    internal static class SwProperties
    {
        /// <summary>
        /// SolidWorks property names per bundle field, in the order tried.
        /// </summary>
        public static readonly Dictionary<string, string[]> Candidates = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartNumber"] = new[] { "SW-Part Number", "PartNumber", "Part Number", "SP ID MARK", "Mark" },
            ["AssemblyMark"] = new[] { "AS ID MARK", "Assembly Mark", "AssemblyMark" },
            ["MainAssembly"] = new[] { "MainAssembly", "Main Assembly", "Assembly" },
            ["Description"] = new[] { "Description", "DESCRIPTION" },
            ["Profile"] = new[] { "Profile", "PROFILE", "Size" },
            ["Material"] = new[] { "SP MATERIAL", "Grade", "MATERIAL", "Material" },
            ["Weight"] = new[] { "MASS", "Mass", "PART WEIGHT", "Weight" },
            ["Length"] = new[] { "LENGTH", "Length", "Bounding Box Length" },
            ["Quantity"] = new[] { "QUANTITY" },
            ["Coating"] = new[] { "Coating", "Finish", "Surface Finish", "Paint" },
            ["RalColour"] = new[] { "RAL Colour", "RAL Color", "RAL", "Colour", "Color" },
            ["Revision"] = new[] { "Revision", "REVISION", "REV", "Rev" },
            ["LotPhase"] = new[] { "Lot", "Phase", "Lot/Phase", "Sequence" },
            ["EndCondition1"] = new[] { "End Condition 1", "EndCondition1", "End Prep 1", "EndPrep1", "End Condition", "EndCondition", "End Prep", "EndPrep" },
            ["EndCondition2"] = new[] { "End Condition 2", "EndCondition2", "End Prep 2", "EndPrep2" },
            ["ModelRole"] = new[] { "ModelRole", "Model Role", "Role" },
            ["FabricationStation"] = new[] { "FabricationStation", "Fabrication Station", "Fab Station", "Station", "Work Center" },
            ["Supplier"] = new[] { "Supplier", "Vendor" },
            ["Commodity"] = new[] { "Commodity" },
            ["Remark"] = new[] { "Remark", "Remarks", "Note", "Notes", "Comment" },
        };

        /// <summary>Measured from the model when no document property carries the field.</summary>
        private static readonly Dictionary<string, string> Fallbacks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartNumber"] = "file name",
            ["AssemblyMark"] = "same as part mark",
            ["MainAssembly"] = "(none: the file is the piece)",
            ["Profile"] = "weldment description / measured plate",
            ["Material"] = "SolidWorks material",
            ["Weight"] = "measured from the model",
            ["Length"] = "measured from the model",
            ["Quantity"] = "body / instance count",
        };

        /// <summary>Fields where the model's measured value comes before any document property.</summary>
        private static readonly HashSet<string> MeasuredFirst = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Measurements, where fresh measurement is authoritative.
            "Weight", "Quantity",
        };

        /// <summary>Candidate names, the project mapping first.</summary>
        public static string[] Names(PropertyMap map, string field)
        {
            Candidates.TryGetValue(field, out var found);
            var builtIn = found ?? Array.Empty<string>();
            var mapped = map[field];
            // The mapped name is tried first and removed from the built-ins so it isn't tried
            // twice: mapping "PART WEIGHT" for Weight gives PART WEIGHT, MASS, Mass, Weight. A
            // field with neither gives no names, and Get then returns null.
            return mapped.Length > 0 ? new[] { mapped }.Concat(builtIn.Where(d => !d.Equals(mapped, StringComparison.OrdinalIgnoreCase))).ToArray() : builtIn;
        }

        /// <summary>First non-empty value among the candidate names, trimmed.</summary>
        public static string Get(IReadOnlyDictionary<string, string> props, params string[] names)
        {
            // Whether case matters follows the dictionary's comparer; the dictionaries built here
            // ignore case.
            if (props == null || props.Count == 0) return null;
            foreach (var name in names)
                if (props.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
            return null;
        }

        public static void Merge(ICustomPropertyManager mgr, Dictionary<string, string> into)
        {
            if (mgr == null) return;
            // A later merge into the same dictionary overwrites a shared name. Blank values are
            // never stored, so a blank one hides nothing; a property that fails is logged and the
            // rest are still read.
            foreach (var name in NamesOf(mgr))
            {
                try
                {
                    // Resolved, so a property holding a formula on its own document shows its text.
                    mgr.Get4(name, false, out var raw, out var resolved);
                    // The raw text is kept when nothing resolves.
                    var value = string.IsNullOrEmpty(resolved) ? raw : resolved;
                    if (!string.IsNullOrWhiteSpace(value)) into[name] = value.Trim();
                }
                catch (Exception ex) { Logger.Warn($"Property '{name}' unreadable: {ex.Message}"); }
            }
        }

        public static IEnumerable<string> NamesOf(ICustomPropertyManager mgr)
        {
            // GetNames comes back as string[] or object[]; a null manager, a throw or any other
            // shape gives no names, and blank names are dropped.
            object raw = null;
            try { raw = mgr?.GetNames(); } catch (Exception ex) { Logger.Warn("Property names unreadable: " + ex.Message); }
            if (raw is string[] a) return a.Where(n => !string.IsNullOrWhiteSpace(n));
            if (raw is object[] b) return b.Select(x => x?.ToString() ?? "").Where(n => n.Length > 0);
            return Enumerable.Empty<string>();
        }

        /// <summary>Every custom property visible on the document: the model's own first, then the given configuration's.</summary>
        public static Dictionary<string, string> OfDocument(IModelDoc2 doc, string config)
        {
            var into = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var ext = doc.Extension;
                // The configuration is merged second, so its values win on a shared name; a
                // failure keeps what was merged so far.
                Merge(ext?.get_CustomPropertyManager(""), into);
                if (!string.IsNullOrEmpty(config)) Merge(ext?.get_CustomPropertyManager(config), into);
            }
            catch (Exception ex) { Logger.Warn($"Properties of {SafeTitle(doc)} unreadable: {ex.Message}"); }
            return into;
        }

        /// <summary>
        /// Every property name the export could draw from: the document's own, each referenced
        /// document's, each configuration's, and each part's cut-list share. This is what the
        /// mapping dialog offers.
        ///
        /// The part-level step matters: Material, Weight and Length are a part's properties in
        /// practice, and a shop often puts them there and nowhere higher, so a picker that reads
        /// only the files would miss them.
        /// </summary>
        public static List<string> Discover(IModelDoc2 doc, int maxDocuments = 300)
        {
            // Names that differ only in case are listed once, sorted.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddDocument(doc, ActiveConfigName(doc), names);

            // A part has no components to visit.
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) return names.ToList();
            try
            {
                // All levels here, not only the top level the reader walks.
                var comps = (doc as IAssemblyDoc)?.GetComponents(false) as object[];
                if (comps == null) return names.ToList();
                foreach (var item in comps)
                {
                    // The cap is on distinct path and configuration pairs: after 300 the list is
                    // returned as it stands.
                    if (seen.Count >= maxDocuments) break;
                    var c = item as IComponent2;
                    if (c == null) continue;
                    try
                    {
                        if (c.IsSuppressed()) continue;
                        var key = c.GetPathName() + "|" + c.ReferencedConfiguration;
                        if (!seen.Add(key)) continue;
                        // A component with no loaded document adds nothing.
                        if (c.GetModelDoc2() is IModelDoc2 cd) AddDocument(cd, c.ReferencedConfiguration, names);
                    }
                    catch { /* one dead reference must not hide the rest of the list */ }
                }
            }
            catch (Exception ex) { Logger.Warn("Property discovery through components stopped: " + ex.Message); }
            return names.ToList();
        }

        /// <summary>
        /// One document's property names for discovery: its own, the given
        /// configuration's, and, for a part, each feature's share of
        /// <see cref="SwModel.CutListFeatures"/>.
        /// </summary>
        private static void AddDocument(IModelDoc2 doc, string config, SortedSet<string> names)
        {
            try
            {
                foreach (var n in NamesOf(doc.Extension?.get_CustomPropertyManager(""))) names.Add(n);
                if (!string.IsNullOrEmpty(config))
                    foreach (var n in NamesOf(doc.Extension?.get_CustomPropertyManager(config))) names.Add(n);

                // Only parts have cut-list folders to visit.
                if (doc.GetType() == (int)swDocumentTypes_e.swDocPART)
                    foreach (var feature in SwModel.CutListFeatures(doc))
                        foreach (var n in NamesOf(feature.CustomPropertyManager)) names.Add(n);
            }
            catch (Exception ex) { Logger.Warn($"Property discovery skipped {SafeTitle(doc)}: {ex.Message}"); }
        }

        /// <summary>
        /// First existing candidate per field: what the export will read with no mapping at all,
        /// as shown in the mapping dialog.
        /// </summary>
        public static Dictionary<string, string> AutomaticPicks(IEnumerable<string> discovered)
        {
            // Built-in candidates only; the project mapping is not consulted here.
            var have = new HashSet<string>(discovered, StringComparer.OrdinalIgnoreCase);
            var picks = new Dictionary<string, string>();
            foreach (var field in PropertyFields.All)
            {
                var hit = Candidates.TryGetValue(field.Key, out var names) ? names.FirstOrDefault(have.Contains) : null;
                var fallback = Fallbacks.TryGetValue(field.Key, out var fb) ? fb : "(none found)";
                // For a measured-first field the fallback leads: Weight with "PART WEIGHT" found
                // shows "measured from the model, else PART WEIGHT". Other fields show the first
                // hit, else the fallback, else "(none found)".
                picks[field.Key] = MeasuredFirst.Contains(field.Key) ? fallback + (hit != null ? ", else " + hit : "") : hit ?? fallback;
            }
            return picks;
        }

        public static string ActiveConfigName(IModelDoc2 doc)
        {
            // Null when there is no active configuration or it can't be read.
            try { return (doc.ConfigurationManager as ConfigurationManager)?.ActiveConfiguration?.Name; }
            catch { return null; }
        }

        public static string SafeTitle(IModelDoc2 doc)
        {
            // For log lines: never throws, and gives "?" when no title can be had.
            try { return doc?.GetTitle() ?? "?"; }
            catch { return "?"; }
        }
    }
}
