/*
 * Splits selected roofs into roof sandwich panels, marks them, and adds trim pieces and
 * quantities. Roofs come from the current selection, and if it holds none, the user picks them
 * with a roof-only filter. Each roof is analysed and the edges are matched across all of them
 * before anything changes. One transaction then creates panels for each roof, assigns marks,
 * builds the panel schedule, replaces the trim and the quantities, and builds the trim schedule.
 * The dialog lists each roof's result and the edge lengths, and the result is Succeeded only if at
 * least one panel was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>Томни кровля сэндвич панелларига бўлиш, маркалаш, доборлар ва маҳкамлаш ҳисоби.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SendvichKrovlyaCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Кровля панеллари";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            Document doc = uidoc.Document;

            try
            {
                // Selected elements that are not roofs are dropped. A selection holding only
                // non-roofs leads to the picking prompt.
                List<RoofBase> roofs = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<RoofBase>().ToList();
                if (roofs.Count == 0)
                {
                    try
                    {
                        // Pressing Esc throws OperationCanceledException, which ends the command
                        // as Cancelled. Finishing with nothing picked reaches the empty-roof
                        // message below.
                        roofs = uidoc.Selection.PickObjects(ObjectType.Element, new RoofFilter(), "Томларни танланг ва «Готово»ни босинг")
                            .Select(r => doc.GetElement(r)).OfType<RoofBase>().ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                }
                if (roofs.Count == 0)
                {
                    LTaskDialog.Show(Title, "Том (Крыша) танланмади.");
                    return Result.Cancelled;
                }

                var engine = new SpRoofEngine(doc, new SpRoofSettings());
                // Analysis and edge matching run outside the transaction, so they only read the
                // model.
                List<SpRoofInfo> infos = roofs.Select(engine.Analyze).ToList();
                SpRoofEngine.MatchEdges(infos);

                var report = new StringBuilder();
                int total = 0;
                ViewSchedule panelSpec, doborSpec;
                using (Transaction t = new Transaction(doc, "Кровля сэндвич панеллари"))
                {
                    SendvichPanelCommand.Quiet(t);
                    t.Start();
                    engine.EnsurePanelParams();
                    // A separate SpDoborEngine is made only to ensure its parameters before any
                    // panels or trim exist.
                    new SpDoborEngine(doc, new SpDoborSettings()).EnsureParams();
                    var ral = new Dictionary<RoofBase, string>();
                    foreach (SpRoofInfo info in infos)
                    {
                        ElementId material = SpRoofEngine.CoreMaterial(info.Roof);
                        // The RAL code is taken from the core material's name, and a roof without
                        // one gets an empty string. It is kept per roof so the trim loop below
                        // reuses the same value.
                        ral[info.Roof] = SpRal.CodeInName(doc.GetElement(material)?.Name) ?? "";
                        // A non-null skipped text replaces the panel count in that roof's report
                        // line. n is still added to the total.
                        string skipped = engine.CreatePanels(info, material, ral[info.Roof], out int n);
                        total += n;
                        report.AppendLine("  • " + info.Roof.Name + " [" + info.Roof.Id + "]: "
                            + (skipped ?? n + " та панел, энг кичик қиялик " + Math.Round(info.MinSlopeDeg, 1) + "°"));
                    }
                    // Marks are assigned once, after every roof has its panels, so numbering spans
                    // all the selected roofs.
                    List<SpPanel> panels = engine.AssignMarks();
                    panelSpec = engine.EnsurePanelSchedule();
                    // Old trim is removed after the panels are created and before new trim is
                    // added for each roof.
                    engine.DeleteOldDobor();
                    foreach (SpRoofInfo info in infos)
                        engine.Dobor(info, panels.Where(p => p.Note == info.Roof.UniqueId).ToList(), ral[info.Roof]);
                    engine.WriteQuantities();
                    doborSpec = engine.EnsureDoborSchedule();
                    t.Commit();
                }

                LTaskDialog.Show(Title,
                    "Кровля панеллари: " + total + " та.\n" + report.ToString().TrimEnd() + "\n"
                    + "Конёк " + Math.Round(engine.Ridge, 1) + " м, карниз " + Math.Round(engine.Eave, 1) + " м, торец " + Math.Round(engine.Gable, 1)
                    + " м, деворга туташув " + Math.Round(engine.TopWall, 1) + " м, ендова " + Math.Round(engine.Valley, 1) + " м.\n"
                    + "Спецификация: «" + (panelSpec?.Name ?? SpRoofEngine.SpecName) + "», «" + (doborSpec?.Name ?? SpRoofEngine.DoborSpecName) + "».");
                // Failed is returned when no panel was made, even though the transaction has
                // already been committed.
                return total > 0 ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                CrashReporter.Report(Title, ex, "sendvich-krovlya", false);
                message = ex.Message;
                LTaskDialog.Show(Title, "Хато: " + ex.Message);
                return Result.Failed;
            }
        }

        private sealed class RoofFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is RoofBase;
            /// <summary>
            /// Returning false for references limits picking to whole elements.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
