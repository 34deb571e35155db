/*
 * Revit external command that checks the velocity parameter of pipes and ducts against minimum and
 * maximum limits the user enters. Execute first passes a license check, then builds an options
 * form and hands its live controls to Run. Run collects elements, from the active view when
 * coloring is possible and otherwise from the whole document, classifies each one, and optionally
 * colors the offenders inside a transaction. It then either shows a summary and returns null, or
 * returns a table form. Execute shows that table and, on OK, selects and zooms to the chosen rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;

namespace PelraRel._10_MEP.Tezlik;

[Transaction(TransactionMode.Manual)]
public sealed class TezlikCommand : IExternalCommand
{
    private const string Title = "PelraRel - Тезлик текшируви";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A denied license ends the command as Cancelled before any document or UI access.
        if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc is null) return Result.Cancelled;
            var doc = uiDoc.Document;
            var view = doc.ActiveView;
            // Coloring needs an active, non-template view that allows graphic overrides; the same
            // flag also makes Run scope its collector to that view.
            bool canColor = view is not null && !view.IsTemplate && view.AreGraphicsOverridesAllowed();

            using var form = new OptionsForm("Тезлик текшируви", "Қувур ва каналлардаги тезликни текшириш", 600);
            form.AddSection("Қувурлар, м/с");
            var maxP = form.AddNumber("Энг юқори:", 1.5m, 0, 20, 2, null, 0.1m);
            var minP = form.AddNumber("Энг паст (0 — текширмаслик):", 0m, 0, 20, 2, null, 0.1m);
            form.AddSection("Ҳаво қувурлари, м/с");
            var maxD = form.AddNumber("Энг юқори:", 8m, 0, 50, 1, null, 0.5m);
            var minD = form.AddNumber("Энг паст (0 — текширмаслик):", 0m, 0, 50, 1, null, 0.5m);
            var color = form.AddCheck("Актив кўринишда ранглаш (қизил — юқори, сариқ — паст)" + (canColor ? "" : " — мумкин эмас"), canColor, 0);
            // When coloring is impossible the box starts unchecked and cannot be ticked, so Run
            // never colors.
            color.Enabled = canColor;
            var clear = form.AddCheck("Аввалги ранглашни тозалаш (фақат текшириш)", false, 0);
            form.AddNote("Тезлик Revit ҳисоблаган «Скорость» параметридан олинади — тизимда сарф берилган бўлиши керак.", 1);
            if (!form.ShowOk("Текшириш")) return Result.Cancelled;
            // Run reads the numeric and check controls directly, so the form must stay undisposed
            // until this call returns; the using declaration keeps it alive to the end of Execute.
            using var win = Run(doc, view, canColor, maxP, minP, maxD, minD, color, clear);
            // Null means no out-of-range elements; Run has already shown its summary.
            if (win is null) return Result.Succeeded;
            if (win.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var ids = win.SelectedTags.OfType<ElementId>().ToList();
                if (ids.Count > 0)
                {
                    uiDoc.Selection.SetElementIds(ids);
                    // A failure to zoom is ignored, and the selection set just before it stays in
                    // place.
                    try { uiDoc.ShowElements(ids); } catch { }
                }
            }
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The error text goes back to Revit through message and is also reported to the user.
            message = ex.Message;
            ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// A limit of zero switches off that side of the check for its category.
    /// </summary>
    internal static TableForm? Run(Document doc, View? view, bool canColor, System.Windows.Forms.NumericUpDown maxP, System.Windows.Forms.NumericUpDown minP,
        System.Windows.Forms.NumericUpDown maxD, System.Windows.Forms.NumericUpDown minD, System.Windows.Forms.CheckBox color, System.Windows.Forms.CheckBox clear)
    {
        var hits = new List<Hit>();
        int checkedCount = 0, unknown = 0;
        var colored = new List<Element>();
        foreach (var bic in new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves })
        {
            bool isPipe = bic == BuiltInCategory.OST_PipeCurves;
            double high = (double)(isPipe ? maxP.Value : maxD.Value);
            double low = (double)(isPipe ? minP.Value : minD.Value);
            var pp = isPipe ? BuiltInParameter.RBS_PIPE_VELOCITY_PARAM : BuiltInParameter.RBS_DUCT_VELOCITY_PARAM;
            FilteredElementCollector fec;
            // If building a view-scoped collector throws, the whole document is scanned instead.
            try { fec = canColor ? new FilteredElementCollector(doc, view!.Id) : new FilteredElementCollector(doc); }
            catch { fec = new FilteredElementCollector(doc); }
            foreach (var et in fec.OfCategory(bic).WhereElementIsNotElementType())
            {
                // Every collected element is recorded, including zero-velocity ones, so clearing
                // resets all of them and not only the hits.
                colored.Add(et);
                double v = MepUtil.M(MepUtil.Dbl(et, pp));
                // Zero or negative velocity counts as unknown and is not checked. With limits 1.5
                // and 0, a value of 2.0 is a high hit and 1.0 passes.
                if (v <= 0) { unknown++; continue; }
                checkedCount++;
                // The upper limit is tested first, so an element is never reported as both high
                // and low.
                if (high > 0 && v > high) hits.Add(new Hit(et, v, true));
                else if (low > 0 && v < low) hits.Add(new Hit(et, v, false));
            }
        }

        if (color.Checked && canColor)
        {
            using (var t = new Transaction(doc, "PelraRel — тезлик ранги"))
            {
                t.Start();
                // Clearing only happens together with coloring, because it sits inside the
                // coloring block.
                if (clear.Checked)
                    foreach (var e in colored) view!.SetElementOverrides(e.Id, new OverrideGraphicSettings());
                var high = MepUtil.ColorOverride(doc, new Color(220, 30, 30));
                var low = MepUtil.ColorOverride(doc, new Color(240, 190, 0));
                foreach (var h in hits)
                    try { view!.SetElementOverrides(h.E.Id, h.High ? high : low); } catch { }
                t.Commit();
            }
        }

        if (hits.Count == 0)
        {
            LTaskDialog.Show(Title, "Барча текширилган элементлар меъёрда.\n" +
                "Текширилди: " + checkedCount + (unknown > 0 ? "\nТезлиги 0 (сарф берилмаган): " + unknown : ""));
            return null;
        }

        var heads = new[] { "Элемент", "Ўлчам", "Тизим", "Тезлик, м/с", "Ҳолат", "ID" };
        var rows = new List<string[]>();
        var tags = new List<object?>();
        // Rows are listed from the highest velocity down, and each tag is the element id of the
        // row at the same index.
        foreach (var h in hits.OrderByDescending(x => x.V))
        {
            rows.Add(new[] { MepUtil.CategoryText(MepUtil.CategoryOf(h.E)), MepUtil.Str(h.E, BuiltInParameter.RBS_CALCULATED_SIZE),
                MepUtil.SystemKey(h.E), MepUtil.F(h.V, 2), h.High ? "юқори" : "паст", h.E.Id.ToString() });
            tags.Add(h.E.Id);
        }
        string info = "Текширилди: " + checkedCount + ", меъёрдан ташқари: " + hits.Count +
                      (unknown > 0 ? ", тезлиги 0: " + unknown : "") + ".";
        return new TableForm("Тезлик текшируви", info, heads, rows, tags, "Танлаш ва кўрсатиш");
    }

    /// <summary>
    /// One out-of-range element with its velocity and whether it exceeded the upper limit.
    /// </summary>
    private sealed class Hit
    {
        public Element E;
        public double V;
        public bool High;
        public Hit(Element e, double v, bool h) { E = e; V = v; High = h; }
    }
}
