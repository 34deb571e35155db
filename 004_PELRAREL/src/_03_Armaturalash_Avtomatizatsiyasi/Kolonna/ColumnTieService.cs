using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Колонна асосий хомутлари: ёпиқ хомут шакли кесим бўйлаб, пастки ва юқори зоналарда зич,
    /// ўртада асосий қадам билан; битта тўплам, ҳар хомут ўз баландлигига сурилади.
    /// </summary>
    public class ColumnTieService
    {
        private readonly Document _doc;
        private readonly FamilyInstance _column;

        public List<string> Warnings { get; } = new List<string>();

        public ColumnTieService(Document doc, FamilyInstance column)
        {
            _doc = doc;
            _column = column;
        }

        /// <summary>Stirrup-style shapes (the main tie combo lists only these).</summary>
        public static bool IsStirrupShape(RebarShape shape) => shape != null && shape.RebarStyle == RebarStyle.StirrupTie;

        /// <summary>A stirrup shape that closes round the section: four sides or more.</summary>
        public static bool IsClosedStirrupShape(RebarShape shape)
        {
            if (!IsStirrupShape(shape)) return false;
            try { return shape.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments def && def.NumberOfSegments >= 4; }
            catch { return false; }
        }

        /// <summary>«Х_52» when it is a closed stirrup, else the first closed stirrup shape by name, else null.</summary>
        public static RebarShape SuggestTieShape(Document doc)
        {
            var named = ShpilkaShape.Find(doc, "Х_52");
            if (IsClosedStirrupShape(named)) return named;
            return new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).Cast<RebarShape>()
                .Where(IsClosedStirrupShape).OrderBy(s => s.Name, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Tie heights (internal feet), bottom to top: from the working bottom plus the start offset
        /// to the working top less the end offset; the bottom and top zones use their own spacing.
        /// The last tie always sits at the top end.
        /// </summary>
        public static List<double> ComputeTieCenters(ColumnGeometryResult geometry, ColumnRebarSettings settings)
        {
            var centers = new List<double>();
            double z0 = geometry.WorkingBottomZ + settings.BottomTieStartOffset;
            double z1 = geometry.WorkingTopZ - settings.TopTieEndOffset;
            if (z1 < z0 - 1e-9) return centers;
            double main = settings.TieSpacing > 0 ? settings.TieSpacing : 200 / 304.8;
            double bottomEnd = z0 + Math.Max(0, settings.BottomZoneLength);
            double topStart = z1 - Math.Max(0, settings.TopZoneLength);
            const double tol = 1.0 / 304.8;
            double z = z0;
            centers.Add(z);
            while (z < z1 - tol)
            {
                double step = z < bottomEnd - tol && settings.BottomZoneSpacing > 0 ? settings.BottomZoneSpacing
                    : z >= topStart - tol && settings.TopZoneSpacing > 0 ? settings.TopZoneSpacing : main;
                z = Math.Min(z + step, z1);
                // A last gap shorter than 1 mm is not worth a tie of its own.
                if (z1 - z < tol) z = z1;
                centers.Add(z);
            }
            return centers;
        }

        public List<Rebar> Create(ColumnGeometryResult geometry, ColumnRebarSettings settings)
        {
            var bars = new List<Rebar>();
            if (!(_doc.GetElement(settings.TieBarTypeId) is RebarBarType barType))
            {
                Warnings.Add("Хомут арматура тури танланмаган — хомутлар қўйилмади.");
                return bars;
            }
            var centers = ComputeTieCenters(geometry, settings);
            if (centers.Count == 0)
            {
                Warnings.Add("Хомутлар учун баландлик етмайди — хомутлар қўйилмади.");
                return bars;
            }
            var shape = _doc.GetElement(settings.TieShapeId) as RebarShape;
            if (!IsClosedStirrupShape(shape))
            {
                var suggested = SuggestTieShape(_doc);
                if (shape != null && suggested != null)
                    Warnings.Add("«" + shape.Name + "» ёпиқ хомут эмас — «" + suggested.Name + "» ишлатилди.");
                shape = suggested;
            }
            if (shape == null) throw new InvalidOperationException("Моделда ёпиқ хомут шакли йўқ.");

            // The cover is measured to the tie (or, unticked, to the longitudinal bars just inside it).
            double d = barType.BarNominalDiameter;
            double inset = settings.CoverToTie ? settings.SideCover + d / 2 : settings.SideCover - d / 2;
            double hx = geometry.Width / 2 - inset, hy = geometry.Depth / 2 - inset;
            if (hx <= 0 || hy <= 0) throw new InvalidOperationException("Кесим ҳимоя қатламига нисбатан жуда кичик.");

            XYZ origin = new XYZ(geometry.Origin.X, geometry.Origin.Y, centers[0]) - geometry.BasisX * hx - geometry.BasisY * hy;
            XYZ boxX = geometry.BasisX * (2 * hx), boxY = geometry.BasisY * (2 * hy);
            Rebar tie = Rebar.CreateFromRebarShape(_doc, shape, barType, _column, origin, geometry.BasisX, geometry.BasisY);
            tie.GetShapeDrivenAccessor().ScaleToBox(origin, boxX, boxY);
            Distribute(tie, centers, geometry.BasisX.CrossProduct(geometry.BasisY).Normalize());
            bars.Add(tie);
            return bars;
        }

        /// <summary>One set over the centres: spaced evenly first, then each bar moved to its own height.</summary>
        private static void Distribute(Rebar tie, List<double> centers, XYZ axis)
        {
            int n = centers.Count;
            double span = centers[n - 1] - centers[0];
            if (n < 2 || span <= 0) return;
            tie.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(n, span, true, true, true);
            double step = span / (n - 1);
            for (int i = 0; i < n; i++)
            {
                double delta = centers[i] - (centers[0] + step * i);
                if (Math.Abs(delta) > 1e-9) tie.MoveBarInSet(i, Transform.CreateTranslation(axis * delta));
            }
        }
    }
}
