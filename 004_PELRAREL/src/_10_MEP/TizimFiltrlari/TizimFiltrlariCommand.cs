/*
 * Revit command that colours MEP system types in views through one filter per system. Collect
 * builds a row for each piping and duct system type, holding a GOST colour from GostSystemColors
 * or a palette colour. The user picks systems, override kinds and target views in an options form.
 * Inside one transaction a filter is ensured for each chosen system. Each target view then gets
 * those filters with colour overrides and can optionally lose other "PelraRel_" filters, while
 * views whose template controls filters are skipped. A table of the chosen systems, colours, rules
 * and filter names is shown at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using View = Autodesk.Revit.DB.View;

namespace PelraRel._10_MEP.TizimFiltrlari
{
    /// <summary>
    /// Manual mode means the command opens its own transaction for every model change made below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TizimFiltrlariCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Системалар фильтри (ГОСТ)";

        /// <summary>
        /// One row per system type, shown in the checked list through ToString. FilterId stays null
        /// until the transaction runs, and stays null afterwards if EnsureFilter returns none.
        /// </summary>
        private sealed class SysRow
        {
            public MEPSystemType Type;
            public bool Piping;
            public Color Color;
            /// <summary>
            /// Gost is true when GostSystemColors matched. Otherwise Rule is "палитра" and Color
            /// comes from the palette.
            /// </summary>
            public bool Gost;
            public string Rule;
            public string Abbr;
            public ElementId FilterId;
            public override string ToString()
            {
                return Type.Name + (string.IsNullOrEmpty(Abbr) ? "" : " [" + Abbr + "]") +
                       "   (" + (Piping ? "қувур" : "вентиляция") + ")" +
                       "   RGB " + SystemFilterUtil.RgbText(Color) + (Gost ? "  — " + Rule : "  — палитра");
            }
        }

        /// <summary>
        /// Wraps a template view so that the checked list shows the template's name.
        /// </summary>
        private sealed class TemplateItem
        {
            public View V;
            public override string ToString() { return V.Name; }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check runs before any document access, and a denial ends the command as
            // Cancelled.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                var doc = uidoc.Document;
                View active = doc.ActiveView;

                var systems = Collect(doc);
                if (systems.Count == 0)
                {
                    LTaskDialog.Show(Title, "Моделда қувур ёки вентиляция тизим турлари топилмади.");
                    return Result.Cancelled;
                }

                // Only templates that allow graphic overrides are offered, sorted by name.
                var templates = new FilteredElementCollector(doc).OfClass(typeof(View))
                    .Cast<View>().Where(v => v.IsTemplate && SafeGraphicsAllowed(v)).OrderBy(v => v.Name)
                    .Select(v => new TemplateItem { V = v }).ToList();

                // Templates are excluded here because they have their own list. When the active
                // view cannot take overrides, its checkbox starts unchecked and is disabled.
                bool activeOk = active != null && !active.IsTemplate && SafeGraphicsAllowed(active);

                var f = new OptionsForm("Системалар фильтри (ГОСТ)", "Тизим фильтрлари ва ГОСТ шартли ранглари", 700);
                CheckedListBox sysList = f.AddCheckedList("Тизим турлари (ранг ва қоида):", systems.Cast<object>(), true, 200);
                f.AddSection("Устидан ёзиш");
                CheckBox lines = f.AddCheck("Чизиқ рангини бериш (проекция ва кесим)", true);
                CheckBox fill = f.AddCheck("Сирт ва кесимни яхлит (solid) штриховка билан бўяш", false);
                f.AddSection("Қаерга қўллаш");
                CheckBox toActive = f.AddCheck("Актив кўриниш" + (activeOk ? " («" + active.Name + "»)" : " (бу кўринишда мумкин эмас)"), activeOk);
                toActive.Enabled = activeOk;
                CheckBox toPlans = f.AddCheck("Барча режалар (дисциплина: Mechanical ёки Plumbing)", false);
                CheckBox toTemplates = f.AddCheck("Танланган кўриниш шаблонлари:", false);
                CheckedListBox tplList = f.AddCheckedList(null, templates.Cast<object>(), false, 110);
                CheckBox resetOther = f.AddCheck("Бу кўринишлардан бошқа PelraRel фильтрларини олиб ташлаш", false);
                f.AddNote(
                    "Ранглар ГОСТ 21.205/21.206 ва СП 30/60 амалиёти бўйича: Т1 қизил, Т2 кўк, Т3 тўқ сариқ, Т4 сариқ, В1 ҳаворанг, В2 пушти, К1 жигарранг, К2 кулранг; вентиляцияда П* яшил, В* жигарранг. Аввал тизим қисқартмаси, кейин номи текширилади. Қолганлари — палитрадан.", 3);

                // Returning a message blocks OK, and returning null accepts. It requires at least
                // one system, one override kind and one target, plus checked templates when the
                // template option is on.
                f.Validator = () =>
                {
                    if (sysList.CheckedItems.Count == 0) return "Тизимларни белгиланг.";
                    if (!lines.Checked && !fill.Checked) return "Чизиқ ёки штриховка рангини белгиланг.";
                    if (!toActive.Checked && !toPlans.Checked && !toTemplates.Checked) return "Қаерга қўллашни танланг.";
                    if (toTemplates.Checked && tplList.CheckedItems.Count == 0) return "Шаблонларни белгиланг.";
                    return null;
                };
                if (!f.ShowOk("Қўллаш")) return Result.Cancelled;

                var chosen = sysList.CheckedItems.Cast<SysRow>().ToList();
                var targets = new List<View>();
                // Holds the id values of views already added, so a view reached by more than one
                // option is processed only once. An example is an active plan that is also a
                // Mechanical floor plan.
                var seen = new HashSet<long>();
                if (toActive.Checked && activeOk && seen.Add(active.Id.Value)) targets.Add(active);
                if (toPlans.Checked)
                    foreach (ViewPlan vp in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>())
                    {
                        try
                        {
                            // Each plan is tested inside its own try, so a view that throws while
                            // its properties are read is simply left out.
                            if (vp.IsTemplate || vp.ViewType != ViewType.FloorPlan) continue;
                            if (vp.Discipline != ViewDiscipline.Mechanical && vp.Discipline != ViewDiscipline.Plumbing) continue;
                            if (!SafeGraphicsAllowed(vp)) continue;
                            if (seen.Add(vp.Id.Value)) targets.Add(vp);
                        }
                        catch { }
                    }
                if (toTemplates.Checked)
                    foreach (TemplateItem t in tplList.CheckedItems.Cast<TemplateItem>())
                        if (seen.Add(t.V.Id.Value)) targets.Add(t.V);

                var fail = new List<string>();
                int applied = 0, appliedTpl = 0, skippedTpl = 0, removed = 0, errors = 0, filters = 0;
                // Computed once and passed to FilterName for every chosen system.
                var piHue = SystemFilterUtil.PipingNames(doc);

                using (Transaction tx = new Transaction(doc, "PelraRel: Системалар фильтри (ГОСТ)"))
                {
                    tx.Start();
                    FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                    // Warnings raised by filter and override changes are deleted before commit so
                    // no dialog interrupts the run. Error-severity failures are left to Revit.
                    fho.SetFailuresPreprocessor(new WarningSwallower());
                    tx.SetFailureHandlingOptions(fho);

                    foreach (SysRow row in chosen)
                    {
                        // Filters are ensured once per system before any view is touched, so every
                        // target view reuses the same filter element id.
                        string fname = SystemFilterUtil.FilterName(row.Type.Name, row.Piping, piHue, false);
                        List<ElementId> fcats;
                        row.FilterId = SystemFilterUtil.EnsureFilter(doc, fname, row.Piping, row.Type.Id, false, fail, out fcats);
                        if (row.FilterId != null) filters++;
                    }
                    // Holds the ids of the filters just ensured, so the reset step below never
                    // removes them.
                    var mine = new HashSet<long>(chosen.Where(s => s.FilterId != null).Select(s => s.FilterId.Value));

                    foreach (View v in targets)
                    {
                        // Only non-template views are checked here, so a template in the target
                        // list is always edited directly.
                        if (!v.IsTemplate && TemplateControlsFilters(doc, v))
                        {
                            skippedTpl++;
                            continue; // кўриниш шаблони фильтрларни бошқаради
                        }
                        try
                        {
                            // The view's filter ids are copied with ToList first, so removals
                            // inside the loop work on a fixed list.
                            if (resetOther.Checked)
                                foreach (ElementId eid in v.GetFilters().ToList())
                                {
                                    if (mine.Contains(eid.Value)) continue;
                                    Element fe = doc.GetElement(eid);
                                    // Only filters whose name starts with "PelraRel_" are removed.
                                    // Filters from other sources are never touched.
                                    if (fe != null && fe.Name.StartsWith("PelraRel_", StringComparison.Ordinal))
                                        try { v.RemoveFilter(eid); removed++; } catch { }
                                }

                            // Read after the reset so it reflects any removals. An already present
                            // filter is not added again, but its overrides and visibility are
                            // still set.
                            ICollection<ElementId> present = v.GetFilters();
                            foreach (SysRow row in chosen)
                            {
                                if (row.FilterId == null) continue;
                                try
                                {
                                    if (!present.Contains(row.FilterId)) v.AddFilter(row.FilterId);
                                    // The overrides come from the row colour and the line and fill
                                    // choices. Visibility is then forced on in case the filter had
                                    // been hiding those elements.
                                    v.SetFilterOverrides(row.FilterId, SystemFilterUtil.Overrides(doc, row.Color, lines.Checked, fill.Checked));
                                    v.SetFilterVisibility(row.FilterId, true);
                                }
                                catch (Exception fe) { fail.Add(v.Name + ": " + fe.Message); }
                            }
                            // The view is counted as applied even when some of its filters failed
                            // above.
                            if (v.IsTemplate) appliedTpl++; else applied++;
                        }
                        catch (Exception ex) { errors++; fail.Add(v.Name + ": " + ex.Message); }
                    }
                    // All filters and overrides are committed together. If an exception escapes
                    // before this point, the transaction is disposed without commit and its
                    // changes are rolled back.
                    tx.Commit();
                }

                // Only the first three distinct failure messages are appended, so a failure
                // repeated across many views shows once.
                string info = "Фильтрлар: " + filters + ". Янгиланган кўринишлар: " + applied + ", шаблонлар: " + appliedTpl +
                              (skippedTpl > 0 ? ". Шаблон бошқараётгани учун ўтказилди: " + skippedTpl : "") +
                              (removed > 0 ? ". Олиб ташланган эски PelraRel фильтрлари: " + removed : "") +
                              (errors > 0 ? ". Хато: " + errors : "") + "." +
                              (fail.Count > 0 ? "  " + string.Join("; ", fail.Distinct().Take(3)) : "");

                var headers = new[] { "Тизим тури", "Қисқартма", "Тур", "Ранг (RGB)", "Манба", "Фильтр" };
                var rows = new List<string[]>();
                var ids = new List<object>();
                foreach (SysRow r in chosen)
                {
                    // The filter name is read back from the document, and "(яратилмади)" marks
                    // systems whose filter could not be ensured.
                    Element fe = r.FilterId != null ? doc.GetElement(r.FilterId) : null;
                    rows.Add(new string[] { r.Type.Name, r.Abbr, r.Piping ? "қувур" : "вентиляция",
                                            SystemFilterUtil.RgbText(r.Color), r.Gost ? "ГОСТ: " + r.Rule : "палитра",
                                            fe != null ? fe.Name : "(яратилмади)" });
                    // The type ids are kept in the same order as the rows, one per row.
                    ids.Add(r.Type.Id);
                }
                new TableForm("Системалар фильтри", info, headers, rows, ids).ShowDialog();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; ErrorReporter.Show(Title, ex); return Result.Failed; }
        }

        /// <summary>
        /// Piping types come first, then duct types, each group sorted by name. The palette index
        /// advances only for rows without a GOST match, so unmatched rows get Palette(0),
        /// Palette(1) and so on in list order, whatever matched rows lie between them.
        /// </summary>
        private static List<SysRow> Collect(Document doc)
        {
            var all = new List<SysRow>();
            foreach (PipingSystemType st in new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>())
                all.Add(new SysRow { Type = st, Piping = true });
            foreach (MechanicalSystemType st in new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>())
                all.Add(new SysRow { Type = st, Piping = false });
            all = all.OrderBy(s => s.Piping ? 0 : 1).ThenBy(s => s.Type.Name).ToList();

            int i = 0;
            foreach (SysRow r in all)
            {
                r.Abbr = GostSystemColors.Abbreviation(r.Type);
                string rule;
                Color g = GostSystemColors.Match(r.Type, r.Piping, out rule);
                if (g != null) { r.Color = g; r.Gost = true; r.Rule = rule; }
                else { r.Color = MepUtil.Palette(i++); r.Rule = "палитра"; }
            }
            return all;
        }

        private static bool SafeGraphicsAllowed(View v)
        {
            // Any exception while asking counts as not allowed, so such views are left out of the
            // choices and targets.
            try { return v.AreGraphicsOverridesAllowed(); } catch { return false; }
        }

        /// <summary>
        /// Returns true when the view has a template and the filters parameter is not in that
        /// template's non-controlled list, meaning the template owns the filters. No template, a
        /// missing template or any exception gives false, so the view is edited.
        /// </summary>
        private static bool TemplateControlsFilters(Document doc, View v)
        {
            try
            {
                ElementId tid = v.ViewTemplateId;
                if (tid == null || tid == ElementId.InvalidElementId) return false;
                View t = doc.GetElement(tid) as View;
                if (t == null) return false;
                var params2 = t.GetNonControlledTemplateParameterIds();
                var catsParam = new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS);
                return !params2.Contains(catsParam);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes every warning and continues. Failures of error severity are left untouched.
        /// </summary>
        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor fm in a.GetFailureMessages())
                    if (fm.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(fm);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
