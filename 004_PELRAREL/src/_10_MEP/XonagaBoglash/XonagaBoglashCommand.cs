/*
 * Writes the number and name of the enclosing room into text parameters of MEP elements, from
 * rooms in the active model and optionally in loaded links. Execute checks the licence, offers
 * only the categories in Cats that have instances, confirms that rooms exist, and collects the
 * scope, categories and parameter names through an options dialog. All writes run inside one
 * transaction group. An optional first transaction adds the shared parameters, and a second fills
 * every target and counts the results. A summary dialog then reports those counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._10_MEP.XonagaBoglash
{
    /// <summary>
    /// Хоналарга боғлаш — MEP элементларига хона рақами ва номини ёзиш (актив
    /// моделдаги ёки link'лардаги хоналар бўйича).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class XonagaBoglashCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Хоналарга боғлаш";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Without a licence the command returns before touching the document, so nothing is
            // shown or changed.
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            try
            {
                var uiDoc = commandData.Application.ActiveUIDocument;
                if (uiDoc == null) return Result.Cancelled;
                var doc = uiDoc.Document;
                var sel = uiDoc.Selection.GetElementIds();

                // Моделда элементи бор тоифаларни йиғамиз.
                var cats = new List<CatOpt>();
                // Categories with no placed instances are dropped, so the checked list shows only
                // categories that can yield targets.
                foreach (var c in Cats)
                {
                    var n = new FilteredElementCollector(doc).OfCategory(c)
                        .WhereElementIsNotElementType().GetElementCount();
                    if (n == 0) continue;
                    Category cat = null;
                    // If the category lookup throws or returns null, the enum name is used as the
                    // label.
                    try { cat = Category.GetCategory(doc, c); } catch { }
                    cats.Add(new CatOpt { Cat = c, Name = cat != null ? cat.Name : c.ToString(), Count = n });
                }
                if (cats.Count == 0)
                {
                    LTaskDialog.Show(Title, "Боғланадиган MEP жиҳозлари топилмади.");
                    return Result.Cancelled;
                }

                // Актив модел ва юкланган link'ларда хона борлиги текширилади.
                var roomSource = new RoomLocator(doc, true);
                if (!roomSource.HasAnyRooms)
                {
                    LTaskDialog.Show(Title, "Хоналар (Room) на актив моделда, на юкланган link'ларда топилмади.");
                    return Result.Cancelled;
                }

                var dlg = new OptionsForm("Хоналарга боғлаш",
                    "Элементларга хона рақами ва номини ёзиш", 620);
                // The scope index doubles as a mode flag below: 0 is the whole model, 1 the active
                // view and 2 the current selection. Index 2 is preselected only when something is
                // already selected.
                var scope = dlg.AddCombo("Қайси элементлар:",
                    new object[] { "Бутун модел", "Фақат актив кўринишдагилар", "Фақат танланганлар (" + sel.Count + ")" },
                    sel.Count > 0 ? 2 : 0);
                var list = dlg.AddCheckedList("Категориялар:", cats.Cast<object>(), true, 200);
                var allowLink = dlg.AddCheck(
                    "Link'даги хоналарни ҳам ишлатиш (АР модели link бўлса)", true, 0);
                var pNum = dlg.AddText("Рақам ёзиладиган параметр:", PNum);
                var pName = dlg.AddText("Ном ёзиладиган параметр:", PName);
                var addMissing = dlg.AddCheck("PelraRel параметрлари йўқ бўлса яратиш", true, 0);
                // Returning null accepts the dialog, and any string is shown as the reason to
                // stay. At least one parameter name must be non-blank, because a blank name later
                // means that field is skipped.
                dlg.Validator = () =>
                {
                    if (list.CheckedItems.Count == 0) return "Категорияни белгиланг.";
                    if (string.IsNullOrWhiteSpace(pNum.Text) && string.IsNullOrWhiteSpace(pName.Text))
                        return "Параметр номини киритинг.";
                    if (scope.SelectedIndex == 2 && sel.Count == 0) return "Ҳеч нарса танланмаган.";
                    return null;
                };
                if (!dlg.ShowOk("Боғлаш")) return Result.Cancelled;

                var chosen = list.CheckedItems.Cast<CatOpt>().Select(c => c.Cat).ToList();
                var chosenSet = new HashSet<BuiltInCategory>(chosen);

                var numParamText = (pNum.Text ?? "").Trim();
                var nameParamText = (pName.Text ?? "").Trim();

                IEnumerable<Element> items;
                // Selected elements are taken as they are, and the category check at the end
                // narrows them to the chosen set.
                if (scope.SelectedIndex == 2)
                {
                    items = sel.Select(id => doc.GetElement(id)).Where(e => e != null);
                }
                else
                {
                    var filter = new ElementMulticategoryFilter(chosen.Select(c => new ElementId(c)).ToList());
                    FilteredElementCollector collector;
                    if (scope.SelectedIndex == 1)
                    {
                        // If a view-scoped collector cannot be built, the whole document is
                        // searched instead, so scope 1 quietly widens to scope 0.
                        try { collector = new FilteredElementCollector(doc, doc.ActiveView.Id); }
                        catch { collector = new FilteredElementCollector(doc); }
                    }
                    else
                    {
                        collector = new FilteredElementCollector(doc);
                    }
                    items = collector.WherePasses(filter).WhereElementIsNotElementType().ToElements();
                }
                // CategoryOf is applied after collection, so a selected element whose category was
                // not ticked is left out.
                var targets = items.Where(e => chosenSet.Contains(MepUtil.CategoryOf(e))).ToList();

                // This locator honours the link checkbox, unlike the one used for the earlier
                // check.
                var loc = new RoomLocator(doc, allowLink.Checked);

                var addedParams = new List<string>();
                // Each target raises exactly one counter, so filled + outside + noParam equals
                // targets.Count. For example, 10 targets with 2 outside and 1 failed write report
                // 7 / 10.
                int filled = 0, outside = 0, noParam = 0;

                using (var group = new TransactionGroup(doc, "PelraRel — Хоналарга боғлаш"))
                {
                    group.Start();

                    // Shared parameters are requested only when a text box still holds the default
                    // name. A custom name is never created, only written to if the element already
                    // has it.
                    if (addMissing.Checked)
                    {
                        var need = new List<ParamSpec>();
                        if (numParamText == PNum)
                            need.Add(new ParamSpec(PNum, "6B2F1D82-8C3E-4A8F-8D42-0000000000B1", SpecTypeId.String.Text));
                        if (nameParamText == PName)
                            need.Add(new ParamSpec(PName, "6B2F1D82-8C3E-4A8F-8D42-0000000000B2", SpecTypeId.String.Text));
                        if (need.Count > 0)
                            using (var t = new Transaction(doc, "PelraRel — параметрлар"))
                            {
                                t.Start();
                                MepSharedParams.Ensure(doc, commandData.Application.Application, chosen, need, addedParams);
                                t.Commit();
                            }
                    }

                    using (var t = new Transaction(doc, "PelraRel — хона маълумотлари"))
                    {
                        t.Start();
                        // The room is looked up from the element's point. Elements with no room
                        // there are counted as outside and are not written.
                        foreach (var e in targets)
                        {
                            var hit = loc.Find(RoomLocator.PointOf(e));
                            if (hit == null) { outside++; continue; }
                            // An empty parameter name counts as success, so only the non-empty
                            // field decides. Both writes are attempted separately, and a failure
                            // in either puts the element in noParam.
                            bool ok1 = string.IsNullOrEmpty(numParamText) || MepUtil.SetText(e, numParamText, hit.Number);
                            bool ok2 = string.IsNullOrEmpty(nameParamText) || MepUtil.SetText(e, nameParamText, hit.Name);
                            if (ok1 && ok2) filled++; else noParam++;
                        }
                        t.Commit();
                    }
                    // Assimilate merges the inner transactions into a single undo step.
                    group.Assimilate();
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Тайёр.");
                sb.AppendLine($"Хонага боғланди: " + filled + " / " + targets.Count);
                if (outside > 0) sb.AppendLine($"Хона ичида эмас (ёки хона йўқ): " + outside);
                if (noParam > 0) sb.AppendLine($"Параметрга ёзиб бўлмади: " + noParam + " (параметр йўқ ёки фақат ўқиш учун)");
                // At most five entries from the added-parameter list are shown, so that a long
                // list does not flood the dialog.
                foreach (var n in addedParams.Take(5)) sb.AppendLine(n);
                LTaskDialog.Show(Title, sb.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception marks the command as failed, passes its text back to Revit through
                // message and is shown through the error reporter.
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// ToString gives the checked-list label, such as "Pipes (42)", with the instance count
        /// found when the command started.
        /// </summary>
        private sealed class CatOpt
        {
            public BuiltInCategory Cat;
            public string Name;
            public int Count;
            public override string ToString() => Name + " (" + Count + ")";
        }

        /// <summary>
        /// These default names are also the trigger for creating parameters, since creation happens
        /// only when a text box matches one of them exactly.
        /// </summary>
        public const string PNum = "PelraRel_Помещение_Номер";
        public const string PName = "PelraRel_Помещение_Имя";
        /// <summary>
        /// These candidate categories are filtered at run time to those present in the document,
        /// and the user picks among the rest.
        /// </summary>
        private static readonly BuiltInCategory[] Cats =
        {
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeSegments,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctSegments,
            BuiltInCategory.OST_DuctLinings, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_MechanicalEquipmentSet, BuiltInCategory.OST_MechanicalEquipmentTags,
            BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_PlumbingFixtures,
        };
    }
}
