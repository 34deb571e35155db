// Stand-in for Revit's API (Autodesk.Revit.DB.RevitLinkInstance, RevitLinkType, ImportInstance, CADLinkType, ExternalFileUtils,
// model paths): Revit is a host program and is not rebuilt here. A link instance carries the linked model (a Document) and where
// it is placed; a link type keeps the file it loads, and loading reads that file as a stand-in model (Document.Load); an
// imported CAD drawing carries the curves Revit would give as its geometry.
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CADLinkType : ElementType
    {
        public CADLinkType() { }
        /// <summary>Stand-in: the file the drawing was linked from, or null when it was imported.</summary>
        public string LinkPath { get; set; }
    }

    public class ImportInstance : Element
    {
        public ImportInstance() { }
        public bool IsLinked => (Document?.GetElement(GetTypeId()) as CADLinkType)?.LinkPath != null;
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => Transform;
    }

    public enum LinkLoadResultType { LinkLoaded = 0, LinkNotFound = 1, LinkNotLoaded = 2, LinkOpenedInOtherSession = 3, SameModelAsHost = 4, LinkCannotBeLoaded = 5 }

    public enum ImportPlacement { Origin = 0, Centered = 1, Shared = 2, Site = 3, ByBasePoint = 4 }

    public enum ImportUnit { Default = 0, Foot = 1, Inch = 2, Meter = 3, Decimeter = 4, Centimeter = 5, Millimeter = 6 }

    public class DWGImportOptions
    {
        public DWGImportOptions() { }
        public ImportUnit Unit { get; set; }
        public ImportPlacement Placement { get; set; }
        public bool ThisViewOnly { get; set; }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path ?? ""; }
        internal string Path { get; }
        public bool ServerPath { get; internal set; }
        public bool CloudPath { get; internal set; }
        public bool Empty => Path.Length == 0;
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new FilePath(path);
    }

    public class ExternalFileReference
    {
        private readonly ModelPath _path;
        internal ExternalFileReference(ModelPath path) { _path = path; }
        public ModelPath GetAbsolutePath() => _path;
        public ModelPath GetPath() => _path;
    }

    public static class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document document, ElementId elementId) =>
            (document.GetElement(elementId) as CADLinkType)?.LinkPath != null
            || (document.GetElement(elementId) as RevitLinkType)?.LinkPath != null;

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            document.GetElement(elementId) is RevitLinkType t && t.LinkPath != null ? new ExternalFileReference(t.LinkPath)
            : (document.GetElement(elementId) as CADLinkType)?.LinkPath is string p ? new ExternalFileReference(new FilePath(p))
            : throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an external file reference.");
    }

    public class WorksetConfiguration { }

    public class RevitLinkOptions
    {
        public RevitLinkOptions(bool relative) { IsRelative = relative; }
        public bool IsRelative { get; }
    }

    public class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result, ElementId id) { LoadResult = result; ElementId = id; }
        public LinkLoadResultType LoadResult { get; }
        public ElementId ElementId { get; }
        public static bool IsCodeSuccess(LinkLoadResultType type) => type == LinkLoadResultType.LinkLoaded;
    }

    public interface ISaveSharedCoordinatesCallback { }

    public class RevitLinkType : ElementType
    {
        public RevitLinkType() { }
        public bool IsNestedLink => false;

        /// <summary>Stand-in: the file the link loads, and the model read from it (null when not loaded).</summary>
        public ModelPath LinkPath { get; set; }
        public Document LinkDocument { get; set; }

        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.LinkDocument != null;

        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            var t = new RevitLinkType { Name = System.IO.Path.GetFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(path)), LinkPath = path };
            document.AddElement(t);
            return new LinkLoadResult(t.Load(), t.Id);
        }

        public LinkLoadResult Reload() => new LinkLoadResult(Load(), Id);

        /// <summary>Stand-in: drops the linked model from the type and its instances; the link stays in the model.</summary>
        public void Unload(ISaveSharedCoordinatesCallback callback)
        {
            LinkDocument = null;
            foreach (RevitLinkInstance i in Document.Elements.OfType<RevitLinkInstance>().Where(i => i.GetTypeId() == Id))
                i.LinkDocument = null;
            Touch(false);
        }

        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            LinkPath = path;
            Touch(false);
            return new LinkLoadResult(Load(), Id);
        }

        /// <summary>Reads the file as a stand-in model and hands it to every instance of this type.</summary>
        private LinkLoadResultType Load()
        {
            string file = ModelPathUtils.ConvertModelPathToUserVisiblePath(LinkPath);
            if (!File.Exists(file)) { LinkDocument = null; return LinkLoadResultType.LinkNotFound; }
            try { LinkDocument = Document.Load(file); }
            catch { LinkDocument = null; return LinkLoadResultType.LinkCannotBeLoaded; }
            LinkDocument.IsLinked = true;
            foreach (RevitLinkInstance i in Document.Elements.OfType<RevitLinkInstance>().Where(i => i.GetTypeId() == Id))
                i.LinkDocument = LinkDocument;
            return LinkLoadResultType.LinkLoaded;
        }
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance() { }

        /// <summary>Stand-in: the linked model, or null when it is not loaded.</summary>
        public Document LinkDocument { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;

        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => Transform;
        public Transform GetTransform() => Transform;

        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement)
        {
            var type = document.GetElement(revitLinkTypeId) as RevitLinkType;
            var i = new RevitLinkInstance { Name = type?.Name ?? "", LinkDocument = type?.LinkDocument };
            i.InitTypeId(revitLinkTypeId);
            return document.AddElement(i);
        }
    }

    public partial class Document
    {
        /// <summary>Stand-in: the central model of a workshared document, as a file path ("" when none).</summary>
        public string CentralModelPath { get; set; } = "";
        public ModelPath GetWorksharingCentralModelPath() =>
            IsWorkshared && !string.IsNullOrEmpty(CentralModelPath) ? new FilePath(CentralModelPath) : null;

        /// <summary>Imports a CAD file: a type named by the file and an instance of it (the drawing's curves are Revit's to read).</summary>
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            if (!File.Exists(file)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file does not exist.");
            var type = AddElement(new CADLinkType { Name = Path.GetFileName(file) });
            var inst = AddElement(new ImportInstance());
            inst.InitTypeId(type.Id);
            elementId = inst.Id;
            return true;
        }
    }
}
