/*
 * Builds a stair from a model of flights and landings as a single Revit DirectShape. Create first
 * picks a concrete material, then builds each landing as a vertical slab extrusion and each flight
 * as a sideways extrusion of its stepped side profile. It tries to union each flight with every
 * landing and puts all the solids into one DirectShape. It then stores the model on that shape and
 * writes a summary comment. Create sets _concrete before any solid is built, because Options reads
 * it. NextTag and SetComment are static helpers for numbering and commenting elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using PelraRel.Core.Storage;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya {

    public sealed class ZinapoyaModelService {
        private readonly Document _doc;
        private readonly ZinapoyaSettings _s;
        private readonly Level _level;
        /// <summary>
        /// Reset by every Create call; when it is still InvalidElementId, solids get no material.
        /// </summary>
        private ElementId _concrete = ElementId.InvalidElementId;

        public ZinapoyaModelService(Document doc, ZinapoyaSettings settings, Level baseLevel) {
            _doc = doc;
            _s = settings;
            _level = baseLevel;
        }

        public ZinapoyaElements Create(ZinapoyaModel model, string tag) {
            var result = new ZinapoyaElements { Tag = tag };
            // With a label this becomes the label plus a trailing space, otherwise it is empty, so
            // names built from it are cleaned with Trim.
            string lbl = string.IsNullOrEmpty(model.Label) ? string.Empty : model.Label + " ";
            _concrete = FindConcreteMaterial();

            // Марш + майдончаларнинг бетон ҳажми бирлаштирилади (ёриқ қолмаслиги учун)
            var landSolids = new List<Solid>();
            // Landing solids are built first so every flight can be merged with each of them.
            foreach (var l in model.Landings) landSolids.Add(LandingSolid(l));
            var geos = new List<GeometryObject>();
            foreach (var f in model.Flights) {
                Solid fs = FlightSolid(f, model.WaistThickness);
                foreach (var ls in landSolids) {
                    try {
                        // A union that throws leaves fs as it was, so one failed merge does not
                        // stop the stair.
                        Solid u = BooleanOperationsUtils.ExecuteBooleanOperation(fs, ls, BooleanOperationsType.Union);
                        // A null result or one of near-zero volume is rejected, and the flight
                        // keeps its previous solid.
                        if (u != null && u.Volume > 1e-6) fs = u;
                    } catch { }
                }
                geos.Add(fs);
            }
            // Landing solids are also added on their own, whether or not they were merged into a
            // flight.
            foreach (var ls in landSolids) geos.Add(ls);

            // With tag "ЛМ-3" and label "A", the key is "A" and the name is "Зинапоя ЛМ-3 A".
            DirectShape ds = CreateShape(geos, tag, lbl.Trim(), ("Зинапоя " + tag + " " + lbl).Trim());
            ZinapoyaStore.Save(ds, model);
            SetComment(ds, ("Зинапоя " + tag + " " + lbl).Trim() + " (" + model.Flights.Count + " марш, "
                           + model.Landings.Count + " майдонча)");
            // Every entry in both lists is the same DirectShape, one per flight or landing, so the
            // list counts match the model.
            foreach (var f in model.Flights) { result.FlightSlabs.Add(ds); }
            foreach (var l in model.Landings) { result.LandingSlabs.Add(ds); }
            _doc.Regenerate();
            return result;
        }

        /// <summary>
        /// The first argument is the material and the second the graphics style; the graphics style
        /// is always left invalid.
        /// </summary>
        private SolidOptions Options() {
            return _concrete != ElementId.InvalidElementId
                ? new SolidOptions(_concrete, ElementId.InvalidElementId)
                : new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
        }

        /// <summary>
        /// Марш — поғона профилига амал қилувчи призма: туб қалинлиги + поғоналар.
        /// </summary>
        private Solid FlightSolid(ZinapoyaFlight f, double thickness) {
            // The profile sits at lateral offset -hw and is swept the full Width along f.Left, so
            // the solid spans both sides of the flight's centre.
            double hw = f.Width / 2.0;
            // Converts thickness measured perpendicular to the slope into a vertical drop. For M =
            // 0.5 and thickness 0.5 this gives 0.5 × 1.118 ≈ 0.559.
            double scGap = thickness * System.Math.Sqrt(1.0 + f.M * f.M);   // туб қалинлиги вертикал бўйича
            // Points are in the flight's own coordinates, with s along the run and z as height;
            // PlanPoint maps them into the model.
            var pts = new List<double[]>();                                 // {s, z}
            double s0 = f.S0, s1 = f.S1;
            // Туб (bottom slab): қияликка перпендикуляр қалинлик
            pts.Add(new[] { s0, f.C + f.M * s0 - scGap });
            pts.Add(new[] { s0, f.C + f.M * s0 });
            // When the profile starts before s = 0, a point on the slope line at s = 0 keeps the
            // soffit edge straight up to the first step.
            if (s0 < -1e-6) pts.Add(new[] { 0.0, f.C });
            double rise = f.ZStart;
            // Walks RiserCount-1 steps with a running height. For ZStart 0, Tread 1 and risers of
            // 0.5, the points are (0,0.5), (1,0.5), (1,1.0), (2,1.0) and so on.
            for (int k = 0; k < f.RiserCount - 1; k++) {
                double sk = k * f.Tread;
                rise += f.Risers[k];
                pts.Add(new[] { sk, rise });
                pts.Add(new[] { sk + f.Tread, rise });
            }
            // After the last step the outline drops back onto the slope line at LastRiserS.
            double xl = f.LastRiserS;
            pts.Add(new[] { xl, f.C + f.M * xl });
            if (s1 > xl + 1e-6) {
                // A NaN TopCap means no cap. Otherwise capS is where the slope line reaches
                // TopCap, and inside (xl, s1) the top is cut flat at that height out to s1.
                double capS = double.IsNaN(f.TopCap) ? double.MaxValue : (f.TopCap - f.C) / f.M;
                if (capS > xl + 1e-6 && capS < s1 - 1e-6) {
                    pts.Add(new[] { capS, f.TopCap });
                    pts.Add(new[] { s1, f.TopCap });
                } else pts.Add(new[] { s1, f.C + f.M * s1 });
            }
            // Goes down to the soffit at s1; the loop then closes back to the first soffit point.
            pts.Add(new[] { s1, f.C + f.M * s1 - scGap });
            var prof = new List<XYZ>();
            foreach (var p in pts) {
                var q = f.PlanPoint(p[0], -hw, p[1]);
                // Drops points within 1e-4 of the previous point, because Line.CreateBound cannot
                // build such short edges.
                if (prof.Count == 0 || prof[prof.Count - 1].DistanceTo(q) > 1e-4) prof.Add(q);
            }
            if (prof.Count > 2 && prof[0].DistanceTo(prof[prof.Count - 1]) < 1e-4) prof.RemoveAt(prof.Count - 1);
            prof = RemoveCollinear(prof);
            var loop = new CurveLoop();
            for (int i = 0; i < prof.Count; i++) loop.Append(Line.CreateBound(prof[i], prof[(i + 1) % prof.Count]));
            // The loop is turned counterclockwise about the extrusion direction before it is
            // swept.
            if (!loop.IsCounterclockwise(f.Left)) loop.Flip();
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, f.Left, f.Width, Options());
        }

        private Solid LandingSolid(ZinapoyaLanding l) {
            // Corners are taken at the underside, TopZ - Thickness, and extruded up by Thickness
            // so the top lands on TopZ.
            XYZ[] p = l.Corners(l.TopZ - l.Thickness);
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            if (!loop.IsCounterclockwise(XYZ.BasisZ)) loop.Flip();
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, l.Thickness, Options());
        }

        /// <summary>
        /// Removes one vertex per pass where an adjacent edge has zero length or both edges point
        /// the same way, then rescans. Turning points where the path reverses are kept. It never
        /// goes below three points and edits the list it is given.
        /// </summary>
        private static List<XYZ> RemoveCollinear(List<XYZ> pts) {
            bool changed = true;
            while (changed && pts.Count > 3) {
                changed = false;
                for (int i = 0; i < pts.Count; i++) {
                    XYZ prev = pts[(i + pts.Count - 1) % pts.Count], cur = pts[i], next = pts[(i + 1) % pts.Count];
                    XYZ d1 = cur - prev, d2 = next - cur;
                    if (d1.GetLength() < 1e-6 || d2.GetLength() < 1e-6 ||
                        (d1.Normalize().CrossProduct(d2.Normalize()).GetLength() < 1e-6 && d1.DotProduct(d2) > 0)) {
                        pts.RemoveAt(i); changed = true; break;
                    }
                }
            }
            return pts;
        }

        private DirectShape CreateShape(IList<GeometryObject> solids, string tag, string key, string name) {
            var catId = new ElementId(BuiltInCategory.OST_Stairs);
            // Falls back to Generic Model when the Stairs category is not allowed for a
            // DirectShape in this document.
            if (!DirectShape.IsValidCategoryId(catId, _doc)) catId = new ElementId(BuiltInCategory.OST_GenericModel);
            DirectShape ds = DirectShape.CreateElement(_doc, catId);
            ds.ApplicationId = "PelraRel.Zinapoya";
            // With an empty label this gives, for example, "ЛМ-3_".
            ds.ApplicationDataId = tag + "_" + key;
            ds.SetShape(solids);
            ds.Name = name;
            return ds;
        }

        private ElementId FindConcreteMaterial() {
            Material best = null;
            foreach (Material m in new FilteredElementCollector(_doc).OfClass(typeof(Material))) {
                string n = m.Name ?? string.Empty;
                // Matches either word case-insensitively. The first match is kept unless a later
                // one contains "25" and the current one does not.
                if ((n.IndexOf("Бетон", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0)
                    && (best == null || (n.Contains("25") && !best.Name.Contains("25")))) best = m;
            }
            return best != null ? best.Id : ElementId.InvalidElementId;
        }

        /// <summary>Кейинги тартиб рақами: ЛМ-1, ЛМ-2…</summary>
        public static string NextTag(Document doc) {
            // Takes the highest n among marks of the form "ЛМ-n", allowing spaces. Marks "ЛМ-2"
            // and " ЛМ - 7 " give "ЛМ-8", and no match gives "ЛМ-1".
            int max = 0;
            var rx = new System.Text.RegularExpressions.Regex(@"^\s*ЛМ\s*-\s*(\d+)\s*$");
            IEnumerable<Element> coll = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Stairs)
                .WhereElementIsNotElementType();
            // If adding the extensible-storage filter throws, only Stairs-category instances are
            // scanned.
            try {
                coll = coll.Concat(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .WherePasses(new ExtensibleStorageFilter(RebarJobStore.SchemaGuid)));
            } catch { }
            foreach (Element e in coll) {
                var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                string c = p != null ? p.AsString() : null;
                if (string.IsNullOrEmpty(c)) {
                    continue;
                }
                var m = rx.Match(c);
                int n;
                // Digit strings too large for int fail TryParse and are skipped.
                if (m.Success && int.TryParse(m.Groups[1].Value, out n)) {
                    max = Math.Max(max, n);
                }
            }
            return "ЛМ-" + (max + 1);
        }

        public static void SetComment(Element e, string text) {
            // Writes only to an existing, writable comment parameter, and swallows any exception
            // so a failed comment never aborts the caller.
            try {
                var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && !p.IsReadOnly) {
                    p.Set(text);
                }
            } catch {
            }
        }
    }
}
