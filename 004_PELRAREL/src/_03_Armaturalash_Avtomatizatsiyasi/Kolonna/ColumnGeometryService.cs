using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Устуннинг геометриясини тайёрлайдиган хизмат.
    /// Бу синф колоннани олади, унинг ўлчамларини ўқийди ва арматура жойлаштириш учун
    /// қулай бўлган координата тизимини ҳисоблаб чиқади.
    /// </summary>
    public class ColumnGeometryService
    {
        private readonly Document _doc;
        private readonly FamilyInstance _column;

        public ColumnGeometryService(Document doc, FamilyInstance column)
        {
            _doc    = doc    ?? throw new ArgumentNullException(nameof(doc));
            _column = column ?? throw new ArgumentNullException(nameof(column));
        }

        /// <summary>Dumaloq ko'ndalang kesimli kolonnani aniqlaydi (xato bo'lsa false qaytaradi).</summary>
        public static bool IsRoundColumn(Document doc, FamilyInstance column)
        {
            // Any failure while building the service or reading geometry counts as "not round",
            // and so does the polygonal-section exception, so callers of this helper never see
            // that rejection.
            try
            {
                var svc = new ColumnGeometryService(doc, column);
                // The axes must be the ones GetGeometry uses, because the face test measures side
                // normals against them.
                return svc.CheckSectionSupported(svc.GetColumnXAxis(), svc.GetColumnYAxis());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Колоннани таҳлил қилиб, унинг геометрик параметрларини қайтаради.
        /// </summary>
        /// <param name="settings">Колонна арматураси учун созламалар.</param>
        /// <returns>Hisob-kitoblar uchun zarur bo'lgan geometrik ma'lumotlar.</returns>
        public ColumnGeometryResult GetGeometry(ColumnRebarSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Колоннанинг габарит контейнерини олиш.
            // Бу координаталар тизими арматура жойини ҳисоблаш учун асос бўлади.
            BoundingBoxXYZ boundingBox = _column.get_BoundingBox(null);
            // get_BoundingBox(null) gives the model-space box and can return null when the element
            // has no geometry.
            if (boundingBox == null)
            {
                throw new InvalidOperationException("Устун геометриясини аниқлаб бўлмади.");
            }

            XYZ basisX = GetColumnXAxis();
            XYZ basisY = GetColumnYAxis();
            XYZ basisZ = GetColumnZAxis();

            // Dumaloq kesim: eni va chuqurligi габаритнинг кичик томонига тенг олинади
            bool isRound = CheckSectionSupported(basisX, basisY);
            // Width and depth project the column's own solid onto its rotated axes, so a rotated
            // column reads its true section: a 400 by 400 mm square turned 45° still gives 400 mm.
            // The world-aligned box is projected only when the column has no solid.
            double width = GetColumnWidth(basisX, basisY);
            double depth = GetColumnDepth(basisX, basisY);
            if (isRound)
            {
                // For a round section the smaller world extent is taken as the diameter, which
                // does not depend on rotation.
                width = depth = Math.Min(boundingBox.Max.X - boundingBox.Min.X,
                                         boundingBox.Max.Y - boundingBox.Min.Y);
            }
            double bottomZ = GetBottomZ(boundingBox, basisZ);
            double topZ = GetTopZ(boundingBox, basisZ);
            double height = topZ - bottomZ;

            if (height <= 0)
            {
                throw new InvalidOperationException("Устун баландлиги нотўғри.");
            }

            // BottomOffset and the top lengths are added straight to internal Z coordinates, so
            // they must already be in feet.
            double workingBottomZ = bottomZ + settings.BottomOffset;
            double workingTopZ;

            if (settings.TopTerminationType == ColumnRebarTerminationType.Extension)
            {
                // Extension pushes the working top above the column and TopCover pulls it below.
                // Either way the range must stay non-empty, as the check below enforces.
                workingTopZ = topZ + settings.TopExtensionLength;
            }
            else
            {
                workingTopZ = topZ - settings.TopCover;
            }

            if (workingBottomZ >= workingTopZ)
            {
                throw new InvalidOperationException("Арматуранинг бошланиш ва тугаш нуқталари нотўғри.");
            }

            // The origin comes from the box alone and ignores the axes passed in.
            XYZ columnOrigin = GetColumnOrigin(boundingBox, basisX, basisY, basisZ);

            return new ColumnGeometryResult
            {
                ColumnId = _column.Id,
                Origin = columnOrigin,
                Width = width,
                Depth = depth,
                Height = height,
                BottomZ = bottomZ,
                TopZ = topZ,
                WorkingBottomZ = workingBottomZ,
                WorkingTopZ = workingTopZ,
                BasisX = basisX,
                BasisY = basisY,
                BasisZ = basisZ,
                StoreyBreaks = GetStoreyBreaks(bottomZ, topZ),
                IsRound = isRound
            };
        }

        /// <summary>
        /// Колонна оралиғидан ўтадиган қават сатҳлари (баландлик бўйича тартибланган).
        /// </summary>
        private List<double> GetStoreyBreaks(double bottomZ, double topZ)
        {
            var breaks = new List<double>();
            // Revit internal lengths are feet: 300 / 304.8 ≈ 0.984 ft. A level within 300 mm of
            // either end is not a break.
            const double tol = 300.0 / 304.8;   // 300 mm
            try
            {
                var levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>();
                foreach (var lv in levels)
                {
                    double z = lv.ProjectElevation;
                    // Levels less than 50 mm apart collapse into the first one found. Because the
                    // collector gives no height order, the level that is kept is not fixed.
                    if (z > bottomZ + tol && z < topZ - tol && !breaks.Exists(x => Math.Abs(x - z) < 50.0 / 304.8))
                    {
                        breaks.Add(z);
                    }
                }
            }
            catch { }
            // Levels arrive in collector order, so sorting is what makes the list ascend.
            breaks.Sort();
            return breaks;
        }

        /// <summary>
        /// Колонна кесимини текширади: ёнлама вертикаль юзларнинг ярмидан кўпи эгри бўлса,
        /// кесим думалоқ деб ҳисобланади (true). Ёнлама ясси юзларнинг чорагидан кўпи
        /// колонна ўқларига параллел бўлмаса, кўпбурчак кесим қўллаб-қувватланмайди.
        /// </summary>
        private bool CheckSectionSupported(XYZ basisX, XYZ basisY)
        {
            double planarArea = 0, nonAxial = 0, vertArea = 0;
            try
            {
                var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
                foreach (Solid s in Solids(_column.get_Geometry(opts), 0))
                {
                    foreach (Face f in s.Faces)
                    {
                        XYZ normal;
                        try
                        {
                            // A face's UV bounding box is used here, so mid is a UV point in the
                            // middle of the face's parameter range.
                            var bb = f.GetBoundingBox();
                            UV mid = (bb.Min + bb.Max) / 2;
                            normal = f.ComputeNormal(mid);
                        }
                        catch { continue; }
                        if (normal == null) continue;
                        // Only vertical side faces
                        if (Math.Abs(normal.Z) > 0.05) continue;
                        double area = f.Area;
                        vertArea += area;
                        if (!(f is PlanarFace))
                        {
                            // A true cylindrical side face — definitive curvature
                            planarArea += area;
                            continue;
                        }
                        // Profile planar face: determine which axis it's parallel to
                        double dotX = Math.Abs(normal.DotProduct(basisX));
                        double dotY = Math.Abs(normal.DotProduct(basisY));
                        // Face aligned to either column axis → standard rectangular edge
                        // Otherwise (angled cut, chamfered edge) → non-rect geometry
                        if (Math.Max(dotX, dotY) < 0.996)  // ~5° tolerance
                            nonAxial += area;
                    }
                }
            }
            catch { return false; }
            // Geometry with no vertical side area is reported as not round.
            if (vertArea <= 1e-9) return false;
            // Clear curvature: half of vertical surface is true cylindrical
            if (planarArea > 0.5 * vertArea) return true;
            // Profile-only fallback: some vertical faces are angled → non-rectangular section
            bool isLocPt = _column.Location is LocationPoint;
            // The rejection applies only to point-placed columns and needs more than 25% of side
            // area off-axis. Columns placed any other way just return false.
            if (isLocPt && nonAxial > 0.25 * vertArea)
                throw new ColumnSectionNotSupportedException(
                    Lang.Pick(
                        "Кўпбурчак (тўғри тўртбурчак бўлмаган) кесимли колонналар ҳозирча қўллаб-қувватланмайди — бу колонна ўтказиб юборилди.",
                        "Колонны многоугольного (не прямоугольного) сечения пока не поддерживаются — колонна пропущена."),
                    isRound: false);  // distinct: polygonal section can't be auto-rebarred
            // Reaching here means rectangular, or an angled section that is not point-placed.
            return false;
        }

        /// <summary>Колонна геометриясининг рекурсив итератори.</summary>
        private static IEnumerable<Solid> Solids(GeometryElement ge, int depth)
        {
            if (ge == null) yield break;
            // Depth 0 is the element's own geometry; nesting deeper than four instance levels is
            // silently ignored.
            if (depth > 4) yield break; // recursion safety for nested geometry
            foreach (GeometryObject g in ge)
            {
                if (g is Solid s)
                {
                    if (s.Volume > 1e-9 && s.Faces.Size > 0) yield return s;
                }
                else if (g is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns the nested geometry already transformed into
                    // model coordinates, so all faces share one frame.
                    foreach (var child in Solids(gi.GetInstanceGeometry(), depth + 1)) yield return child;
                }
            }
        }

        private XYZ GetColumnXAxis()
        {
            // Колоннанинг горизонтал ўқини олиш.
            // Колонна нуқтали жойлашувга эга бўлса, унинг буралиш бурчагидан ҳисобланади.
            if (_column.Location is LocationPoint locationPoint)
            {
                // cTransform is built but never read; only the rotation feeds the axis.
                Transform cTransform = Transform.Identity;
                cTransform.Origin = locationPoint.Point;
                double rotation = locationPoint.Rotation;

                // Rotation is in radians about world Z; 0 gives world X.
                XYZ xAxis = new XYZ(Math.Cos(rotation), Math.Sin(rotation), 0);
                return xAxis.Normalize();
            }

            // Columns without a point location, such as slanted ones, fall back to world axes.
            return XYZ.BasisX;
        }

        private XYZ GetColumnYAxis()
        {
            XYZ xAxis = GetColumnXAxis();
            // Rotating X by +90° in plan keeps X, Y and world Z a right-handed set.
            XYZ yAxis = new XYZ(-xAxis.Y, xAxis.X, 0);
            return yAxis.Normalize();
        }

        private XYZ GetColumnZAxis()
        {
            return XYZ.BasisZ;
        }

        private double GetColumnWidth(XYZ basisX, XYZ basisY)
        {
            // Колоннанинг X ўқи бўйича габаритини трансформациялаб олиш.
            // Колонна солидининг нуқталари (солид бўлмаса, глобал BoundingBox бурчаклари)
            // колоннанинг ички ўқига проекция қилинади.
            BoundingBoxXYZ bb = _column.get_BoundingBox(null);
            XYZ min = bb.Min;
            XYZ max = bb.Max;

            // Plan corners are enough because the projection axis is horizontal.
            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z)
            };

            double projMin = double.MaxValue;
            double projMax = double.MinValue;

            foreach (var p in SectionPoints(corners))
            {
                // The extent along basisX is the spread of the point projections. For a 2×1 ft
                // box and a 90° rotation this gives 1 ft.
                double proj = p.DotProduct(basisX);
                projMin = Math.Min(projMin, proj);
                projMax = Math.Max(projMax, proj);
            }

            return projMax - projMin;
        }

        /// <summary>
        /// basisX is not used; only basisY sets the depth.
        /// </summary>
        private double GetColumnDepth(XYZ basisX, XYZ basisY)
        {
            // Колоннанинг Y ўқи бўйича габаритини олиш.
            BoundingBoxXYZ bb = _column.get_BoundingBox(null);
            XYZ min = bb.Min;
            XYZ max = bb.Max;

            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z)
            };

            double projMin = double.MaxValue;
            double projMax = double.MinValue;

            foreach (var p in SectionPoints(corners))
            {
                double proj = p.DotProduct(basisY);
                projMin = Math.Min(projMin, proj);
                projMax = Math.Max(projMax, proj);
            }

            return projMax - projMin;
        }

        /// <summary>
        /// The edge points of the column's solids, which turn with the column; the box corners when
        /// it has no solid.
        /// </summary>
        private IEnumerable<XYZ> SectionPoints(XYZ[] corners)
        {
            var points = Solids(_column.get_Geometry(new Options()), 0)
                .SelectMany(s => s.Edges.Cast<Edge>()).SelectMany(e => e.Tessellate()).ToList();
            return points.Count > 0 ? points : corners;
        }

        private double GetBottomZ(BoundingBoxXYZ boundingBox, XYZ basisZ)
        {
            // Колоннанинг пастки нуқтаси: барча бурчаклар орасидаги энг кичик Z проекцияси.
            double minZ = double.MaxValue;
            XYZ min = boundingBox.Min;
            XYZ max = boundingBox.Max;

            // All eight corners are tested so that a tilted basisZ would also work. With BasisZ
            // this simply gives Min.Z.
            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, max.Z)
            };

            foreach (var p in corners)
            {
                // With basisZ fixed to world Z, this reduces to Max.Z, the top of the box.
                double z = p.DotProduct(basisZ);
                minZ = Math.Min(minZ, z);
            }

            return minZ;
        }

        private double GetTopZ(BoundingBoxXYZ boundingBox, XYZ basisZ)
        {
            // Колоннанинг юқори нуқтаси: барча бурчакларнинг энг катта Z проекцияси.
            double maxZ = double.MinValue;
            XYZ min = boundingBox.Min;
            XYZ max = boundingBox.Max;

            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, max.Z)
            };

            foreach (var p in corners)
            {
                double z = p.DotProduct(basisZ);
                maxZ = Math.Max(maxZ, z);
            }

            return maxZ;
        }

        private XYZ GetColumnOrigin(BoundingBoxXYZ boundingBox, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            // Устун кесимининг шартли маркази: X/Y = габаритнинг ўртаси, Z = габаритнинг пасти.
            XYZ min = boundingBox.Min;
            // The middle of the world box equals the section centre only when the section is
            // symmetric in plan.
            double cx = (boundingBox.Min.X + boundingBox.Max.X) / 2;
            double cy = (boundingBox.Min.Y + boundingBox.Max.Y) / 2;

            return new XYZ(cx, cy, min.Z);
        }
    }

    /// <summary>
    /// IsRound tells callers whether a rejected section was round. The polygonal rejection above
    /// always passes false.
    /// </summary>
    public sealed class ColumnSectionNotSupportedException : InvalidOperationException
    {
        public bool IsRound { get; private set; }
        public ColumnSectionNotSupportedException(string message, bool isRound) : base(message)
        {
            IsRound = isRound;
        }
    }

    /// <summary>
    /// Колоннанинг геометрик маълумотлари контейнери.
    /// Бу маълумотлар кейинги арматура ҳисоб-китобларида ишлатилади.
    /// </summary>
    public class ColumnGeometryResult
    {
        /// <summary>
        /// Колоннанинг Revit элемент ID си.
        /// </summary>
        public ElementId ColumnId { get; set; }

        /// <summary>
        /// Колоннанинг бош нуқтаси: кесим маркази ва пастки сатҳ.
        /// </summary>
        public XYZ Origin { get; set; }

        /// <summary>
        /// Колоннанинг X ўқи бўйича габарити.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// Колоннанинг Y ўқи бўйича габарити.
        /// </summary>
        public double Depth { get; set; }

        /// <summary>
        /// Колоннанинг Z ўқи бўйича баландлиги.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Колоннанинг пастки Z координатаси (унинг асоси).
        /// </summary>
        public double BottomZ { get; set; }

        /// <summary>
        /// Колоннанинг юқори охиридаги Z координата.
        /// </summary>
        public double TopZ { get; set; }

        /// <summary>
        /// Арматуранинг пастки ишчи нуқтаси (BottomZ + пастки силжиш).
        /// </summary>
        public double WorkingBottomZ { get; set; }

        /// <summary>
        /// Арматуранинг юқори ишчи нуқтаси (узайтириш ёки ҳимоя қатлами ҳисобга олинган).
        /// </summary>
        public double WorkingTopZ { get; set; }

        /// <summary>
        /// Dumaloq ko'ndalang kesimli kolonna belgisi.
        /// </summary>
        public bool IsRound { get; set; }

        /// <summary>
        /// Колоннанинг локал X координатаси бўйича базис вектори.
        /// </summary>
        public XYZ BasisX { get; set; }

        /// <summary>
        /// Колоннанинг локал Y координатаси бўйича базис вектори.
        /// </summary>
        public XYZ BasisY { get; set; }

        /// <summary>
        /// Колоннанинг локал Z координатаси бўйича базис вектори.
        /// </summary>
        public XYZ BasisZ { get; set; }

        /// <summary>
        /// Колонна оралиғидан ўтадиган қават сатҳлари.
        /// </summary>
        public List<double> StoreyBreaks { get; set; } = new List<double>();
    }
}
