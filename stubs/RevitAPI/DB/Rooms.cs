// Stand-in for Revit's API (Autodesk.Revit.DB.SpatialElement, Autodesk.Revit.DB.Architecture.Room): Revit is a host
// program and is not rebuilt here.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public SpatialElement() { }
        /// <summary>The room's «Number» parameter, as in Revit.</summary>
        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString() ?? "";
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Init(value ?? "");
        }
        /// <summary>The room's «Name» parameter, as in Revit.</summary>
        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME).AsString() ?? "";
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value ?? "");
        }
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public Level Level => Document?.GetElement(LevelId) as Level;

        /// <summary>Stand-in: the boundary loops the model gives the room.</summary>
        public List<IList<BoundarySegment>> BoundaryLoops { get; } = new List<IList<BoundarySegment>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => BoundaryLoops.ToList();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room() { }
        public double Volume { get; set; }
        public double UnboundedHeight { get; set; }
        public bool IsPointInRoom(XYZ point)
        {
            BoundingBoxXYZ bb = get_BoundingBox(null);
            return bb != null && new Outline(bb.Min, bb.Max).Contains(point, 1e-9);
        }
    }
}

