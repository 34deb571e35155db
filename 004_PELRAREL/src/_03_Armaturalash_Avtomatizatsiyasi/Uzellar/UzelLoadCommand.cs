/*
 * Places a library node on one or more host elements in a single transaction. After the license
 * check, a dialog supplies the node and a mirror flag. Hosts come from the current selection
 * filtered by RebarHostFilter, or from an interactive multi-pick when that yields none.
 * UzelStore.Place runs for each host; its created counts are summed and its warnings are tagged
 * with the host id. A summary dialog follows the commit.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel._07_ModelTekshiruvi.JoinOrder;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Uzellar
{
    /// <summary>
    /// Кутубхонадаги узелни танланган асос(лар)га қўяди (ихтиёрий ойнали). Битта транзакцияда
    /// ҳар бир асос учун арматура наборлари яратилади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UzelLoadCommand : IExternalCommand
    {
        static string Title => Lang.Pick("PelraRel — Узелни моделга юклаш",
                                         "PelraRel — Загрузка узла в модель");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Лицензия текшируви
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;

            UIDocument ui = commandData.Application.ActiveUIDocument;
            Document doc = ui.Document;
            try
            {
                Uzel uzel; bool mirror;
                using (var dlg = new UzelLoadForm(Title))
                {
                    // A dialog closed with OK but with no node chosen still cancels.
                    if (RevitOwner.Show(dlg) != System.Windows.Forms.DialogResult.OK
                        || dlg.Chosen == null) return Result.Cancelled;
                    uzel = dlg.Chosen; mirror = dlg.Mirror;
                }

                var filter = new RebarHostFilter();
                // олдин танланган; бўлмаса — бир нечта(!) асосни кетма-кет танлатиб «Готово» — жамоага қулай
                System.Collections.Generic.List<Element> hosts
                    = ui.Selection.GetElementIds().Select(id => doc.GetElement(id))
                        .Where(e => filter.AllowElement(e)).ToList();
                // The pick prompt appears only when no preselected element passes the filter.
                // Preselected elements that fail the filter are dropped silently, so a mixed
                // selection skips picking.
                if (hosts.Count == 0)
                    hosts = ui.Selection.PickObjects(ObjectType.Element, filter,
                            Lang.Pick("«" + uzel.Name + "» қўйиладиган асос(лар)ни танланг ва «Готово» ни босинг",
                                      "Выберите основу(ы) для «" + uzel.Name + "» и нажмите «Готово»"))
                        .Select(r => doc.GetElement(r)).Where(e => e != null).ToList();
                if (hosts.Count == 0) return Result.Cancelled;

                int totalCreated = 0;
                var warnings = new System.Collections.Generic.List<string>();
                using (var t = new Transaction(doc, "PelraRel: Узелни юклаш"))
                {
                    t.Start();
                    // бириктириш огоҳлантиришлари препроцессор орқали қайта ишланади
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    // The preprocessor is installed on this transaction before any placement, so
                    // it covers failures from every host.
                    fho.SetFailuresPreprocessor(new JoinWarningPreprocessor());
                    t.SetFailureHandlingOptions(fho);
                    foreach (Element host in hosts)
                    {
                        // An exception from Place for any host leaves the block without Commit, so
                        // the whole transaction is discarded and the general handler reports the
                        // error.
                        UzelStore.PlaceResult r = UzelStore.Place(doc, uzel, host, mirror);
                        totalCreated += r.Created;
                        warnings.AddRange(r.Warnings.Select(w => "ID " + host.Id.Value + ": " + w));
                    }
                    t.Commit();
                }

                var dlg2 = new LTaskDialog(Title);
                dlg2.MainInstruction = Lang.Pick("Яратилган наборлар: ", "Создано наборов: ") + totalCreated;
                dlg2.MainContent = "«" + uzel.Name + "» → " + hosts.Count
                    + Lang.Pick(" та асос", " основ") + (mirror ? Lang.Pick(" (ойнали)", " (зеркально)") : "");
                if (warnings.Count > 0)
                    dlg2.ExpandedContent = string.Join("\n", warnings.Distinct().Take(30));
                dlg2.Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Cancelling the pick returns Cancelled through the OperationCanceledException
                // handler; any other exception is shown and its message is passed back to Revit.
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
