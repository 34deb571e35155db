using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Ярус многоярусной колонны: своя геометрия, свои настройки и планы стыков сверху и снизу.
    /// </summary>
    public class ColumnStorySegment
    {
        public int Index;
        public ColumnGeometryResult Geometry;
        public ColumnRebarSettings Settings;      // настройки яруса (зоны сгущения по высоте яруса)
        public ColumnJoinPlan TopPlan;            // стык сверху
        public ColumnJoinPlan BottomPlan;         // стык снизу
        public bool IsFirst;
        public bool IsLast;
    }

    public static class ColumnStorySplitService
    {
        const double MmPerFt = 304.8;
        /// <summary>Минимальная высота яруса — 1200 мм.</summary>
        static readonly double MinSegment = 1200.0 / MmPerFt;
        static readonly double MergeTolerance = 300.0 / MmPerFt;

        /// <summary>
        /// Отметки стыков между ярусами: верхние грани перекрытий в габарите колонны, а при их отсутствии —
        /// отметки уровней. Снизу вверх; ярусов на один больше, чем стыков.
        /// </summary>
        public static List<double> FindStoryJoints(Document doc, ColumnGeometryResult g)
        {
            // Joints within MinSegment of the column ends are rejected in advance, so the bottom
            // and top tiers are always at least 1200 mm. A column shorter than 2400 mm is never
            // split.
            double lo = g.BottomZ + MinSegment, hi = g.TopZ - MinSegment;
            if (hi <= lo) return new List<double>();

            var joints = FloorTops(doc, g, lo, hi);
            // Levels are used only when no floor top falls within the range, so the two sources
            // are never mixed.
            if (joints.Count == 0) joints = LevelElevations(doc, lo, hi);

            return Merge(joints);
        }

        /// <summary>Отметки уровней (Level.ProjectElevation) строго между границами колонны.</summary>
        static List<double> LevelElevations(Document doc, double lo, double hi)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => l.ProjectElevation)
                .Where(z => z > lo && z < hi)
                .ToList();
        }

        /// <summary>Верхние грани перекрытий, попадающие в габарит колонны и строго внутрь её высоты.</summary>
        static List<double> FloorTops(Document doc, ColumnGeometryResult g, double lo, double hi)
        {
            var tops = new List<double>();
            foreach (Element floor in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ b = floor.get_BoundingBox(null);
                if (b == null) continue;
                // Only the floor's bounding box is tested against the column axis, so an opening
                // in a floor does not exclude it.
                if (g.Origin.X < b.Min.X || g.Origin.X > b.Max.X || g.Origin.Y < b.Min.Y || g.Origin.Y > b.Max.Y) continue;
                double z = b.Max.Z;
                if (z > lo && z < hi) tops.Add(z);
            }
            return tops;
        }

        /// <summary>Схлопывает близкие отметки и отметки, дающие ярус ниже <see cref="MinSegment"/>.</summary>
        static List<double> Merge(List<double> values)
        {
            var unique = new List<double>();
            foreach (double v in values.OrderBy(v => v))
                if (unique.Count == 0 || v - unique[unique.Count - 1] > MergeTolerance) unique.Add(v);

            var merged = new List<double>();
            foreach (double z in unique)
            {
                double prev = merged.Count > 0 ? merged[merged.Count - 1] : double.MinValue;
                // The first value always passes against MinValue. After that, a tier shorter than
                // 1200 mm is not allowed between joints; for example, after 3000, the value 4100
                // is dropped.
                if (z - prev >= MinSegment) merged.Add(z);
            }
            return merged;
        }

        /// <summary>
        /// Ярусы колонны по отметкам стыков (снизу вверх). Настройки каждого яруса — копия общих;
        /// нижний ярус получает реальный план стыка снизу, верхний — сверху, внутренние стыки рассчитываются отдельно.
        /// </summary>
        public static List<ColumnStorySegment> BuildSegments(Document doc, FamilyInstance column, ColumnGeometryResult full,
            ColumnRebarSettings settings, List<double> joints, ColumnJoinPlan realTop, ColumnJoinPlan realBottom)
        {
            var bounds = new List<double>();
            bounds.Add(full.BottomZ);
            // With joints null or empty there is one tier, which uses the full geometry unchanged.
            if (joints != null) bounds.AddRange(joints);
            bounds.Add(full.TopZ);
            int count = bounds.Count - 1;

            var segments = new List<ColumnStorySegment>();
            for (int i = 0; i < count; i++)
            {
                bool first = i == 0, last = i == count - 1;
                ColumnRebarSettings s = settings.Clone();
                // Only the bottom tier keeps the bottom offset, and only the top tier keeps the
                // original working top. The tiers in between run from face to face.
                ColumnGeometryResult geo = count == 1 ? full : Slice(full, bounds[i], bounds[i + 1], first ? settings.BottomOffset : 0, last);
                if (count > 1)
                {
                    // зоны сгущения хомутов — по трети высоты яруса
                    s.BottomZoneLength = geo.Height / 3;
                    s.TopZoneLength = geo.Height / 3;
                    if (!first)
                    {   // у верхних ярусов нет отступа, анкеровки и выпусков из фундамента
                        s.BottomOffset = 0;
                        s.BottomAnchor = false;
                        s.BottomAnchorPlate = false;
                        s.FoundationDowels = false;
                    }
                }
                segments.Add(new ColumnStorySegment
                {
                    Index = i, Geometry = geo, Settings = s, IsFirst = first, IsLast = last,
                    BottomPlan = first ? realBottom : null,
                    TopPlan = last ? realTop : null
                });
            }

            // внутренние стыки между ярусами
            for (int i = 0; i + 1 < segments.Count; i++)
            {
                var lower = segments[i]; var upper = segments[i + 1];
                // Both sides of an inner joint use the same Z, which is the lower bound of the
                // upper tier.
                double jointZ = upper.Geometry.BottomZ;
                // For inner joints the other column is this column itself.
                lower.TopPlan = InnerPlan(doc, column, lower.Geometry, lower.Settings, jointZ, forLower: true);
                upper.BottomPlan = InnerPlan(doc, column, upper.Geometry, upper.Settings, jointZ, forLower: false);
            }
            return segments;
        }

        /// <summary>Геометрия яруса: общая геометрия колонны, обрезанная по отметкам низа и верха.</summary>
        static ColumnGeometryResult Slice(ColumnGeometryResult full, double bottomZ, double topZ, double bottomOffset, bool last)
        {
            return new ColumnGeometryResult
            {
                ColumnId = full.ColumnId,
                Origin = new XYZ(full.Origin.X, full.Origin.Y, bottomZ),
                Width = full.Width, Depth = full.Depth,
                Height = topZ - bottomZ,
                BottomZ = bottomZ, TopZ = topZ,
                WorkingBottomZ = bottomZ + bottomOffset,
                WorkingTopZ = last ? full.WorkingTopZ : topZ,
                BasisX = full.BasisX, BasisY = full.BasisY, BasisZ = full.BasisZ,
                StoreyBreaks = new List<double>()
            };
        }

        /// <summary>
        /// План внутреннего стыка: нахлёст или муфта по настройкам. Для нижнего яруса цели — положения
        /// его продольных стержней (чётные — длинные).
        /// </summary>
        static ColumnJoinPlan InnerPlan(Document doc, FamilyInstance column, ColumnGeometryResult g, ColumnRebarSettings settings, double jointZ, bool forLower)
        {
            var plan = new ColumnJoinPlan {CouplerTypeId = settings.CouplerTypeId, Mode = settings.JoinType == ColumnJoinType.Coupler
                    ? ColumnJoinMode.CouplerSame : ColumnJoinMode.Lapped, JointZ = jointZ, Other = column };
            // Only the lower tier gets targets, its own bar positions, so its bars run up into the
            // upper tier. The upper tier's plan stays empty.
            if (forLower)
            {
                try
                {
                    var positions = new ColumnLongitudinalBarService(doc, column).GetPositions(g, settings);
                    for (int i = 0; i < positions.Count; i++)
                    {
                        plan.Targets.Add(new[] { positions[i].LocalX, positions[i].LocalY });
                        plan.TargetIsLong.Add(i % 2 == 0);
                    }
                }
                catch (Exception ex) { plan.Note = ex.Message; }
            }
            return plan;
        }

        /// <summary>Описание разбиения многоярусной колонны: высоты ярусов и тип стыка.</summary>
        public static string Describe(List<ColumnStorySegment> segments)
        {
            if (segments == null || segments.Count < 2) return string.Empty;
            var heights = segments.Select(s => Math.Round(s.Geometry.Height * MmPerFt).ToString("0"));
            // Only the first inner joint is shown. All inner joints use the same mode from the
            // shared JoinType.
            string joint = segments[0].TopPlan != null && segments[0].TopPlan.Mode == ColumnJoinMode.CouplerSame ? "муфта" : "нахлест";
            return "Кўп қаватли колонна: " + segments.Count + " қаватга бўлинди (" + string.Join(" + ", heights) + " мм), " +
                   "қаватлар орасида стык — " + joint + ", хомутлар ҳар қаватда сгущение билан.";
        }
    }
}
