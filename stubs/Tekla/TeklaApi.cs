// STAND-IN for the Tekla Open API (Tekla.Structures, .Model, .Model.UI, .Model.Operations and
// .Drawing), the host program FabConnector's Tekla reader talks to. Not Tekla Structures: only the
// members the reader calls, over plain data holders. It is built into <version>/bin/ beside the
// TeklaStructures stand-in program (TeklaStructures.c) and, as the real API does, reads the model
// open in the Tekla started from that folder: the program's working folder is the model folder,
// and <Name>.db1 there is the model file. Drawing PDFs sit in the model's PlotFiles/ folder.
//
// The model file is JSON, lengths in mm and weights in kg:
//
//   { "numbering_up_to_date": true,
//     "phases": [ { "number": 1, "name": "Level 1" } ],
//     "selection": [ 1001 ],                        ids selected in Tekla
//     "objects": [
//       { "id": 1000, "kind": "assembly", "guid": "…" | null, "name": "BEAM", "phase": 1,
//         "parent": null, "main": 1001, "secondaries": [1002], "subassemblies": [1100],
//         "report": { "ASSEMBLY_POS": "B1", "WEIGHT": 120.5, "DRAWING.REVISION_MARK": "A" } },
//       { "id": 1001, "kind": "beam" | "plate", "guid": "…", "assembly": 1000, "profile": "W310*39",
//         "material": "S355", "finish": "PRIMER",
//         "report": { "PART_POS": "b1", "PROFILE_TYPE": "I", "WEIGHT": 117, "LENGTH": 3000, … } },
//       { "id": 2000, "kind": "bolt_array" | "bolt_circle" | "bolt_xy_list", "part": 1001,
//         "bolt": true, "standard": "A325N", "size": 20, "length": 60, "site": true,
//         "nuts": [true, false], "washers": [true, false, false],
//         "x": [75] (spacings, or points for a list), "y": [0], "number": 6 (a circle),
//         "report": { "FINISH": "HDG" } },
//       { "id": 3000, "kind": "weld" | "polygon_weld", "main": 1001, "secondary": 1002,
//         "above": { "type": "WELD_TYPE_FILLET", "size": 6, "length": 0, "pitch": 0 },
//         "below": { … }, "intermittent": "CONTINUOUS", "shop": true, "around": false,
//         "reference_text": "", "report": { "LENGTH": 200 } } ],
//     "drawings": [ { "kind": "assembly" | "part" | "ga", "object": 1000, "name": "B1",
//         "mark": "[B1]", "title1": "Beam B1", "up_to_date": true } ] }

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Tekla.Structures
{
    public sealed class Identifier
    {
        public Identifier(int id) => ID = id;
        public int ID { get; }
        public Guid GUID { get; internal set; }
    }

    /// <summary>The model open in the Tekla Structures started from the folder this API was loaded from.</summary>
    internal sealed class OpenModel
    {
        public string Folder = "", File = "";
        public JObject Data = new JObject();
        public readonly Dictionary<int, JObject> Objects = new Dictionary<int, JObject>();

        public static OpenModel Find()
        {
            var bin = Path.GetDirectoryName(typeof(OpenModel).Assembly.Location);
            foreach (var p in Process.GetProcessesByName("TeklaStructures"))
            {
                try
                {
                    if (Path.GetDirectoryName(p.MainModule.FileName) != bin) continue;
                    var folder = ReadLink($"/proc/{p.Id}/cwd");
                    var file = folder == null ? null : Directory.GetFiles(folder, "*.db1").FirstOrDefault();
                    if (file == null) return null;
                    var model = new OpenModel { Folder = folder, File = file, Data = JObject.Parse(System.IO.File.ReadAllText(file)) };
                    foreach (var o in model.Items("objects")) model.Objects[(int)o["id"]] = o;
                    return model;
                }
                finally { p.Dispose(); }
            }
            return null;
        }

        public IEnumerable<JObject> Items(string name) => Data[name]?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var n = readlink(path, buffer, buffer.Length);
            return n > 0 ? Encoding.UTF8.GetString(buffer, 0, n) : null;
        }
    }
}

namespace Tekla.Structures.Model
{
    public sealed class ModelInfo
    {
        public string ModelName { get; internal set; } = "";
        public string ModelPath { get; internal set; } = "";
    }

    public sealed class Phase
    {
        public int PhaseNumber { get; internal set; }
        public string PhaseName { get; internal set; } = "";
    }

    public sealed class PhaseCollection : IEnumerable
    {
        internal readonly List<Phase> Phases = new List<Phase>();
        public IEnumerator GetEnumerator() => Phases.GetEnumerator();
    }

    public sealed class Model
    {
        OpenModel _open;
        /// <summary>
        /// Once a model is found it is kept for this Model's life, so later changes to the .db1
        /// file go unseen, whereas the Tekla API reads the live model.
        /// </summary>
        OpenModel Open => _open ??= OpenModel.Find() ?? throw new InvalidOperationException("Tekla Structures has no model open.");

        public bool GetConnectionStatus() => (_open ??= OpenModel.Find()) != null;

        public ModelInfo GetInfo() => GetConnectionStatus()
            ? new ModelInfo { ModelName = Path.GetFileName(_open.File), ModelPath = _open.Folder }
            : new ModelInfo();

        public PhaseCollection GetPhases()
        {
            var phases = new PhaseCollection();
            phases.Phases.AddRange(Open.Items("phases").Select(p => new Phase { PhaseNumber = (int)p["number"], PhaseName = (string)p["name"] ?? "" }));
            return phases;
        }

        public ModelObjectSelector GetModelObjectSelector() => new ModelObjectSelector(Open);

        /// <summary>A selected object knows its GUID.</summary>
        public ModelObject SelectModelObject(Identifier id)
        {
            var o = ModelObject.Of(Open, id.ID);
            o?.Select();
            return o;
        }
    }

    public sealed class ModelObjectEnumerator : IEnumerator
    {
        readonly List<ModelObject> _items;
        int _at = -1;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> items) => _items = items.Where(i => i != null).ToList();

        /// <summary>Fetch objects in batches; the stand-in has them all at hand either way.</summary>
        public static bool AutoFetch { get; set; }

        public int GetSize() => _items.Count;
        public bool MoveNext() => ++_at < _items.Count;
        public void Reset() => _at = -1;
        public ModelObject Current => _items[_at];
        object IEnumerator.Current => Current;
    }

    public sealed class ModelObjectSelector
    {
        readonly OpenModel _open;
        internal ModelObjectSelector(OpenModel open) => _open = open;

        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type) =>
            new ModelObjectEnumerator(_open.Objects.Keys.Select(id => ModelObject.Of(_open, id)).Where(o => o.Kind == type));

        public ModelObjectEnumerator GetAllObjectsWithType(Type[] types) =>
            new ModelObjectEnumerator(_open.Objects.Keys.Select(id => ModelObject.Of(_open, id)).Where(o => types.Any(t => t.IsInstanceOfType(o))));
    }

    public abstract class ModelObject
    {
        public enum ModelObjectEnum { ASSEMBLY, BEAM, CONTOURPLATE, BOLT_ARRAY, BOLT_CIRCLE, BOLT_XYLIST, WELD, POLYGON_WELD }

        internal OpenModel Model;
        internal JObject Data;
        internal abstract ModelObjectEnum Kind { get; }

        public Identifier Identifier { get; internal set; }

        /// <summary>An object as the enumerators give it: its GUID is only known once it is selected.</summary>
        internal static ModelObject Of(OpenModel model, int id)
        {
            if (!model.Objects.TryGetValue(id, out var data)) return null;
            ModelObject o = (string)data["kind"] switch
            {
                "assembly" => new Assembly(),
                "beam" => new Beam(),
                "plate" => new ContourPlate(),
                "bolt_array" => new BoltArray(),
                "bolt_circle" => new BoltCircle(),
                "bolt_xy_list" => new BoltXYList(),
                "weld" => new Weld(),
                "polygon_weld" => new PolygonWeld(),
                _ => null,
            };
            if (o == null) return null;
            o.Model = model;
            o.Data = data;
            o.Identifier = new Identifier(id);
            o.Fill();
            return o;
        }

        internal virtual void Fill() { }

        internal T Get<T>(string name, T fallback = default) => Data[name] is JToken t && t.Type != JTokenType.Null ? t.ToObject<T>() : fallback;

        internal ModelObject Object(string name) => Data[name] is JToken t && t.Type == JTokenType.Integer ? Of(Model, (int)t) : null;

        public bool Select()
        {
            // Select here only fills in the GUID and always reports success, where Tekla's Select
            // reads the object back from the model and returns false when it cannot.
            var guid = (string)Data["guid"];
            Identifier.GUID = string.IsNullOrEmpty(guid) ? Guid.Empty : Guid.Parse(guid);
            return true;
        }

        JToken Report(string name) =>
            name == "GUID" ? ((string)Data["guid"] is { Length: > 0 } g ? "ID" + g.ToUpperInvariant() : null) : Data["report"]?[name];

        public bool GetReportProperty(string name, ref string value)
        {
            if (!(Report(name) is JToken t) || t.Type == JTokenType.Null) return false;
            value = (string)t;
            return true;
        }

        public bool GetReportProperty(string name, ref double value)
        {
            if (!(Report(name) is JToken t) || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer)) return false;
            value = (double)t;
            return true;
        }

        /// <summary>
        /// This integer overload is internal in this stub, so outside callers cannot use it, while
        /// the Tekla API makes it public.
        /// </summary>
        internal bool GetReportProperty(string name, ref int value)
        {
            if (!(Report(name) is JToken t) || t.Type != JTokenType.Integer) return false;
            value = (int)t;
            return true;
        }

        /// <summary>Every named property the object has, typed by the list it was asked in.</summary>
        public bool GetAllReportProperties(ArrayList strings, ArrayList doubles, ArrayList integers, ref Hashtable values)
        {
            values ??= new Hashtable();
            foreach (string name in strings) { var s = ""; if (GetReportProperty(name, ref s)) values[name] = s; }
            foreach (string name in doubles) { var d = 0.0; if (GetReportProperty(name, ref d)) values[name] = d; }
            foreach (string name in integers) { var i = 0; if (GetReportProperty(name, ref i)) values[name] = i; }
            return true;
        }
    }

    public sealed class Assembly : ModelObject
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.ASSEMBLY;
        public string Name { get; internal set; } = "";

        internal override void Fill() => Name = Get("name", "");

        public Assembly GetAssembly() => Object("parent") as Assembly;

        public bool GetPhase(out Phase phase)
        {
            var number = Get("phase", 0);
            phase = new Phase
            {
                PhaseNumber = number,
                PhaseName = (string)Model.Items("phases").FirstOrDefault(p => (int)p["number"] == number)?["name"] ?? "",
            };
            return Data["phase"] != null;
        }

        public ModelObject GetMainPart() => Object("main");

        public ArrayList GetSecondaries() => Objects("secondaries");

        public ArrayList GetSubAssemblies() => Objects("subassemblies");

        ArrayList Objects(string name) =>
            new ArrayList((Data[name] ?? new JArray()).Select(id => Of(Model, (int)id)).Where(o => o != null).ToList());
    }

    public sealed class Profile { public string ProfileString { get; internal set; } = ""; }

    public sealed class Material { public string MaterialString { get; internal set; } = ""; }

    public abstract class Part : ModelObject
    {
        public Profile Profile { get; internal set; } = new Profile();
        public Material Material { get; internal set; } = new Material();
        public string Finish { get; internal set; } = "";

        internal override void Fill()
        {
            Profile = new Profile { ProfileString = Get("profile", "") };
            Material = new Material { MaterialString = Get("material", "") };
            Finish = Get("finish", "");
        }

        public Assembly GetAssembly() => Object("assembly") as Assembly;
    }

    public sealed class Beam : Part { internal override ModelObjectEnum Kind => ModelObjectEnum.BEAM; }

    public sealed class ContourPlate : Part { internal override ModelObjectEnum Kind => ModelObjectEnum.CONTOURPLATE; }

    public abstract class BoltGroup : ModelObject
    {
        public enum BoltTypeEnum { BOLT_TYPE_SITE, BOLT_TYPE_WORKSHOP }

        public Part PartToBeBolted { get; internal set; }
        public bool Bolt { get; internal set; }
        public string BoltStandard { get; internal set; } = "";
        public double BoltSize { get; internal set; }
        public double Length { get; internal set; }
        public BoltTypeEnum BoltType { get; internal set; }
        public bool Nut1 { get; internal set; }
        public bool Nut2 { get; internal set; }
        public bool Washer1 { get; internal set; }
        public bool Washer2 { get; internal set; }
        public bool Washer3 { get; internal set; }

        internal override void Fill()
        {
            PartToBeBolted = Object("part") as Part;
            Bolt = Get("bolt", true);
            BoltStandard = Get("standard", "");
            BoltSize = Get("size", 0.0);
            Length = Get("length", 0.0);
            BoltType = Get("site", false) ? BoltTypeEnum.BOLT_TYPE_SITE : BoltTypeEnum.BOLT_TYPE_WORKSHOP;
            var nuts = Get("nuts", new bool[0]);
            var washers = Get("washers", new bool[0]);
            (Nut1, Nut2) = (nuts.ElementAtOrDefault(0), nuts.ElementAtOrDefault(1));
            (Washer1, Washer2, Washer3) = (washers.ElementAtOrDefault(0), washers.ElementAtOrDefault(1), washers.ElementAtOrDefault(2));
            // Tekla reports the count it lays out.
            if (Data["report"] is JObject report && report["NUMBER_OF_BOLTS"] == null) report["NUMBER_OF_BOLTS"] = Count;
        }

        internal abstract int Count { get; }

        protected int Spacings(string axis) => Get(axis, new double[0]).Length;
    }

    public sealed class BoltArray : BoltGroup
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.BOLT_ARRAY;
        public int GetBoltDistXCount() => Spacings("x");
        public int GetBoltDistYCount() => Spacings("y");
        internal override int Count => (GetBoltDistXCount() + 1) * (GetBoltDistYCount() + 1);
    }

    public sealed class BoltCircle : BoltGroup
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.BOLT_CIRCLE;
        public double NumberOfBolts { get; internal set; }
        internal override void Fill() { NumberOfBolts = Get("number", 0.0); base.Fill(); }
        internal override int Count => (int)NumberOfBolts;
    }

    public sealed class BoltXYList : BoltGroup
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.BOLT_XYLIST;
        public int GetBoltDistXCount() => Spacings("x");
        internal override int Count => GetBoltDistXCount();
    }

    public abstract class BaseWeld : ModelObject
    {
        public enum WeldTypeEnum
        {
            WELD_TYPE_NONE, WELD_TYPE_FILLET, WELD_TYPE_BEVEL_GROOVE_SINGLE_BEVEL_BUTT, WELD_TYPE_BEVEL_GROOVE_SINGLE_V_BUTT,
            WELD_TYPE_SQUARE_GROOVE_SQUARE_BUTT,
        }

        public enum WeldIntermittentTypeEnum { CONTINUOUS }

        public ModelObject MainObject { get; internal set; }
        public ModelObject SecondaryObject { get; internal set; }
        public WeldIntermittentTypeEnum IntermittentType { get; internal set; }
        public WeldTypeEnum TypeAbove { get; internal set; }
        public WeldTypeEnum TypeBelow { get; internal set; }
        public double SizeAbove { get; internal set; }
        public double SizeBelow { get; internal set; }
        public double LengthAbove { get; internal set; }
        public double LengthBelow { get; internal set; }
        public double PitchAbove { get; internal set; }
        public double PitchBelow { get; internal set; }
        public bool ShopWeld { get; internal set; }
        public bool AroundWeld { get; internal set; }
        public string ReferenceText { get; internal set; } = "";

        internal override void Fill()
        {
            MainObject = Object("main");
            SecondaryObject = Object("secondary");
            IntermittentType = (WeldIntermittentTypeEnum)Enum.Parse(typeof(WeldIntermittentTypeEnum), Get("intermittent", "CONTINUOUS"));
            (TypeAbove, SizeAbove, LengthAbove, PitchAbove) = Seam("above");
            (TypeBelow, SizeBelow, LengthBelow, PitchBelow) = Seam("below");
            ShopWeld = Get("shop", true);
            AroundWeld = Get("around", false);
            ReferenceText = Get("reference_text", "");
        }

        (WeldTypeEnum, double, double, double) Seam(string side) => Data[side] is JObject s
            ? ((WeldTypeEnum)Enum.Parse(typeof(WeldTypeEnum), (string)s["type"] ?? "WELD_TYPE_NONE"),
               (double?)s["size"] ?? 0, (double?)s["length"] ?? 0, (double?)s["pitch"] ?? 0)
            : (WeldTypeEnum.WELD_TYPE_NONE, 0, 0, 0);
    }

    public sealed class Weld : BaseWeld { internal override ModelObjectEnum Kind => ModelObjectEnum.WELD; }

    public sealed class PolygonWeld : BaseWeld { internal override ModelObjectEnum Kind => ModelObjectEnum.POLYGON_WELD; }
}

namespace Tekla.Structures.Model.UI
{
    /// <summary>What is selected in Tekla's model view.</summary>
    public sealed class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects()
        {
            var open = OpenModel.Find() ?? throw new InvalidOperationException("Tekla Structures has no model open.");
            return new ModelObjectEnumerator((open.Data["selection"] ?? new JArray()).Select(id => ModelObject.Of(open, (int)id)));
        }
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public static bool IsNumberingUpToDateAll() =>
            (bool?)(OpenModel.Find() ?? throw new InvalidOperationException("Tekla Structures has no model open.")).Data["numbering_up_to_date"] ?? true;

        /// <summary>Writes the open model, or only its selected pieces, as an IFC file: an element
        /// assembly per piece with its parts.</summary>
        public static bool ExportIFC(string fileName, bool selectedOnly)
        {
            // Only piece and part marks, GUIDs and profile strings are written, with no project,
            // placement or geometry, unlike an IFC export from Tekla Structures.
            var open = OpenModel.Find();
            if (open == null) return false;
            var objects = open.Objects.Keys.Select(id => ModelObject.Of(open, id)).ToList();
            var pieces = objects.OfType<Assembly>().Where(a => a.GetAssembly() == null).ToList();
            if (selectedOnly)
            {
                var chosen = new HashSet<int>((open.Data["selection"] ?? new JArray()).Select(id => TopOf(ModelObject.Of(open, (int)id))));
                pieces = pieces.Where(p => chosen.Contains(p.Identifier.ID)).ToList();
            }
            var step = new StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');\n" +
                                         "FILE_SCHEMA(('IFC2X3'));\nENDSEC;\nDATA;\n#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n");
            var next = 2;
            foreach (var piece in pieces)
            {
                var mark = "";
                piece.GetReportProperty("ASSEMBLY_POS", ref mark);
                piece.Select();
                var assembly = next++;
                step.Append($"#{assembly}=IFCELEMENTASSEMBLY('{IfcGuid(piece.Identifier.GUID)}',#1,'{mark}',$,$,$,$,$,.FACTORY.,.NOTDEFINED.);\n");
                var parts = objects.OfType<Part>().Where(p => TopOf(p) == piece.Identifier.ID).ToList();
                var ids = new List<int>();
                foreach (var part in parts)
                {
                    var pos = "";
                    part.GetReportProperty("PART_POS", ref pos);
                    part.Select();
                    ids.Add(next);
                    step.Append($"#{next++}={(part is ContourPlate ? "IFCPLATE" : "IFCBEAM")}('{IfcGuid(part.Identifier.GUID)}',#1,'{pos}',$,'{part.Profile.ProfileString}',$,$,$);\n");
                }
                if (ids.Count > 0)
                    step.Append($"#{next++}=IFCRELAGGREGATES('{IfcGuid(Guid.NewGuid())}',#1,$,$,#{assembly},({string.Join(",", ids.Select(i => "#" + i))}));\n");
            }
            step.Append("ENDSEC;\nEND-ISO-10303-21;\n");
            File.WriteAllText(fileName, step.ToString());
            return true;
        }

        static int TopOf(ModelObject o)
        {
            var a = o is Part p ? p.GetAssembly() : o as Assembly;
            while (a?.GetAssembly() is Assembly parent) a = parent;
            return a?.Identifier.ID ?? 0;
        }

        // IFC's 22-character form of a GUID.
        static string IfcGuid(Guid g)
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
            var n = new System.Numerics.BigInteger(g.ToByteArray().Concat(new byte[] { 0 }).ToArray());
            var s = new char[22];
            for (var i = 21; i >= 0; i--) { s[i] = chars[(int)(n % 64)]; n /= 64; }
            return new string(s);
        }
    }
}

namespace Tekla.Structures.Drawing
{
    using Tekla.Structures.Model;

    public enum DrawingUpToDateStatus { DrawingIsUpToDate, PartsWereModified }

    public abstract class Drawing
    {
        public string Name { get; internal set; } = "";
        public string Mark { get; internal set; } = "";
        public string Title1 { get; internal set; } = "";
        public DrawingUpToDateStatus UpToDateStatus { get; internal set; }
    }

    public sealed class AssemblyDrawing : Drawing { public Identifier AssemblyIdentifier { get; internal set; } }

    public sealed class SinglePartDrawing : Drawing { public Identifier PartIdentifier { get; internal set; } }

    public sealed class GADrawing : Drawing { }

    public sealed class DrawingEnumerator : IEnumerator
    {
        readonly List<Drawing> _items;
        int _at = -1;
        internal DrawingEnumerator(List<Drawing> items) => _items = items;
        public int GetSize() => _items.Count;
        public bool MoveNext() => ++_at < _items.Count;
        public void Reset() => _at = -1;
        public Drawing Current => _items[_at];
        object IEnumerator.Current => Current;
    }

    /// <summary>The drawings of the open model.</summary>
    public sealed class DrawingHandler
    {
        public DrawingEnumerator GetDrawings()
        {
            var open = OpenModel.Find() ?? throw new InvalidOperationException("Tekla Structures has no model open.");
            return new DrawingEnumerator(open.Items("drawings").Select(d =>
            {
                var id = new Identifier((int?)d["object"] ?? 0);
                Drawing drawing = (string)d["kind"] switch
                {
                    "assembly" => new AssemblyDrawing { AssemblyIdentifier = id },
                    "part" => new SinglePartDrawing { PartIdentifier = id },
                    _ => new GADrawing(),
                };
                drawing.Name = (string)d["name"] ?? "";
                drawing.Mark = (string)d["mark"] ?? "";
                drawing.Title1 = (string)d["title1"] ?? "";
                drawing.UpToDateStatus = (bool?)d["up_to_date"] == false ? DrawingUpToDateStatus.PartsWereModified : DrawingUpToDateStatus.DrawingIsUpToDate;
                return drawing;
            }).ToList());
        }
    }
}
