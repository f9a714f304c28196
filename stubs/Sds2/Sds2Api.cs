// STAND-IN for SDS2's .NET API (the DesignData.SDS2.* namespaces), the host program FabConnector's
// SDS2 reader links against. Not SDS2: only the members the reader calls, over plain data holders,
// so the reader's own code can run where SDS2 isn't installed.
//
// - An install is a bin folder holding DesignData.SDS2.dll; Linker checks and links one
//   (stubs/Sds2/setup.sh makes one and registers it where Sds2Link looks).
// - The licence stays in force: LicensingInitialization.Checkout() always refuses, and
//   IFC2x3.Export refuses with NotLicensedException (the ModelLink licence).
// - Jobs are files in the data directory, jobs/<Job>.job.json (the default data directory is the
//   install's "data" folder beside bin). A job is open in SDS2 while jobs/<Job>.uselock is held.
//   The file, in SDS2's units (inches, pounds):
//
//   { "repository": "Main", "sequences": ["1", "2"],
//     "members": [ { "number": 101, "piecemark": "B1", "description": "Beam", "type": "Beam",
//         "category": "Beams", "shape": "W12x26", "grade": "A992", "finish": "None", "sequence": "1",
//         "guid": "…", "approval": "Approved", "held": false, "existing": false, "revision": "Rev 1",
//         "submitted_for_approval": "2026-10-01", "received_for_approval": null,
//         "model_complete": null, "fabrication_complete": null, "type_description": "Beam",
//         "materials": [ { "class": "RolledSection" | "Plate", "piecemark": "b1", "description": "W12x26",
//             "grade": "A992", "main": true, "weight": 312.0, "finish": "None", "revision_date": null,
//             "order_length": 144, "part_length": 143.5, "width": 5, "thickness": 0.375 } ],
//         "bolts": [ { "type": "A325N", "diameter": 0.75, "length": 2.25, "grip": 1.0, "field": true,
//             "tension_control": false, "system": false, "finish": "Black", "nuts": ["Heavy hex"],
//             "washers_under_head": [], "washers_under_nut": [ { "type": "F436", "quantity": 1 } ] } ] } ],
//     "drawings": [ { "table": "Detail", "sheet": "B1", "member": 101, "member_type": "Beam",
//         "description": "Beam B1", "revision": "1", "quantity": 2, "material": "",
//         "approval_status": "Approved", "last_plotted": "2026-10-02" } ] }

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DesignData.SDS2
{
    /// <summary>Checks an install's bin folder and links the API to it.</summary>
    public static class Linker
    {
        const string ApiFile = "DesignData.SDS2.dll";

        internal static string BinDirectory { get; private set; } = "";

        public static bool IsValidInstallation(string binDir) =>
            !string.IsNullOrWhiteSpace(binDir) && File.Exists(Path.Combine(binDir, ApiFile));

        public static bool Link(string binDir)
        {
            if (!IsValidInstallation(binDir)) return false;
            BinDirectory = binDir;
            return true;
        }
    }
}

namespace DesignData.SDS2.WinForms
{
    /// <summary>The SDS2 API licence. The stand-in has none to give.</summary>
    public static class LicensingInitialization
    {
        public static bool Checkout() => false;
    }
}

namespace DesignData.SDS2.Exceptions
{
    public class NotLicensedException : Exception
    {
        public NotLicensedException(string message) : base(message) { }
    }

    public class IFCException : Exception { }
}

namespace DesignData.SDS2.Database
{
    public static class Version
    {
        public static System.Version ProgramVersion { get; } = new System.Version(2025, 1);
    }

    public static class DataDirectory
    {
        internal static string Current { get; private set; } = "";

        /// <summary>The data folder of the linked install.</summary>
        public static string Default => Linker.BinDirectory.Length == 0 ? ""
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Linker.BinDirectory).TrimEnd('/', '\\')) ?? "", "data");

        public static bool Open(string directory)
        {
            if (!Directory.Exists(directory)) return false;
            Current = directory;
            return true;
        }
    }

    public sealed class Identifier
    {
        internal Identifier(string name, string path) { Name = name; Path = path; }
        public string Name { get; }
        internal string Path { get; }
    }

    public sealed class Repository
    {
        public string Name { get; private set; } = "";
        public List<Identifier> JobIdentifiers { get; } = new List<Identifier>();

        public static IEnumerable<Repository> GetAllRepositories()
        {
            var jobs = Path.Combine(DataDirectory.Current, "jobs");
            if (DataDirectory.Current.Length == 0 || !Directory.Exists(jobs)) return Enumerable.Empty<Repository>();
            var byName = new Dictionary<string, Repository>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(jobs, "*.job.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                var name = (string)JObject.Parse(File.ReadAllText(file))["repository"] ?? "";
                if (!byName.TryGetValue(name, out var repository))
                    byName[name] = repository = new Repository { Name = name };
                repository.JobIdentifiers.Add(new Identifier(Path.GetFileName(file).Replace(".job.json", ""), file));
            }
            return byName.Values;
        }
    }

    public sealed class Job : IDisposable
    {
        readonly Identifier _id;
        internal JObject Data { get; private set; }

        Job(Identifier id) => _id = id;

        public static Job FindJob(Identifier id) => new Job(id);

        public bool Open()
        {
            try { Data = JObject.Parse(File.ReadAllText(_id.Path)); return true; }
            catch (Exception) { return false; }
        }

        public MemberHandleList Members
        {
            get
            {
                var list = new MemberHandleList();
                list.AddRange(Items("members").Select(m => new MemberHandle(m)));
                return list;
            }
        }

        public DrawingHandleList GetDrawingHandles(TableWithDrawings table)
        {
            var list = new DrawingHandleList();
            list.AddRange(Items("drawings").Where(d => string.Equals((string)d["table"], table.ToString(), StringComparison.OrdinalIgnoreCase))
                .Select(d => new DrawingHandle(d)));
            return list;
        }

        internal IEnumerable<JObject> Items(string name) =>
            (Data ?? throw new InvalidOperationException("The job isn't open."))[name]?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

        public void Dispose() => Data = null;
    }

    /// <summary>Reads go through the job of the transaction they run in.</summary>
    public sealed class ReadOnlyTransaction : IDisposable
    {
        [ThreadStatic] internal static Job Current;

        public ReadOnlyTransaction(Job job, bool wait)
        {
            if (job.Data == null) throw new InvalidOperationException("The job isn't open.");
            Current = job;
        }

        public void Dispose() => Current = null;
    }

    public sealed class MemberHandle
    {
        internal MemberHandle(JObject data) => Data = data;
        internal JObject Data { get; }
    }

    public sealed class MemberHandleList : List<MemberHandle> { }

    public sealed class DrawingHandle
    {
        internal DrawingHandle(JObject data) => Data = data;
        internal JObject Data { get; }
    }

    public sealed class DrawingHandleList : List<DrawingHandle> { }

    public enum TableWithDrawings { Detail, ErectionSheet, DetailSheet, GatherSheet, Submaterial, ErectionView }

    public enum ModelViewDefinition { CoordinationView2 }

    public sealed class IFCOptions
    {
        public IFCOptions(ModelViewDefinition view) { }
        public bool ExportHoles { get; set; }
        public bool ExportBolts { get; set; }
        public bool ExportWelds { get; set; }
        public bool ExportCustomProperties { get; set; }
    }

    /// <summary>The IFC export is SDS2's ModelLink, a licence of its own.</summary>
    public static class IFC2x3
    {
        public static byte[] Export(MemberHandleList members, IFCOptions options) =>
            throw new Exceptions.NotLicensedException("ModelLink is not licensed on this seat.");
    }
}

namespace DesignData.SDS2.Setup
{
    /// <summary>The job's setup: its sequences.</summary>
    public sealed class Job
    {
        public List<Sequence> Sequences { get; } = new List<Sequence>();

        public static Job Get()
        {
            var job = Database.ReadOnlyTransaction.Current ?? throw new InvalidOperationException("No job is being read.");
            var setup = new Job();
            setup.Sequences.AddRange((job.Data["sequences"] ?? new JArray()).Select(s => new Sequence { Name = (string)s }));
            return setup;
        }
    }

    public sealed class Sequence
    {
        public string Name { get; internal set; } = "";
    }
}

namespace DesignData.SDS2.Model
{
    using Database;

    /// <summary>A named setup item: a member type, a category, a grade, a sequence, a finish kind.</summary>
    public sealed class Named
    {
        public string Name { get; internal set; } = "";
        public override string ToString() => Name;
        internal static Named Of(JToken value) => value == null || value.Type == JTokenType.Null ? null : new Named { Name = (string)value };
    }

    public sealed class Shape { public string SectionSize { get; internal set; } = ""; }

    public sealed class SurfaceFinish { public string DisplayName { get; internal set; } = ""; }

    public sealed class Revision { public string ShortDescription { get; internal set; } = ""; }

    public sealed class BoltType { public string Description { get; internal set; } = ""; }

    internal static class Read
    {
        public static DateTime? Date(JToken value) => value == null || value.Type == JTokenType.Null ? (DateTime?)null : (DateTime)value;
        public static T Of<T>(JToken value, Func<string, T> make) where T : class =>
            value == null || value.Type == JTokenType.Null ? null : make((string)value);
    }

    /// <summary>The cheap summary of a member.</summary>
    public sealed class MemberBrief : IDisposable
    {
        public int Number { get; private set; }
        public string Piecemark { get; private set; }
        public string MemberDescription { get; private set; }
        public Named MemberType { get; private set; }
        public Named Category { get; private set; }
        public Shape Shape { get; private set; }
        public Named Grade { get; private set; }
        public SurfaceFinish SurfaceFinish { get; private set; }
        public Named Sequence { get; private set; }
        public Guid? Guid { get; private set; }
        public Named Approval { get; private set; }
        public bool IsHeld { get; private set; }
        public bool IsExisting { get; private set; }
        public Revision Revision { get; private set; }
        public DateTime? SubmittedForApproval { get; private set; }
        public DateTime? ReceivedForApproval { get; private set; }
        public DateTime? ModelCompleteDate { get; private set; }
        public DateTime? FabricationCompleteDate { get; private set; }

        public static MemberBrief Get(MemberHandle handle)
        {
            var d = handle.Data;
            return new MemberBrief
            {
                Number = (int)d["number"],
                Piecemark = (string)d["piecemark"],
                MemberDescription = (string)d["description"],
                MemberType = Named.Of(d["type"]),
                Category = Named.Of(d["category"]),
                Shape = Read.Of(d["shape"], s => new Shape { SectionSize = s }),
                Grade = Named.Of(d["grade"]),
                SurfaceFinish = Read.Of(d["finish"], s => new SurfaceFinish { DisplayName = s }),
                Sequence = Named.Of(d["sequence"]),
                Guid = d["guid"] is JToken g && g.Type != JTokenType.Null ? System.Guid.Parse((string)g) : (Guid?)null,
                Approval = Named.Of(d["approval"]) ?? new Named(),
                IsHeld = (bool?)d["held"] ?? false,
                IsExisting = (bool?)d["existing"] ?? false,
                Revision = Read.Of(d["revision"], s => new Revision { ShortDescription = s }),
                SubmittedForApproval = Read.Date(d["submitted_for_approval"]),
                ReceivedForApproval = Read.Date(d["received_for_approval"]),
                ModelCompleteDate = Read.Date(d["model_complete"]),
                FabricationCompleteDate = Read.Date(d["fabrication_complete"]),
            };
        }

        public void Dispose() { }
    }

    /// <summary>The whole member, with its materials and bolts.</summary>
    public sealed class Member
    {
        JObject _data;

        public string MemberTypeDescription => (string)_data["type_description"];

        public static Member Get(MemberHandle handle) => new Member { _data = handle.Data };

        public MaterialList GetMaterial()
        {
            var list = new MaterialList();
            foreach (JObject m in _data["materials"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                list.Add(Material.From(m));
            return list;
        }

        public BoltList GetBolts()
        {
            var list = new BoltList();
            list.AddRange((_data["bolts"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>()).Select(Bolt.From));
            return list;
        }
    }

    public sealed class MaterialList : List<Material> { }

    /// <summary>One piece of material; its kind is its class, and each kind has its own dimensions.</summary>
    public abstract class Material
    {
        public string Piecemark { get; private set; }
        public string Description { get; private set; }
        public Named Grade { get; private set; }
        public bool IsMain { get; private set; }
        public double Weight { get; private set; }
        public SurfaceFinish SurfaceFinish { get; private set; }
        public DateTime? RevisionDate { get; private set; }

        internal static Material From(JObject d)
        {
            Material m = (string)d["class"] switch
            {
                "Plate" => new Plate { OrderLength = (double?)d["order_length"] ?? 0, Width = (double?)d["width"] ?? 0, Thickness = (double?)d["thickness"] ?? 0 },
                _ => new RolledSection { OrderLength = (double?)d["order_length"] ?? 0, PartLength = (double?)d["part_length"] ?? 0 },
            };
            m.Piecemark = (string)d["piecemark"];
            m.Description = (string)d["description"];
            m.Grade = Named.Of(d["grade"]);
            m.IsMain = (bool?)d["main"] ?? false;
            m.Weight = (double?)d["weight"] ?? 0;
            m.SurfaceFinish = Read.Of(d["finish"], s => new SurfaceFinish { DisplayName = s });
            m.RevisionDate = Read.Date(d["revision_date"]);
            return m;
        }
    }

    public sealed class RolledSection : Material
    {
        public double OrderLength { get; internal set; }
        public double PartLength { get; internal set; }
    }

    public sealed class Plate : Material
    {
        public double OrderLength { get; internal set; }
        public double Width { get; internal set; }
        public double Thickness { get; internal set; }
    }

    public sealed class BoltList : List<Bolt> { }

    public sealed class Bolt
    {
        public BoltType BoltType { get; private set; }
        public double Diameter { get; private set; }
        public double Length { get; private set; }
        public double GripLength { get; private set; }
        public bool IsFieldBolt { get; private set; }
        public bool IsTensionControl { get; private set; }
        public bool IsSystemGenerated { get; private set; }
        public Named Finish { get; private set; }
        public NutList Nuts { get; } = new NutList();
        public WasherList WashersUnderHead { get; } = new WasherList();
        public WasherList WashersUnderNut { get; } = new WasherList();

        internal static Bolt From(JObject d)
        {
            var b = new Bolt
            {
                BoltType = Read.Of(d["type"], s => new BoltType { Description = s }),
                Diameter = (double?)d["diameter"] ?? 0,
                Length = (double?)d["length"] ?? 0,
                GripLength = (double?)d["grip"] ?? 0,
                IsFieldBolt = (bool?)d["field"] ?? false,
                IsTensionControl = (bool?)d["tension_control"] ?? false,
                IsSystemGenerated = (bool?)d["system"] ?? false,
                Finish = Named.Of(d["finish"]) ?? new Named(),
            };
            b.Nuts.AddRange((d["nuts"] ?? new JArray()).Select(n => new Nut { NutType = Named.Of(n) }));
            b.WashersUnderHead.AddRange(Washers(d["washers_under_head"]));
            b.WashersUnderNut.AddRange(Washers(d["washers_under_nut"]));
            return b;
        }

        static IEnumerable<Washer> Washers(JToken list) =>
            (list ?? new JArray()).OfType<JObject>().Select(w => new Washer { WasherType = Named.Of(w["type"]), Quantity = (int?)w["quantity"] ?? 1 });
    }

    public sealed class NutList : List<Nut> { }

    public sealed class Nut { public Named NutType { get; internal set; } }

    public sealed class WasherList : List<Washer> { }

    public sealed class Washer
    {
        public Named WasherType { get; internal set; }
        public int Quantity { get; internal set; }
    }
}

namespace DesignData.SDS2.Detail
{
    using Database;
    using Model;

    public sealed class Drawing
    {
        public DrawingStatus Status { get; private set; }

        public static Drawing Get(DrawingHandle handle)
        {
            var d = handle.Data;
            return new Drawing
            {
                Status = new DrawingStatus
                {
                    MemberNumber = (uint?)d["member"] ?? 0,
                    Sheet = (string)d["sheet"],
                    MemberType = Named.Of(d["member_type"]) ?? new Named(),
                    Description = (string)d["description"],
                    SheetRevision = Named.Of(d["revision"]),
                    Quantity = (uint?)d["quantity"] ?? 0,
                    Material = (string)d["material"],
                    ApprovalStatus = Named.Of(d["approval_status"]) ?? new Named(),
                    SentForApprovalDate = Read.Date(d["sent_for_approval"]),
                    ReceivedForApprovalDate = Read.Date(d["received_for_approval"]),
                    DetailCompleteDate = Read.Date(d["detail_complete"]),
                    DetailFrozenDate = Read.Date(d["detail_frozen"]),
                    FabricatedDate = Read.Date(d["fabricated"]),
                    InShopDate = Read.Date(d["in_shop"]),
                    ActualShipDate = Read.Date(d["shipped"]),
                    ErectedDate = Read.Date(d["erected"]),
                    LastPlottedDate = Read.Date(d["last_plotted"]),
                },
            };
        }
    }

    /// <summary>A drawing's persisted status record.</summary>
    public sealed class DrawingStatus
    {
        public uint MemberNumber { get; internal set; }
        public string Sheet { get; internal set; }
        public Named MemberType { get; internal set; }
        public string Description { get; internal set; }
        public Named SheetRevision { get; internal set; }
        public uint Quantity { get; internal set; }
        public string Material { get; internal set; }
        public Named ApprovalStatus { get; internal set; }
        public DateTime? SentForApprovalDate { get; internal set; }
        public DateTime? ReceivedForApprovalDate { get; internal set; }
        public DateTime? DetailCompleteDate { get; internal set; }
        public DateTime? DetailFrozenDate { get; internal set; }
        public DateTime? FabricatedDate { get; internal set; }
        public DateTime? InShopDate { get; internal set; }
        public DateTime? ActualShipDate { get; internal set; }
        public DateTime? ErectedDate { get; internal set; }
        public DateTime? LastPlottedDate { get; internal set; }
    }
}
