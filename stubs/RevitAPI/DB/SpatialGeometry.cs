// Stand-in for Revit's API (Autodesk.Revit.DB room boundaries and spatial geometry: SpatialElementBoundaryOptions,
// BoundarySegment, SpatialElementGeometryCalculator and its results): Revit is a host program and is not rebuilt here.
// A room's boundary is what the model gives it (Room.BoundaryLoops); its spatial geometry is the room's own solid.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }
    public enum SubfaceType { Top = 0, Bottom = 1, Side = 2 }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        public BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId ?? ElementId.InvalidElementId; }
        public ElementId ElementId { get; }
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => _curve;
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
    }

    public class SpatialElementBoundarySubface
    {
        private readonly Face _face;
        internal SpatialElementBoundarySubface(Face face, ElementId host, SubfaceType type) { _face = face; SpatialBoundaryElement = new LinkElementId(host); SubfaceType = type; }
        public SubfaceType SubfaceType { get; }
        public LinkElementId SpatialBoundaryElement { get; }
        public Face GetSubface() => _face;
        public Face GetBoundingElementFace() => _face;
        public Face GetSpatialElementFace() => _face;
    }

    public class SpatialElementGeometryResults
    {
        private readonly Solid _solid;
        internal SpatialElementGeometryResults(Solid solid) { _solid = solid; }
        public Solid GetGeometry() => _solid;
        public IList<SpatialElementBoundarySubface> GetBoundaryFaceInfo(Face face) => new List<SpatialElementBoundarySubface>();
    }

    public class SpatialElementGeometryCalculator
    {
        public SpatialElementGeometryCalculator(Document document) { }
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { }

        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement) =>
            new SpatialElementGeometryResults(spatialElement.get_Geometry(new Options()).OfType<Solid>().FirstOrDefault() ?? new Solid());
    }

    /// <summary>A folder of the project browser's organisation and the parameter that forms it.</summary>
    public class FolderItemInfo
    {
        public FolderItemInfo(ElementId elementId, string name) { ElementId = elementId; Name = name; }
        public ElementId ElementId { get; }
        public string Name { get; }
    }
}
