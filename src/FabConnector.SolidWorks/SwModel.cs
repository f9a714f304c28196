/*
 * Turns the open SolidWorks document into a ModelRead of MemberBuild pieces, using one Walk per
 * read. A part document becomes one piece directly, while an assembly's top-level components, or
 * only the selected ones, each pass through Walk.Component. Open counts each component and decides
 * whether it is read. Part reads and caches each path and configuration once, Item measures items
 * from bodies, and Assembly with Collect flattens nested sub-assemblies into one piece. Tagged
 * pieces build up in Walk.Tagged across components and join the members only after every component
 * has been walked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace FabConnector.SolidWorks
{
    /// <summary>
    /// Walks the open document into a <see cref="ModelRead"/>, as <see cref="SwRelease.Build"/> reads
    /// it. Each top-level component is a piece: a sub-assembly ("Assembly", its parts and Toolbox
    /// hardware), a weldment ("Weldment", one item per cut-list folder) or a part ("Part"); parts
    /// tagged with a main assembly make one "Tagged" piece per tag. Lightweight, excluded, empty and
    /// loose hardware components are counted, not read.
    /// </summary>
    internal static class SwModel
    {
        /// <summary>The first value that is not blank, trimmed; else null.</summary>
        public static string? FirstNonEmptyOrNull(params string?[] values) =>
            values.Select(v => v?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        /// <summary>The cut-list folders of a weldment part, in feature order.</summary>
        public static List<Feature> CutListFeatures(IModelDoc2 doc)
        {
            var folders = new List<Feature>();
            // GetNextFeature gives null after the last feature, which ends the loop; the "as
            // Feature" cast handles that null.
            for (var f = doc.FirstFeature(); f != null; f = f.GetNextFeature() as Feature)
                if (f.GetTypeName2() == "CutListFolder") folders.Add(f);
            return folders;
        }

        public static ModelRead Read(IModelDoc2 top, bool selectionOnly, PropertyMap map, IReadProgress progress)
        {
            var walk = new Walk(map);
            // A part opened on its own counts as one component and is read under its active
            // configuration. Its MainAssembly tag is not used, because Piece bypasses the tag
            // grouping.
            if (top.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                walk.Model.ComponentsSeen++;
                walk.Piece(top, SwProperties.ActiveConfigName(top) ?? "", top.GetPathName());
                return walk.Model;
            }

            // With no selection flag, GetComponents(true) gives the top-level components only, and
            // a non-array result becomes an empty list.
            var components = selectionOnly ? Selected(top) : ((top as IAssemblyDoc)?.GetComponents(true) as object[] ?? new object[0]).OfType<IComponent2>().ToList();
            for (var i = 0; i < components.Count; i++)
            {
                // The stage is reported 1-based before each component, so a read of 5 components
                // reports 1/5 through 5/5.
                progress.Stage("Components", i + 1, components.Count);
                walk.Component(components[i]);
            }
            // Tagged pieces go after all untagged ones, because a tag can gather parts from
            // components anywhere in the list.
            walk.Model.Members.AddRange(walk.Tagged.Values);
            progress.Log($"Pieces: {walk.Model.Members.Count} read from {walk.Model.ComponentsSeen} components.");
            return walk.Model;
        }

        private static List<IComponent2> Selected(IModelDoc2 top)
        {
            var selection = top.SelectionManager;
            // A missing selection manager counts as 0 and yields an empty list.
            var count = selection?.GetSelectedObjectCount2(-1) ?? 0;
            // SolidWorks selection indices start at 1, hence the Range(1, count). A selected item
            // that has no owning component gives null and is dropped.
            return Enumerable.Range(1, count).Select(i => selection!.GetSelectedObjectsComponent4(i, -1) as IComponent2)
                .Where(c => c != null).Select(c => c!).ToList();
        }

        /// <summary>
        /// Holds the state of one read: the model being built, the tagged pieces and the part
        /// cache. Components must all pass through the same Walk for tagging and caching to work.
        /// </summary>
        private sealed class Walk
        {
            public readonly ModelRead Model = new ModelRead();
            /// <summary>
            /// Tags are keyed case-insensitively, so parts tagged "A1" and "a1" join the same
            /// piece.
            /// </summary>
            public readonly Dictionary<string, MemberBuild> Tagged = new Dictionary<string, MemberBuild>(StringComparer.OrdinalIgnoreCase);
            private readonly PropertyMap _map;
            // A part used a hundred times is read once.
            private readonly Dictionary<string, PartDoc> _parts = new Dictionary<string, PartDoc>(StringComparer.OrdinalIgnoreCase);

            public Walk(PropertyMap map) => _map = map;

            /// <summary>
            /// The field is a logical name; the map turns it into property names, which
            /// SwProperties.Get tries on the properties.
            /// </summary>
            private string? Get(Dictionary<string, string> props, string field) => SwProperties.Get(props, SwProperties.Names(_map, field));

            /// <summary>The component's document, or null when it is counted rather than read.</summary>
            private IModelDoc2? Open(IComponent2 c)
            {
                // Every component counts as seen, including those skipped below and those nested
                // inside assemblies.
                Model.ComponentsSeen++;
                // A suppressed component raises only ComponentsSeen and no skip counter.
                if (c.IsSuppressed()) return null;
                if (c.ExcludeFromBOM) { Model.SkippedExcluded++; return null; }
                // A component whose model isn't loaded is listed by name alongside the lightweight
                // ones.
                if (c.GetSuppression() == (int)swComponentSuppressionState_e.swComponentLightweight || !(c.GetModelDoc2() is IModelDoc2 doc))
                {
                    Model.Lightweight.Add(c.Name2);
                    return null;
                }
                return doc;
            }

            /// <summary>A top-level component: one piece, or part of a tagged one.</summary>
            public void Component(IComponent2 c)
            {
                // A failure in one component, including one deep in Collect's recursion, drops
                // that whole component as a warning and the walk goes on.
                try
                {
                    var doc = Open(c);
                    if (doc == null) return;
                    if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                    {
                        Model.Members.Add(Assembly(doc, c.ReferencedConfiguration, c.GetPathName()));
                        return;
                    }
                    // The component's referenced configuration is used, so one part file placed in
                    // two configurations is read as two parts.
                    var part = Part(doc, c.ReferencedConfiguration, c.GetPathName());
                    // Toolbox hardware placed directly at the top level is only counted; inside an
                    // assembly it becomes a fastener of that piece.
                    if (part.IsHardware) { Model.SkippedLooseHardware++; return; }
                    if (part.Empty) { Model.SkippedEmpty++; return; }
                    var tag = Get(part.Props, "MainAssembly");
                    if (tag == null) { Model.Members.Add(PieceOf(part)); return; }

                    // The first part with a given tag creates the piece and lends it its Props,
                    // path and configuration. Later parts with the same tag only add their items.
                    if (!Tagged.TryGetValue(tag, out var tagged))
                        Tagged[tag] = tagged = new MemberBuild
                        {
                            Key = "tag|" + tag, Kind = "Tagged", Mark = tag, Props = part.Props, Count = 1,
                            SourcePath = part.Path, SourceConfig = part.Config,
                        };
                    // The cached PartDoc's items are added again for every placement, so each
                    // instance contributes.
                    foreach (var item in part.Items) tagged.AddPart(item, item.Count);
                    if (!tagged.DrawingSources.Contains(part.Path)) tagged.DrawingSources.Add(part.Path);
                    // Counts placements per file: the same part placed three times under one tag
                    // gives 3.
                    tagged.TagDocInstances[part.Path] = tagged.TagDocInstances.TryGetValue(part.Path, out var n) ? n + 1 : 1;
                }
                catch (Exception ex)
                {
                    Model.Warnings.Add($"Component {c.Name2} could not be read: {ex.Message}");
                    Logger.Warn($"Component {c.Name2} skipped: {ex}");
                }
            }

            /// <summary>The document opened on its own, a part: the one piece.</summary>
            public void Piece(IModelDoc2 doc, string config, string path)
            {
                // An empty part is counted, not added.
                var part = Part(doc, config, path);
                if (part.Empty) Model.SkippedEmpty++;
                else Model.Members.Add(PieceOf(part));
            }

            /// <summary>
            /// The key is path|configuration, and a part with any cut-list folder is a Weldment.
            /// The mark falls back from PartNumber to the file name, and DocMassKg is the whole
            /// document's mass.
            /// </summary>
            private MemberBuild PieceOf(PartDoc part)
            {
                var piece = new MemberBuild
                {
                    Key = part.Path + "|" + part.Config, Kind = part.FromCutList ? "Weldment" : "Part",
                    Mark = Get(part.Props, "PartNumber") ?? Path.GetFileNameWithoutExtension(part.Path),
                    Props = part.Props, Count = 1, SourcePath = part.Path, SourceConfig = part.Config,
                    DocMassKg = Mass(part.Doc),
                };
                // A plain part's drawing is looked up from its own file.
                piece.DrawingSources.Add(part.Path);
                foreach (var item in part.Items) piece.AddPart(item, item.Count);
                return piece;
            }

            /// <summary>
            /// The properties come from the referenced configuration. The mark prefers
            /// AssemblyMark, then PartNumber, then the file name.
            /// </summary>
            private MemberBuild Assembly(IModelDoc2 doc, string config, string path)
            {
                var props = SwProperties.OfDocument(doc, config);
                var piece = new MemberBuild
                {
                    Key = path + "|" + config, Kind = "Assembly",
                    Mark = Get(props, "AssemblyMark") ?? Get(props, "PartNumber") ?? Path.GetFileNameWithoutExtension(path),
                    Props = props, Count = 1, SourcePath = path, SourceConfig = config, DocMassKg = Mass(doc),
                };
                piece.DrawingSources.Add(path);
                // All parts below, however deep, belong to this one piece.
                Collect(doc, piece);
                return piece;
            }

            /// <summary>Every part and Toolbox item below an assembly, each instance counted.</summary>
            private void Collect(IModelDoc2 assembly, MemberBuild piece)
            {
                // Only this assembly's own top-level components are listed here; deeper ones come
                // through the recursion below.
                foreach (var c in ((assembly as IAssemblyDoc)?.GetComponents(true) as object[] ?? new object[0]).OfType<IComponent2>())
                {
                    var doc = Open(c);
                    if (doc == null) continue;
                    // A sub-assembly isn't a piece of its own: its contents flow into the same
                    // piece.
                    if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY) { Collect(doc, piece); continue; }
                    var part = Part(doc, c.ReferencedConfiguration, c.GetPathName());
                    // Each hardware instance adds a count of 1 under the fastener's
                    // path|configuration key.
                    if (part.IsHardware) piece.AddFastener(part.Fastener, 1);
                    else if (part.Empty) Model.SkippedEmpty++;
                    else foreach (var item in part.Items) piece.AddPart(item, item.Count);
                }
            }

            private PartDoc Part(IModelDoc2 doc, string config, string path)
            {
                var key = path + "|" + config;
                // A cached part is returned as first read, with the document object from its first
                // placement.
                if (_parts.TryGetValue(key, out var known)) return known;
                var part = _parts[key] = new PartDoc { Doc = doc, Path = path, Config = config, Title = doc.GetTitle(), Props = SwProperties.OfDocument(doc, config) };

                // Any Toolbox type other than "not a Toolbox part" counts as hardware, and
                // hardware is never measured for bodies or items.
                if (doc.Extension.ToolboxPartType != (int)swToolBoxPartType_e.swNotAToolboxPart)
                {
                    part.IsHardware = true;
                    // The name comes from the Description property, else the file name.
                    var name = SwModel.FirstNonEmptyOrNull(Get(part.Props, "Description"), Path.GetFileNameWithoutExtension(path))!;
                    // The checks run in order, so "Anchor nut" is an anchor. "Hex nut M12" is a
                    // nut, but "Locknut" fails the word-bounded \bnut\b and falls to bolt. Number
                    // reads only a leading number, so a Size of "M12" gives no diameter.
                    part.Fastener = new FastenerItem
                    {
                        Key = key, Standard = name,
                        Kind = Regex.IsMatch(name, "anchor", RegexOptions.IgnoreCase) ? "anchor"
                             : Regex.IsMatch(name, @"\bnut\b", RegexOptions.IgnoreCase) ? "nut"
                             : Regex.IsMatch(name, "washer", RegexOptions.IgnoreCase) ? "washer" : "bolt",
                        Finish = Get(part.Props, "Coating"),
                        DiameterMm = Number(SwProperties.Get(part.Props, "Diameter", "Size")),
                        LengthMm = Number(SwProperties.Get(part.Props, "Length", "LENGTH")),
                    };
                    return part;
                }

                // The true flag limits the count to visible solid bodies; a null result counts as
                // 0 bodies.
                var bodies = ((doc as IPartDoc)?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[])?.Length ?? 0;
                // A part with no solid body gets no items and is later counted as empty.
                if (bodies == 0) { part.Empty = true; return part; }

                var cuts = CutListFeatures(doc);
                // One cut-list folder is enough to treat the part as a weldment, with one item per
                // folder.
                part.FromCutList = cuts.Count > 0;
                if (part.FromCutList)
                    foreach (var cut in cuts)
                    {
                        // Each folder gets a fresh case-insensitive dictionary for its own
                        // properties, separate from the part's.
                        var cutProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        SwProperties.Merge(cut.CustomPropertyManager, cutProps);
                        // The count is the folder's body count, or 1 when the feature isn't a body
                        // folder. Passing null skips measuring: cut-list items take weight and
                        // length only from their properties and get no area or box.
                        part.Items.Add(Item(part, cutProps, cut.Name, (cut.GetSpecificFeature2() as BodyFolder)?.GetBodyCount() ?? 1, null));
                    }
                else
                    part.Items.Add(Item(part, part.Props, "", bodies, doc));
                // The cached PartDoc is returned, so later placements reuse these items.
                return part;
            }

            /// <summary>One item: a cut-list folder's bodies, or the part itself, measured where
            /// <paramref name="measured"/> is the part.</summary>
            private Item Item(PartDoc part, Dictionary<string, string> props, string folder, int count, IModelDoc2? measured)
            {
                // Extents, longest first, in millimetres.
                var box = measured == null ? new double[0]
                    : ((measured as IPartDoc)?.GetPartBox(true) as double[] ?? new double[6]) is { Length: 6 } b
                        ? new[] { b[3] - b[0], b[4] - b[1], b[5] - b[2] }.Select(v => Math.Abs(v) * 1000).OrderByDescending(v => v).ToArray()
                        : new double[0];
                // Only the whole-part item is measured; for cut-list items this stays null.
                var mass = measured?.Extension.CreateMassProperty();
                // A cut-list item may use its Description as the profile; a plain part may not.
                var profile = Get(props, "Profile") ?? (folder.Length > 0 ? Get(props, "Description") : null);
                // A plate has a thinnest extent above zero and no more than a quarter of the
                // middle one. A 200×100×10 box passes (40 ≤ 100) and gets the profile "PL10x100"
                // when it has none; a 300×60×20 box fails (80 > 60).
                var plate = box.Length == 3 && box[2] > 0 && box[2] * 4 <= box[1];
                // The folder is "" for a plain part. The grade comes from the item's Material,
                // then the part's, then the SolidWorks material of the configuration. Revision and
                // LotPhase prefer the part's properties. Weight and area are per body: 12 kg over
                // 3 bodies gives 4 kg, and surface area in m² times 1e6 gives mm².
                var item = new Item
                {
                    Key = part.Path + "|" + part.Config + "|" + folder,
                    Mark = Get(props, "PartNumber") ?? (folder.Length > 0 ? folder : Path.GetFileNameWithoutExtension(part.Path)),
                    Description = Get(props, "Description"),
                    Profile = profile ?? (plate ? $"PL{box[2].ToString("0.#", CultureInfo.InvariantCulture)}x{box[1].ToString("0.#", CultureInfo.InvariantCulture)}" : null),
                    Grade = Get(props, "Material") ?? Get(part.Props, "Material")
                            ?? ReleaseContract.Blank((part.Doc as IPartDoc)?.GetMaterialPropertyName2(part.Config, out _)),
                    Finish = SwRelease.FinishOf(props) ?? SwRelease.FinishOf(part.Props),
                    Revision = Get(part.Props, "Revision") ?? Get(props, "Revision"),
                    LotPhase = Get(part.Props, "LotPhase") ?? Get(props, "LotPhase"),
                    MainAssembly = Get(part.Props, "MainAssembly"),
                    Count = Math.Max(1, count),
                    // Measured first: a property can be stale, the model can't.
                    WeightKg = mass != null && mass.Mass > 0 ? mass.Mass / Math.Max(1, count) : Number(Get(props, "Weight")),
                    LengthMm = Number(Get(props, "Length")) ?? (box.Length == 3 ? box[0] : (double?)null),
                    AreaMm2 = mass != null && mass.SurfaceArea > 0 ? mass.SurfaceArea * 1e6 / Math.Max(1, count) : (double?)null,
                };
                // Names such as "FL10", "FB 50x8" or "Plate 10" mark a plate even when the box
                // test fails, for example on a cut-list item with no box.
                item.IsPlate = plate || Regex.IsMatch(item.Profile ?? item.Description ?? "", @"^(PL|FL|FB|Plate)", RegexOptions.IgnoreCase);
                // Thickness and width come from the box only, so a plate known only by its name
                // has neither.
                if (plate)
                {
                    item.ThicknessMm = box[2];
                    item.WidthMm = box[1];
                }
                return item;
            }

            private static double? Mass(IModelDoc2 doc)
            {
                // A mass of zero or less, or no mass property, gives null; the API reports
                // kilograms. A failure is logged and also gives null.
                try { return doc.Extension.CreateMassProperty()?.Mass is double kg && kg > 0 ? kg : (double?)null; }
                catch (Exception ex) { Logger.Warn($"Mass of {SwProperties.SafeTitle(doc)} unreadable: {ex.Message}"); return null; }
            }

            /// <summary>The leading number of a property such as "12.5 kg".</summary>
            private static double? Number(string? text)
            {
                // Only a leading number with a dot decimal is taken, with an optional minus: "12.5
                // kg" gives 12.5, "12,5" gives 12, and "M12" gives null.
                var m = Regex.Match(text ?? "", @"^\s*-?\d+(\.\d+)?");
                return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : (double?)null;
            }
        }
    }
}
