/*
 * Places tags on sandwich panels. After the licence and document checks, SendvichEngine collects
 * the model's panels. The command then targets the active view if it is an elevation or section,
 * and otherwise every non-template elevation. All tagging runs inside one transaction, and a
 * dialog reports the per-view and total counts. Any exception is passed to the crash reporter and
 * shown to the user, and the command returns Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>Сэндвич панеллар: маркалар қўйиш. Фаол фасад ёки кесим кўринишига, акс ҳолда барча фасадларга.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SendvichTagCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Панел маркалари";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A refused licence ends the command as Cancelled, before the document is touched.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            Document doc = uidoc.Document;

            try
            {
                // The engine is built with default SendvichSettings; the same instance both
                // collects panels and tags them.
                SendvichEngine engine = new SendvichEngine(doc, new SendvichSettings());
                List<SpPanel> panels = engine.CollectModelPanels();
                // With no panels, the command stops before opening any transaction, so nothing is
                // written to the model.
                if (panels.Count == 0)
                {
                    LTaskDialog.Show(Title, "Моделда сэндвич панеллар йўқ. Аввал «Сэндвич панеллар» буйруғи билан деворларни бўлинг.");
                    return Result.Cancelled;
                }
                View active = doc.ActiveView;
                // Any other active view, such as a plan or a template, leads to the fallback over
                // all elevations, so sections are tagged only when one is active.
                bool sheetView = active != null && !active.IsTemplate &&
                    (active.ViewType == ViewType.Elevation || active.ViewType == ViewType.Section);
                List<View> targets;
                if (sheetView)
                {
                    targets = new List<View> { active };
                }
                else
                {
                    targets = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && v.ViewType == ViewType.Elevation).ToList();
                }

                StringBuilder report = new StringBuilder();
                int total = 0;

                // One transaction covers every view, so all tags commit together; an exception
                // before Commit leaves it uncommitted when the using block disposes it.
                using (Transaction t = new Transaction(doc, "Сэндвич панеллар: маркалар"))
                {
                    SendvichPanelCommand.Quiet(t);
                    t.Start();
                    foreach (View v in targets)
                    {
                        string reason;
                        // A view with no new tags is skipped silently when many elevations are
                        // processed; its reason is reported only for the single active view.
                        int made = engine.TagInView(v, panels, out reason);
                        if (made > 0)
                        {
                            report.AppendLine("  " + v.Name + " — " + made + " та");
                            total += made;
                        }
                        else if (sheetView && !string.IsNullOrEmpty(reason)) report.AppendLine(reason);
                    }
                    t.Commit();
                }

                // When total is 0, the reason lines still follow the header, because the report
                // text is appended in both branches.
                string reportText = total > 0
                    ? ("Панелларга маркалар қўйилди: " + total + " та.\n" + report.ToString().TrimEnd())
                    : ("Янги марка қўйилмади (панеллар бу видларда кўринмайди ёки аллақачон маркаланган).\n" + report.ToString().TrimEnd());

                LTaskDialog.Show(Title, reportText);
                // The command counts as Succeeded even when no tag was placed.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                CrashReporter.Report(Title, ex, "sendvich-tag", false);
                message = ex.Message;
                LTaskDialog.Show(Title, "Хато: " + ex.Message);
                return Result.Failed;
            }
        }
    }
}
