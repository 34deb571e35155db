/*
 * Finds where MEP curves (pipes, ducts, cable trays, conduits) intersect structure, or intersect
 * MEP curves of another category, in a Revit project. It lists each intersection in a table and
 * lets the user select the elements or open a 3D view of them. Execute checks the license and
 * document type, then gathers options in a dialog. It passes the dialog's controls to Run, which
 * collects segments and hosts, builds Clash records and prepares a TableForm without showing it.
 * When Run finds nothing it shows a message itself and leaves the table null, so Execute returns
 * early. Otherwise Execute shows the table, may create a section-boxed 3D view through Create3D,
 * and selects the matching host-document MEP elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel._10_MEP.TeshikVazifasi;

namespace PelraRel._10_MEP.Kolliziya
{
    /// <summary>
    /// Manual mode is what lets Create3D start its own Transaction inside this command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class KolliziyaCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Коллизиялар";

        /// <summary>
        /// One reported intersection. Kind holds one of three labels that drive both sort order and
        /// the summary counts. Point can be null for MEP↔MEP rows when a bounding box is missing.
        /// Execute leaves rows marked MepLinked out of the selection.
        /// </summary>
        internal sealed class Clash
        {
            public string Kind;
            public Element Mep;
            public bool MepLinked;
            public string MepText;
            public string OtherText;
            public XYZ Point;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license is checked before any document access, and the command is cancelled when
            // it is refused.
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) { return Result.Cancelled; }
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) { return Result.Cancelled; }
                Document doc = uidoc.Document;
                if (doc.IsFamilyDocument)
                { Core.Localization.LTaskDialog.Show(Title, "Бу буйруқ лойиҳа файлида ишлайди."); return Result.Cancelled; }

                // The link count only labels the link checkbox and sets its default, which is off
                // when there are no links.
                int linkCount = MepGeometry.Links(doc).Count();
                // The selection is read before the dialog opens. Its count labels the third scope
                // option, and that option becomes the default when the count is not zero.
                var sel = uidoc.Selection.GetElementIds();

                // ---- 1-дарча: параметрлар ----
                OptionsForm f = new OptionsForm("Коллизиялар", "MEP кесишувларини текшириш", 620);
                f.AddSection("MEP");
                var scope = f.AddCombo("Текшириладиган MEP:",
                    new object[] { "Бутун модел", "Фақат актив кўринишдагилар",
                        "Фақат танланганлар (" + sel.Count + ")" }, sel.Count > 0 ? 2 : 0);
                var cPipe = f.AddCheck("Қувурлар", true);
                var cDuct = f.AddCheck("Ҳаво қувурлари", true);
                var cTray = f.AddCheck("Кабел лотоклари", true);
                var cCond = f.AddCheck("Трубалар (conduit)", false);
                f.AddSection("Нималар билан");
                var sFraming = f.AddCheck("Балкалар, устунлар, пойдеворлар (критик)", true);
                var sWalls = f.AddCheck("Деворлар", true);
                var sFloors = f.AddCheck("Плиталар", true);
                var sHost = f.AddCheck("Актив моделдаги конструкциялар", true);
                var sLink = f.AddCheck("Link'лардаги конструкциялар — " + linkCount + " та link", linkCount > 0);
                var mm = f.AddCheck("MEP ↔ MEP (турли тармоқлар ўзаро: қувур–канал–лоток)", false);
                var skipDone = f.AddCheck("Тешик вазифаси қўйилган жойларни ҳисобламаслик", true);
                f.AddNote("Мавжуд тешиклар (ҳақиқий кесилган) геометрия орқали ўзи чиқариб ташланади.", 1);
                // OK is blocked until at least one MEP type and one target are ticked. sHost and
                // sLink are not checked here; Run skips the structural pass when both are off.
                f.Validator = () =>
                {
                    if (!cPipe.Checked && !cDuct.Checked && !cTray.Checked && !cCond.Checked) { return "MEP турини белгиланг."; }
                    if (!sFraming.Checked && !sWalls.Checked && !sFloors.Checked && !mm.Checked) { return "Нима билан текширишни белгиланг."; }
                    if (scope.SelectedIndex == 2 && sel.Count == 0) { return "Ҳеч нарса танланмаган."; }
                    return null;
                };
                if (!f.ShowOk("Текшириш")) { return Result.Cancelled; }

                // Run reads the checkbox and combo states directly from the controls, after the
                // dialog has closed.
                Result result = Run(doc, sel, scope, cPipe, cDuct, cTray, cCond, sFraming, sWalls, sFloors, sHost, sLink, mm, skipDone,
                    out List<Clash> clashes, out TableForm tf);
                // A null table means Run has already shown its own message, either no MEP found or
                // no clashes.
                if (tf == null) { return result; }
                if (tf.ShowDialog() != DialogResult.OK) { return Result.Succeeded; }

                var chosen = tf.SelectedTags.OfType<Clash>().ToList();
                // When no rows are ticked, the action applies to every clash, as the summary text
                // tells the user.
                if (chosen.Count == 0) { chosen = clashes; }
                // Distinct is needed because one element can appear in several clashes.
                var ids = chosen.Where(c => !c.MepLinked && c.Mep != null).Select(c => c.Mep.Id).Distinct().ToList();
                // The action is matched by its button caption, so this string must equal the
                // caption passed to TableForm in Run.
                if (tf.ChosenAction == "3D кўриниш яратиш")
                {
                    View3D v3 = Create3D(doc, chosen);
                    if (v3 != null) { uidoc.ActiveView = v3; }
                }
                if (ids.Count > 0)
                {
                    uidoc.Selection.SetElementIds(ids);
                    // A failure to zoom is ignored; the selection has already been set.
                    try { uidoc.ShowElements(ids); } catch { }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Core.Feedback.ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the category sets from the checkboxes and picks MEP elements by scope index: 0 is
        /// the whole model, 1 is the active view, 2 is the selection. It then runs the structural
        /// pass and the MEP↔MEP pass, sorts the results and fills the table. It returns Cancelled
        /// only when no segments are found.
        /// </summary>
        internal static Result Run(Document doc, ICollection<ElementId> sel, System.Windows.Forms.ComboBox scope, CheckBox cPipe, CheckBox cDuct,
            CheckBox cTray, CheckBox cCond, CheckBox sFraming, CheckBox sWalls, CheckBox sFloors, CheckBox sHost, CheckBox sLink, CheckBox mm,
            CheckBox skipDone, out List<Clash> clashes, out TableForm tf)
        {
            clashes = null;
            tf = null;
            var mepCats = new HashSet<BuiltInCategory>();
            if (cPipe.Checked) { mepCats.Add(BuiltInCategory.OST_PipeCurves); }
            if (cDuct.Checked) { mepCats.Add(BuiltInCategory.OST_DuctCurves); }
            if (cTray.Checked) { mepCats.Add(BuiltInCategory.OST_CableTray); }
            if (cCond.Checked) { mepCats.Add(BuiltInCategory.OST_Conduit); }
            var hostCats = new List<BuiltInCategory>();
            // The structural checkbox adds three categories at once, while walls and floors add
            // one each.
            if (sFraming.Checked)
            {
                hostCats.Add(BuiltInCategory.OST_StructuralFraming);
                hostCats.Add(BuiltInCategory.OST_StructuralColumns);
                hostCats.Add(BuiltInCategory.OST_StructuralFoundation);
            }
            if (sWalls.Checked) { hostCats.Add(BuiltInCategory.OST_Walls); }
            if (sFloors.Checked) { hostCats.Add(BuiltInCategory.OST_Floors); }

            // MEP элементлари
            List<Element> elems;
            if (scope.SelectedIndex == 2)
                elems = sel.Select(id => doc.GetElement(id)).Where(e => e is MEPCurve).ToList();
            else if (scope.SelectedIndex == 1)
                elems = ViewCollector(doc, doc.ActiveView).OfClass(typeof(MEPCurve)).ToElements().ToList();
            else
                elems = new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).ToElements().ToList();
            var segs = MepGeometry.CollectSegments(doc, elems, mepCats, false);
            if (segs.Count == 0)
            { Core.Localization.LTaskDialog.Show(Title, "MEP элементлари топилмади."); return Result.Cancelled; }

            clashes = new List<Clash>();

            // ---- Конструкция билан ----
            if (hostCats.Count > 0 && (sHost.Checked || sLink.Checked))
            {
                var hosts = MepGeometry.CollectHosts(doc, hostCats, sHost.Checked, sLink.Checked);
                // Bounding boxes of existing opening tasks are gathered only when skipDone is
                // ticked. An empty list makes InAny always false, so nothing is skipped.
                List<BoundingBoxXYZ> existing = skipDone.Checked
                    ? TeshikVazifasiCommand.ExistingTasks(doc).Select(d => d.get_BoundingBox(null)).Where(b => b != null).ToList()
                    : new List<BoundingBoxXYZ>();
                foreach (var s in segs)
                {
                    foreach (var h in hosts)
                    {
                        // The cheap box test runs first, and exact hits are computed only for
                        // pairs whose boxes overlap.
                        if (!MepGeometry.BoxHit(h, s)) { continue; }
                        // Critical hits on framing, columns or foundations are reported even
                        // inside an existing task box, because the filter below applies only to
                        // non-critical hits.
                        bool critical = h.Cat == BuiltInCategory.OST_StructuralFraming
                                        || h.Cat == BuiltInCategory.OST_StructuralColumns
                                        || h.Cat == BuiltInCategory.OST_StructuralFoundation;
                        // One segment-host pair can yield several hits, and each hit becomes its
                        // own row, with Item1 as the point.
                        foreach (var hit in MepGeometry.Hits(h, s.L))
                        {
                            if (!critical && InAny(existing, hit.Item1)) { continue; }
                            clashes.Add(new Clash
                            {
                                Kind = critical ? "Критик" : "Тешик керак",
                                Mep = s.Source, MepLinked = s.Linked,
                                MepText = MepText(s.Source),
                                OtherText = MepGeometry.HostCategoryText(h.Cat) + " #" + h.E.Id + " — " + h.SourceName,
                                Point = hit.Item1,
                            });
                        }
                    }
                }
            }

            // ---- MEP ↔ MEP ----
            if (mm.Checked)
            {
                // MEP элементларини категория бўйича индекслаймиз.
                var byCat = elems.Where(e => mepCats.Contains(MepUtil.CategoryOf(e)))
                                 .GroupBy(e => MepUtil.CategoryOf(e))
                                 .ToDictionary(g => g.Key, g => g.Select(e => e.Id).ToList());
                // Keys are unordered id pairs, so when A hits B and later B hits A, only one clash
                // is recorded.
                var done = new HashSet<string>();
                foreach (var el in elems)
                {
                    BuiltInCategory cat = MepUtil.CategoryOf(el);
                    if (!mepCats.Contains(cat)) { continue; }
                    // Фақат ҲАР ХИЛ турлар билан — бир тур ичидагилар "коллизия" эмас.
                    List<ElementId> others = byCat.Where(kv => kv.Key != cat).SelectMany(kv => kv.Value).ToList();
                    if (others.Count == 0) { continue; }
                    IList<Element> hit;
                    try
                    {
                        // The collector is limited to ids in other categories. If the intersection
                        // filter throws for an element, that element is skipped.
                        hit = new FilteredElementCollector(doc, others)
                            .WherePasses(new ElementIntersectsElementFilter(el)).ToElements();
                    }
                    catch { continue; }
                    foreach (var o in hit)
                    {
                        string key = Min(el.Id, o.Id);
                        if (!done.Add(key)) { continue; }
                        clashes.Add(new Clash
                        {
                            Kind = "MEP ↔ MEP", Mep = el, MepText = MepText(el),
                            OtherText = MepText(o), Point = Center(el, o),
                        });
                    }
                }
            }

            // When nothing is found, the count of checked segments is shown and tf stays null.
            if (clashes.Count == 0)
            {
                Core.Localization.LTaskDialog.Show(Title, "Коллизия топилмади. Текширилган MEP сегментлари: " + segs.Count);
                return Result.Succeeded;
            }

            var levels = MepUtil.Levels(doc);
            // критиклар биринчи
            clashes = clashes.OrderBy(c => c.Kind == "Критик" ? 0 : c.Kind == "Тешик керак" ? 1 : 2)
                             .ThenBy(c => c.Point == null ? 0 : c.Point.Z).ToList();
            var hdrs = new[] { "№", "Тури", "MEP элемент", "Нима билан", "Сатҳ", "X, м", "Y, м", "Z, м" };
            var rows = new List<string[]>();
            var tags = new List<object>();
            int n = 1;
            foreach (var c in clashes)
            {
                // The level cell stays empty when there is no point or no level lies below it.
                Level lvl = c.Point == null ? null : MepUtil.LevelBelow(levels, c.Point.Z);
                rows.Add(new[] { (n++).ToString(), c.Kind, c.MepText, c.OtherText,
                    lvl == null ? "" : lvl.Name,
                    c.Point == null ? "" : MepUtil.F(MepUtil.M(c.Point.X), 2),
                    c.Point == null ? "" : MepUtil.F(MepUtil.M(c.Point.Y), 2),
                    c.Point == null ? "" : MepUtil.F(MepUtil.M(c.Point.Z), 2) });
                // tags runs parallel to rows, so SelectedTags maps ticked rows back to Clash
                // objects.
                tags.Add(c);
            }
            int nCrit = clashes.Count(c => c.Kind == "Критик");
            int nHole = clashes.Count(c => c.Kind == "Тешик керак");
            int nMm = clashes.Count(c => c.Kind == "MEP ↔ MEP");
            string summary = "Топилди: " + clashes.Count + "   (критик: " + nCrit + ", тешик керак: " + nHole +
                ", MEP↔MEP: " + nMm + "). Қаторларни белгилаб «Танлаш ва кўрсатиш» ёки «3D кўриниш» ни босинг" +
                " (ҳеч бири белгиланмаса — ҳаммаси).";
            // The second caption must match the string Execute compares ChosenAction against.
            tf = new TableForm("Коллизиялар", summary, hdrs, rows, tags, "Танлаш ва кўрсатиш", "3D кўриниш яратиш");
            return Result.Succeeded;
        }

        /// <summary>
        /// If a view-based collector cannot be built, it falls back to the whole document, so scope
        /// 1 then covers the whole model.
        /// </summary>
        private static FilteredElementCollector ViewCollector(Document doc, Autodesk.Revit.DB.View v)
        {
            try { return new FilteredElementCollector(doc, v.Id); } catch { return new FilteredElementCollector(doc); }
        }

        /// <summary>
        /// Tests whether a point lies in any box widened by 0.02 internal units (feet) on every
        /// side. For example, with a box X range of 1 to 2, p.X = 2.015 counts as inside.
        /// </summary>
        private static bool InAny(List<BoundingBoxXYZ> boxes, XYZ p)
        {
            foreach (var b in boxes)
            {
                if (p.X >= b.Min.X - 0.02 && p.X <= b.Max.X + 0.02
                    && p.Y >= b.Min.Y - 0.02 && p.Y <= b.Max.Y + 0.02
                    && p.Z >= b.Min.Z - 0.02 && p.Z <= b.Max.Z + 0.02)
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// Builds an order-independent key from the ordinal string comparison. For ids 120 and 45,
        /// "120" sorts before "45", so both call orders give "120|45".
        /// </summary>
        private static string Min(ElementId a, ElementId b)
        {
            string sa = a.ToString(), sb = b.ToString();
            return string.CompareOrdinal(sa, sb) < 0 ? sa + "|" + sb : sb + "|" + sa;
        }

        /// <summary>
        /// Returns the middle of the overlap of the two bounding boxes. For a with X from 0 to 4
        /// and b with X from 2 to 6, min is 2, max is 4, and the result is 3.
        /// </summary>
        private static XYZ Center(Element a, Element b)
        {
            var ba = a.get_BoundingBox(null);
            var bb = b.get_BoundingBox(null);
            if (ba == null || bb == null) { return null; }
            var min = new XYZ(Math.Max(ba.Min.X, bb.Min.X), Math.Max(ba.Min.Y, bb.Min.Y), Math.Max(ba.Min.Z, bb.Min.Z));
            var max = new XYZ(Math.Min(ba.Max.X, bb.Max.X), Math.Min(ba.Max.Y, bb.Max.Y), Math.Min(ba.Max.Z, bb.Max.Z));
            return (min + max) * 0.5;
        }

        /// <summary>
        /// Row label made of category text, system name, system key in brackets, and element id.
        /// </summary>
        private static string MepText(Element e)
        {
            return MepUtil.CategoryText(MepUtil.CategoryOf(e)) + " " +
                   MepUtil.Str(e, BuiltInParameter.RBS_SYSTEM_NAME_PARAM) + " [" + MepUtil.SystemKey(e) + "] #" + e.Id;
        }

        /// <summary>
        /// Uses the first 3D view family type and returns null when there is none or no chosen
        /// clash has a point.
        /// </summary>
        private static View3D Create3D(Document doc, List<Clash> chosen)
        {
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (vft == null) { return null; }
            var pts = chosen.Where(c => c.Point != null).Select(c => c.Point).ToList();
            if (pts.Count == 0) { return null; }
            // The padding is 5 feet on each side. For example, points at X 10 and 30 give a
            // section box from 5 to 35.
            double pad = 5.0;
            var bmin = new XYZ(pts.Min(p => p.X) - pad, pts.Min(p => p.Y) - pad, pts.Min(p => p.Z) - pad);
            var bmax = new XYZ(pts.Max(p => p.X) + pad, pts.Max(p => p.Y) + pad, pts.Max(p => p.Z) + pad);
            using (Transaction tx = new Transaction(doc, "PelraRel — коллизиялар 3D"))
            {
                tx.Start();
                View3D v = View3D.CreateIsometric(doc, vft.Id);
                string nm = "PelraRel_Коллизиялар " + DateTime.Now.ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture);
                // The name is stamped to the minute, so a second view created in the same minute
                // can clash with it. The rename error is swallowed, and the view keeps its default
                // name.
                try { v.Name = nm; } catch { }
                // The section box limits the view to the region around the chosen clash points.
                v.SetSectionBox(new BoundingBoxXYZ { Min = bmin, Max = bmax });
                try { v.DetailLevel = ViewDetailLevel.Fine; } catch { }
                tx.Commit();
                return v;
            }
        }
    }
}
