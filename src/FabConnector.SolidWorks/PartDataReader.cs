/*
 * Plain data holders for what a SolidWorks model read produces. Item describes one part or plate,
 * and FastenerItem one hardware record. PartDoc gathers a document's properties and items.
 * MemberBuild merges items and fasteners into one deliverable row, and ModelRead holds the rows
 * with skip counters and warnings. The signatures reduce content to lower-cased text and rounded
 * numbers, so rows with equal parts give equal strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace FabConnector.SolidWorks
{
    /// <summary>One leaf (or plate) part with quantity.</summary>
    internal sealed class Item
    {
        public string Key = "";
        public string Mark = "";
        public string Description;
        public string Profile;
        public string Grade;
        public string Finish;
        public string Revision;
        public string LotPhase;
        public string MainAssembly;
        /// <summary>
        /// Quantity starts at 1, so an item counts as a single piece unless a count is set.
        /// </summary>
        public int Count = 1;
        public double? WeightKg;
        public double? LengthMm;
        public double? WidthMm;
        public double? ThicknessMm;
        public double? AreaMm2;
        public bool IsPlate;

        /// <summary>Profile-level signature from mark, profile, grade, rounded weight and length.</summary>
        public string Signature => string.Join("|",
            Mark.ToLowerInvariant(), (Profile ?? "").ToLowerInvariant(), (Grade ?? "").ToLowerInvariant(),
            R(WeightKg, 0.1), R(LengthMm, 1));

        /// <summary>
        /// The value is divided by step and rounded to a whole number. For example, 12.34 kg with
        /// step 0.1 gives 123.4 and then "123". Math.Round's default sends midpoints to the even
        /// neighbour, so 122.5 becomes "122". A null value gives an empty segment.
        /// </summary>
        private static string R(double? v, double step)
            => v.HasValue ? Math.Round(v.Value / step).ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>A fastener hardware record.</summary>
    internal sealed class FastenerItem
    {
        public string Standard;
        public string Kind = "bolt";
        public string Finish;
        public double? DiameterMm;
        public double? LengthMm;
        public string Key = "";
    }

    /// <summary>An opened (or already-open) SolidWorks document handed in for reading.</summary>
    internal sealed class PartDoc
    {
        public IModelDoc2 Doc;
        public string Path = "";
        public string Config = "";
        public bool FromCutList;
        public string Title = "";
        /// <summary>The document's own custom properties.</summary>
        public Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<Item> Items = new List<Item>();
        public bool IsHardware;
        public FastenerItem Fastener;
        public bool Empty;
        /// <summary>Sum of body counts = pieces this document contributes to its parent.</summary>
        public int TotalBodies => Items.Sum(i => i.Count);
    }

    /// <summary>One deliverable row.</summary>
    internal sealed class MemberBuild
    {
        public string Key = "";
        public string Kind = "";
        public string Mark = "";
        public Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>item key → (item, qty).</summary>
        public Dictionary<string, (Item Item, int Qty)> Parts = new Dictionary<string, (Item, int)>();
        /// <summary>fastener key → (item, qty).</summary>
        public Dictionary<string, (FastenerItem Item, int Qty)> Fasteners = new Dictionary<string, (FastenerItem, int)>();
        public int Count;
        public string SourcePath = "";
        public string SourceConfig = "";
        public List<string> DrawingSources = new List<string>();
        /// <summary>Tag → instances, parallel to <see cref="DrawingSources"/>.</summary>
        public Dictionary<string, int> TagDocInstances = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Mass of the document, in kilograms.</summary>
        public double? DocMassKg;
        /// <summary>
        /// Parts are sorted ordinally by item signature, so the order in which AddPart was called
        /// does not change the result. Two keys whose items share a signature give two "*qty"
        /// segments rather than one merged count.
        /// </summary>
        public string Signature => string.Join(";", Parts.Values.OrderBy(p => p.Item.Signature, StringComparer.Ordinal)
                                                       .Select(p => p.Item.Signature + "*" + p.Qty));

        public void AddPart(Item item, int qty)
        {
            // A zero or negative quantity is dropped without creating an entry.
            if (qty <= 0) return;
            // A repeated key keeps the first Item object stored and only sums quantities. For
            // example, key A with qty 2 and then key A with qty 3 leaves the first item with qty
            // 5.
            Parts[item.Key] = Parts.TryGetValue(item.Key, out var cur)
                ? (cur.Item, cur.Qty + qty) : (item, qty);
        }

        public void AddFastener(FastenerItem f, int qty)
        {
            if (qty <= 0) return;
            // This works the same as AddPart. The first FastenerItem seen for a key is kept, and
            // later quantities add to it.
            Fasteners[f.Key] = Fasteners.TryGetValue(f.Key, out var cur)
                ? (cur.Item, cur.Qty + qty) : (f, qty);
        }
    }

    /// <summary>Everything read from the model.</summary>
    internal sealed class ModelRead
    {
        public List<MemberBuild> Members = new List<MemberBuild>();
        public List<string> Lightweight = new List<string>();
        public int SkippedLooseHardware;
        public int SkippedEmpty;
        public int SkippedExcluded;
        public int ComponentsSeen;
        public List<string> Warnings = new List<string>();
    }
}
