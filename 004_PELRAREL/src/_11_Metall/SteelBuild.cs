/*
 * Working context shared by one connection build: the document, settings, part writer, accumulated
 * notes and calculation results. It also derives sizes in Revit's internal feet from the
 * millimetre settings.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._11_Metall
{
    // Бир узел ясовчининг ишчи контексти: жорий ҳужжат, созламалар, ёзувчи,
    // изоҳлар ва ҳисоб натижалари.
    internal sealed class SteelBuild
    {
        public Document Doc = null!;
        public SteelConnectionSettings S = null!;
        public SteelShapeWriter W = null!;
        public List<string> Notes = new List<string>();
        public PelraRel.Steel.Calc.BasePlateResult? Calc;
        public PelraRel.Steel.Calc.ColumnSection? CalcSection;
        public XYZ BaseOrigin = null!;
        public XYZ BaseEx = null!;

        public double T => Mm.ToFt(S.PlateThicknessMm);
        public double D => Mm.ToFt(S.BoltDiameterMm);
        /// <summary>
        /// Edge distance is at least 1.2 bolt diameters; with a 20 mm bolt and a 20 mm setting it
        /// becomes 24 mm.
        /// </summary>
        public double Edge => Mm.ToFt(Math.Max(S.BoltEdgeMm, 1.2 * S.BoltDiameterMm));
        public double HoleDia => Mm.ToFt(S.BoltDiameterMm + S.HoleClearanceMm);
        public double Weld => Mm.ToFt(Math.Max(3.0, S.WeldSizeMm));
        /// <summary>
        /// Grade is empty or carries a leading space so it can be appended directly to part labels.
        /// </summary>
        public string Grade => string.IsNullOrWhiteSpace(S.SteelGrade) ? "" : " " + S.SteelGrade.Trim();

        /// <summary>
        /// Plate label lists thickness, then the smaller and larger side; t 10, w 300, h 200 mm
        /// gives "Пл 10×200×300" plus the grade.
        /// </summary>
        public string PlateText(double t, double w, double h)
            => "Пл " + Mm.F(Mm.FromFt(t)) + "×" + Mm.F(Mm.FromFt(Math.Min(w, h))) + "×" + Mm.F(Mm.FromFt(Math.Max(w, h))) + Grade;
    }
}
