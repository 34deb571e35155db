/*
 * Places a steel column's base at the bottom of the column and aligns it with the column's hand
 * direction. When calculation-based design is on, it sizes the base plate and anchors with the
 * base-plate calculator. Loads, materials and node settings come from the build settings, and the
 * calculator's sizes are written back into those same settings, with a summary note and the
 * calculator's warnings. The calculation needs an I-section read from the family; without one the
 * base keeps the sizes from settings. BeamColumnAdsk.TryBuild returns false for every input.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;
using PelraRel.Steel.Calc;

namespace PelraRel._11_Metall
{
    /// <summary>
    /// Колонна базаси ҳисоби (ШНҚ 2.03.05-13 / КМК 2.03.01-96): созламалардаги юклар билан
    /// BasePlateCalculator, натижа ўлчамлари қурувчиларга ўтади.
    /// </summary>
    internal static class ColumnBaseDesign
    {
        /// <summary>Қўштавр кесими (мм) тур параметрларидан; ўлчамлари йўқ бўлса null.</summary>
        public static ColumnSection ReadISection(FamilyInstance fi)
        {
            // Rejects sections whose two flanges fill or exceed the full height. Example: H = 200
            // and Tf = 100 gives 200 >= 200, so null is returned and no section with zero web
            // height reaches the calculator.
            var s = S2440.ReadSec(fi);
            if (s == null || 2 * s.Tf >= s.H) return null;
            return new ColumnSection { Name = s.Name, Kind = SectionKind.IBeam, H = s.H, B = s.B, Tw = s.Tw, Tf = s.Tf };
        }

        public static void Apply(SteelBuild c, SteelMember col)
        {
            var fi = (FamilyInstance)col.Element;
            // Uses the lowest Z of the column's solids when ZRange succeeds, otherwise the Z of
            // P0.
            double zBot = SteelGeom.ZRange(col.Solids, out double z0, out _) ? z0 : col.P0.Z;
            c.BaseOrigin = new XYZ(col.P0.X, col.P0.Y, zBot);
            // Falls back to the X axis when the hand orientation yields no horizontal direction.
            c.BaseEx = SteelGeom.Horizontal(fi.HandOrientation) ?? XYZ.BasisX;
            // Origin and direction are set even when design by calculation is off.
            if (!c.S.DesignByCalc) return;

            ColumnSection sec = ReadISection(fi);
            if (sec == null)
            {
                c.Notes.Add(Lang.Pick("Ҳисоб фақат қўштавр колонна учун — база созламалардаги ўлчамлар билан қурилди.",
                                      "Расчёт только для двутавровой колонны — база построена по размерам из настроек."));
                return;
            }
            var s = c.S;
            // The Nmax case is always present. An Nmin case is added only when its force is
            // non-zero beyond 1e-9, and both cases share the same moment and shear.
            var loads = new List<LoadCase> { new LoadCase { Name = "Nmax", N = s.CalcNMaxKn, M = s.CalcMKnm, Qx = s.CalcQKn } };
            if (Math.Abs(s.CalcNMinKn) > 1e-9)
                loads.Add(new LoadCase { Name = "Nmin", N = s.CalcNMinKn, M = s.CalcMKnm, Qx = s.CalcQKn });
            var input = new BasePlateInput
            {
                Section = sec,
                Loads = loads,
                Materials = new Materials { PlateSteel = string.IsNullOrWhiteSpace(s.SteelGrade) ? "C245" : s.SteelGrade.Trim(),
                                            AnchorSteel = string.IsNullOrWhiteSpace(s.BoltClass) ? "09G2S" : s.BoltClass.Trim(),
                                            Concrete = string.IsNullOrWhiteSpace(s.CalcConcrete) ? "B15" : s.CalcConcrete.Trim() },
                Settings = new BasePlateSettings
                {
                    Kind = s.CalcRigid ? BaseKind.Rigid : BaseKind.Pinned,
                    NodeType = (BaseNodeType)Math.Max(0, Math.Min(2, s.CalcNodeType - 1)),
                    TraverseThickness = s.StiffenerThicknessMm,
                    RibThickness = s.StiffenerThicknessMm,
                    FoundationTopL = s.CalcFoundationLMm,
                    FoundationTopB = s.CalcFoundationBMm,
                },
            };
            BasePlateResult r = new BasePlateCalculator().Calculate(input);
            c.Calc = r;
            c.CalcSection = sec;
            // Қўлда моделлашда ҳам ҳисоб ўлчамлари ишлатилади.
            s.AutoPlateSize = false;
            // The plate's L dimension goes to width and its B dimension to height.
            s.PlateWidthMm = r.PlateL;
            s.PlateHeightMm = r.PlateB;
            s.PlateThicknessMm = r.PlateT;
            s.BoltDiameterMm = r.AnchorDiameter;
            s.AnchorLengthMm = r.AnchorLength;
            // Reads as plate T×B×L, anchor diameter × count, and the highest utilisation ratio.
            // The status text is appended only when the result is not Ok.
            c.Notes.Add(Lang.Pick("Ҳисоб: ", "Расчёт: ") + "Пл " + Mm.F(r.PlateT) + "×" + Mm.F(r.PlateB) + "×" + Mm.F(r.PlateL)
                        + ", M" + r.AnchorDiameter + " × " + r.AnchorCount + ", k = " + r.MaxRatio.ToString("0.00") + (r.Ok ? "" : " — " + r.Status));
            foreach (string w in r.Warnings) c.Notes.Add(CalcText.Local(w));
        }
    }

    /// <summary>
    /// Балка — колонна тугунини ADSK оилалари билан қуриш. Бу тугун учун ҳисоб (BeamColumnResult
    /// ни тўлдирадиган калькулятор) дарахтда йўқ, шунинг учун торец пластинаси моделланади.
    /// </summary>
    internal static class BeamColumnAdsk
    {
        /// <summary>
        /// Returns false for every input and leaves the build unchanged.
        /// </summary>
        public static bool TryBuild(SteelBuild c, SteelMember beam, SteelMember column) => false;
    }
}
