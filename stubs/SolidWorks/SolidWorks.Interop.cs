// STAND-IN for the SolidWorks interop (SolidWorks.Interop.sldworks and .swconst), the host program
// FabConnector's SolidWorks reader talks to. Not SolidWorks: only the members the reader calls, over
// plain data holders. `new SldWorks()` attaches to the running SLDWORKS stand-in program
// (SLDWORKS.c) and opens the document it was started on; with none running it fails as COM does.
//
// A document (.SLDASM or .SLDPRT) is a JSON file; components name their documents relative to it:
//
//   { "type": "assembly" | "part",
//     "active_configuration": "Default",
//     "properties": { "Description": "Stair" },                  the document's own custom properties
//     "configurations": { "Default": { "properties": { … } } },   each configuration's
//     "components": [ { "name": "Tread-1", "file": "Tread.SLDPRT", "configuration": "Default",
//                       "state": "resolved" | "lightweight" | "suppressed", "exclude_from_bom": false } ],
//     "selection": [ "Tread-1" ],                                 components selected (top document)
//     "material": "S275JR", "bodies": 1, "mass": 12.5, "surface_area": 0.52,   a part: kg and m²
//     "box": [ 1.2, 0.25, 0.006 ],                                 its extents in metres
//     "toolbox": true,                                              Toolbox hardware
//     "cut_list": [ { "name": "C200", "bodies": 2, "properties": { "LENGTH": "3200" } } ] }
//
// An assembly's mass is the sum of its resolved components'.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2 }

    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentLightweight = 1, swComponentFullyResolved = 2 }

    public enum swBodyType_e { swSolidBody = 0 }

    public enum swToolBoxPartType_e { swNotAToolboxPart = 0, swToolboxStandardPart = 1 }
}

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The running SolidWorks.</summary>
    public class SldWorks
    {
        readonly string _document;

        public SldWorks()
        {
            foreach (var p in Process.GetProcessesByName("SLDWORKS"))
            {
                try
                {
                    var args = File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0');
                    if (args.Length < 2) continue;
                    _document = Path.Combine(ReadLink($"/proc/{p.Id}/cwd") ?? "", args[1]);
                    return;
                }
                finally { p.Dispose(); }
            }
            // What COM answers when the class's server isn't running and may not be started.
            throw new COMException("Retrieving the COM class factory for component SldWorks failed: the server is not running.", unchecked((int)0x80080005));
        }

        public object ActiveDoc => File.Exists(_document) ? Doc.Open(_document, null) : null;

        /// <summary>
        /// A fixed revision string whatever is running, where SolidWorks reports the revision of
        /// the installed program.
        /// </summary>
        public string RevisionNumber() => "32.1.0";

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var n = readlink(path, buffer, buffer.Length);
            return n > 0 ? Encoding.UTF8.GetString(buffer, 0, n) : null;
        }
    }

    public interface IModelDoc2
    {
        /// <summary>The document type, a swDocumentTypes_e.</summary>
        int GetType();
        string GetTitle();
        string GetPathName();
        ModelDocExtension Extension { get; }
        ConfigurationManager ConfigurationManager { get; }
        SelectionMgr SelectionManager { get; }
        Feature FirstFeature();
    }

    public interface IAssemblyDoc
    {
        object GetComponents(bool toplevelOnly);
    }

    public interface IPartDoc
    {
        object GetBodies2(int bodyType, bool visibleOnly);
        string GetMaterialPropertyName2(string configName, out string database);
        /// <summary>The part's extents, in metres.</summary>
        object GetPartBox(bool rounded);
    }

    /// <summary>An open document: a part or an assembly.</summary>
    internal sealed class Doc : IModelDoc2, IAssemblyDoc, IPartDoc
    {
        internal string Path = "";
        internal JObject Data = new JObject();
        internal string Config = "";
        internal List<string> Selected = new List<string>();

        internal static Doc Open(string path, string config)
        {
            var data = JObject.Parse(File.ReadAllText(path));
            return new Doc
            {
                Path = System.IO.Path.GetFullPath(path), Data = data,
                Config = string.IsNullOrEmpty(config) ? (string)data["active_configuration"] ?? "Default" : config,
                Selected = data["selection"]?.Values<string>().ToList() ?? new List<string>(),
            };
        }

        bool IsAssembly => (string)Data["type"] == "assembly";

        public new int GetType() => (int)(IsAssembly ? swDocumentTypes_e.swDocASSEMBLY : swDocumentTypes_e.swDocPART);
        public string GetTitle() => System.IO.Path.GetFileName(Path);
        public string GetPathName() => Path;
        public ModelDocExtension Extension => new ModelDocExtension(this);
        public ConfigurationManager ConfigurationManager => new ConfigurationManager { ActiveConfiguration = new Configuration { Name = Config } };
        public SelectionMgr SelectionManager => new SelectionMgr(this);

        public Feature FirstFeature()
        {
            // Only cut-list folders read from the JSON make up the chain, where SolidWorks walks
            // the part's whole feature tree from its first feature.
            var cuts = (Data["cut_list"] ?? new JArray()).OfType<JObject>().Select(c => new Feature(c)).ToList();
            for (var i = 0; i + 1 < cuts.Count; i++) cuts[i].Next = cuts[i + 1];
            return cuts.FirstOrDefault();
        }

        internal List<Component2> Components() =>
            (Data["components"] ?? new JArray()).OfType<JObject>().Select(c => new Component2(this, c)).ToList();

        public object GetComponents(bool toplevelOnly) =>
            (toplevelOnly ? Components() : Components().SelectMany(c => new[] { c }.Concat(c.All()))).Cast<object>().ToArray();

        /// <summary>
        /// Both arguments are ignored and the array holds plain objects, one per counted body, not
        /// the body objects SolidWorks returns.
        /// </summary>
        public object GetBodies2(int bodyType, bool visibleOnly) =>
            Enumerable.Range(0, (int?)Data["bodies"] ?? 0).Select(i => new object()).ToArray();

        public string GetMaterialPropertyName2(string configName, out string database)
        {
            // The database name is fixed in this stub, where SolidWorks reports the database the
            // assigned material came from.
            database = "SOLIDWORKS Materials";
            return (string)Data["material"] ?? "";
        }

        /// <summary>
        /// The rounded flag is ignored and the lower corner is always the origin, where SolidWorks
        /// returns the part's real lower and upper corners.
        /// </summary>
        public object GetPartBox(bool rounded)
        {
            var box = Data["box"]?.Values<double>().ToArray() ?? new double[3];
            return new double[] { 0, 0, 0, box[0], box[1], box[2] };
        }

        internal double Mass() => IsAssembly
            ? Components().Where(c => c.State == "resolved").Sum(c => c.Document()?.Mass() ?? 0)
            : (double?)Data["mass"] ?? 0;
    }

    public sealed class ModelDocExtension
    {
        readonly Doc _doc;
        internal ModelDocExtension(Doc doc) => _doc = doc;

        /// <summary>"" for the document's own properties, else a configuration's.</summary>
        public CustomPropertyManager get_CustomPropertyManager(string configName) =>
            new CustomPropertyManager(configName.Length == 0 ? _doc.Data["properties"] as JObject
                : _doc.Data["configurations"]?[configName]?["properties"] as JObject);

        public MassProperty CreateMassProperty() =>
            new MassProperty { Mass = _doc.Mass(), SurfaceArea = (double?)_doc.Data["surface_area"] ?? 0 };

        public int ToolboxPartType => (int)((bool?)_doc.Data["toolbox"] == true
            ? swToolBoxPartType_e.swToolboxStandardPart : swToolBoxPartType_e.swNotAToolboxPart);
    }

    public interface ICustomPropertyManager
    {
        object GetNames();
        bool Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut);
    }

    public sealed class CustomPropertyManager : ICustomPropertyManager
    {
        readonly JObject _properties;
        internal CustomPropertyManager(JObject properties) => _properties = properties ?? new JObject();

        public object GetNames() => _properties.Count == 0 ? null : _properties.Properties().Select(p => p.Name).ToArray();

        public bool Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut)
        {
            // useCached is ignored and the resolved value is the stored text itself, where
            // SolidWorks evaluates linked and equation values into resolvedValOut.
            valOut = resolvedValOut = (string)_properties[fieldName] ?? "";
            return _properties[fieldName] != null;
        }
    }

    public sealed class MassProperty
    {
        /// <summary>Kilograms.</summary>
        public double Mass { get; internal set; }
        /// <summary>Square metres.</summary>
        public double SurfaceArea { get; internal set; }
    }

    public sealed class ConfigurationManager
    {
        public Configuration ActiveConfiguration { get; internal set; }
    }

    public sealed class Configuration
    {
        public string Name { get; internal set; } = "";
    }

    public interface IComponent2
    {
        string Name2 { get; }
        string ReferencedConfiguration { get; }
        bool ExcludeFromBOM { get; }
        string GetPathName();
        bool IsSuppressed();
        /// <summary>A swComponentSuppressionState_e.</summary>
        int GetSuppression();
        /// <summary>The component's document, or null while it is lightweight or suppressed.</summary>
        object GetModelDoc2();
    }

    public sealed class Component2 : IComponent2
    {
        readonly Doc _parent;
        readonly JObject _data;

        internal Component2(Doc parent, JObject data) { _parent = parent; _data = data; }

        internal string State => (string)_data["state"] ?? "resolved";
        internal Doc Document() => State != "resolved" ? null
            : Doc.Open(Path.Combine(Path.GetDirectoryName(_parent.Path) ?? "", (string)_data["file"]), ReferencedConfiguration);
        internal IEnumerable<Component2> All() => Document()?.Components().SelectMany(c => new[] { c }.Concat(c.All())) ?? Enumerable.Empty<Component2>();

        public string Name2 => (string)_data["name"] ?? "";
        public string ReferencedConfiguration => (string)_data["configuration"] ?? "Default";
        public bool ExcludeFromBOM => (bool?)_data["exclude_from_bom"] ?? false;
        public string GetPathName() => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_parent.Path) ?? "", (string)_data["file"]));
        public bool IsSuppressed() => State == "suppressed";

        public int GetSuppression() => (int)(State switch
        {
            "suppressed" => swComponentSuppressionState_e.swComponentSuppressed,
            "lightweight" => swComponentSuppressionState_e.swComponentLightweight,
            _ => swComponentSuppressionState_e.swComponentFullyResolved,
        });

        public object GetModelDoc2() => Document();
    }

    /// <summary>A feature of a part; here the cut-list folders of a weldment.</summary>
    public sealed class Feature
    {
        readonly JObject _data;
        internal Feature Next;
        internal Feature(JObject data) => _data = data;

        public string Name => (string)_data["name"] ?? "";
        /// <summary>
        /// Every feature reports CutListFolder because only cut-list folders are built; SolidWorks
        /// gives each feature its own type name.
        /// </summary>
        public string GetTypeName2() => "CutListFolder";
        public object GetNextFeature() => Next;
        public object GetSpecificFeature2() => new BodyFolder((int?)_data["bodies"] ?? 0);
        public CustomPropertyManager CustomPropertyManager => new CustomPropertyManager(_data["properties"] as JObject);
    }

    public sealed class BodyFolder
    {
        readonly int _bodies;
        internal BodyFolder(int bodies) => _bodies = bodies;
        public int GetBodyCount() => _bodies;
    }

    /// <summary>What is selected in the document's window.</summary>
    public sealed class SelectionMgr
    {
        readonly Doc _doc;
        internal SelectionMgr(Doc doc) => _doc = doc;

        /// <summary>
        /// The mark is ignored and every selected name counts, where SolidWorks can count only the
        /// selections made with a given mark.
        /// </summary>
        public int GetSelectedObjectCount2(int mark) => _doc.Selected.Count;

        public object GetSelectedObjectsComponent4(int index, int mark) =>
            _doc.Components().FirstOrDefault(c => c.Name2 == _doc.Selected.ElementAtOrDefault(index - 1));
    }
}
