/*
 * A Revit command that lets the user choose LIRA-based proposals in a form, then runs the regular
 * rebar modules one element type at a time. RunModules maps host ids to demands and installs a
 * failure handler. For each type in a fixed order it asks the user, selects that group, sets
 * LiraBatch.Override and executes the module command. The module calls back through Override,
 * which dispatches to LiraApply by settings type and proposal type. Collected notes end up in a
 * final summary dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Command;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>LIRA natijalari bo‘yicha tanlangan elementlarni konstruktiv modullar orqali armaturalaydi.</summary>
    [Transaction(TransactionMode.Manual)]
    public class LiraRevitCommand : IExternalCommand
    {
        private const string Title = "PelraRel — LIRA → Revit";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check runs first; a denial returns Cancelled before the form is shown.
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;

            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancellation is rethrown untouched; every other exception is reported first
                // and then rethrown.
                throw;
            }
            catch (Exception ex)
            {
                CrashReporter.Report("LiraRevitCommand", ex, "command", false);
                throw;
            }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            List<LiraHostDemand> demands;
            using (var form = new LiraForm(commandData.Application.ActiveUIDocument.Document, LiraSettings.Load()))
            {
                if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                // Only selected demands with a proposal go forward; if none remain, the command is
                // cancelled.
                demands = form.Demands.Where(d => d.Selected && d.Proposal != null).ToList();
            }
            if (demands.Count == 0) return Result.Cancelled;
            return RunModules(commandData, elements, demands, Title, ref message);
        }

        /// <summary>
        /// Tez LIRA komandalari ham shu oqimdan o‘tadi: modul hali ochilmagan bo‘lsa avval standart
        /// forma (chiqish, himoya qatlami, hujjatlar...) ochiladi, foydalanuvchi OK bosgach tanlangan
        /// elementlar uchun LIRA qiymatlari qo‘shiladi.
        /// </summary>
        public static Result RunModules(
            ExternalCommandData commandData,
            ElementSet elements,
            List<LiraHostDemand> demands,
            string title,
            ref string message)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            Dictionary<ElementId, LiraHostDemand> byId = new Dictionary<ElementId, LiraHostDemand>();
            // A later demand for the same host id replaces an earlier one.
            foreach (LiraHostDemand d in demands) byId[d.Host.Id] = d;

            // Notes is static, so it is cleared here; otherwise notes from an earlier run would
            // appear in this summary.
            LiraBatch.Notes.Clear();
            List<string> done = new List<string>();
            // The processing order is fixed: columns first, foundations last.
            LiraEntity[] order = {
                LiraEntity.Column, LiraEntity.Beam, LiraEntity.Wall, LiraEntity.Slab, LiraEntity.Foundation
            };

            int warnings = 0;
            int errorsFixed = 0;
            // Deletes and counts every warning; resolves and counts any error that offers a
            // resolution. Errors without a resolution are left as they are.
            EventHandler<FailuresProcessingEventArgs> silence = (s, e) =>
            {
                FailuresAccessor fa = e.GetFailuresAccessor();
                bool resolved = false;
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning)
                    {
                        fa.DeleteWarning(f); warnings++;
                    }
                    else if (f.GetSeverity() == FailureSeverity.Error && f.HasResolutions())
                    {
                        fa.ResolveFailure(f); resolved = true; errorsFixed++;
                    }
                }
                // ProceedWithCommit is set only when an error was resolved; a pass that only
                // deleted warnings keeps the default result.
                if (resolved) e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
            };
            // Stays subscribed for the whole loop and is removed in the finally block on every
            // exit path.
            commandData.Application.Application.FailuresProcessing += silence;
            try
            {
            foreach (LiraEntity type in order)
            {
                List<LiraHostDemand> group = demands.Where(d => d.Entity == type).ToList();
                if (group.Count == 0) continue;

                LTaskDialog question = new LTaskDialog(title)
                {
                    MainInstruction = LiraForm.TypeName(type) + ": " + group.Count + " та элемент",
                    MainContent = "Модулнинг одатий созламалар ойнаси очилади — ҳимоя қатлами, илмоқлар, ҳужжатлар ва ҳ.к.ни текширинг. Диаметр, сон ва қадам ҳар элемент учун LIRA бўйича алоҳида қўйилади (фақат кучайтирилади).",
                    CommonButtons = TaskDialogCommonButtons.Cancel
                };
                question.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Давом этиш");
                question.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Бу турни ўтказиб юбориш");
                TaskDialogResult answer = question.Show();
                // "Skip" moves on to the next type; Cancel, or closing the dialog, stops all
                // remaining types, while types already done stay listed.
                if (answer == TaskDialogResult.CommandLink2) continue;
                if (answer != TaskDialogResult.CommandLink1) break;

                uidoc.Selection.SetElementIds(group.Select(d => d.Host.Id).ToList());
                LiraApply.Reset();
                // The closure captures doc and byId, so the module only has to supply its hosts
                // and settings object for the matching proposal to be found.
                LiraBatch.Override = (hosts, settings) => Override(doc, byId, hosts, settings);
                try
                {
                    IExternalCommand command = CommandFor(type);
                    string oldMessage = string.Empty;
                    // The module's own message is kept apart and appears in the summary only when
                    // the result is neither Succeeded nor Cancelled.
                    Result result = command.Execute(commandData, ref oldMessage, elements);
                    done.Add(LiraForm.TypeName(type) + ": " + (result == Result.Succeeded
                        ? "бажарилди" : result == Result.Cancelled ? "бекор қилинди" : "хато " + oldMessage));
                }
                finally { LiraBatch.Override = null; }
            }
            }
            catch (Exception ex)
            {
                // Any exception in the loop is reported and shown, and the whole command returns
                // Failed without a summary.
                CrashReporter.Report("LiraRevitCommand", ex, "command", false);
                message = ex.Message;
                LTaskDialog.Show(title, ex.Message);
                return Result.Failed;
            }
            finally
            {
                // Cleared again here in case an exception skipped the inner finally, so no later
                // module run still sees the override.
                LiraBatch.Override = null;
                commandData.Application.Application.FailuresProcessing -= silence;
            }

            // The handler's counts become notes only after it has been unsubscribed.
            if (errorsFixed > 0)
                LiraBatch.Notes.Add("Revit хатоси билан ўчирилган стерженлар: " + errorsFixed +
                    " та («Невозможно определить форму…» ва ҳ.к.) — шу элементларни текширинг.");
            if (warnings > 0)
                LiraBatch.Notes.Add("Revit огоҳлантиришлари яширилди: " + warnings +
                    " та (масалан, выпусклар асосдан ташқарида).");

            // The summary shows only if at least one module ran; notes are deduplicated and capped
            // at 40 lines in the expanded area.
            if (done.Count > 0)
            {
                LTaskDialog result = new LTaskDialog(title)
                {
                    MainInstruction = "Арматуралаш тугади",
                    MainContent = string.Join("\n", done)
                };
                if (LiraBatch.Notes.Count > 0)
                    result.ExpandedContent = string.Join("\n", LiraBatch.Notes.Distinct().Take(40));
                result.Show();
            }
            // Returns Succeeded when any module ran, even if that module itself cancelled or
            // failed.
            return done.Count > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Any entity other than Column, Beam, Wall or Slab maps to the foundation command.
        /// </summary>
        private static IExternalCommand CommandFor(LiraEntity type)
        {
            switch (type)
            {
                case LiraEntity.Column: return new ColumnRebarCommand();
                case LiraEntity.Beam: return new BalkaCommand();
                case LiraEntity.Wall: return new DevorArmaturaCommand();
                case LiraEntity.Slab: return new PlitaArmaturaCommand();
                default: return new FundamentArmaturaCommand();
            }
        }

        /// <summary>
        /// LiraBatch.Apply orqali chaqiriladi — elementlar modulning ichki oqimidan olinadi.
        /// Har element uchun hosts mos LIRA proposal asosida qo‘llaniladi, natijalar yig‘iladi.
        /// </summary>
        internal static string Override(Document doc, Dictionary<ElementId, LiraHostDemand> byId,
            IList<Element> hosts, object settings)
        {
            // Builds one report line per host, such as "<type name> ID 123: <text>".
            List<string> reports = new List<string>();
            foreach (Element host in hosts)
            {
                LiraHostDemand entry;
                // Hosts that are not in byId, or whose demand has no proposal, are skipped
                // silently.
                if (host == null || !byId.TryGetValue(host.Id, out entry) || entry.Proposal == null) continue;
                string report = null;
                // The settings type and the proposal type must match as a pair; a wall proposal
                // with beam settings yields no report. Mesh proposals are applied only when the
                // settings are FundamentArmaturaSettings.
                if (settings is ColumnRebarSettings && entry.Proposal is LiraColumnProposal)
                    report = LiraApply.Column(doc, (LiraColumnProposal)entry.Proposal, (ColumnRebarSettings)settings);
                else if (settings is BalkaSettings && entry.Proposal is LiraBeamProposal)
                    report = LiraApply.Beam(doc, (LiraBeamProposal)entry.Proposal, (BalkaSettings)settings);
                else if (settings is DevorSettings && entry.Proposal is LiraWallProposal)
                    report = LiraApply.Wall(doc, (LiraWallProposal)entry.Proposal, (DevorSettings)settings);
                else if (settings is FundamentArmaturaSettings && entry.Proposal is LiraMeshProposal)
                    report = LiraApply.Mesh(doc, (LiraMeshProposal)entry.Proposal, (FundamentArmaturaSettings)settings);
                if (!string.IsNullOrWhiteSpace(report))
                    reports.Add(LiraForm.TypeName(entry.Entity) + " ID " + host.Id.Value + ": " + report);
            }
            // Null, not an empty string, when there is nothing to report, so LiraBatch.Apply adds
            // no note.
            return reports.Count > 0 ? string.Join("\n", reports) : null;
        }
    }
}
