// Stand-in for Revit's API (Autodesk.Revit.DB.RevitLinkInstance, RevitLinkType): Revit is a host program and is not
// rebuilt here. A link instance carries the linked model (a Document) and where it is placed.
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
