/*
 * Builds small Revit models for the MEP tests and runs private command steps by reflection.
 * Geometry works in feet: Ft converts millimetres at 304.8 mm a foot, and circuit lengths given in
 * metres are divided by 0.3048. Every builder adds its element with doc.AddElement and then fills
 * in locations, bounding boxes, boundary loops and parameters directly. Room, Wall and Floor need
 * a Level made first, and Wall and Floor get their solids from Box. Tx wraps model changes in a
 * transaction, and Call reaches a command's non-public static job steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;

namespace PelraRel.Tests.Mep
{
    /// <summary>Small models for the MEP jobs (all lengths in feet unless the name says mm or m).</summary>
    internal static class MepKit
    {
        /// <summary>
        /// Millimetres to feet. For example, Ft(600) = 600 / 304.8 ≈ 1.969 ft.
        /// </summary>
        public static double Ft(double mm) => mm / 304.8;

        /// <summary>
        /// Starts a transaction, runs the action and commits. If the action throws, Commit is
        /// skipped and the using block disposes the transaction.
        /// </summary>
        public static void Tx(Document doc, Action a)
        {
            using (var t = new Transaction(doc, "t")) { t.Start(); a(); t.Commit(); }
        }

        /// <summary>A private static job step of a command, called as the command calls it.</summary>
        public static object Call(Type t, string method, params object[] args)
        {
            // Matches only on name and argument count, over public and non-public statics. Single
            // throws when no method matches, or when two overloads share that count.
            var m = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                .Single(x => x.Name == method && x.GetParameters().Length == args.Length);
            // Invoke wraps anything the step throws in TargetInvocationException. Rethrowing the
            // inner exception lets a test assert on the step's own exception type.
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Elevation is in feet and defaults to 0. Room, Wall and Floor take their base Z from it.
        /// </summary>
        public static Level Level(Document doc, string name, double elev = 0) =>
            doc.AddElement(new Level { Name = name, Elevation = elev });

        /// <summary>
        /// Each call adds a new Family as well as a new FamilySymbol, so two calls with the same
        /// family name give two separate families.
        /// </summary>
        public static FamilySymbol Symbol(Document doc, BuiltInCategory cat, string family, string type = "Тип 1",
            FamilyPlacementType placement = FamilyPlacementType.OneLevelBased)
        {
            var f = doc.AddElement(new Family { Name = family, FamilyPlacementType = placement });
            return doc.AddElement(new FamilySymbol { Name = type, Family = f, Category = Category.GetCategory(doc, cat) });
        }

        public static FamilyInstance Instance(Document doc, FamilySymbol s, XYZ p, Level lvl = null)
        {
            // The instance copies the symbol's category and name. Without a level, LevelId is
            // InvalidElementId.
            var fi = doc.AddElement(new FamilyInstance { Category = s.Category, Location = new LocationPoint(p), LevelId = lvl?.Id ?? ElementId.InvalidElementId, Name = s.Name });
            // Links the instance to the symbol, so GetTypeId returns s.Id; the tests find placed
            // instances by that id.
            fi.InitTypeId(s.Id);
            return fi;
        }

        /// <summary>An electrical device with one power connector.</summary>
        public static FamilyInstance Device(Document doc, FamilySymbol s, XYZ p, Level lvl = null)
        {
            var fi = Instance(doc, s, p, lvl);
            // A new MEPModel replaces any earlier one. Its single connector sits at the placement
            // point and is typed as a power circuit.
            fi.MEPModel = new MEPModel();
            fi.MEPModel.AddConnector(p, Domain.DomainElectrical).ElectricalSystemType = ElectricalSystemType.PowerCircuit;
            return fi;
        }

        public static FamilyInstance Panel(Document doc, FamilySymbol s, string name, XYZ p, Level lvl = null)
        {
            // A panel is a one-connector device whose RBS_ELEC_PANEL_NAME holds the given name.
            var fi = Device(doc, s, p, lvl);
            fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME).Set(name);
            return fi;
        }

        /// <summary>A power circuit of the panel: kW, V, length in metres.</summary>
        public static ElectricalSystem Circuit(Document doc, FamilyInstance panel, string number, double kw, double volts, double lengthM,
            int poles = 1, params Element[] members)
        {
            // The circuit number is stored on the object, as its Name, and in
            // RBS_ELEC_CIRCUIT_NUMBER on the next line.
            var es = doc.AddElement(new ElectricalSystem { BaseEquipment = panel, CircuitNumber = number, PolesNumber = poles, Name = number });
            es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER).Set(number);
            // Kilowatts and volts pass through UnitUtils into internal units before they are
            // stored.
            es.get_Parameter(BuiltInParameter.RBS_ELEC_REAL_POWER).Set(UnitUtils.ConvertToInternalUnits(kw, UnitTypeId.Kilowatts));
            es.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE).Set(UnitUtils.ConvertToInternalUnits(volts, UnitTypeId.Volts));
            // Metres become feet, for example 30 m → 30 / 0.3048 ≈ 98.43 ft. The same value is
            // written to both circuit length parameters.
            es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH).Set(lengthM / 0.3048);
            es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM).Set(lengthM / 0.3048);
            // Members are added in the order given. With none, the circuit has no members.
            foreach (Element m in members) es.AddMember(m);
            return es;
        }

        /// <summary>A rectangular room (or space) x0..x1 × y0..y1 on the level, h high, bounded by the given walls (or none).</summary>
        public static T Room<T>(Document doc, Level lvl, string number, string name, double x0, double y0, double x1, double y1,
            double h = 10, params Wall[] walls) where T : SpatialElement, new()
        {
            // Area and perimeter come straight from the rectangle in feet. For example, 0..10 ×
            // 0..10 gives area 100 and perimeter 40.
            var r = doc.AddElement(new T { Number = number, Name = name, LevelId = lvl.Id, Area = (x1 - x0) * (y1 - y0), Perimeter = 2 * (x1 - x0 + y1 - y0) });
            r.Location = new LocationPoint(new XYZ((x0 + x1) / 2, (y0 + y1) / 2, lvl.Elevation));
            // The box runs from the level elevation up to elevation + h, which is the height the
            // tests treat as the room height.
            r.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, lvl.Elevation), Max = new XYZ(x1, y1, lvl.Elevation + h) };
            r.get_Parameter(BuiltInParameter.ROOM_NAME).Set(name);
            // Corners run counterclockwise seen from above: (x0,y0), (x1,y0), (x1,y1), (x0,y1).
            var pts = new[] { new XYZ(x0, y0, lvl.Elevation), new XYZ(x1, y0, lvl.Elevation), new XYZ(x1, y1, lvl.Elevation), new XYZ(x0, y1, lvl.Elevation) };
            var loop = new List<BoundarySegment>();
            // Segment i runs from corner i to corner i+1, and the last one wraps back to the
            // first. walls[i] bounds segment i, so walls[0] is the edge at y = y0 and walls[1] the
            // edge at x = x1; segments past the walls given get InvalidElementId.
            for (int i = 0; i < 4; i++)
                loop.Add(new BoundarySegment(Line.CreateBound(pts[i], pts[(i + 1) % 4]), i < walls.Length ? walls[i].Id : ElementId.InvalidElementId));
            r.BoundaryLoops.Add(loop);
            // Volume is area × h for both Room and Space. For example, a 6 m × 4 m × 3 m space
            // built in feet comes to 72 m³.
            if (r is Room room) { room.Volume = r.Area * h; room.UnboundedHeight = h; }
            if (r is Space sp) { sp.Volume = r.Area * h; sp.UnboundedHeight = h; }
            return r;
        }

        /// <summary>A straight wall a→b, thickness t, height h, with its solid.</summary>
        public static Wall Wall(Document doc, Level lvl, XYZ a, XYZ b, double t = 0.66, double h = 10)
        {
            // Reuses the first WallType in the document and creates one only if there is none.
            // Walls stay on that type unless a test changes it afterwards.
            var wt = doc.Elements.OfType<WallType>().FirstOrDefault() ?? doc.AddElement(new WallType { Name = "Девор" });
            var w = doc.AddElement(new Wall { LevelId = lvl.Id, Location = new LocationCurve(Line.CreateBound(a, b)) });
            w.InitTypeId(wt.Id);
            // d is the unit direction a→b and n = Z × d points to its left. For example, a→b along
            // +X gives n = +Y.
            XYZ d = (b - a).Normalize(), n = XYZ.BasisZ.CrossProduct(d);
            // The solid starts half a thickness to the right of a (−n), lifted to the level
            // elevation. It runs the wall length along d, t across n and h up.
            w.Geometry = new GeometryElement(new GeometryObject[] { Box(a - n * (t / 2) + XYZ.BasisZ * lvl.Elevation, d, n, a.DistanceTo(b), t, h) });
            // The four plan corners of the footprint. The bounding box takes their minimum and
            // maximum X and Y, so it stays axis-aligned even for a slanted wall.
            var c = new[] { a - n * (t / 2), a + n * (t / 2), b - n * (t / 2), b + n * (t / 2) };
            w.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(c.Min(p => p.X), c.Min(p => p.Y), lvl.Elevation), Max = new XYZ(c.Max(p => p.X), c.Max(p => p.Y), lvl.Elevation + h) };
            return w;
        }

        public static Floor Floor(Document doc, Level lvl, double x0, double y0, double x1, double y1, double z, double t = 0.66)
        {
            var f = doc.AddElement(new Floor { LevelId = lvl.Id });
            // The slab spans z − t up to z, so z is its top face and the slab hangs below it.
            f.Geometry = new GeometryElement(new GeometryObject[] { Box(new XYZ(x0, y0, z - t), XYZ.BasisX, XYZ.BasisY, x1 - x0, y1 - y0, t) });
            f.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z - t), Max = new XYZ(x1, y1, z) };
            return f;
        }

        /// <summary>A box from corner o along u (length), v (width), up h.</summary>
        public static Solid Box(XYZ o, XYZ u, XYZ v, double len, double wid, double h)
        {
            // The four corners form a closed loop that is extruded up Z by h. len and wid are true
            // lengths only when u and v are unit vectors.
            var pts = new[] { o, o + u * len, o + u * len + v * wid, o + v * wid };
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h);
        }
    }
}
