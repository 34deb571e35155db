/*
 * Runs a Revit command that collects walls whose door and window openings should get extra rebar,
 * then hands them to a settings form. The wall list is built from the current selection: rebar
 * recorded in an opening's saved job, walls picked directly, doors and windows, and the host wall
 * of a bare rebar. Only when none of these yields a wall is the user asked to pick walls. Openings
 * found through the selection form a focus set that narrows which openings are shown. Before the
 * form opens, openings whose geometry no longer matches their saved stamp are marked stale, and
 * the user chooses whether to replace or add rebar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Engine;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Command
{
    [Transaction(TransactionMode.Manual)]
    public class DopArmaturaProemCommand : IExternalCommand
    {
        private const string Title = "Доп арматура проем (деворлар)";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the document is read, so a refused license returns
            // Cancelled and nothing is touched.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancellation is rethrown without a crash report, so Revit treats Esc as a
                // cancel. Any other exception is reported first and then rethrown, so Revit still
                // sees the failure.
                throw;
            }
            catch (Exception ex)
            {
                CrashReporter.Report("DopArmaturaProemCommand", ex, "command", false);
                throw;
            }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null)
            {
                message = "Актив Revit ҳужжати топилмади.";
                return Result.Failed;
            }
            Document doc = uidoc.Document;

            var engine = new DopArmaturaProemEngine(doc);

            // Олдиндан танланган арматура орқали унинг очёги ва меҳмон девори аниқланади («ProemDevor» тури).
            var proemIds = new List<ElementId>();
            // Holds ids of openings to show. An empty set means every opening on the chosen walls
            // is shown.
            var focusIds = new HashSet<ElementId>();
            ICollection<ElementId> preSelected = uidoc.Selection.GetElementIds();

            // These are openings whose saved job lists one of the selected rebars. Only openings
            // hosted in a wall add their wall.
            foreach (FamilyInstance op in DopArmaturaProemEngine.OpeningsOfRebars(doc, preSelected))
            {
                if (op.Host is Wall)
                {
                    focusIds.Add(op.Id);
                    // proemIds is a list with a manual Contains check, so walls keep the order in
                    // which they were found and none appears twice.
                    if (!proemIds.Contains(op.Host.Id)) proemIds.Add(op.Host.Id);
                }
            }

            // Танланганлар: арматура -> меҳмон девор; девор — бевосита;
            // эшик/дераза — меҳмон девор (фақат шу очёклар кўрсатилади).
            foreach (ElementId preId in preSelected)
            {
                Element pe = doc.GetElement(preId);
                if (pe is Rebar)
                {
                    if (focusIds.Count == 0)   // фақат очёк орқали ҳеч нарса топилмаган бўлса
                    {
                        Element host = RebarReedit.HostOrSelf(doc, pe);   // стержень > очёк > девор
                        if (host is Wall hw && !proemIds.Contains(hw.Id)) proemIds.Add(hw.Id);
                    }
                }
                else if (pe is Wall pw)
                {
                    if (!proemIds.Contains(preId)) proemIds.Add(preId);
                }
                else if (pe is FamilyInstance fi && fi.Host is Wall && IsDoorOrWindow(fi))
                {
                    focusIds.Add(fi.Id);
                    if (!proemIds.Contains(fi.Host.Id)) proemIds.Add(fi.Host.Id);
                }
            }

            // The user is only prompted when the selection produced no wall. Pressing Esc in the
            // picker ends the command as Cancelled.
            if (proemIds.Count == 0)
            {
                try
                {
                    proemIds = uidoc.Selection
                        .PickObjects(ObjectType.Element, new WallSelectionFilter(),
                            "Проёмлари арматураланадиган девор(лар)ни танланг, кейин Готово/Финиш босинг")
                        .Select(r => r.ElementId)
                        .ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // PickObjects can return an empty list if the user finishes without picking, so the
            // list is checked again.
            if (proemIds.Count == 0)
            {
                message = "Девор танланмади.";
                return Result.Cancelled;
            }

            // The list starts out empty, so later steps still have a list if GetProems throws.
            List<ProemInfo> proems = new List<ProemInfo>();
            try
            {
                proems = engine.GetProems(proemIds);
                if (proems.Count == 0)
                {
                    LTaskDialog.Show(Title, "Танланган девор(лар)да эшик ёки дераза проёми топилмади.\nПроёмлар фақат бетон деворларда ҳисобга олинади.");
                    return Result.Cancelled;
                }
            }
            catch { }

            // Фокусда фақат топилган очёклар қолади
            focusIds.IntersectWith(proems.Select(p => p.ElementId));

            // With an empty focus set every found opening is kept. Otherwise only focused ones are
            // kept. Ids that no longer resolve to an element are dropped.
            var allProems = proems
                .Where(p => focusIds.Count == 0 || focusIds.Contains(p.ElementId))
                .Select(p => doc.GetElement(p.ElementId))
                .Where(x => x != null)
                .ToList();
            // jobs holds saved jobs keyed by opening id. The same dictionary feeds
            // MarkChangedOpenings and supplies the job count for the choice dialog.
            var jobs = RebarReedit.FindJobs(allProems, DopArmaturaProemEngine.JobTool);
            // Геометрияси ўзгарган очёклар танлов диалогидан олдин белгиланади
            DopArmaturaProemEngine.MarkChangedOpenings(doc, allProems, jobs);
            ReeditChoice choice = RebarReedit.Ask(Title, jobs.Count, allProems.Count, allProems);
            if (choice == ReeditChoice.Cancel) return Result.Cancelled;
            // Cancel has already returned, so any choice other than Add is treated as Replace. The
            // engine therefore only ever sees these two values.
            engine.Choice = choice == ReeditChoice.Add ? ReeditChoice.Add : ReeditChoice.Replace;

            // The last argument is true for every choice except Add.
            using (var form = new DopArmaturaProemForm(uidoc, engine, proemIds, focusIds, choice != ReeditChoice.Add))
            {
                form.ShowDialog();
            }

            return Result.Succeeded;
        }

        private static bool IsDoorOrWindow(FamilyInstance fi)
        {
            // An element with no category yields 0, which matches neither category, so it returns
            // false.
            long cat = fi.Category?.Id.Value ?? 0;
            return cat == (long)BuiltInCategory.OST_Doors || cat == (long)BuiltInCategory.OST_Windows;
        }

        /// <summary>
        /// Фақат деворларни танлашга рухсат
        /// </summary>
        private sealed class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Every sub-element reference is rejected, so the picker relies on AllowElement
                // alone.
                return false;
            }
        }
    }
}
