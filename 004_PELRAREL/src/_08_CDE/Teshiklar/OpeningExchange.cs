/*
 * Moves opening tasks between Revit and a JSON exchange form. On export, BuildOutgoing takes each
 * existing task shape and keeps its largest solid. Axes and Extent then work out an in-plan width
 * axis and a penetration depth, and broken or thin tasks are dropped. The centre and axis are
 * converted to shared coordinates and written as millimetre fields. On import, TaskSolid and Frame
 * turn a received record back into internal coordinates and build an extruded rectangle or circle.
 * IncomingShapes, IdOf and WriteInfo find received shapes and handle their four CDE text
 * parameters. SharedCoords holds one transform and its inverse, and both directions go through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._08_CDE.Models;
using PelraRel._08_CDE.Services;
using PelraRel._10_MEP.Common;
using PelraRel._10_MEP.TeshikVazifasi;

namespace PelraRel._08_CDE.Teshiklar
{
    /// <summary>Тешик вазифалари алмашуви: геометрия ва ҳолат.</summary>
    public static class OpeningExchange
    {
        /// <summary>
        /// IncomingShapes matches this value against each DirectShape's ApplicationId.
        /// </summary>
        public const string AppId = "PelraRel";
        public const string IncomingDataId = "OpeningTaskIn";   // келган вазифа
        /// <summary>
        /// WriteInfo writes these four text parameters, and their names match the entries in
        /// CdeSpecs.
        /// </summary>
        public const string PCdeId = "PelraRel_Отв_CDE_ID";
        public const string PCdeNo = "PelraRel_Отв_CDE_№";
        public const string PCdeStatus = "PelraRel_Отв_CDE_Статус";
        public const string PCdeReason = "PelraRel_Отв_CDE_Изоҳ";
        /// <summary>
        /// This threshold is in millimetres, and BuildOutgoing converts the measured depth with
        /// MepUtil.Mm before comparing.
        /// </summary>
        public const double MinPenetrationMm = 15.0;

        /// <summary>Статуснинг узб/рус матни.</summary>
        public static string StatusText(string status)
        {
            // An unknown status is returned unchanged and a null status becomes an empty string,
            // so the UI never gets null.
            switch (status)
            {
                case "New": return PelraRel.Core.Localization.Lang.Pick("Янги", "Новое");
                case "Approved": return PelraRel.Core.Localization.Lang.Pick("Тасдиқланди", "Согласовано");
                case "Rejected": return PelraRel.Core.Localization.Lang.Pick("Рад этилди", "Отклонено");
                case "Changed": return PelraRel.Core.Localization.Lang.Pick("Ўзгарди — қайта кўриш", "Изменено — пересмотреть");
                case "Cut": return PelraRel.Core.Localization.Lang.Pick("Кесилди", "Вырезано");
                case "Cancelled": return PelraRel.Core.Localization.Lang.Pick("Бекор қилинди", "Отменено");
                default: return status ?? "";
            }
        }

        /// <summary>
        /// Any status not listed, including "New" and null, falls through to the default colour.
        /// </summary>
        public static Color StatusColor(string status)
        {
            switch (status)
            {
                case "Approved": return new Color(46, 160, 67);
                case "Rejected": return new Color(214, 39, 40);
                case "Changed": return new Color(255, 140, 0);
                case "Cut": return new Color(120, 120, 120);
                case "Cancelled": return new Color(170, 170, 170);
                default: return new Color(30, 110, 230);
            }
        }

        /// <summary>
        /// Builds the colour from the same RGB as StatusColor, so the UI and the model stay in
        /// step; the three-argument FromArgb gives full alpha.
        /// </summary>
        public static System.Drawing.Color StatusUiColor(string status)
        {
            var c = StatusColor(status);
            return System.Drawing.Color.FromArgb(c.Red, c.Green, c.Blue);
        }

        // ------------- экспорт: Revit → вазифа маълумотлари -------------

        public sealed class OutgoingItem
        {
            /// <summary>
            /// The task shape whose fields were serialised into Json, kept so the caller can link
            /// the two.
            /// </summary>
            public DirectShape Element;
            public string Json;
        }

        /// <summary>
        /// Each task contributes at most one item; warnings may be null, and in that case the skip
        /// count is simply not reported.
        /// </summary>
        public static List<OutgoingItem> BuildOutgoing(Document doc, SharedCoords coords, List<string> warnings)
        {
            var result = new List<OutgoingItem>();
            int skipped = 0;
            foreach (DirectShape tesh in TeshikVazifasiCommand.ExistingTasks(doc))
            {
                var solid = MainSolid(tesh);
                if (solid == null) { skipped++; continue; }
                string host = Text(tesh, "PelraRel_Отв_Основа");
                // Any host text that does not start with a wall prefix counts as a floor,
                // including empty host text.
                bool isFloor = !host.StartsWith("Стена", StringComparison.OrdinalIgnoreCase)
                               && !host.StartsWith("Wall", StringComparison.OrdinalIgnoreCase);
                bool round = Text(tesh, "PelraRel_Отв_Форма").StartsWith("Кругл", StringComparison.OrdinalIgnoreCase);
                // Num returns internal feet, or 0 when the parameter is missing or not numeric;
                // the check further down relies on that 0.
                double width = Num(tesh, "PelraRel_Отв_Ширина");
                double height = Num(tesh, "PelraRel_Отв_Высота");
                var local = SafeCentroid(solid, tesh);   // геометрияси бузилган элемент бутун экспортни тўхтатмаслиги керак
                // Axes runs before the size checks because depth comes from geometry and not from
                // a parameter.
                Axes(solid, isFloor, width, out XYZ u, out double depth);
                if (width <= 0 || height <= 0) { skipped++; continue; }   // бузилган ўлчам
                if (MepUtil.Mm(depth) < MinPenetrationMm) { skipped++; continue; }   // 15 мм дан юпқа
                // Only the centre and the axis direction are transformed; width, height and depth
                // are lengths and need no change.
                var p = coords.PointToShared(local);
                var uu = coords.VectorToShared(u);
                // Positions and sizes are stored in millimetres, while the axis components are a
                // unitless direction.
                var j = new CdeJson()
                    .Str("sourceUid", tesh.UniqueId)
                    .Str("mark", Text(tesh, "PelraRel_Отв_Марка"))
                    .Str("hostKind", isFloor ? "Floor" : "Wall")
                    .Str("hostText", host)
                    .Str("level", Text(tesh, "PelraRel_Отв_Уровень"))
                    .Str("elevationText", Text(tesh, "PelraRel_Отв_Отметка"))
                    .Str("system", Text(tesh, "PelraRel_Отв_Система"))
                    .Bool("round", round)
                    .Num("cx", MepUtil.Mm(p.X)).Num("cy", MepUtil.Mm(p.Y)).Num("cz", MepUtil.Mm(p.Z))
                    .Num("ux", uu.X).Num("uy", uu.Y).Num("uz", uu.Z)
                    .Num("widthMm", MepUtil.Mm(width)).Num("heightMm", MepUtil.Mm(height)).Num("depthMm", MepUtil.Mm(depth));
                result.Add(new OutgoingItem { Element = tesh, Json = j.ToString() });
            }
            if (skipped > 0 && warnings != null)
            {
                warnings.Add(PelraRel.Core.Localization.Lang.Pick("Геометрияси ўқилмаган ёки 15 мм дан юпқа вазифалар ўтказилди: ", "Пропущены задания без геометрии или тоньше 15 мм: ") + skipped);
            }
            return result;
        }

        /// <summary>
        /// Falls back to the centre of the element's bounding box, or to the origin if there is
        /// none, so one bad solid does not abort the whole export.
        /// </summary>
        private static XYZ SafeCentroid(Solid s, Element e)
        {
            try { return s.ComputeCentroid(); }
            catch
            {
                var bb = e.get_BoundingBox(null);
                return bb != null ? (bb.Min + bb.Max) * 0.5 : XYZ.Zero;
            }
        }

        /// <summary>DirectShape'нинг асосий қаттиқ жисми — энг йириги (қўшимча шакллар бўлиши мумкин).</summary>
        public static Solid MainSolid(Element e)
        {
            // Fine detail is used so that all solids are present; CollectSolids gathers them from
            // nested geometry.
            var ge = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (ge == null) return null;
            var solids = new List<Solid>();
            MepGeometry.CollectSolids(ge, solids);
            // Near-zero solids are ignored, the largest volume wins, and null is returned when
            // nothing has volume.
            return solids.Where(s => s.Volume > 1e-9).OrderByDescending(s => s.Volume).FirstOrDefault();
        }

        /// <summary>
        /// For floors, u is the X axis and depth is the vertical extent. For walls, u and depth
        /// come from straight horizontal edges, then from arc edges, and finally from the bounding
        /// box.
        /// </summary>
        private static void Axes(Solid solid, bool isFloor, double width, out XYZ u, out double depth)
        {
            var box = solid.GetBoundingBox();
            var tr = box.Transform;
            if (isFloor)
            {
                u = XYZ.BasisX;
                // The box corners are local to the box transform, so they are mapped into model
                // space before the Z span is taken.
                var lo = tr.OfPoint(box.Min);
                var hi = tr.OfPoint(box.Max);
                depth = Math.Abs(hi.Z - lo.Z);
                return;
            }
            var dirs = new List<Tuple<XYZ, double>>();   // (канонлаштирилган йўналиш, узунлик)
            foreach (Edge edge in solid.Edges)
            {
                if (!(edge.AsCurve() is Line line)) continue;
                var d = line.Direction;
                // An edge is treated as horizontal when the Z part of its direction is at most
                // 0.1.
                if (Math.Abs(d.Z) > 0.1) continue;   // фақат горизонтал четлар
                d = new XYZ(d.X, d.Y, 0).Normalize();
                // Folds opposite directions together: (-1,0,0) becomes (1,0,0), and (0,-1,0)
                // becomes (0,1,0).
                if (d.X < -1e-9 || (Math.Abs(d.X) < 1e-9 && d.Y < 0)) d = -d;   // бир хил чизиқнинг икки йўналиши — бир канон
                // Only the first length seen is kept for each distinct direction.
                if (!dirs.Any(x => x.Item1.IsAlmostEqualTo(d, 0.001))) dirs.Add(Tuple.Create(d, line.Length));
            }
            if (dirs.Count >= 2)
            {
                // Example: width 0.5 ft with directions of length 0.5 and 0.8 makes the 0.5
                // direction u, and the other direction is tried for depth.
                var byW = dirs.OrderBy(x => Math.Abs(x.Item2 - width)).ToList();
                u = byW[0].Item1;   // узунлиги кенгликка энг яқини
                var next = byW.Skip(1).Select(x => x.Item1)
                              .FirstOrDefault(d => Math.Abs(d.DotProduct(byW[0].Item1)) < 0.2);
                depth = next != null ? Extent(solid, next) : byW[1].Item2;
                return;
            }
            // For a round sleeve through a wall, the circle edges have a horizontal normal, and
            // that normal is the penetration direction.
            XYZ cand = null;
            foreach (Edge edge in solid.Edges)
            {
                if (!(edge.AsCurve() is Arc arc)) continue;
                var n = new XYZ(arc.Normal.X, arc.Normal.Y, 0);
                // A plan length above 0.5 means the arc's normal is mostly horizontal, so arcs
                // lying flat are skipped.
                if (n.GetLength() <= 0.5) continue;
                cand = n.Normalize();
                break;
            }
            if (cand != null)
            {
                // u is the plan direction across the circle; for example, cand (1,0,0) gives Z × X
                // = (0,1,0).
                u = XYZ.BasisZ.CrossProduct(cand).Normalize();
                depth = Extent(solid, cand);
                return;
            }
            // Last resort: the smaller plan extent of the box is taken as the wall thickness.
            u = XYZ.BasisX;
            var loB = tr.OfPoint(box.Min);
            var hiB = tr.OfPoint(box.Max);
            depth = Math.Min(Math.Abs(hiB.X - loB.X), Math.Abs(hiB.Y - loB.Y));
        }

        /// <summary>
        /// Projects every tessellated edge point onto dir and returns the span; it returns 0 for a
        /// solid without edges or with all points on one plane.
        /// </summary>
        private static double Extent(Solid s, XYZ dir)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (Edge e in s.Edges)
                foreach (XYZ pt in e.Tessellate())
                {
                    double p = pt.DotProduct(dir);
                    if (p < min) min = p;
                    if (p > max) max = p;
                }
            return max > min ? max - min : 0;
        }

        // ------------- вазифа геометрияси -------------

        public static Solid TaskSolid(CdeOpeningTaskDto t, SharedCoords coords, double extraDepthFt = 0)
        {
            // Millimetres are turned into feet first, and then the point is mapped from shared to
            // internal coordinates.
            var pFt = coords.PointToInternal(new XYZ(MepUtil.FtFromMm(t.cx), MepUtil.FtFromMm(t.cy), MepUtil.FtFromMm(t.cz)));
            double wFt = MepUtil.FtFromMm(t.widthMm), hFt = MepUtil.FtFromMm(t.heightMm);
            // The depth is never below 50 mm before extraDepthFt is added; for example, depthMm 20
            // gives 50 mm.
            double depFt = Math.Max(MepUtil.FtFromMm(t.depthMm), MepUtil.FtFromMm(50.0)) + extraDepthFt;
            Frame(t, coords, out XYZ a, out XYZ b, out XYZ nn);
            // The profile starts half a depth back along nn, so the extrusion of depFt along nn is
            // centred on the task point.
            var start = pFt - nn * (depFt / 2.0);
            var loop = new CurveLoop();
            if (t.round)
            {
                // A round task uses the width as the diameter, and the height is ignored.
                double r = wFt / 2.0;
                // Two half arcs in the a–b plane close the circle, because one full-circle arc
                // cannot stand alone in a CurveLoop.
                loop.Append(Arc.Create(start, r, 0.0, Math.PI, a, b));
                loop.Append(Arc.Create(start, r, Math.PI, 2.0 * Math.PI, a, b));
            }
            else
            {
                // The corners run around the profile in order, so the four lines form a closed
                // loop.
                var c0 = start + a * (-wFt / 2.0) + b * (-hFt / 2.0);
                var c1 = start + a * (wFt / 2.0) + b * (-hFt / 2.0);
                var c2 = start + a * (wFt / 2.0) + b * (hFt / 2.0);
                var c3 = start + a * (-wFt / 2.0) + b * (hFt / 2.0);
                loop.Append(Line.CreateBound(c0, c1));
                loop.Append(Line.CreateBound(c1, c2));
                loop.Append(Line.CreateBound(c2, c3));
                loop.Append(Line.CreateBound(c3, c0));
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, nn, depFt);
        }

        /// <summary>
        /// a is the width axis of the profile, b is its height axis, and n is the extrusion
        /// direction. TaskSolid needs these to form a right-handed set so that the profile lies
        /// across n.
        /// </summary>
        public static void Frame(CdeOpeningTaskDto t, SharedCoords coords, out XYZ a, out XYZ b, out XYZ n)
        {
            if (t.hostKind == "Floor")
            {
                // For floors, uz is ignored and the axis is kept in plan.
                var u = coords.VectorToInternal(new XYZ(t.ux, t.uy, 0));
                u = new XYZ(u.X, u.Y, 0);
                // A vanishing axis falls back to the X axis, so Normalize never sees a zero
                // vector.
                a = u.GetLength() > 1e-6 ? u.Normalize() : XYZ.BasisX;
                n = XYZ.BasisZ;                                          // экструзия йўналиши
                b = n.CrossProduct(a).Normalize();
            }
            else
            {
                var tgt = coords.VectorToInternal(new XYZ(t.ux, t.uy, t.uz));
                tgt = new XYZ(tgt.X, tgt.Y, 0);
                a = tgt.GetLength() > 1e-6 ? tgt.Normalize() : XYZ.BasisX;
                b = XYZ.BasisZ;
                // Example: a (1,0,0) and b (0,0,1) give n (0,-1,0), which is horizontal and
                // through the wall.
                n = a.CrossProduct(b).Normalize();
            }
        }

        /// <summary>
        /// Uses the same conversion as TaskSolid, so the centre lines up with the built solid.
        /// </summary>
        public static XYZ Center(CdeOpeningTaskDto t, SharedCoords coords)
        {
            return coords.PointToInternal(new XYZ(MepUtil.FtFromMm(t.cx), MepUtil.FtFromMm(t.cy), MepUtil.FtFromMm(t.cz)));
        }

        // ------------- келган вазифалар -------------

        public static List<DirectShape> IncomingShapes(Document doc)
        {
            // All DirectShapes are collected, and the two application ids are then checked in
            // memory.
            return new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(d => d.ApplicationId == AppId && d.ApplicationDataId == IncomingDataId).ToList();
        }

        public static Guid IdOf(Element e)
        {
            // A missing or unparsable id gives Guid.Empty, which callers can compare against.
            return Guid.TryParse(Text(e, PCdeId), out var g) ? g : Guid.Empty;
        }

        public static void WriteInfo(Element e, CdeOpeningTaskDto t)
        {
            MepUtil.SetText(e, PCdeId, t.id.ToString());
            MepUtil.SetText(e, PCdeNo, "#" + t.number);
            MepUtil.SetText(e, PCdeStatus, StatusText(t.status));
            // Only a rejection carries its reason text; for Approved or Rejected, decidedBy is
            // appended. Example: Rejected with "size" by "Ivanov" gives "size — Ivanov".
            string reason = t.status == "Rejected" ? (t.decisionReason ?? "") : "";
            if (!string.IsNullOrEmpty(t.decidedBy) && (t.status == "Approved" || t.status == "Rejected"))
                reason = (reason.Length > 0 ? reason + " — " : "") + t.decidedBy;
            MepUtil.SetText(e, PCdeReason, reason);
        }

        public static string Text(Element e, string name)
        {
            var p = MepUtil.FindParam(e, name);
            // String parameters are read raw, and other types use their formatted display value;
            // null or any exception gives an empty string.
            try { return p == null ? "" : (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? ""; }
            catch { return ""; }
        }

        public static double Num(Element e, string name)
        {
            var p = MepUtil.FindParam(e, name);
            // The value is in internal units; a missing or non-numeric parameter reads as 0.
            if (p == null || p.StorageType != StorageType.Double) return 0;
            try { return p.AsDouble(); } catch { return 0; }
        }

        /// <summary>
        /// For a workshared model, the central file name without its extension is used; otherwise
        /// the local title is cut at "_" plus the user name.
        /// </summary>
        public static string ModelName(Document doc)
        {
            try
            {
                if (doc.IsWorkshared)
                {
                    var central = doc.GetWorksharingCentralModelPath();
                    string visible = central != null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central) : null;
                    if (!string.IsNullOrEmpty(visible)) return Path.GetFileNameWithoutExtension(visible);
                }
            }
            catch { }
            string t = doc.Title ?? "";
            int i = t.IndexOf("_" + Environment.UserName, StringComparison.OrdinalIgnoreCase);
            // Example: title "Tower_user1" for user "user1" gives "Tower"; i > 0 keeps a title
            // that starts with the suffix unchanged.
            return i > 0 ? t.Substring(0, i) : t;
        }

        /// <summary>
        /// Shared text parameter definitions for the four CDE fields that WriteInfo fills.
        /// </summary>
        public static readonly ParamSpec[] CdeSpecs = new[]
        {
            new ParamSpec("PelraRel_Отв_CDE_ID", "5A1E0C71-7B2D-4F7E-9C31-0000000000B1", SpecTypeId.String.Text),
            new ParamSpec("PelraRel_Отв_CDE_№", "5A1E0C71-7B2D-4F7E-9C31-0000000000B2", SpecTypeId.String.Text),
            new ParamSpec("PelraRel_Отв_CDE_Статус", "5A1E0C71-7B2D-4F7E-9C31-0000000000B3", SpecTypeId.String.Text),
            new ParamSpec("PelraRel_Отв_CDE_Изоҳ", "5A1E0C71-7B2D-4F7E-9C31-0000000000B4", SpecTypeId.String.Text)
        };

        /// <summary>Ички координаталар ва умумий координаталар ўртасидаги ўтказиш.</summary>
        public sealed class SharedCoords
        {
            /// <summary>
            /// _toInternal is always the inverse of _toShared, so converting a point there and back
            /// returns it.
            /// </summary>
            private readonly Transform _toShared, _toInternal;
            public bool IsIdentity { get; private set; }

            /// <summary>
            /// When useShared is false, or the location transform cannot be read, both transforms
            /// are the identity.
            /// </summary>
            public SharedCoords(Document doc, bool useShared)
            {
                Transform fromTargetTosharedTotal = Transform.Identity;
                if (useShared)
                {
                    try
                    {
                        var total = doc.ActiveProjectLocation.GetTotalTransform();
                        fromTargetTosharedTotal = Pick(doc, total);
                    }
                    catch
                    {
                        fromTargetTosharedTotal = Transform.Identity;
                    }
                }
                _toShared = fromTargetTosharedTotal;
                _toInternal = fromTargetTosharedTotal.Inverse;
                IsIdentity = fromTargetTosharedTotal.IsIdentity;
            }

            /// <summary>Таянч нуқталар бўйича трансформ ёки унинг тескарисидан мосини танлайди.</summary>
            private static Transform Pick(Document doc, Transform total)
            {
                var b = new List<Tuple<XYZ, XYZ>>();   // (internal, shared)
                foreach (var bp in new[] { BasePoint.GetProjectBasePoint(doc), BasePoint.GetSurveyPoint(doc) })
                {
                    if (bp == null) continue;
                    try { b.Add(Tuple.Create(bp.Position, bp.SharedPosition)); } catch { }
                }
                // With no readable base point, the inverse is assumed.
                if (b.Count == 0)
                    return total.Inverse;
                double f1 = b.Sum(p => total.OfPoint(p.Item1).DistanceTo(p.Item2));
                var inv = total.Inverse;
                double f2 = b.Sum(p => inv.OfPoint(p.Item1).DistanceTo(p.Item2));
                // The candidate with the smaller summed distance error wins, and a tie keeps
                // total.
                return f2 < f1 ? inv : total;
            }

            public XYZ PointToShared(XYZ p) { return _toShared.OfPoint(p); }
            public XYZ PointToInternal(XYZ p) { return _toInternal.OfPoint(p); }
            /// <summary>
            /// Vectors ignore the translation, so axis directions are only rotated.
            /// </summary>
            public XYZ VectorToShared(XYZ v) { return _toShared.OfVector(v); }
            public XYZ VectorToInternal(XYZ v) { return _toInternal.OfVector(v); }
        }
    }
}
