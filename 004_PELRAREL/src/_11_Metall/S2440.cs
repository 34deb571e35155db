/*
 * Places steel connection family instances at both ends of selected straight, near-horizontal
 * framing beams. A beam-to-column node is used when a column's bounding box reaches the beam end,
 * and otherwise a beam-to-beam node on a roughly perpendicular supporting beam at the same top
 * level. Run gathers the beams, opens one transaction with warnings suppressed, and calls Place
 * for each end, tallying placed, skipped and failed ends. Place reads section sizes, finds or
 * duplicates a family type sized by the Init methods, then hosts the instance on a new reference
 * plane. The plane's name encodes beam id and end, so a rerun skips ends that already carry a
 * node.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._11_Metall
{
    internal static class S2440
    {
        public const string FamBeam = "ADSK_Серия 2.440-2 в.1_Узел 20-25_Балка-Балка";
        public const string FamCol = "ADSK_Серия 2.440-2 в.1_Узел 20-25_Балка-Колонна";
        public const string PlanePrefix = "PelraRel_uz_";
        /// <summary>
        /// Millimetre-to-foot factor: multiplying millimetres by Ft gives Revit internal feet, and
        /// dividing feet by Ft gives millimetres.
        /// </summary>
        public const double Ft = 1.0 / 304.8;
        public static string Title { get { return PelraRel.Core.Localization.Lang.Pick("PelraRel — Узел 2.440-2", "PelraRel — Узел 2.440-2"); } }

        // ---- профиль ўлчамлари (мм) ----
        internal sealed class Sec { public string Name; public double H, B, Tw, Tf; }

        /// <summary>
        /// Reads section sizes in millimetres from the instance's type, trying several parameter
        /// names per dimension. Returns null for non-family-instances or when height or width is
        /// missing. Missing thicknesses are estimated from height, e.g. H=300 gives Tw=max(4,
        /// 7.5)=7.5 and Tf=max(6, 12)=12.
        /// </summary>
        public static Sec ReadSec(Element e)
        {
            var fi = e as FamilyInstance; if (fi == null) return null;
            var stw = fi.Symbol;
            double h = P(stw, "h", "H", "Высота"), b = P(stw, "b", "B", "Ширина");
            double tw = P(stw, "s", "tw", "Толщина стенки"), tf = P(stw, "t", "tf", "Толщина полки");
            if (tw <= 0) tw = P(stw, "Толщина ребра жесткости");
            if (h <= 0 || b <= 0) return null;
            if (tw <= 0) tw = Math.Max(4, Math.Round(h / 40, 1));
            if (tf <= 0) tf = Math.Max(6, Math.Round(h / 25, 1));
            return new Sec { Name = Profile(fi), H = h, B = b, Tw = tw, Tf = tf };
        }
        /// <summary>
        /// Returns the first named double parameter with a positive value, converted to millimetres
        /// and rounded to 2 decimals. Returns 0 when none qualifies, which ReadSec treats as
        /// missing.
        /// </summary>
        private static double P(Element e, params string[] names)
        {
            foreach (var n in names)
            {
                var p = e.LookupParameter(n);
                if (p != null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 0) return Math.Round(p.AsDouble() / Ft, 2);
            }
            return 0;
        }
        public static string Profile(FamilyInstance fi)
        {
            var s = fi.Symbol != null ? fi.Symbol.Name : fi.Name;
            // Extracts a short profile designation from the type name, dropping a single inner
            // space (e.g. "30 Б1" becomes "30Б1"). Falls back to the whole name when nothing
            // matches.
            var m = Regex.Match(s ?? "", @"\d{1,3}\s?[БШКBK]\d?");
            return m.Success ? m.Value.Replace(" ", "") : s;
        }

        /// <summary>
        /// Projects a vector onto the XY plane and normalizes it. Returns null when the vector is
        /// (nearly) vertical.
        /// </summary>
        public static XYZ H(XYZ v) { var w = new XYZ(v.X, v.Y, 0); return w.GetLength() < 1e-9 ? null : w.Normalize(); }

        // ---- тур: йўқ бўлса биринчи турдан дубликат яратилади ----
        public static FamilySymbol GetType(Document doc, string family, string typeName, Action<FamilySymbol> init, List<string> notes)
        {
            // Returns null when the family is not loaded. An existing type with the requested name
            // is reused unchanged, so init runs only on a freshly duplicated first type. Returns
            // null if the family has no types at all.
            var fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == family);
            if (fam == null) return null;
            var types = fam.GetFamilySymbolIds().Select(i => (FamilySymbol)doc.GetElement(i)).ToList();
            var s = types.FirstOrDefault(x => x.Name == typeName);
            if (s == null && types.Count > 0)
            {
                s = (FamilySymbol)types[0].Duplicate(typeName);
                init(s);
                notes.Add(PelraRel.Core.Localization.Lang.Pick("Янги тур яратилди: ", "Создан новый тип: ") + typeName);
            }
            if (s != null && !s.IsActive) s.Activate();
            return s;
        }
        public static void SetMm(Element e, string name, double mm)
        {
            // Missing or read-only parameters are skipped silently. Integer parameters such as
            // bolt count receive the rounded millimetre value.
            var p = e.LookupParameter(name); if (p == null || p.IsReadOnly) return;
            if (p.StorageType == StorageType.Double) p.Set(mm * Ft);
            else if (p.StorageType == StorageType.Integer) p.Set((int)Math.Round(mm));
        }
        public static double GetMm(Element e, string name, double def)
        {
            var p = e.LookupParameter(name); if (p == null) return def;
            // Converts feet back to millimetres. Parameters of any other storage type yield def.
            if (p.StorageType == StorageType.Double) return p.AsDouble() / Ft;
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            return def;
        }

        // ---- болтлар ----
        public static void Bolts(Sec sb, double ribW, out int d, out int n, out double span, out double fromWeb)
        {
            // Bolt diameter is 16 when the rib is narrower than 70 mm, else 20. The span comes
            // from the clear web height less 20 mm and two 42 mm edge distances, floored to 10 mm.
            // Example H=300, Tf=12: inner=256, span=floor(172/10)*10=170, n=2. H=500, Tf=16:
            // inner=448, raw span 360 exceeds 200, so n=3 and span=160. The span never drops below
            // 40.
            d = ribW < 70 ? 16 : 20;
            fromWeb = d == 16 ? 30 : 45;
            double inner = sb.H - 2 * sb.Tf - 20;
            span = Math.Floor((inner - 2 * 42) / 10) * 10;
            n = 2; if (span > 200) { n = 3; span = 160; }
            if (span < 40) span = 40;
        }
        public static void InitBeamType(FamilySymbol s, Sec m, Sec sb)
        {
            // m is the supporting beam and sb the framed beam. The flange overhang beyond the web
            // caps the rib width, e.g. B=150, Tw=7 gives off=71.5 and ribW=min(80, 70)=70, so
            // Bolts picks d=20.
            double off = (m.B - m.Tw) / 2;
            double ribW = Math.Min(80, Math.Floor(off - 1));
            int d, n; double sp, fw; Bolts(sb, ribW, out d, out n, out sp, out fw);
            SetMm(s, "ГБ_Высота", m.H); SetMm(s, "ВБ_Высота", sb.H);
            SetMm(s, "ГБ_Толщина полки", m.Tf); SetMm(s, "ВБ_Толщина полки", sb.Tf);
            SetMm(s, "ГБ_Габарит от стенки до торца полки", off);
            SetMm(s, "Ребро_Толщина", 8); SetMm(s, "Ребро_Ширина", ribW);
            SetMm(s, "Болт_Диаметр", d); SetMm(s, "Болт_Количество", n);
            SetMm(s, "Болт_Расстояние между крайними", sp); SetMm(s, "Болт_Расстояние от стенки ГБ", fw);
            SetMm(s, "Планка_Толщина", 10); SetMm(s, "Планка_Ширина", 200);
        }
        public static void InitColType(FamilySymbol s, Sec sb)
        {
            // A fixed 100 mm rib makes Bolts use the 20 mm branch, and only its count and span are
            // written. The rib length is the clear web height less 18 mm.
            int d, n; double sp, fw; Bolts(sb, 100, out d, out n, out sp, out fw);
            SetMm(s, "Балка_Высота", sb.H); SetMm(s, "Балка_Толщина полки", sb.Tf);
            SetMm(s, "Ребро_Толщина", 10); SetMm(s, "Ребро_Ширина", 100); SetMm(s, "Ребро_Длина", sb.H - 2 * sb.Tf - 18);
            SetMm(s, "Болт_Диаметр", 20); SetMm(s, "Болт_Количество", n);
            SetMm(s, "Болт_Расстояние между крайними", sp); SetMm(s, "Болт_Расстояние от стенки ГБ", 50);
            SetMm(s, "Планка_Толщина", 10); SetMm(s, "Планка_Ширина", 200);
        }

        /// <summary>
        /// Recognises a placed node by the family name of its type, for either node family.
        /// </summary>
        public static bool IsNode(Element e)
        {
            var fi = e as FamilyInstance; return fi != null && fi.Symbol != null
                && (fi.Symbol.FamilyName == FamBeam || fi.Symbol.FamilyName == FamCol);
        }
        public static void Quiet(Transaction t)
        {
            // Attaches QuietPre so warnings raised inside this transaction do not interrupt the
            // batch.
            var opt = t.GetFailureHandlingOptions(); opt.SetFailuresPreprocessor(new QuietPre()); t.SetFailureHandlingOptions(opt);
        }
        private sealed class QuietPre : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                // Only warning-severity messages are deleted; errors are left to Revit's normal
                // failure handling.
                foreach (var f in a.GetFailureMessages()) if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }
    }

    /// <summary>
    /// Limits interactive picking to structural framing elements; references are refused, so only
    /// whole elements can be picked.
    /// </summary>
    internal sealed class FramingFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) { return e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming; }
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }

    /// <summary>
    /// Manual mode is needed because Run opens and commits its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class MetallSeriya2440Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Cancels without touching the model when the license check fails.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            return Run(data.Application.ActiveUIDocument);
        }

        internal static Result Run(UIDocument uiDoc)
        {
            var doc = uiDoc?.Document;
            // Family documents are rejected because beams, columns and reference planes are
            // searched in a project model.
            if (doc == null || doc.IsFamilyDocument)
            { LTaskDialog.Show(S2440.Title, PelraRel.Core.Localization.Lang.Pick("Лойиҳа файлини очинг.", "Откройте файл проекта.")); return Result.Cancelled; }
            try
            {
                // Proceeds if at least one node family is loaded; Place returns -1 for ends whose
                // family turns out to be missing.
                bool hasBeam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Any(f => f.Name == S2440.FamBeam || f.Name == S2440.FamCol);
                if (!hasBeam)
                { LTaskDialog.Show(S2440.Title, PelraRel.Core.Localization.Lang.Pick("Лойиҳада «", "В проекте нет семейств «") + S2440.FamBeam + "» / «" + S2440.FamCol + PelraRel.Core.Localization.Lang.Pick("» оилалари йўқ. КМ шаблонидан ёки «Оилалар кутубхонаси»дан юкланг.", "». Загрузите их из шаблона КМ или «Библиотеки семейств».")); return Result.Cancelled; }

                // Preselected framing is used directly, and other selected categories are dropped.
                // The user is prompted only when no framing was preselected, and cancelling the
                // prompt cancels the command.
                var picked = uiDoc.Selection.GetElementIds().Select(doc.GetElement)
                    .Where(e => e != null && e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming).ToList();
                if (picked.Count == 0)
                {
                    try
                    {
                        picked = uiDoc.Selection.PickObjects(ObjectType.Element, new FramingFilter(), PelraRel.Core.Localization.Lang.Pick("Иккинчи даражали балкаларни танланг (ҳар икки учига тугун қўйилади), кейин «Готово»", "Выберите второстепенные балки (узлы ставятся на оба конца), затем «Готово»"))
                            .Select(r => doc.GetElement(r)).ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                }
                if (picked.Count == 0) return Result.Cancelled;

                var notes = new List<string>(); var errs = new List<string>(); int placed = 0, skipped = 0;
                using (var t = new Transaction(doc, PelraRel.Core.Localization.Lang.Pick("PelraRel — 2.440-2 тугунлари", "PelraRel — узлы 2.440-2")))
                {
                    // The preprocessor is attached right after Start, so it covers every Place
                    // call.
                    t.Start(); S2440.Quiet(t);
                    // NewReferencePlane needs a view, so the first non-template 3D view is used.
                    // If none exists, an isometric view is created inside this transaction.
                    var v3 = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
                    if (v3 == null) { var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(x => x.ViewFamily == ViewFamily.ThreeDimensional); v3 = View3D.CreateIsometric(doc, vft.Id); }
                    foreach (var beam in picked)
                    {
                        for (int end = 0; end < 2; end++)
                        {
                            // An exception on one end is recorded as beamId/end with its message
                            // and does not stop the other ends. A -1 result counts as neither
                            // placed nor skipped.
                            try { int r = Place(doc, v3, beam, end, notes); if (r > 0) placed++; else if (r == 0) skipped++; }
                            catch (Exception ex) { errs.Add(beam.Id + "/" + end + ": " + ex.Message); }
                        }
                    }
                    t.Commit();
                }
                var sbOut = new StringBuilder();
                sbOut.AppendLine(PelraRel.Core.Localization.Lang.Pick("Жойланган тугунлар: ", "Установлено узлов: ") + placed);
                if (skipped > 0) sbOut.AppendLine(PelraRel.Core.Localization.Lang.Pick("Аввалдан бор (ўтказиб юборилди): ", "Уже были (пропущены): ") + skipped);
                // Notes are deduplicated because the same new-type message can repeat; notes and
                // errors are capped at 12 and 8 lines.
                foreach (var n in notes.Distinct().Take(12)) sbOut.AppendLine("• " + n);
                foreach (var er in errs.Take(8)) sbOut.AppendLine("⚠ " + er);
                LTaskDialog.Show(S2440.Title, sbOut.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex) { CrashReporter.Report("MetallSeriya2440Command", ex, "command", false); LTaskDialog.Show(S2440.Title, ex.Message); return Result.Failed; }
        }

        // -1 — жойлаб бўлмади; 0 — аввалдан бор (қайта ўрнатилмайди); 1 — яратилди.
        private static int Place(Document doc, View3D v3, Element beam, int end, List<string> notes)
        {
            // Only straight beams whose unit direction has |Z| ≤ 0.2 are handled; curved or steep
            // members return -1.
            var line = (beam.Location as LocationCurve)?.Curve as Line;
            if (line == null || Math.Abs(line.Direction.Z) > 0.2) return -1;
            var sb = S2440.ReadSec(beam); if (sb == null) return -1;

            // The name marks this beam end: an existing plane with a hosted node means the end is
            // done (0). A plane without a node is deleted so it can be recreated.
            string pname = S2440.PlanePrefix + beam.Id.Value + "_" + end;
            var old = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().FirstOrDefault(r => r.Name == pname);
            if (old != null)
            {
                bool has = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Any(f => S2440.IsNode(f) && f.Host != null && f.Host.Id == old.Id);
                if (has) return 0;
                doc.Delete(old.Id);
            }

            XYZ P = line.GetEndPoint(end);
            // other is the horizontal unit vector from this end into the beam, and up is the
            // horizontal perpendicular to it. tolZ is 80 mm in feet and serves as both the
            // vertical and the plan tolerance.
            XYZ other = S2440.H(line.GetEndPoint(1 - end) - P);
            XYZ minP = new XYZ(P.X, P.Y, 0);
            XYZ up = XYZ.BasisZ.CrossProduct(other).Normalize();
            double topZ = beam.get_BoundingBox(null).Max.Z;
            double tolZ = 80.0 / 304.8;

            // colH is the height used to centre the node vertically: the framed beam's height for
            // columns, the supporting beam's height for beams.
            XYZ C = null; FamilySymbol stw = null; double colH = sb.H;
            double tapLift = 8, ribWd = 10;

            // 1) Балка-Колонна
            foreach (var col in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                var bb = col.get_BoundingBox(null); if (bb == null) continue;
                // The beam top must lie within the column's vertical extent, plus or minus 80 mm.
                if (topZ < bb.Min.Z - tolZ || topZ > bb.Max.Z + tolZ) continue;
                var cl = (col.Location as LocationPoint)?.Point ?? (col.Location as LocationCurve)?.Curve.GetEndPoint(0);
                if (cl == null) continue;
                XYZ clv = new XYZ(cl.X, cl.Y, 0);
                // pHalf is how far the column's bounding box reaches from its location point along
                // the beam direction. For an axis-aligned 400×400 mm box centred on the point with
                // other=(1,0,0), it is 200 mm.
                double pHalf = 0;
                foreach (var cx in new double[] { bb.Min.X, bb.Max.X })
                    foreach (var cy in new double[] { bb.Min.Y, bb.Max.Y })
                    {
                        var rel = new XYZ(cx, cy, 0) - clv; pHalf = Math.Max(pHalf, rel.DotProduct(other));
                    }
                // Skips columns whose location point is farther in plan from the beam end than
                // that reach plus tolerance.
                var diff = minP - clv; if (diff.GetLength() > pHalf + tolZ) continue;
                double rel2 = diff.DotProduct(up);
                // The support point sits on the column's extent along the beam direction, keeping
                // the beam end's lateral offset rel2. The first matching column in collector order
                // wins.
                C = clv + other * pHalf + up * rel2;
                stw = S2440.GetType(doc, S2440.FamCol, sb.Name, x => S2440.InitColType(x, sb), notes);
                colH = sb.H; break;
            }
            if (C == null)
            {
                // 2) Балка-Балка
                foreach (var other2 in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType())
                {
                    if (other2.Id == beam.Id) continue;
                    var l2 = (other2.Location as LocationCurve)?.Curve as Line;
                    if (l2 == null || Math.Abs(l2.Direction.Z) > 0.2) continue;
                    // Requires |cos| ≤ 0.6 between the beams, i.e. roughly 53° to 127°, and the
                    // tops to be within 80 mm of each other.
                    var d2 = S2440.H(l2.Direction); if (d2 == null || Math.Abs(d2.DotProduct(other)) > 0.6) continue;
                    var bb = other2.get_BoundingBox(null); if (bb == null || Math.Abs(bb.Max.Z - topZ) > tolZ) continue;
                    var sm = S2440.ReadSec(other2); if (sm == null) continue;

                    XYZ A = new XYZ(l2.GetEndPoint(0).X, l2.GetEndPoint(0).Y, 0);
                    var q2 = (minP - A); q2 = new XYZ(q2.X, q2.Y, 0);
                    // u is the beam end's position along the supporting beam from its start point;
                    // it must lie within the member's length plus tolerance.
                    double u = q2.DotProduct(d2);
                    if (u < -tolZ || u > l2.Length + tolZ) continue;
                    XYZ y2 = XYZ.BasisZ.CrossProduct(d2).Normalize();
                    // dv2 is the signed lateral offset of the beam end from the supporting beam's
                    // axis; it must fall within half the flange width plus tolerance.
                    double dv2 = q2.DotProduct(y2);
                    if (Math.Abs(dv2) > (sm.B / 2.0 / 304.8) + tolZ) continue;
                    double sMm = Math.Sign(other.DotProduct(y2)); if (sMm == 0) sMm = 1;
                    // Solves dv2 + t·(other·y2) = ±Tw/2 to land C on the web face toward the
                    // framed beam. The angle filter keeps |other·y2| ≥ 0.8. Example: dv2=0, Tw=8
                    // mm, other·y2=1 gives t=4 mm.
                    double tLocal = (sMm * (sm.Tw / 2.0 / 304.8) - dv2) / other.DotProduct(y2);
                    C = minP + other * tLocal;
                    // The type is named after the supporting profile and the framed profile, so
                    // each pairing gets its own sized type.
                    stw = S2440.GetType(doc, S2440.FamBeam, sm.Name + "-" + sb.Name, x => S2440.InitBeamType(x, sm, sb), notes);
                    colH = sm.H; break;
                }
            }
            if (C == null) return -1;
            // stw is null when the chosen node family is not loaded or has no types.
            if (stw == null) return -1;

            // Rib and plate thicknesses are read back from the type, since reused types may hold
            // values other than the Init defaults.
            tapLift = S2440.GetMm(stw, "Ребро_Толщина", 8); ribWd = S2440.GetMm(stw, "Планка_Толщина", 10);
            XYZ up2 = XYZ.BasisZ.CrossProduct(other).Normalize();
            // The insertion point is at the support's mid-height below the beam top and shifted
            // sideways by half the web, half the rib and the plate. For example, 3.5+4+10=17.5 mm
            // for Tw=7, rib 8 and plate 10.
            XYZ j = new XYZ(C.X, C.Y, topZ - (colH / 2.0 / 304.8)) - up2 * ((sb.Tw / 2.0 + tapLift / 2.0 + ribWd) / 304.8);
            // The plane contains the horizontal line from j along -up2 and the vertical, so it is
            // perpendicular to the beam in plan. The name lets a later run find it.
            var rp = doc.Create.NewReferencePlane(j, j - up2, XYZ.BasisZ, v3);
            rp.Name = pname;
            var e = doc.Create.NewFamilyInstance(rp.GetReference(), j, up2, stw);
            return e != null ? 1 : -1;
        }
    }
}
