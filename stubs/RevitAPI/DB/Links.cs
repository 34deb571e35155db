// Stand-in for Revit's API (Autodesk.Revit.DB.RevitLinkInstance, RevitLinkType, ImportInstance, CADLinkType,
// ExternalFileUtils, ModelPath): Revit is a host program and is not rebuilt here. A link instance carries the linked model
// (a Document) and where it is placed; an imported CAD drawing carries the curves Revit would give as its geometry.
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

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
    }

    public class ExternalFileReference
    {
        internal ExternalFileReference(string path) { _path = path; }
        private readonly string _path;
        public ModelPath GetAbsolutePath() => new ModelPath(_path);
        public ModelPath GetPath() => new ModelPath(_path);
    }

    public static class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document document, ElementId elementId) =>
            (document.GetElement(elementId) as CADLinkType)?.LinkPath != null;

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            (document.GetElement(elementId) as CADLinkType)?.LinkPath is string p
                ? new ExternalFileReference(p)
                : throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an external file reference.");
    }

    public class RevitLinkType : ElementType
    {
        public RevitLinkType() { }
        public bool IsNestedLink => false;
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
    }
}
