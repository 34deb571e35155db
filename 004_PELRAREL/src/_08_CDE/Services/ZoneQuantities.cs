/*
 * Summarises a set of Revit elements into per-category counts and metric quantities. It keeps only
 * model-category instance elements and sums volume, area and length converted from internal feet.
 * It also picks the level name that occurs most often. From is the only code that fills an
 * instance, and the totals are summed from Rows on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._08_CDE.Services
{
    public sealed class ZoneQuantities
    {
        /// <summary>
        /// Holds one entry per accepted element. An id repeated in the input is added, and counted,
        /// twice.
        /// </summary>
        public List<string> UniqueIds { get; } = new List<string>();
        public List<Row> Rows { get; } = new List<Row>();
        public string MainLevel { get; private set; } = "";
        /// <summary>
        /// Counts accepted elements, which equals the sum of Row.Count.
        /// </summary>
        public int Count => UniqueIds.Count;
        public double VolumeM3 => Rows.Sum(x => x.VolumeM3);
        public double AreaM2 => Rows.Sum(x => x.AreaM2);
        public double LengthM => Rows.Sum(x => x.LengthM);

        /// <summary>
        /// Conversion factors for cubic feet, square feet and feet into metric units.
        /// </summary>
        private const double Ft3ToM3 = 0.0283168466, Ft2ToM2 = 0.09290304, FtToM = 0.3048;

        public static ZoneQuantities From(Document doc, IEnumerable<ElementId> ids)
        {
            var result = new ZoneQuantities();
            var byCategory = new Dictionary<string, Row>();
            var levels = new Dictionary<string, int>();

            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                // Skips missing elements, elements without a category, element types and non-model
                // categories such as annotations.
                if (e?.Category == null || e is ElementType || e.Category.CategoryType != CategoryType.Model)
                    continue;

                result.UniqueIds.Add(e.UniqueId);
                // A null category name is grouped under "?".
                string cat = e.Category.Name ?? "?";
                if (!byCategory.TryGetValue(cat, out Row row))
                {
                    row = new Row { Category = cat };
                    byCategory[cat] = row;
                }

                row.Count++;
                row.VolumeM3 += Read(e, BuiltInParameter.HOST_VOLUME_COMPUTED) * Ft3ToM3;
                row.AreaM2 += Read(e, BuiltInParameter.HOST_AREA_COMPUTED) * Ft2ToM2;
                double length = Read(e, BuiltInParameter.CURVE_ELEM_LENGTH);
                // When curve length is absent or zero, the structural cut length is tried instead.
                // Read returns 0 for both when neither applies.
                if (length <= 0) length = Read(e, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH);
                row.LengthM += length * FtToM;

                string level = LevelName(doc, e);
                if (!string.IsNullOrEmpty(level))
                    levels[level] = levels.TryGetValue(level, out int c) ? c + 1 : 1;
            }

            // Rows are ordered by element count, largest first.
            result.Rows.AddRange(byCategory.Values.OrderByDescending(x => x.Count));
            // Picks the level with the highest tally, or "" when no element resolved to a level.
            result.MainLevel = levels.OrderByDescending(x => x.Value)
                .Select(x => x.Key)
                .FirstOrDefault() ?? "";
            return result;
        }

        /// <summary>
        /// Returns the parameter in internal units. It gives 0 for a missing, valueless or
        /// non-double parameter or on an exception, and it clamps negative values to 0.
        /// </summary>
        private static double Read(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                return p != null && p.HasValue && p.StorageType == StorageType.Double
                    ? Math.Max(0, p.AsDouble())
                    : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Tries LevelId first, then the level, schedule-level and wall-base parameters in that
        /// order. Returns "" unless the resolved id is a Level.
        /// </summary>
        private static string LevelName(Document doc, Element e)
        {
            try
            {
                ElementId lid = e.LevelId;
                if (lid == null || lid == ElementId.InvalidElementId)
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.LEVEL_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                    lid = p != null && p.StorageType == StorageType.ElementId
                        ? p.AsElementId()
                        : ElementId.InvalidElementId;
                }
                return doc.GetElement(lid) is Level l ? l.Name : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Aggregate for one category. Volume, area and length are already in metric units.
        /// </summary>
        public sealed class Row
        {
            public string Category;
            public int Count;
            public double VolumeM3;
            public double AreaM2;
            public double LengthM;
        }
    }
}
