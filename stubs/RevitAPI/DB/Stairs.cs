// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture Stairs, StairsRun, StairsLanding): Revit is a host program and
// is not rebuilt here. A stair holds the ids of its runs and landings; its geometry is what the model gives.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        public Stairs() { }
        public List<ElementId> RunIds { get; } = new List<ElementId>();
        public List<ElementId> LandingIds { get; } = new List<ElementId>();
        public double ActualRiserHeight { get; set; }
        public double ActualTreadDepth { get; set; }
        public ICollection<ElementId> GetStairsRuns() => RunIds.ToList();
        public ICollection<ElementId> GetStairsLandings() => LandingIds.ToList();
    }

    public class StairsRun : Element
    {
        public StairsRun() { }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public bool EndsWithRiser { get; set; } = true;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
    }

    public class StairsLanding : Element
    {
        public StairsLanding() { }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
    }
}
