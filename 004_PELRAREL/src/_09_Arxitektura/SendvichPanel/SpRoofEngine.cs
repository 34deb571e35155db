/*
 * Turns Revit roofs into sandwich-panel layouts and bills of materials. Analyze takes the roof's
 * largest solid and keeps its upward planar faces. It gives each face a plan frame (C along the
 * eave, S across it) and sorts the boundary edges into ridge, valley, eave, top and gable;
 * MatchEdges then pairs coincident edges across roofs. CreatePanels cuts each face into
 * module-wide, length-limited rectangles and extrudes them as tagged DirectShapes, which
 * AssignMarks groups by key into marks. Dobor builds trim pieces along the edges and sums fastener
 * quantities in the instance dictionaries, which WriteQuantities emits. The counters and
 * dictionaries are never reset, so totals keep growing over every roof processed by one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>
    /// Кровельные сэндвич-панели ТСП-К: геометрия кровли → панели по рабочей ширине,
    /// спецификация панелей, спецификация узлов (каталог ТСП-К, т. 2) и доборных деталей.
    /// </summary>
    internal sealed class SpRoofEngine
    {
        /// <summary>
        /// Every element this engine creates, deletes or queries lives in this document.
        /// </summary>
        private readonly Document _doc;
        private readonly SpRoofSettings _s;
        /// <summary>
        /// Feet per millimetre. Revit lengths are in feet, so a millimetre value is multiplied by
        /// this: 1000 mm × Mm ≈ 3.281 ft.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Application data id shared by trim pieces and quantity rows; DeleteOldDobor finds them
        /// by it. Panels use PanelDataId instead, so the two sets never mix.
        /// </summary>
        public const string AppDataId = "PelraRel.SendvichKrovlya";
        public const string SpecName = "Спецификация кровельных сэндвич-панелей";
        public const string DoborSpecName = "Спецификация по узлам кровельных элементов";
        /// <summary>
        /// Marker on panel DirectShapes; RoofPanels filters on it, so existing panels are found
        /// again by later runs.
        /// </summary>
        public const string PanelDataId = "PelraRel.SendvichKrovlyaPanel";
        /// <summary>
        /// Mark parameter; EnsurePanelSchedule needs it to exist before it builds the schedule.
        /// </summary>
        public const string PMark = "PelraRel_Марка";
        /// <summary>
        /// Holds the key text that CreatePanels writes and AssignMarks splits on '|'.
        /// </summary>
        public const string PKey = "PelraRel_Ключ";
        /// <summary>
        /// Holds the roof element's UniqueId, which links each panel back to its roof.
        /// </summary>
        public const string PRoof = "PelraRel_Кровля";

        /// <summary>
        /// Number of trim pieces made by Piece, summed over all calls on this instance.
        /// </summary>
        public int Pieces;
        /// <summary>
        /// Running metres of trim: pieces from Piece plus the recorded lengths added in
        /// WriteQuantities.
        /// </summary>
        public double Meters;
        /// <summary>
        /// Ridge, Eave, Gable, TopWall and Valley are edge lengths in metres, summed by Dobor per
        /// edge kind.
        /// </summary>
        public double Ridge;
        public double Eave;
        public double Gable;
        public double TopWall;
        public double Valley;
        /// <summary>
        /// Text lines that CreatePanels appends: one summary per face, plus the first extrusion
        /// error on that face.
        /// </summary>
        public readonly List<string> FaceLog = new List<string>();

        /// <summary>
        /// Quantities summed by Fix, keyed "node|name"; WriteQuantities makes one element per
        /// entry.
        /// </summary>
        private readonly Dictionary<string, SpQty> _qty = new Dictionary<string, SpQty>();
        /// <summary>
        /// Lengths summed by Record, keyed "node|code|ral". The one-slot array lets the length in
        /// feet grow, because tuple items cannot be reassigned.
        /// </summary>
        private readonly Dictionary<string, Tuple<SpRoofItem, double[], string>> _items =
            new Dictionary<string, Tuple<SpRoofItem, double[], string>>();

        public SpRoofEngine(Document doc, SpRoofSettings s) { _doc = doc; _s = s; }

        // ===================================================== геометрия кровли

        /// <summary>Верхние плоскости кровли и рёбра между ними.</summary>
        public SpRoofInfo Analyze(RoofBase roof)
        {
            var info = new SpRoofInfo { Roof = roof };
            try
            {
                var csType = roof.RoofType as HostObjAttributes;
                var cs = csType?.GetCompoundStructure();
                if (cs != null) info.T = cs.GetWidth();
            }
            catch { }

            var faces = new List<SpRoofFace>();
            var solids = new List<Solid>();
            // Fine detail level is requested so the geometry used here is the full solid.
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine };
            CollectSolids(roof.get_Geometry(opt), solids);
            // Only the solid with the largest volume is analysed. With no solid, an info with no
            // faces is returned, and CreatePanels then refuses it.
            var solid = solids.OrderByDescending(x => x.Volume).FirstOrDefault();
            if (solid == null) return info;
            var bb0 = roof.get_BoundingBox(null);
            // Z0 is the bounding-box bottom, or 0 when the roof has no bounding box.
            info.Z0 = bb0?.Min.Z ?? 0;

            foreach (Face f in solid.Faces)
            {
                if (!(f is PlanarFace pf)) continue;
                // A normal Z below 0.05 drops vertical faces, soffits and side faces, so only
                // faces that face upward remain.
                if (pf.FaceNormal.Z < 0.05) continue;             // только верхние плоскости
                // 0.5 m² in square feet (0.5 / 0.09290304 ≈ 5.38). Smaller faces are not panelled.
                if (pf.Area < 0.5 / 0.09290304) continue;         // > 0,5 м²
                var face = new SpRoofFace { FaceId = pf.Id, Face = pf, N = pf.FaceNormal };
                var horiz = new XYZ(pf.FaceNormal.X, pf.FaceNormal.Y, 0);
                // Only the outer loop is used; openings in the face are ignored when panels are
                // laid out.
                var poly2d = OuterLoop(pf);
                if (poly2d.Count < 3) continue;
                // Poly is the outline projected to z = 0. All later layout maths works in plan.
                face.Poly = poly2d.Select(p => new XYZ(p.X, p.Y, 0)).ToList();

                // When the normal's horizontal part is shorter than 0.02 the face counts as flat.
                // It then has no slope direction, so its frame comes from the longest edge.
                if (horiz.GetLength() < 0.02)
                {
                    // горизонтальная плоскость: направления берутся по самому длинному ребру
                    face.Flat = true;
                    var e = LongestEdge(face.Poly);
                    face.C = e;
                    // S is C rotated 90° in plan, so the two axes stay perpendicular for flat
                    // faces too.
                    face.S = new XYZ(-e.Y, e.X, 0);
                    face.Cos = 1;
                }
                else
                {
                    face.S = horiz.Normalize();                       // по уклону (вверх)
                    // C is S rotated 90° in plan: S = (1,0,0) gives C = (0,1,0), a horizontal line
                    // along the face.
                    face.C = new XYZ(-face.S.Y, face.S.X, 0);         // вдоль карниза
                    // Cos is the normal's Z, and dividing a plan distance along S by it gives the
                    // true slope length. At 30° Cos ≈ 0.866, so a 5196 mm plan run becomes 6000
                    // mm. The 0.05 floor bounds that division.
                    face.Cos = Math.Max(0.05, pf.FaceNormal.Z);
                }
                // UMin..UMax and SMin..SMax are the plan extents of the outline along C and along
                // S. The panel grid and the cut lines are laid out between these bounds.
                face.UMin = face.Poly.Min(p => p.DotProduct(face.C));
                face.UMax = face.Poly.Max(p => p.DotProduct(face.C));
                face.SMin = face.Poly.Min(p => p.DotProduct(face.S));
                face.SMax = face.Poly.Max(p => p.DotProduct(face.S));
                // Slope in degrees from Cos: acos(0.866) ≈ 30°.
                double slope = Math.Acos(Math.Min(1, face.Cos)) * 180 / Math.PI;
                if (!face.Flat && slope < info.MinSlopeDeg) info.MinSlopeDeg = slope;
                // A flat face forces MinSlopeDeg to 0, whatever order the faces come in.
                if (face.Flat) info.MinSlopeDeg = 0;
                faces.Add(face);
            }
            info.Faces = faces;
            // 150 mm is the default when the roof type gave no positive width.
            if (info.T <= 0) info.T = 150 * Mm;

            // рёбра — границы между гранями
            var faceById = faces.ToDictionary(x => x.FaceId);
            // A shared edge is reached from both of its faces. Its midpoint, rounded to 3 decimals
            // of feet, is recorded the first time, so the second visit adds no edge.
            var seenMid = new HashSet<string>();
            foreach (var fc in faces)
            foreach (EdgeArray loop in fc.Face.EdgeLoops)
            foreach (Edge e in loop)
            {
                var crv = e.AsCurve();
                // Edges shorter than 50 mm are ignored.
                if (crv == null || crv.Length < 50 * Mm) continue;
                int otherId = -1;
                var f0 = e.GetFace(0);
                var f1 = e.GetFace(1);
                // The neighbour is whichever of the edge's two faces is not the current face.
                if (f0 != null && f0.Id != fc.FaceId) otherId = f0.Id;
                else if (f1 != null && f1.Id != fc.FaceId) otherId = f1.Id;
                var mid = crv.Evaluate(0.5, true);
                string key = Math.Round(mid.X, 3) + ";" + Math.Round(mid.Y, 3) + ";" + Math.Round(mid.Z, 3);
                // The edge counts as internal only when the neighbour is one of the kept upward
                // faces. Edges against side faces or small faces are treated as boundary edges.
                if (otherId >= 0 && faceById.TryGetValue(otherId, out var nb))
                {
                    if (!seenMid.Add(key)) continue;
                    var dir = (crv.GetEndPoint(1) - crv.GetEndPoint(0)).Normalize();
                    var center = new XYZ(fc.Poly.Average(q => q.X), fc.Poly.Average(q => q.Y), 0);
                    // outFrom is perpendicular to the edge within the face plane. The next line
                    // flips it so its plan part points toward the face centre.
                    var outFrom = fc.N.CrossProduct(dir).Normalize();
                    if (new XYZ(outFrom.X, outFrom.Y, 0).DotProduct(center - new XYZ(mid.X, mid.Y, 0)) < 0) outFrom = -outFrom;
                    // If going into the face leads downward, the edge is the high line of the
                    // face, so a ridge; otherwise it is a valley.
                    bool ridge = outFrom.Z < 0;
                    info.Edges.Add(new SpRoofEdge { Kind = ridge ? "ridge" : "valley", Curve = crv, A = fc, B = nb });
                }
                else
                {
                    var d = crv.GetEndPoint(1) - crv.GetEndPoint(0);
                    var h = new XYZ(d.X, d.Y, 0);
                    if (h.GetLength() < 1e-6) continue;
                    h = h.Normalize();
                    string kind;
                    // A boundary edge within about 18° of C (|cos| > 0.95) runs along the slope's
                    // level direction. It is then an eave or a top edge; any other edge is a
                    // gable.
                    if (Math.Abs(h.DotProduct(fc.C)) > 0.95)
                    {
                        double u = new XYZ(mid.X, mid.Y, 0).DotProduct(fc.S);
                        // u is the plan position along S. Above the middle of SMin..SMax means the
                        // lower half of the face, which is labelled eave; the upper half is
                        // labelled top.
                        kind = u > (fc.SMin + fc.SMax) / 2 ? "eave" : "top";
                        // A flat face has no up or down, so all its boundary edges become gables.
                        if (fc.Flat) kind = "gable";
                    }
                    else kind = "gable";
                    info.Edges.Add(new SpRoofEdge { Kind = kind, Curve = crv, A = fc });
                }
            }

            // длина швов: стыковка панелей внахлёст на всей длине ската
            foreach (var fc in faces)
            {
                // Cuts repeats the grid rules used in CreatePanels. The seam totals only match the
                // panels built if both keep the same module, the same 50 mm tail rule and the same
                // split count.
                var cuts = Cuts(fc, out var lengthCuts);
                // Width cuts run along S in plan, so dividing by Cos gives their slope length. The
                // cross cuts run along C, which is level, so they are summed as they are.
                info.LapSeam += cuts.Sum(l => l.Length) / fc.Cos;
                foreach (var l in lengthCuts)
                {
                    info.EndLap += l.Length;
                    info.EndLaps++;
                }
            }
            return info;
        }

        private static void CollectSolids(GeometryElement ge, List<Solid> list)
        {
            // Null geometry adds nothing. Instances are searched recursively, and solids of 1e-6
            // cubic feet or less are dropped as empty.
            if (ge == null) return;
            foreach (var g in ge)
            {
                if (g is Solid s)
                {
                    if (s.Volume > 1e-6) list.Add(s);
                    continue;
                }
                if (g is GeometryInstance gi) CollectSolids(gi.GetInstanceGeometry(), list);
            }
        }

        private static List<XYZ> OuterLoop(PlanarFace pf)
        {
            // The loop with the greatest total curve length is taken as the outer boundary.
            var best = new List<XYZ>();
            double bestLen = 0;
            foreach (CurveLoop loop in pf.GetEdgesAsCurveLoops())
            {
                var pts = new List<XYZ>();
                double len = 0;
                foreach (Curve c in loop)
                {
                    var tess = c.Tessellate();
                    // The last tessellation point of each curve is dropped, because the next curve
                    // starts there. This avoids a duplicate vertex.
                    for (int i = 0; i < tess.Count - 1; i++) pts.Add(tess[i]);
                    len += c.Length;
                }
                if (len > bestLen) { bestLen = len; best = pts; }
            }
            return best;
        }

        private static XYZ LongestEdge(List<XYZ> poly)
        {
            // When every segment has zero length the result stays BasisX.
            var best = XYZ.BasisX;
            double bestLen = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var d = poly[(i + 1) % poly.Count] - poly[i];
                if (d.GetLength() > bestLen) { bestLen = d.GetLength(); best = d.Normalize(); }
            }
            return best;
        }

        /// <summary>
        /// Линии разрезов панели: параллельно гофрам (по ширине) и поперёк (по длине),
        /// максимальная длина панели — по <see cref="SpRoofSettings.MaxLengthMm"/>.
        /// </summary>
        private List<Line> Cuts(SpRoofFace rf, out List<Line> lengthCuts)
        {
            // Returns the width cuts and, through lengthCuts, the cross cuts. These are the same
            // boundaries CreatePanels uses.
            var lines = new List<Line>();
            lengthCuts = new List<Line>();
            var dmax = _s.MaxLengthMm * Mm;
            double ustep = _s.ModuleMm * Mm;
            // Seams start one module from UMin and stop once within 50 mm of UMax. For a 3000 mm
            // face with a 1000 mm module, u = 1000 and 2000 are kept and 3000 is not (3000 ≥
            // 2950), so there are 2 seams.
            for (double u = rf.UMin + ustep; u < rf.UMax - 50 * Mm; u += ustep)
            {
                var l = Clip(rf.Poly, rf.C * u, rf.S);
                if (l != null) lines.Add(l);
            }
            // seg is the true slope length. Splitting starts only above dmax + 1 mm.
            var seg = (rf.SMax - rf.SMin) / rf.Cos;
            if (seg > dmax + Mm)
            {
                // Example: seg 13 m with a 6 m maximum gives ceil(2.17) = 3 parts, so cuts at 1/3
                // and 2/3 of the plan span. The −1e-9 stops an exact multiple from adding one more
                // part.
                int parts = (int)Math.Ceiling(seg / dmax - 1e-9);
                for (int k = 1; k < parts; k++)
                {
                    double s = rf.SMin + (rf.SMax - rf.SMin) * k / parts;
                    var l = Clip(rf.Poly, rf.S * s, rf.C);
                    if (l != null) lengthCuts.Add(l);
                }
            }
            return lines;
        }

        private static Line Clip(List<XYZ> poly, XYZ p, XYZ dir)
        {
            var ts = new List<double>();
            for (int i = 0; i < poly.Count; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % poly.Count];
                var e = p2 - p1;
                double den = dir.X * e.Y - dir.Y * e.X;
                // A near-zero cross product means the edge is parallel to the line, so it is
                // skipped.
                if (Math.Abs(den) < 1e-12) continue;
                var w = p1 - p;
                double t = (w.X * e.Y - w.Y * e.X) / den;
                double u = (w.X * dir.Y - w.Y * dir.X) / den;
                // u is the position along the outline edge. Only hits within 0..1 (plus tolerance)
                // count.
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                ts.Add(t);
            }
            // Fewer than two hits, or a span under 20 mm, returns null. Callers then add no line.
            if (ts.Count < 2) return null;
            double a = ts.Min() - 3.0 / 304.8;
            double b = ts.Max() + 3.0 / 304.8;
            if (b - a < 20.0 / 304.8) return null;
            var start = p + dir * a;
            var end = p + dir * b;
            return Line.CreateBound(new XYZ(start.X, start.Y, 0), new XYZ(end.X, end.Y, 0));
        }

        // ===================================================== сопоставление ребер

        /// <summary>
        /// Сопоставляет совпадающие краевые рёбра (top/gable) соседних кровель
        /// и помечает их как конёк (ridge) или ендову (valley).
        /// </summary>
        public static void MatchEdges(List<SpRoofInfo> infos)
        {
            // Only top and gable edges can be matched. Internal ridges and valleys were already
            // classified by Analyze.
            var cands = new List<System.Tuple<SpRoofInfo, SpRoofEdge>>();
            foreach (var info in infos)
                foreach (var e in info.Edges)
                    if (e.Kind == "top" || e.Kind == "gable")
                        cands.Add(System.Tuple.Create(info, e));

            for (int i = 0; i < cands.Count; i++)
            {
                var ei = cands[i].Item2;
                // Edges already relabelled by an earlier pass are passed over, so each edge is
                // paired at most once.
                if (ei.Kind == "skip" || ei.Kind == "ridge" || ei.Kind == "valley") continue;
                var mi = ei.Curve.Evaluate(0.5, true);
                for (int j = i + 1; j < cands.Count; j++)
                {
                    var ej = cands[j].Item2;
                    // Two edges of the same roof are never matched here.
                    if (cands[j].Item1 == cands[i].Item1) continue;
                    if (ej.Kind == "skip" || ej.Kind == "ridge" || ej.Kind == "valley") continue;
                    // A match needs midpoints within 20 mm and lengths within 50 mm of each other.
                    if (mi.DistanceTo(ej.Curve.Evaluate(0.5, true)) > 20.0 / 304.8) continue;
                    if (Math.Abs(ei.Curve.Length - ej.Curve.Length) > 50.0 / 304.8) continue;
                    var mid = mi;
                    var dir = (ei.Curve.GetEndPoint(1) - ei.Curve.GetEndPoint(0)).Normalize();
                    var outF = ei.A.N.CrossProduct(dir).Normalize();
                    var center = new XYZ(ei.A.Poly.Average(q => q.X), ei.A.Poly.Average(q => q.Y), 0);
                    // Same inward-direction test as in Analyze: if going into face A leads
                    // downward the edge is a ridge, else a valley.
                    if (new XYZ(outF.X, outF.Y, 0).DotProduct(center - new XYZ(mid.X, mid.Y, 0)) < 0) outF = -outF;
                    ei.Kind = outF.Z < 0 ? "ridge" : "valley";
                    // The pair becomes one ridge or valley between the two faces. The other edge
                    // is marked skip so Dobor makes no second trim for it. The edge objects are
                    // the same ones held in info.Edges, so both roofs see the change.
                    ei.B = ej.A;
                    ej.Kind = "skip";
                    break;
                }
            }
        }

        // ===================================================== создание панелей

        /// <summary>Добавляет общие параметры панелей, если их ещё нет в проекте.</summary>
        public void EnsurePanelParams()
        {
            // Registers the panel parameters for the Generic Model category. Run this before
            // CreatePanels and AssignMarks: S and N skip any parameter the element lacks, so
            // without it the values are silently lost.
            SpParams.Ensure(_doc, new[]
            {
                new KeyValuePair<string, ForgeTypeId>("PelraRel_Обозначение", SpecTypeId.String.Text),
                new KeyValuePair<string, ForgeTypeId>("PelraRel_Наименование", SpecTypeId.String.Text),
                new KeyValuePair<string, ForgeTypeId>("PelraRel_Масса", SpecTypeId.Number),
                new KeyValuePair<string, ForgeTypeId>("PelraRel_Площадь", SpecTypeId.Number),
                new KeyValuePair<string, ForgeTypeId>("PelraRel_Примечание", SpecTypeId.String.Text),
                new KeyValuePair<string, ForgeTypeId>(PMark, SpecTypeId.String.Text),
                new KeyValuePair<string, ForgeTypeId>(PKey, SpecTypeId.String.Text),
                new KeyValuePair<string, ForgeTypeId>(PRoof, SpecTypeId.String.Text)
            }, new[] { BuiltInCategory.OST_GenericModel });
        }

        private List<DirectShape> RoofPanels(string roofUid)
        {
            // A null roofUid returns panels of every roof. Otherwise only panels whose roof
            // parameter equals that UniqueId are returned.
            var f = new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>();
            return f.Where(d => d.ApplicationDataId == PanelDataId
                && (roofUid == null || d.LookupParameter(PRoof)?.AsString() == roofUid)).ToList();
        }

        public bool HasPanels(RoofBase r) => RoofPanels(r.UniqueId).Count > 0;

        /// <summary>Разбивает верхние плоскости кровли на панели ТСП-К.</summary>
        public string CreatePanels(SpRoofInfo info, ElementId materialId, string ral, out int count)
        {
            count = 0;
            var roof = info.Roof;
            // An error message is returned on failure and null on success; count holds the number
            // of panels made.
            if (info.Faces.Count == 0) return "томнинг юқори текисликлари топилмади";
            var old = RoofPanels(roof.UniqueId);
            if (old.Count > 0)
            {
                // With Redo off, a roof that already has panels is left alone. With Redo on, its
                // old panels are deleted first.
                if (!_s.Redo) return "томда аллақачон панеллар бор";
                _doc.Delete(old.Select(x => x.Id).ToList());
            }

            double ustep = _s.ModuleMm * Mm;
            double dmax = _s.MaxLengthMm * Mm;
            // Each inner panel edge is pulled back by half the gap, so two neighbours leave a full
            // GapMm between them. The outer edges of the first and last column are not pulled
            // back.
            double gap = _s.GapMm * Mm / 2;
            double tMm = Math.Round(info.T / Mm);
            // A null material becomes an invalid id, and the solid then gets no material.
            var opt = new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId);

            foreach (var rf in info.Faces)
            {
                int before = count;
                int skipped = 0;
                // границы панелей по ширине и по длине ската
                var ulist = new List<double> { rf.UMin };
                // Same tail rule as Cuts: a remainder under 50 mm joins the previous column. A
                // 3030 mm face with a 1000 mm module gives columns of 1000, 1000 and 1030 mm.
                for (double u = rf.UMin + ustep; u < rf.UMax - 50 * Mm; u += ustep) ulist.Add(u);
                ulist.Add(rf.UMax);
                var slist = new List<double> { rf.SMin };
                var seg = (rf.SMax - rf.SMin) / rf.Cos;
                if (seg > dmax + Mm)
                {
                    int parts = (int)Math.Ceiling(seg / dmax - 1e-9);
                    for (int k = 1; k < parts; k++) slist.Add(rf.SMin + (rf.SMax - rf.SMin) * k / parts);
                }
                slist.Add(rf.SMax);

                // Origin of the face plane, used to lift plan vertices back onto the sloped face.
                var p0 = rf.Face.Origin;
                for (int i = 0; i < ulist.Count - 1; i++)
                for (int j = 0; j < slist.Count - 1; j++)
                {
                    double u1 = ulist[i] + (i > 0 ? gap : 0);
                    double u2 = ulist[i + 1] - (i < ulist.Count - 2 ? gap : 0);
                    double s1 = slist[j];
                    double s2 = slist[j + 1];
                    var rect = new List<XYZ>
                    {
                        rf.C * u1 + rf.S * s1, rf.C * u2 + rf.S * s1,
                        rf.C * u2 + rf.S * s2, rf.C * u1 + rf.S * s2
                    };
                    // The panel rectangle becomes the face outline clipped to that rectangle.
                    // Panels at hips, gables or odd outlines therefore take the real shape.
                    var shp = ClipPoly(rect, rf.Poly);
                    if (shp.Count < 3) continue;
                    var area = Math.Abs(PolyArea(shp));
                    // 0.01 m² (100 cm²) in square feet; slivers below this are dropped.
                    if (area < 0.01 / 0.09290304) continue; // < 100 см²
                    // панель прижимается к плоскости ската: все вершины — в плоскости,
                    // выдавливание ведётся внутрь, против нормали
                    var pts = shp.Select(p => new XYZ(p.X, p.Y,
                        p0.Z - (rf.N.X * (p.X - p0.X) + rf.N.Y * (p.Y - p0.Y)) / rf.N.Z)).ToList();
                    // Each vertex Z above comes from solving N·(p − p0) = 0 for z, which puts the
                    // outline on the face plane. This needs N.Z > 0, which the 0.05 filter in
                    // Analyze ensures.
                    var loop = new CurveLoop();
                    for (int k = 0; k < pts.Count; k++)
                    {
                        var a = pts[k];
                        var b = pts[(k + 1) % pts.Count];
                        // Segments shorter than 1 mm are left out of the loop. If the loop still
                        // cannot be extruded, the catch below counts the panel as skipped.
                        if (a.DistanceTo(b) < Mm) continue;
                        loop.Append(Line.CreateBound(a, b));
                    }
                    Solid solid;
                    try
                    {
                        solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { loop }, -rf.N, info.T, opt);
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        // Only the first extrusion error of each face goes into FaceLog; the
                        // skipped count covers the rest.
                        if (skipped == 1) FaceLog.Add("   хато: " + ex.Message);
                        continue;
                    }

                    var maxS = shp.Max(p => p.DotProduct(rf.S));
                    var minS = shp.Min(p => p.DotProduct(rf.S));
                    // длина — по скату с учётом уклона, ширина — по шагу раскладки
                    double lMm = R10((maxS - minS) / rf.Cos / Mm);
                    // The gaps taken off are added back, so an inner column reports the full
                    // module as its width. Edge columns report their actual remaining width.
                    double wMm = R10((u2 - u1 + (i > 0 ? gap : 0) + (i < ulist.Count - 2 ? gap : 0)) / Mm);
                    // True sloped area in m²: plan area in square feet, divided by Cos, times
                    // 0.09290304.
                    double mMin = area / rf.Cos * 0.09290304;
                    // A panel counts as cut when its true area is under 97% of the nominal length
                    // × width rectangle. A 6000 × 1000 panel clipped to 5.5 m² is cut, because 5.5
                    // < 5.82.
                    bool cut = mMin < (lMm * wMm) / 1e6 * 0.97;

                    var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    ds.ApplicationId = "PelraRel";
                    ds.ApplicationDataId = PanelDataId;
                    try { ds.SetShape(new List<GeometryObject> { solid }); }
                    catch
                    {
                        // If the shape is refused, the empty element is deleted so that no
                        // untagged shape is left behind.
                        _doc.Delete(ds.Id);
                        continue;
                    }
                    try { ds.Name = "Кровельная сэндвич-панель МП ТСП-К"; } catch { }
                    // The key is "length|width|thickness|ral|area", with the area only on cut
                    // panels and numbers in invariant culture. AssignMarks reads the fields back
                    // by position, so their order must not change.
                    string key = string.Join("|",
                        lMm.ToString(CultureInfo.InvariantCulture),
                        wMm.ToString(CultureInfo.InvariantCulture),
                        tMm.ToString(CultureInfo.InvariantCulture),
                        ral ?? "",
                        cut ? mMin.ToString("0.00", CultureInfo.InvariantCulture) : "");
                    S(ds, PRoof, roof.UniqueId);
                    S(ds, PKey, key);
                    S(ds, "PelraRel_Примечание", ral ?? "");
                    // Cut panels record their true area; whole panels record nominal L × W, so
                    // 6000 × 1000 gives 6.00 m².
                    N(ds, "PelraRel_Площадь", Math.Round(cut ? mMin : lMm * wMm / 1e6, 2));
                    count++;
                }
                FaceLog.Add("текислик: N=(" + rf.N.X.ToString("0.00") + ";" + rf.N.Y.ToString("0.00") + ";" + rf.N.Z.ToString("0.00") + "), u " + Math.Round((rf.UMax - rf.UMin) / Mm) + " × s " + Math.Round((rf.SMax - rf.SMin) / Mm) + " мм, нуқта " + rf.Poly.Count + " → панел " + (count - before) + (skipped > 0 ? ", хато " + skipped : ""));
            }
            return null;
        }

        private static double PolyArea(List<XYZ> p)
        {
            // Shoelace formula in plan; the result is signed, positive for a counter-clockwise
            // outline.
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var p1 = p[i];
                var p2 = p[(i + 1) % p.Count];
                a += p1.X * p2.Y - p2.X * p1.Y;
            }
            return a / 2;
        }

        private static List<XYZ> ClipPoly(List<XYZ> rect, List<XYZ> face)
        {
            // Sutherland–Hodgman clipping of the face outline against each rectangle edge in turn.
            // This works because the rectangle is convex; the loop stops early once nothing is
            // left.
            var output = face.Select(p => new XYZ(p.X, p.Y, 0)).ToList();
            // orient makes the inside test hold for either winding of the rectangle.
            double orient = PolyArea(rect) >= 0 ? 1 : -1;
            for (int i = 0; i < rect.Count && output.Count > 0; i++)
            {
                var a = rect[i];
                var b = rect[(i + 1) % rect.Count];
                var input = output;
                output = new List<XYZ>();
                for (int j = 0; j < input.Count; j++)
                {
                    var cur = input[j];
                    var prev = input[(j + input.Count - 1) % input.Count];
                    // The −1e-9 tolerance keeps points lying on a clip edge instead of cutting
                    // them off.
                    bool inC = Side(a, b, cur) * orient >= -1e-9;
                    bool inP = Side(a, b, prev) * orient >= -1e-9;
                    if (inC)
                    {
                        if (!inP) output.Add(Inter(prev, cur, a, b));
                        output.Add(cur);
                    }
                    else if (inP)
                    {
                        output.Add(Inter(prev, cur, a, b));
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Plan cross product: positive when p is left of a→b, zero when p is on the line.
        /// </summary>
        private static double Side(XYZ a, XYZ b, XYZ p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

        private static XYZ Inter(XYZ p, XYZ q, XYZ a, XYZ b)
        {
            double d1 = Side(a, b, p);
            double d2 = Side(a, b, q);
            // t is where the signed side value crosses zero between p and q. It is only called
            // when p and q lie on opposite sides, so d1 − d2 is not zero.
            double t = d1 / (d1 - d2);
            return new XYZ(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t, 0);
        }

        /// <summary>
        /// Rounds to 10 mm. Math.Round uses banker's rounding, so 1235 → 1240 and 1245 → 1240.
        /// </summary>
        private static double R10(double mm) => Math.Round(mm / 10.0) * 10.0;

        // ================================================= марки и спецификация панелей

        /// <summary>Присвоить равным панелям одну марку и количество.</summary>
        public List<SpPanel> AssignMarks()
        {
            // Marks are rebuilt over all panels in the document, not one roof. Adding a roof can
            // therefore renumber the marks of panels made earlier.
            var panels = new List<SpPanel>();
            foreach (var ds in RoofPanels(null))
            {
                var key = ds.LookupParameter(PKey)?.AsString() ?? "";
                var p = key.Split('|');
                // Keys with fewer than three fields are skipped. A number that fails to parse
                // stays 0.
                if (p.Length < 3) continue;
                var sp = new SpPanel { Id = ds.Id, Key = key };
                double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out sp.LengthMm);
                double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sp.WidthMm);
                double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out sp.ThickMm);
                sp.Material = p.Length > 3 ? p[3] : "";
                // The panel counts as cut only when the fifth field is present and not empty, as
                // CreatePanels writes it for cut panels.
                sp.Cut = p.Length > 4 && p[4] != "";
                sp.AreaM2 = ds.LookupParameter("PelraRel_Площадь")?.AsDouble() ?? 0;
                sp.Note = ds.LookupParameter(PRoof)?.AsString();
                panels.Add(sp);
            }
            // Panels with identical keys share one mark. Whole panels come before cut ones, then
            // longer, then wider, then larger groups, and marks run Prefix1, Prefix2, … in that
            // order.
            var groups = panels.GroupBy(p => p.Key).Select(g => g.ToList())
                .OrderBy(g => g[0].Cut ? 1 : 0)
                .ThenByDescending(g => g[0].LengthMm).ThenByDescending(g => g[0].WidthMm)
                .ThenByDescending(g => g.Count)
                .ToList();
            int i = 1;
            foreach (var g in groups)
            {
                string mark = _s.Prefix + (i++);
                foreach (var p in g)
                {
                    p.Mark = mark;
                    var e = _doc.GetElement(p.Id);
                    if (e == null) continue;
                    S(e, PMark, mark);
                    try { e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(mark); } catch { }
                    // Mass uses the nominal length × width even for cut panels: 6000 × 1000 gives
                    // 6 m² times the catalogue mass per m².
                    double m2 = p.LengthMm * p.WidthMm / 1e6;
                    S(e, "PelraRel_Обозначение", SpRoofCatalog.Designation(p.LengthMm, p.WidthMm, p.ThickMm));
                    S(e, "PelraRel_Наименование", SpRoofCatalog.GroupName(p.ThickMm));
                    N(e, "PelraRel_Масса", Math.Round(m2 * SpRoofCatalog.MassPerM2(p.ThickMm), 1));
                }
            }
            return panels;
        }

        public ViewSchedule EnsurePanelSchedule()
        {
            var prefParam = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == SpecName);
            // A schedule with this name is returned as it is, without updating its fields. The
            // fields are only set up when the schedule is first made.
            if (prefParam != null) return prefParam;
            var markId = SpParams.Id(_doc, PMark);
            // With no mark parameter nothing is created and null is returned.
            if (markId == ElementId.InvalidElementId) return null;
            var v = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            try { v.Name = SpecName; } catch { }
            var def = v.Definition;
            var all = def.GetSchedulableFields();
            // The name field groups rows under headers and is hidden; rows are then sorted by
            // mark.
            var f1 = Add(def, all, SpParams.Id(_doc, "PelraRel_Наименование")); // группировка
            var f2 = Add(def, all, markId);
            var f3 = Add(def, all, SpParams.Id(_doc, "PelraRel_Обозначение"));
            var countField = all.FirstOrDefault(f => f.FieldType == ScheduleFieldType.Count);
            var f4 = countField != null ? def.AddField(countField) : null;
            var f5 = Add(def, all, SpParams.Id(_doc, "PelraRel_Масса"));
            var f6 = Add(def, all, SpParams.Id(_doc, "PelraRel_Площадь"));
            var f7 = Add(def, all, SpParams.Id(_doc, "PelraRel_Примечание"));
            Head(f2, "Марка, поз.", 20); Head(f3, "Обозначение", 65); Head(f4, "Кол., шт.", 15);
            Head(f5, "Масса, кг", 20); Head(f6, "Площадь, м²", 20); Head(f7, "Примечание", 25);
            foreach (var f in new[] { f5, f6 })
                if (f != null) { try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { } }
            if (f1 != null)
            {
                f1.IsHidden = true;
                def.AddSortGroupField(new ScheduleSortGroupField(f1.FieldId) { ShowHeader = true });
            }
            if (f2 != null)
            {
                def.AddSortGroupField(new ScheduleSortGroupField(f2.FieldId));
                // The filter keeps only elements whose mark starts with the prefix, so other
                // Generic Model elements stay out.
                try { def.AddFilter(new ScheduleFilter(f2.FieldId, ScheduleFilterType.BeginsWith, _s.Prefix)); } catch { }
            }
            // Not itemized: panels with equal values fold into one row. The count column gives the
            // piece count, and mass and area show totals.
            def.IsItemized = false;
            def.ShowGrandTotal = true;
            def.ShowGrandTotalTitle = true;
            def.ShowGrandTotalCount = true;
            try { def.GrandTotalTitle = "Итого:"; } catch { }
            return v;
        }

        private static ScheduleField Add(ScheduleDefinition def, IList<SchedulableField> all, ElementId id)
        {
            // Prefers the instance field for the parameter, then any field with that id. It
            // returns null when there is none or AddField fails, and every caller checks for null.
            if (id == null || id == ElementId.InvalidElementId) return null;
            var f = all.FirstOrDefault(x => x.FieldType == ScheduleFieldType.Instance && x.ParameterId == id)
                 ?? all.FirstOrDefault(x => x.ParameterId == id);
            if (f == null) return null;
            try { return def.AddField(f); } catch { return null; }
        }

        private static void Head(ScheduleField f, string text, double mm)
        {
            if (f == null) return;
            try
            {
                f.ColumnHeading = text;
                // The column width in mm is converted to feet.
                f.GridColumnWidth = mm / 304.8;
            }
            catch { }
        }

        // ================================================= спецификация узлов и доборы

        /// <summary>Удаляет детали узлов и доборов, созданные этим модулем.</summary>
        public int DeleteOldDobor()
        {
            // Deletes every trim and quantity element in the document, not just those of one roof,
            // and returns how many were deleted.
            var elems = new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(d => d.ApplicationDataId == AppDataId).Select(d => d.Id).ToList();
            if (elems.Count > 0) _doc.Delete(elems);
            return elems.Count;
        }

        /// <summary>Коньки, ендовы и торцевые планки по контуру кровли; саморезы, заклепки, герметик.</summary>
        public void Dobor(SpRoofInfo info, List<SpPanel> panels, string ral)
        {
            // Thickness in mm picks the fastener length that goes into the panel-fixing item name.
            double tMm = Math.Round(info.T / Mm);
            int len = SpDobor.ScrewLength(tMm + 40);
            foreach (var edge in info.Edges)
            {
                double len0 = edge.Curve.Length;
                var org = edge.Curve.GetEndPoint(0);
                // org and path are the edge start and its unit direction; Piece extrudes the trim
                // along path for the edge length.
                var path = (edge.Curve.GetEndPoint(1) - org).Normalize();
                switch (edge.Kind)
                {
                    case "ridge":
                    {
                        // Each branch adds the edge length in metres to its counter.
                        Ridge += len0 / Mm / 1000;
                        var it = SpRoofCatalog.Ridge();
                        // Ridge trim legs go down each adjoining face. With no second face, the
                        // second leg is the opposite of the first: upslope on the same face.
                        Piece(it, ral, org, path, len0, Down(edge.A, path), it.LegAMm,
                            edge.B == null ? -Down(edge.A, path) : Down(edge.B, path), it.LegBMm);
                        // 3.3 Конёк: по 2 уплотнителя, саморезы, негорючий утеплитель в конёк
                        Record(SpRoofCatalog.RidgeIn(), len0, ral);
                        // Two seals per started metre: a 7.2 m ridge gives 2 × 8 = 16.
                        Fix("Кровля — Узел 3.3 — Конёк", "Уплотнитель кровельный МП ТСП-К-А (1000 мм)",
                            "шт", 2 * Math.Ceiling(len0 / Mm / 1000.0));
                        if (_s.Fasteners)
                        {
                            // Count(7.2 m, 300) = ceil(24.0) + 1 = 25, so 50 screws for the two
                            // rows.
                            Fix("Кровля — Узел 3.3 — Конёк", "Саморез Ø4,8×19(28) с ЭПДМ-прокладкой, шаг 300 мм", "шт", 2 * Count(len0, 300));
                            Fix("Кровля — Узел 3.3 — Конёк", "Саморез Ø4,2×16 с прессшайбой (ФИ29), шаг 300 мм", "шт", 2 * Count(len0, 300));
                        }
                        Fix("Кровля — Узел 3.3 — Конёк", "Утеплитель минераловатный (заполнение конька, ≥17 кг/м³)",
                            "п.м", len0 / Mm / 1000);
                        break;
                    }
                    case "valley":
                        Valley += len0 / Mm / 1000;
                        // ендова — фасонный лист по проекту, в альбоме узла нет
                        Fix("Кровля — Ендова", "Ендова — фасонный элемент по проекту (в альбоме ТСП узла нет)",
                            "п.м", len0 / Mm / 1000);
                        break;
                    case "eave":
                    {
                        Eave += len0 / Mm / 1000;
                        var it = SpRoofCatalog.Eave(tMm);
                        // Eave trim: one leg straight down and one along S, toward the lower edge
                        // of the face.
                        Piece(it, ral, org, path, len0, -Autodesk.Revit.DB.XYZ.BasisZ, it.LegAMm, edge.A.S, it.LegBMm);
                        Record(SpRoofCatalog.Corner("Кровля — Узел 3.5.4 — Карниз (неорганизованный водосток)"), len0, ral);
                        // 3.5.4 Карниз: уплотнитель-заглушка и крепёж
                        Fix("Кровля — Узел 3.5.4 — Карниз (неорганизованный водосток)",
                            "Уплотнитель кровельный МП ТСП-К-В (1000 мм)", "шт", Math.Ceiling(len0 / Mm / 1000.0));
                        if (_s.Fasteners)
                        {
                            Fix("Кровля — Узел 3.5.4 — Карниз (неорганизованный водосток)",
                                "Саморез Ø4,2×16 с прессшайбой, шаг 300 мм", "шт", Count(len0, 300));
                            Fix("Кровля — Узел 3.5.4 — Карниз (неорганизованный водосток)",
                                "Саморез Ø4,8×19(28) с ЭПДМ-прокладкой", "шт", Count(len0, 300));
                        }
                        break;
                    }
                    case "top":
                    {
                        TopWall += len0 / Mm / 1000;
                        var it = SpRoofCatalog.TopWall(tMm);
                        Piece(it, ral, org, path, len0, -Autodesk.Revit.DB.XYZ.BasisZ, it.LegAMm, edge.A.S, it.LegBMm);
                        // 3.5.1 Примыкание к стене: уплотнитель, саморезы в 2 ряда
                        Record(SpRoofCatalog.Corner("Кровля — Узел 3.5.1 — Примыкание к стене (верх односкатной кровли)"), len0, ral);
                        Fix("Кровля — Узел 3.5.1 — Примыкание к стене (верх односкатной кровли)",
                            "Уплотнитель кровельный МП ТСП-К-А (1000 мм)", "шт", Math.Ceiling(len0 / Mm / 1000.0));
                        if (_s.Fasteners)
                        {
                            Fix("Кровля — Узел 3.5.1 — Примыкание к стене (верх односкатной кровли)",
                                "Саморез Ø4,8×19(28) с ЭПДМ-прокладкой, шаг 300 мм", "шт", 2 * Count(len0, 300));
                            Fix("Кровля — Узел 3.5.1 — Примыкание к стене (верх односкатной кровли)",
                                "Саморез Ø4,2×16 с прессшайбой, шаг 300 мм", "шт", Count(len0, 300));
                        }
                        break;
                    }
                    // A matched duplicate edge: continue moves on to the next edge and adds
                    // nothing.
                    case "skip": continue;
                    default:
                    {
                        // Gables and any other edge kind fall through to here. The second leg
                        // points horizontally toward the face centre.
                        Gable += len0 / Mm / 1000;
                        var it = SpRoofCatalog.Gable(tMm);
                        var inn = Inward(edge.A, edge.Curve);
                        Piece(it, ral, org, path, len0, -Autodesk.Revit.DB.XYZ.BasisZ, it.LegAMm, inn, it.LegBMm);
                        // 3.5.3 Торец кровли: саморезы обеими рядами
                        if (_s.Fasteners)
                        {
                            Fix("Кровля — Узел 3.5.3 — Торец кровли", "Саморез Ø4,8×19(28) с ЭПДМ-прокладкой, шаг 300 мм", "шт", 2 * Count(len0, 300));
                            Fix("Кровля — Узел 3.5.3 — Торец кровли", "Саморез Ø4,2×16 с прессшайбой, шаг 300 мм", "шт", Count(len0, 300));
                        }
                        break;
                    }
                }
            }

            if (_s.Fasteners)
            {
                // 3.1 Крепление панелей: самонарезающие винты крепления к прогонам
                double prin = Math.Max(500, _s.PurlinStepMm);
                double n = 0;
                // Three fixings per purlin line, one line per started step plus one. A 6000 mm
                // panel at a 1200 mm step gives (5 + 1) × 3 = 18.
                foreach (var p in panels) n += (Math.Ceiling(p.LengthMm / prin) + 1) * 3;
                Fix("Кровля — Узел 3.1 — Крепление панелей", "Самонарезающий винт SmartBOLT / саморез Ø5,5×" + len + " с ЭПДМ-прокладкой, шаг 500 мм", "шт", n);
                // продольный стык: вдоль гофра саморезы с ЭПДМ с шагом 300 мм
                Fix("Кровля — Узел 3.1 — Крепление панелей", "Саморез Ø4,8×19(28) с ЭПДМ-прокладкой, шаг 300 мм вдоль гофра (продольный стык)", "шт",
                    Math.Ceiling(info.LapSeam / (300 * Mm)));
                Fix("Кровля — Узел 3.1 — Крепление панелей", "Герметик полиуретановый (продольный стык, шов 5 мм)",
                    "п.м", info.LapSeam / Mm / 1000);
                Fix("Кровля — Узел 3.1 — Крепление панелей", "Уплотнитель терморазделяющая полоса",
                    "п.м", info.LapSeam / Mm / 1000);
                // 3.4 Удлинение кровли: заклепки и саморезы в нахлёсте, герметик поперёк
                if (info.EndLaps > 0)
                {
                    // Two rivets per started 300 mm of cross lap.
                    Fix("Кровля — Узел 3.4 — Удлинение кровли (нахлёст)", "Заклепка Ø4,8×10, шаг не более 300 мм", "шт",
                        Math.Ceiling(info.EndLap / (300 * Mm)) * 2);
                    Fix("Кровля — Узел 3.4 — Удлинение кровли (нахлёст)", "Саморез Ø4,8×19(28) с ЭПДМ-прокладкой, шаг 500 мм", "шт",
                        Math.Ceiling(info.EndLap / (500 * Mm)));
                    Fix("Кровля — Узел 3.4 — Удлинение кровли (нахлёст)", "Герметик полиуретановый (поперечный стык)",
                        "п.м", info.EndLap / Mm / 1000);
                }
            }
        }

        /// <summary>Нормаль+ход → направление «вниз по скату» (ориентация уголка S_leg).</summary>
        private static Autodesk.Revit.DB.XYZ Down(SpRoofFace f, Autodesk.Revit.DB.XYZ path)
        {
            // N × path lies in the face plane at right angles to the edge; it is flipped so it
            // points down the slope.
            var z = f.N.CrossProduct(path).Normalize();
            if (z.Z > 0) z = -z;
            return z;
        }

        /// <summary>Горизонтальная нормаль ребра, направленная к центру ската.</summary>
        private static Autodesk.Revit.DB.XYZ Inward(SpRoofFace f, Autodesk.Revit.DB.Curve c)
        {
            // The centre comes from the face's C/S extents; it is a plan point, since C and S are
            // horizontal.
            var mid = c.Evaluate(0.5, true);
            var center = f.C * ((f.UMin + f.UMax) / 2) + f.S * ((f.SMin + f.SMax) / 2);
            var d = c.GetEndPoint(1) - c.GetEndPoint(0);
            // A horizontal perpendicular to the edge, flipped to point toward that centre.
            var n = new Autodesk.Revit.DB.XYZ(-d.Y, d.X, 0).Normalize();
            if (n.DotProduct(new Autodesk.Revit.DB.XYZ(center.X - mid.X, center.Y - mid.Y, 0)) < 0) n = -n;
            return n;
        }

        /// <summary>Количество крепежа: по концам и через шаг, с запасом 1 шт.</summary>
        private static int Count(double lengthFt, double stepMm) =>
            (int)Math.Ceiling(lengthFt / (stepMm / 304.8)) + 1;

        private void Fix(string node, string name, string unit, double qty)
        {
            // Equal node and name add together. The unit comes from the first call for that key.
            string key = node + "|" + name;
            if (!_qty.TryGetValue(key, out var q))
                _qty[key] = q = new SpQty { Node = node, Name = name, Unit = unit };
            q.Qty += qty;
        }

        private void Record(SpRoofItem it, double len, string ral)
        {
            // Lengths are summed in feet per node, code and colour, then output as one row each by
            // WriteQuantities.
            string key = it.Node + "|" + it.Code + "|" + ral;
            if (!_items.TryGetValue(key, out var x))
                _items[key] = x = new System.Tuple<SpRoofItem, double[], string>(it, new double[1], ral);
            x.Item2[0] += len;
        }

        private void Piece(SpRoofItem it, string ral, XYZ org, XYZ path, double len,
            XYZ legA, double la, XYZ legB, double lb)
        {
            // Edges under 50 mm get no piece.
            if (len < 50 / 304.8) return;
            var solids = new List<GeometryObject>();
            double thk = 2.0 / 304.8; // 2 мм
            // Each leg is a 2 mm thick plate: a rectangle spanned by the leg direction and its
            // normal, extruded along the edge. A null or zero leg, a non-positive length, or a leg
            // parallel to the edge is left out.
            var legs = new[] { System.Tuple.Create(legA, la * Mm), System.Tuple.Create(legB, lb * Mm) };
            foreach (var leg in legs)
            {
                if (leg.Item1 == null || leg.Item1.GetLength() < 1e-6 || leg.Item2 <= 0) continue;
                var hd = leg.Item1.Normalize();
                var nrm = path.CrossProduct(hd);
                if (nrm.GetLength() < 1e-6) continue;
                nrm = nrm.Normalize();
                var loop = new CurveLoop();
                var p0 = org;
                var p1 = org + hd * leg.Item2;
                var p2 = p1 + nrm * thk;
                var p3 = org + nrm * thk;
                loop.Append(Line.CreateBound(p0, p1));
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p0));
                try { solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, path, len)); }
                catch { }
            }
            // The element is made and counted even when no leg solid could be built, so quantities
            // still hold for it.
            var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "PelraRel";
            ds.ApplicationDataId = AppDataId;
            try { if (solids.Count > 0) ds.SetShape(solids); } catch { }
            try { ds.Name = it.Code + " " + it.Name; } catch { }
            // Length in metres; the piece's mass is this length times the item's kg per metre.
            double m = len / Mm / 1000;
            WriteItem(ds, it, m, ral);
            Pieces++;
            Meters += m;
        }

        private void WriteItem(DirectShape ds, SpRoofItem it, double m, string ral)
        {
            S(ds, "PelraRel_Узел", it.Node);
            S(ds, "PelraRel_Обозначение", it.Code);
            S(ds, "PelraRel_Наименование", it.Name + ", развёртка " + Math.Round(it.DevMm) + " мм, t=0,5 мм");
            N(ds, "PelraRel_Количество", Math.Round(m, 2));
            S(ds, "PelraRel_ЕдИзм", "п.м");
            N(ds, "PelraRel_Масса", Math.Round(m * it.KgM, 2));
            S(ds, "PelraRel_Примечание", ral);
        }

        /// <summary>Ведомость деталей по узлам и — если включено — ведомость креплений.</summary>
        public void WriteQuantities()
        {
            // Emits one element per recorded item with its total length, then one per Fix
            // quantity. The dictionaries are not cleared, so a second call would add every row
            // again.
            foreach (var x in _items.Values)
            {
                var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = "PelraRel";
                ds.ApplicationDataId = AppDataId;
                try { ds.Name = x.Item1.Code + " " + x.Item1.Name; } catch { }
                WriteItem(ds, x.Item1, x.Item2[0] / Mm / 1000, x.Item3);
                Meters += x.Item2[0] / Mm / 1000;
            }
            foreach (var q in _qty.Values)
            {
                var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = "PelraRel";
                ds.ApplicationDataId = AppDataId;
                try { ds.Name = q.Name; } catch { }
                S(ds, "PelraRel_Узел", q.Node);
                S(ds, "PelraRel_Обозначение", "");
                S(ds, "PelraRel_Наименование", q.Name);
                // Piece counts are rounded to whole numbers; other units keep one decimal.
                N(ds, "PelraRel_Количество", Math.Round(q.Qty, q.Unit == "шт" ? 0 : 1));
                S(ds, "PelraRel_ЕдИзм", q.Unit);
                double um = UnitMass(q.Name);
                // Mass is written only for names UnitMass knows.
                if (um > 0) N(ds, "PelraRel_Масса", Math.Round(q.Qty * um, 2));
            }
        }

        /// <summary>Примерная масса одной штуки крепежа, кг.</summary>
        private static double UnitMass(string name)
        {
            string n = name ?? "";
            // The first match wins. For the Ø5,5 screw the mass scales with the length in the
            // name: 190 → 190 × 0.00021 ≈ 0.040 kg.
            var m = System.Text.RegularExpressions.Regex.Match(n, @"Ø5,5×(\d+)");
            if (m.Success) return double.Parse(m.Groups[1].Value) * 0.00021;
            if (n.Contains("4,8×19")) return 0.0035;
            if (n.Contains("4,2×16")) return 0.0020;
            if (n.Contains("Заклепка")) return 0.0015;
            if (n.Contains("Уплотнитель кровельный")) return 0.050;
            if (n.Contains("терморазделяющая")) return 0.020;
            return 0;
        }

        private static void S(Element e, string name, string v)
        {
            var p = e.LookupParameter(name);
            // Missing, read-only or non-text parameters are skipped without error; N below does
            // the same for numeric parameters.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
            try { p.Set(v ?? ""); } catch { }
        }

        private static void N(Element e, string name, double v)
        {
            var p = e.LookupParameter(name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
            try { p.Set(v); } catch { }
        }

        public ViewSchedule EnsureDoborSchedule()
        {
            var ex = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == DoborSpecName);
            if (ex != null) return ex;
            var v = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            try { v.Name = DoborSpecName; } catch { }
            var def = v.Definition;
            var all = def.GetSchedulableFields();
            var f1 = Add(def, all, SpParams.Id(_doc, "PelraRel_Узел"));
            var f2 = Add(def, all, SpParams.Id(_doc, "PelraRel_Обозначение"));
            var f3 = Add(def, all, SpParams.Id(_doc, "PelraRel_Наименование"));
            var f4 = Add(def, all, SpParams.Id(_doc, "PelraRel_Количество"));
            var f5 = Add(def, all, SpParams.Id(_doc, "PelraRel_ЕдИзм"));
            var f6 = Add(def, all, SpParams.Id(_doc, "PelraRel_Масса"));
            var f7 = Add(def, all, SpParams.Id(_doc, "PelraRel_Примечание"));
            Head(f2, "Обозначение", 20); Head(f3, "Наименование", 85); Head(f4, "Кол.", 15);
            Head(f5, "Ед. изм.", 15); Head(f6, "Масса, кг", 18); Head(f7, "Примечание", 22);
            foreach (var f in new[] { f4, f6 })
                if (f != null) { try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { } }
            if (f1 != null)
            {
                f1.IsHidden = true;
                def.AddSortGroupField(new ScheduleSortGroupField(f1.FieldId) { ShowHeader = true });
                // Only elements whose node value starts with this word are listed; every node
                // written in this file starts with it.
                try { def.AddFilter(new ScheduleFilter(f1.FieldId, ScheduleFilterType.BeginsWith, "Кровля")); } catch { }
            }
            // Rows sort by code, then name, then colour. Equal rows fold together because the
            // schedule is not itemized.
            if (f2 != null) def.AddSortGroupField(new ScheduleSortGroupField(f2.FieldId));
            if (f3 != null) def.AddSortGroupField(new ScheduleSortGroupField(f3.FieldId));
            if (f7 != null) def.AddSortGroupField(new ScheduleSortGroupField(f7.FieldId));
            def.IsItemized = false;
            def.ShowGrandTotal = false;
            return v;
        }

        /// <summary>Материал панели из несущего (или первого) слоя конструкции типа кровли.</summary>
        public static ElementId CoreMaterial(RoofBase r)
        {
            try
            {
                // The structural layer's material is used, else the first layer's. Any failure
                // returns an invalid id.
                var cs = (r.RoofType as HostObjAttributes)?.GetCompoundStructure();
                if (cs == null) return ElementId.InvalidElementId;
                var layers = cs.GetLayers();
                var roof = layers.FirstOrDefault(l => l.Function == MaterialFunctionAssignment.Structure) ?? layers.FirstOrDefault();
                return roof?.MaterialId ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }
    }
}
