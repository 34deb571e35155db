/*
 * Matches rows exported from LIRA to Revit host elements, converting millimetre coordinates to
 * Revit feet with the configured offsets and a tolerance of at least 1 mm. Match groups rows by
 * entity kind and collects the candidate elements of that kind once per group through Collect.
 * Find then picks the closest fitting host for each row, using a geometric test that depends on
 * the entity kind. Rows that land on the same element are merged into one LiraHostDemand. Rows
 * with no host are added to Unmatched, which is never cleared, so it keeps growing across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    public sealed class LiraMatcher
    {
        private readonly Document _doc;
        private readonly LiraSettings _s;
        private readonly double _tol;

        public List<LiraUnmatched> Unmatched { get; } = new List<LiraUnmatched>();

        public LiraMatcher(Document doc, LiraSettings s)
        {
            _doc = doc;
            _s = s;
            // The tolerance is raised to at least 1 mm and then converted to feet: a ToleranceMm
            // of 0 gives 1/304.8 ≈ 0.00328 ft, and 50 gives about 0.164 ft.
            _tol = Math.Max(s.ToleranceMm, 1) / 304.8;
        }

        /// <summary>
        /// Adds the per-axis offsets, then divides by 304.8 to convert millimetres to feet. A NaN Z
        /// counts as 0, so a row without a height is placed at the Z offset.
        /// </summary>
        private XYZ Pt(double xMm, double yMm, double zMm)
            => new((xMm + _s.OffsetXMm) / 304.8,
                   (yMm + _s.OffsetYMm) / 304.8,
                   ((double.IsNaN(zMm) ? 0 : zMm) + _s.OffsetZMm) / 304.8);

        public List<LiraHostDemand> Match(List<LiraRow> rows)
        {
            // Keyed by host element id, so several LIRA rows that resolve to the same Revit
            // element add to one demand.
            var map = new Dictionary<ElementId, LiraHostDemand>();
            // The key is entity plus LIRA element id, so a LIRA element that appears in several
            // rows is reported as unmatched only once.
            var miss = new HashSet<string>();

            foreach (var grp in rows.GroupBy(r => r.Entity))
            {
                // Candidates are collected once per entity group rather than once per row, because
                // Collect scans the whole document and builds geometry for every element.
                var hosts = Collect(grp.Key);
                foreach (var r in grp)
                {
                    var host = Find(grp.Key, hosts, r, out var ratio);
                    if (host == null)
                    {
                        // The reason text depends on whether the document has any candidates of
                        // this kind at all, or has candidates but none passed the geometric test.
                        if (miss.Add(grp.Key + "|" + r.ElementId))
                            Unmatched.Add(new LiraUnmatched
                            {
                                Entity = grp.Key,
                                ElementId = r.ElementId,
                                Reason = hosts.Count == 0
                                    ? "Revit'да бу турдаги элемент йўқ"
                                    : "Revit элементи топилмади (координата / силжиш / аниқликни текширинг)"
                            });
                        continue;
                    }

                    if (!map.TryGetValue(host.E.Id, out var d))
                    {
                        d = new LiraHostDemand { Entity = grp.Key, Host = host.E };
                        map[host.E.Id] = d;
                    }
                    d.Rows.Add(r);
                    d.LiraIds.Add(r.ElementId);
                    // Only beams store a position ratio along the host line; for other kinds the
                    // ratio from Find is discarded.
                    if (grp.Key == LiraEntity.Beam)
                        d.BeamRatio[r] = ratio;
                }
            }

            // Sorting by entity and then by host id makes the output order independent of the
            // order of the input rows.
            return map.Values.OrderBy(x => x.Entity).ThenBy(x => x.Host.Id.Value).ToList();
        }

        /// <summary>
        /// Per-element cache for one Match group. Axis is filled only for columns, Line for beams
        /// and walls, and Half only for walls. Solids is filled lazily by InsidePlan.
        /// </summary>
        private sealed class Host
        {
            public Element E;
            public BoundingBoxXYZ Box;
            public XYZ Axis;          // column centre
            public Line Line;         // beam / wall centre line
            public double Half;       // wall half width
            public List<Solid> Solids;// slab / foundation
        }

        private List<Host> Collect(LiraEntity e)
        {
            var list = new List<Host>();
            IEnumerable<Element> src;
            switch (e)
            {
                case LiraEntity.Column:
                    src = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType();
                    break;
                case LiraEntity.Beam:
                    src = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
                    break;
                case LiraEntity.Wall:
                    src = new FilteredElementCollector(_doc).OfClass(typeof(Wall));
                    break;
                case LiraEntity.Foundation:
                    src = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType();
                    break;
                default:
                    src = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType();
                    break;
            }

            foreach (var el in src)
            {
                // Elements without a bounding box are skipped, because every Find test relies on
                // Box.
                var bb = el.get_BoundingBox(null);
                if (bb == null) continue;
                var h = new Host { E = el, Box = bb };

                switch (e)
                {
                    case LiraEntity.Column:
                        // The column axis comes from the location point; if there is none, it
                        // falls back to the centre of the bounding box.
                        h.Axis = (el.Location as LocationPoint)?.Point ?? ((bb.Min + bb.Max) / 2);
                        break;
                    case LiraEntity.Beam:
                    case LiraEntity.Wall:
                    {
                        // Beams and walls need a location curve with distinct ends, otherwise the
                        // element is dropped from the candidates. CreateBound keeps only the chord
                        // between the end points, so an arc is matched against its straight chord.
                        if (!(el.Location is LocationCurve lc) || lc.Curve == null) continue;
                        var a = lc.Curve.GetEndPoint(0);
                        var b = lc.Curve.GetEndPoint(1);
                        if (a.DistanceTo(b) < 1e-6) continue;
                        h.Line = Line.CreateBound(a, b);
                        if (e == LiraEntity.Wall)
                            h.Half = ((Wall)el).Width / 2;
                        break;
                    }
                }
                list.Add(h);
            }
            return list;
        }

        private Host Find(LiraEntity e, List<Host> hosts, LiraRow r, out double ratio)
        {
            // Non-beam kinds always report 0.5, and Match ignores that value.
            ratio = 0.5;
            switch (e)
            {
                case LiraEntity.Column:
                    // Columns and beams need start and end coordinates, while walls, slabs and
                    // foundations need a single point. A row missing the required data ends up in
                    // Unmatched.
                    if (!r.HasLine) return null;
                    return FindColumn(hosts, r);

                case LiraEntity.Beam:
                    if (!r.HasLine) return null;
                    return FindBeam(hosts, r, out ratio);

                case LiraEntity.Wall:
                    if (!r.HasPoint) return null;
                    return FindWall(hosts, Pt(r.X, r.Y, r.Z));

                // Handles every kind other than column, beam and wall, matching the floor or
                // foundation candidates from Collect by volume.
                default:
                    if (!r.HasPoint) return null;
                    return FindSolid(hosts, Pt(r.X, r.Y, r.Z));
            }
        }

        // Вертикаль устун: оралиқ, ўқи ± tol, баландлиги
        private Host FindColumn(List<Host> hosts, LiraRow r)
        {
            var p1 = Pt(r.StartX, r.StartY, r.StartZ);
            var p2 = Pt(r.EndX, r.EndY, r.EndZ);
            var m = (p1 + p2) / 2;

            Host best = null; double bd = double.MaxValue;
            foreach (var h in hosts)
            {
                // The midpoint of the LIRA bar must lie within the host's height ± tol and within
                // tol of the axis in plan; among those hosts the nearest axis wins.
                if (m.Z < h.Box.Min.Z - _tol || m.Z > h.Box.Max.Z + _tol) continue;
                double d = Math.Sqrt((m.X - h.Axis.X) * (m.X - h.Axis.X) + (m.Y - h.Axis.Y) * (m.Y - h.Axis.Y));
                if (d <= _tol && d < bd) { best = h; bd = d; }
            }
            return best;
        }

        // Динамик нуқта ва йўналиш бўйича нисбат: LIRA'нинг PositionRatio қийматига суянади.
        private Host FindBeam(List<Host> hosts, LiraRow r, out double ratio)
        {
            ratio = 0.5;
            var p1 = Pt(r.StartX, r.StartY, r.StartZ);
            var p2 = Pt(r.EndX, r.EndY, r.EndZ);
            var m = (p1 + p2) / 2;
            // The direction is compared only in plan. For a vertical LIRA bar d has zero length,
            // so the direction test below is skipped.
            var d = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0);
            // The ratio is clamped to [0, 1] and NaN becomes 0.5, so 1.3 turns into 1.
            double rr = double.IsNaN(r.PositionRatio) ? 0.5 : Math.Max(0, Math.Min(1, r.PositionRatio));
            var pos = p1 + (p2 - p1) * rr;

            Host best = null; double bd = double.MaxValue;
            foreach (var h in hosts)
            {
                var a = h.Line.GetEndPoint(0);
                var b = h.Line.GetEndPoint(1);
                var u = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                double L = u.GetLength();
                if (L < 1e-6) continue;
                // After normalising, a host is rejected when |cos| between the two directions is
                // below 0.95 (about 18°). Using the absolute value accepts both parallel and
                // reversed orientations.
                u /= L;

                // йўналиш мос (баравар ёки терс)
                if (d.GetLength() > 1e-6 && Math.Abs(d.Normalize().DotProduct(u)) < 0.95) continue;

                // ўқ бўйида ва масофа
                var v = new XYZ(m.X - a.X, m.Y - a.Y, 0);
                // t is the projection of the midpoint along the host axis and must lie within
                // [−tol, L + tol]. perp is the 2D cross product, which gives the distance from the
                // host's centre line.
                double t = v.DotProduct(u);
                if (t < -_tol || t > L + _tol) continue;
                double perp = Math.Abs(v.X * u.Y - v.Y * u.X);
                if (perp > _tol) continue;
                if (m.Z < h.Box.Min.Z - _tol || m.Z > h.Box.Max.Z + _tol) continue;

                // The best host is the one with the smallest perpendicular offset. The ratio is
                // recomputed only when best changes, so it always belongs to the host that is
                // returned. It is measured from the host's own start point: with L = 10 ft and pos
                // 2.5 ft along it, ratio = 0.25.
                if (perp < bd)
                {
                    bd = perp; best = h;
                    var rel = new XYZ(pos.X - a.X, pos.Y - a.Y, 0);
                    ratio = Math.Max(0, Math.Min(1, rel.DotProduct(u) / L));
                }
            }
            return best;
        }

        private Host FindWall(List<Host> hosts, XYZ p)
        {
            Host best = null; double bd = double.MaxValue;
            foreach (var h in hosts)
            {
                // The point must lie within the wall's height and length and within Half + tol of
                // the centre line. For example, a 200 mm wall with a 10 mm tolerance accepts a
                // point 105 mm off the centre line.
                if (p.Z < h.Box.Min.Z - _tol || p.Z > h.Box.Max.Z + _tol) continue;
                var a = h.Line.GetEndPoint(0);
                var b = h.Line.GetEndPoint(1);
                var u = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                double L = u.GetLength();
                if (L < 1e-6) continue;
                u /= L;
                var v = new XYZ(p.X - a.X, p.Y - a.Y, 0);
                double t = v.DotProduct(u);
                if (t < -_tol || t > L + _tol) continue;
                double perp = Math.Abs(v.X * u.Y - v.Y * u.X);
                if (perp > h.Half + _tol) continue;
                if (perp < bd) { bd = perp; best = h; }
            }
            return best;
        }

        // Плита / пойдевор — ҳажм ичида
        private Host FindSolid(List<Host> hosts, XYZ p)
        {
            Host best = null; double bd = double.MaxValue;
            foreach (var h in hosts)
            {
                var bb = h.Box;
                // A cheap bounding-box test runs first, then the exact plan test. Among the hits,
                // the element whose mid-height is closest to p.Z wins, which separates slabs
                // stacked at different levels.
                if (p.X < bb.Min.X - _tol || p.X > bb.Max.X + _tol) continue;
                if (p.Y < bb.Min.Y - _tol || p.Y > bb.Max.Y + _tol) continue;
                if (p.Z < bb.Min.Z - _tol || p.Z > bb.Max.Z + _tol) continue;

                if (!InsidePlan(h, p)) continue;
                double cz = Math.Abs(p.Z - (bb.Min.Z + bb.Max.Z) / 2);
                if (cz < bd) { bd = cz; best = h; }
            }
            return best;
        }

        /// <summary>
        /// Solids are extracted once per Host and reused for later rows of the same group. A
        /// failure while reading geometry leaves the list empty, and then the box test alone
        /// decides.
        /// </summary>
        private bool InsidePlan(Host h, XYZ p)
        {
            if (h.Solids == null)
            {
                h.Solids = new List<Solid>();
                try
                {
                    Collect(h.E.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), h.Solids);
                }
                catch { }
            }
            if (h.Solids.Count == 0) return true; // геометрия йўқ — bounding box қабул қилинади

            // This vertical line runs through p and extends 1 ft beyond the box at both ends, so
            // any solid it crosses counts as containing p in plan. Height has already been checked
            // against the box.
            var line = Line.CreateBound(new XYZ(p.X, p.Y, h.Box.Min.Z - 1),
                                        new XYZ(p.X, p.Y, h.Box.Max.Z + 1));
            var opt = new SolidCurveIntersectionOptions();
            foreach (var s in h.Solids)
            {
                try { if (s.IntersectWithCurve(line, opt).SegmentCount > 0) return true; }
                catch { }
            }

            // ребра/чегарада — ён томонларга сурилиб кўриш
            var shifts = new[] { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY };
            // A point on an edge can miss the solid, so the test is repeated with p shifted by tol
            // in each of the four plan directions.
            foreach (var sh in shifts)
            {
                var q = p + sh * _tol;
                var l2 = Line.CreateBound(new XYZ(q.X, q.Y, h.Box.Min.Z - 1),
                                          new XYZ(q.X, q.Y, h.Box.Max.Z + 1));
                foreach (var s in h.Solids)
                {
                    try { if (s.IntersectWithCurve(l2, opt).SegmentCount > 0) return true; }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks into instance geometry recursively and drops solids with negligible volume.
        /// </summary>
        private static void Collect(GeometryElement ge, List<Solid> res)
        {
            if (ge == null) return;
            foreach (var g in ge)
            {
                if (g is Solid s && s.Volume > 1e-9) res.Add(s);
                else if (g is GeometryInstance gi) Collect(gi.GetInstanceGeometry(), res);
            }
        }
    }
}
