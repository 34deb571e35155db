// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture: RoomTag, Stairs, StairsRun, StairsLanding, their types,
// MultistoryStairs; Autodesk.Revit.DB.Ceiling, CeilingType, PlanTopology, PlanCircuit): Revit is a host program and is
// not rebuilt here. Stairs keep the runs and landings the model gives them; ceilings keep the profile they were made from;
// a level's plan circuits are the rings its walls form.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's room tags, ceilings, stairs and plan topology. Stairs, runs and landings
    /// keep whatever ids, elevations and outlines are set on them, and ceilings keep the profile
    /// they were created with. PlanTopology links a level's straight walls end to end into closed
    /// rings, and each ring becomes a PlanCircuit. A PlanCircuit's area and its room test work on
    /// the flattened corners of its ring.
    /// </summary>
    public class SpatialElementTag : AnnotationElement
    {
        public SpatialElementTag() { }
        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
    }

    public class CeilingType : HostObjAttributes
    {
        public CeilingType() { }
    }

    public class Ceiling : HostObject
    {
        private readonly List<CurveLoop> _profile = new List<CurveLoop>();
        public Ceiling() { }

        /// <summary>Stand-in: the boundary the ceiling was made from.</summary>
        public IList<CurveLoop> Profile => _profile;

        /// <summary>
        /// This stub stores the profile, type and level without checking them, whereas Revit
        /// rejects an invalid type, level or profile.
        /// </summary>
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = new Ceiling { LevelId = levelId };
            ceiling._profile.AddRange(profile);
            ceiling.InitTypeId(ceilingTypeId);
            ceiling.Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings);
            document.AddElement(ceiling);
            ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Init(0.0);
            return ceiling;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public enum StairsRunStyle { Straight = 0, Winder = 1, Spiral = 2, Sketched = 3, FreeForm = 4 }

    public class RoomTag : SpatialElementTag
    {
        public RoomTag() { }
        public Room Room => Document?.GetElement(TaggedLocalRoomId) as Room;
        public ElementId TaggedLocalRoomId { get; internal set; } = ElementId.InvalidElementId;
        public RoomTagType RoomTagType
        {
            get => Document?.GetElement(GetTypeId()) as RoomTagType;
            set => ChangeTypeId(value?.Id);
        }
    }

    public class RoomTagType : FamilySymbol
    {
        public RoomTagType() { }
    }

    public class Stairs : Element
    {
        public Stairs() { }
        public double ActualTreadDepth { get; set; }
        public double ActualRiserHeight { get; set; }
        public int ActualRisersNumber { get; set; }
        public double BaseElevation { get; set; }
        public double Height { get; set; }

        /// <summary>Stand-in: the runs and landings the model gives the stair.</summary>
        public List<ElementId> RunIds { get; } = new List<ElementId>();
        public List<ElementId> LandingIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetStairsRuns() => RunIds.ToList();
        public ICollection<ElementId> GetStairsLandings() => LandingIds.ToList();
    }

    public class StairsRun : Element
    {
        public StairsRun() { }
        public double BaseElevation { get; set; }
        public double TopElevation { get; set; }
        public double ActualRunWidth { get; set; }
        public int ActualRisersNumber { get; set; }
        public int ActualTreadsNumber { get; set; }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public bool EndsWithRiser { get; set; } = true;
        public StairsRunStyle StairsRunStyle { get; set; } = StairsRunStyle.Straight;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;

        /// <summary>Stand-in: the run's walk line and footprint as the model gives them.</summary>
        public CurveLoop StairsPath { get; set; } = new CurveLoop();
        public CurveLoop Footprint { get; set; } = new CurveLoop();
        public CurveLoop GetStairsPath() => StairsPath;
        public CurveLoop GetFootprintBoundary() => Footprint;
    }

    public class StairsLanding : Element
    {
        public StairsLanding() { }
        public double BaseElevation { get; set; }
        public double Thickness { get; set; }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;

        /// <summary>Stand-in: the landing's outline as the model gives it.</summary>
        public CurveLoop Footprint { get; set; } = new CurveLoop();
        public CurveLoop GetFootprintBoundary() => Footprint;
    }

    public class StairsRunType : ElementType
    {
        public StairsRunType() { }
        public double TreadThickness { get; set; }
        public double RiserThickness { get; set; }
    }
    public class StairsLandingType : ElementType { public StairsLandingType() { } }

    public class MultistoryStairs : Element
    {
        public MultistoryStairs() { }
        public List<ElementId> StairsIds { get; } = new List<ElementId>();
        public ISet<ElementId> GetAllStairsIds() => new HashSet<ElementId>(StairsIds);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A closed circuit of a level's plan: walls of the level joined end to end into a ring (the stand-in finds rings
    /// of walls that meet at their ends; walls meeting mid-length are not split).
    /// </summary>
    public class PlanCircuit : APIObject
    {
        internal PlanCircuit(Document doc, Level level, List<Wall> walls, List<XYZ> polygon)
        {
            _doc = doc; Level = level; Walls = walls; Polygon = polygon;
        }
        private readonly Document _doc;
        internal Level Level { get; }
        internal List<Wall> Walls { get; }
        internal List<XYZ> Polygon { get; }

        public double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < Polygon.Count; i++) { XYZ p = Polygon[i], q = Polygon[(i + 1) % Polygon.Count]; a += p.X * q.Y - q.X * p.Y; }
                return Math.Abs(a) / 2;
            }
        }

        public int SideNum => Polygon.Count;

        /// <summary>A placed room of the level stands inside the ring.</summary>
        public bool IsRoomLocated => _doc.Elements.OfType<Autodesk.Revit.DB.Architecture.Room>()
            .Any(r => r.LevelId == Level.Id && r.Location is LocationPoint lp && Contains(lp.Point));

        internal bool Contains(XYZ p)
        {
            bool inside = false;
            for (int i = 0, j = Polygon.Count - 1; i < Polygon.Count; j = i++)
                if ((Polygon[i].Y > p.Y) != (Polygon[j].Y > p.Y)
                    && p.X < (Polygon[j].X - Polygon[i].X) * (p.Y - Polygon[i].Y) / (Polygon[j].Y - Polygon[i].Y) + Polygon[i].X)
                    inside = !inside;
            return inside;
        }
    }

    public class PlanCircuitSet : IEnumerable<PlanCircuit>
    {
        private readonly List<PlanCircuit> _items;
        internal PlanCircuitSet(List<PlanCircuit> items) { _items = items; }
        public int Size => _items.Count;
        public IEnumerator<PlanCircuit> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PlanTopology : APIObject
    {
        internal PlanTopology(Document doc, Level level)
        {
            Level = level;
            var walls = doc.Elements.OfType<Wall>().Where(w => w.LevelId == level.Id && w.Location is LocationCurve lc && lc.Curve is Line).ToList();
            var circuits = new List<PlanCircuit>();
            var used = new HashSet<Wall>();
            foreach (Wall start in walls)
            {
                if (used.Contains(start)) continue;
                var ring = new List<Wall> { start };
                var pts = new List<XYZ> { Flat(End(start, 0)) };
                XYZ at = Flat(End(start, 1));
                Wall cur = start;
                while (!at.IsAlmostEqualTo(pts[0]) && ring.Count <= walls.Count)
                {
                    Wall next = walls.FirstOrDefault(w => w != cur && !ring.Contains(w)
                        && (Flat(End(w, 0)).IsAlmostEqualTo(at) || Flat(End(w, 1)).IsAlmostEqualTo(at)));
                    if (next == null) break;
                    pts.Add(at);
                    at = Flat(End(next, 0)).IsAlmostEqualTo(at) ? Flat(End(next, 1)) : Flat(End(next, 0));
                    ring.Add(next);
                    cur = next;
                }
                if (ring.Count >= 3 && at.IsAlmostEqualTo(pts[0]))
                {
                    foreach (Wall w in ring) used.Add(w);
                    circuits.Add(new PlanCircuit(doc, level, ring, pts));
                }
            }
            Circuits = new PlanCircuitSet(circuits);
        }

        public Level Level { get; }
        public PlanCircuitSet Circuits { get; }

        private static XYZ End(Wall w, int i) => ((LocationCurve)w.Location).Curve.GetEndPoint(i);
        private static XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, 0);
    }

    public partial class Document
    {
        /// <summary>
        /// This stub ignores the phase and rebuilds the topology from the walls on every call,
        /// whereas Revit gives the topology for the given phase.
        /// </summary>
        public PlanTopology get_PlanTopology(Level level, Phase phase) => new PlanTopology(this, level);
        public PlanTopology get_PlanTopology(Level level) => new PlanTopology(this, level);
    }
}
