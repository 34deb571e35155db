/*
 * Applies reinforcement to calculated report rows one element category at a time, running the
 * existing reinforcement command for each category in a fixed order. Run groups the rows by a
 * numeric key, and between groups it may ask whether to continue, skip or stop. It selects each
 * group's hosts, then runs the matching command while a LiraBatch.Override delegate is set. That
 * delegate maps each host back to its row's proposal through the shared byId dictionary. A failure
 * handler counts suppressed Revit warnings and resolved errors, and these counts go into a summary
 * dialog.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Command;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;

namespace PELRAREL.Structural.Hisob;

/// <summary>
/// Hisobotdagi elementlarni o'zaro birlashmasdan ketma-ket armaturalaydi.
/// </summary>
public static class HisobRunner
{
    public static Result Run(ExternalCommandData commandData, ElementSet elements,
        List<HisobRow> rows, string title, ref string message)
    {
        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        Document doc = uidoc.Document;
        // ToDictionary throws ArgumentException if two rows share a host Id, and this happens
        // before the failure handler is attached.
        Dictionary<ElementId, LiraHostDemand> byId = rows.ToDictionary(r => r.Demand.Host.Id, r => r.Demand);
        LiraBatch.Notes.Clear();
        List<string> report = new();
        List<IGrouping<int, HisobRow>> groups = rows
            .GroupBy(r => Key(r))
            .OrderBy(g => g.Key)
            .ToList();
        int warnings = 0, fixedErrors = 0;
        // Warnings are deleted and counted. Errors that offer a resolution are resolved and
        // counted, and the transaction is then allowed to commit. Errors without a resolution are
        // left untouched.
        void OnFailure(object? sender, FailuresProcessingEventArgs e)
        {
            var acc = e.GetFailuresAccessor();
            bool hasError = false;
            foreach (FailureMessageAccessor fail in acc.GetFailureMessages())
            {
                if (fail.GetSeverity() == FailureSeverity.Warning)
                {
                    acc.DeleteWarning(fail);
                    warnings++;
                }
                else if (fail.GetSeverity() == FailureSeverity.Error
                    && fail.HasResolutions())
                {
                    acc.ResolveFailure(fail);
                    hasError = true;
                    fixedErrors++;
                }
            }
            if (hasError)
            {
                e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
            }
        }
        commandData.Application.Application.FailuresProcessing += OnFailure;
        try
        {
            foreach (IGrouping<int, HisobRow> group in groups)
            {
                var items = group.ToList();
                string name = GroupName(group.Key);
                // The prompt appears only when there is more than one group. Choosing CommandLink2
                // skips this group. Any other non-continue result, such as Cancel or closing the
                // dialog, ends the whole loop, and groups already run keep their report lines.
                if (groups.Count > 1)
                {
                    var choice = new LTaskDialog(Lang.T(title))
                    {
                        MainInstruction = Lang.T(name) + ": " + items.Count,
                        CommonButtons = TaskDialogCommonButtons.Cancel
                    };
                    choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                        Lang.T("Давом этиш"));
                    choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        Lang.T("Бу турни ўтказиб юбориш"));
                    TaskDialogResult action = choice.Show();
                    if (action == TaskDialogResult.CommandLink2) continue;
                    if (action != TaskDialogResult.CommandLink1) break;
                }
                List<ElementId> ids = items.Select(x => x.Demand.Host.Id).ToList();
                // Replaces the UI selection with exactly this group's hosts before its command
                // runs.
                uidoc.Selection.SetElementIds(ids);
                LiraApply.Reset();
                // The lambda captures doc and byId, so the override only knows hosts that came
                // from the report rows.
                LiraBatch.Override = (hosts, settings) => Override(doc, byId, hosts, settings);
                IExternalCommand command = CommandFor(group.Key);
                string itemMessage = string.Empty;
                Result result = command.Execute(commandData, ref itemMessage, elements);
                report.Add(name + ": " + (result == Result.Cancelled
                    ? "бекор қилинди" : result == Result.Succeeded ? "бажарилди"
                    : "хато " + itemMessage));
                // Cleared after every group so a stale override does not carry into the next
                // command; the finally block clears it again if an exception skips this line.
                LiraBatch.Override = null;
            }
        }
        catch (Exception ex)
        {
            // finally still runs after this return, so the override is cleared and the handler
            // detached, but the note counts below are not added.
            CrashReporter.Report("HisobRunner", ex, "command", false);
            message = ex.Message;
            LiraDialog.Show(title, ex.Message);
            return Result.Failed;
        }
        finally
        {
            LiraBatch.Override = null;
            commandData.Application.Application.FailuresProcessing -= OnFailure;
        }
        if (fixedErrors > 0)
        {
            LiraBatch.Notes.Add("Revit хатоси билан ўчирилган стерженлар: "
                + fixedErrors + " та — шу элементларни текширинг.");
        }
        if (warnings > 0)
        {
            LiraBatch.Notes.Add("Revit огоҳлантиришлари яширилди: "
                + warnings + " та.");
        }
        if (report.Count > 0)
        {
            var done = new LTaskDialog(Lang.T(title))
            {
                MainInstruction = Lang.T("Арматуралаш тугади"),
                MainContent = Lang.T(string.Join("\n", report))
            };
            if (LiraBatch.Notes.Count > 0)
            {
                done.ExpandedContent = Lang.T(string.Join("\n",
                    LiraBatch.Notes.Distinct().Take(40)));
            }
            done.Show();
        }
        // Cancelled means no group ran: rows were empty, every group was skipped, or the first
        // prompt was cancelled. Otherwise the result is Succeeded even if an individual command
        // reported an error.
        return report.Count == 0 ? Result.Cancelled : Result.Succeeded;
    }
    /// <summary>
    /// Foundations are numbered after the three fixed groups. For example, FoundationKind 1 gives
    /// key 4, which is shown as "Тасмасимон фундаментлар" and runs LentaFundamentArmaturaCommand.
    /// </summary>
    static int Key(HisobRow r) => r.Demand.Entity switch
    {
        LiraEntity.Beam => 0,
        LiraEntity.Wall => 1,
        LiraEntity.Slab => 2,
        _ => 3 + r.FoundationKind
    };
    static string GroupName(int key) => key switch
    {
        0 => "Балкалар", 1 => "Деворлар", 2 => "Плиталар",
        3 => "Фундамент плиталари", 4 => "Тасмасимон фундаментлар",
        _ => "Алоҳида фундаментлар"
    };
    /// <summary>
    /// Key 3 has no case of its own here and falls through to FundamentArmaturaCommand.
    /// </summary>
    static IExternalCommand CommandFor(int key) => key switch
    {
        0 => new BalkaCommand(),
        1 => new DevorArmaturaCommand(),
        2 => new PlitaArmaturaCommand(),
        4 => new LentaFundamentArmaturaCommand(),
        5 => new UstunliFundamentArmaturaCommand(),
        _ => new FundamentArmaturaCommand()
    };
    static string? Override(Document doc,
        Dictionary<ElementId, LiraHostDemand> byId,
        IList<Element> hosts, object settings)
    {
        List<string> report = new();
        foreach (Element host in hosts)
        {
            // Skips null hosts, hosts that are not in the report, and rows without a proposal.
            if (host == null || !byId.TryGetValue(host.Id, out LiraHostDemand? demand)
                || demand.Proposal == null) continue;
            string? result = null;
            // The settings object must match the proposal type. A mismatched pair, for example
            // DevorSettings with a beam proposal, leaves result null, so nothing is applied or
            // reported.
            if (settings is BalkaSettings beamSettings && demand.Proposal is LiraBeamProposal beam)
            {
                result = LiraApply.Beam(doc, beam, beamSettings);
            }
            else if (settings is DevorSettings wallSettings && demand.Proposal is LiraWallProposal wall)
            {
                result = LiraApply.Wall(doc, wall, wallSettings);
            }
            else if (settings is FundamentArmaturaSettings fundSettings
                && demand.Proposal is LiraMeshProposal mesh)
            {
                result = LiraApply.Mesh(doc, mesh, fundSettings);
            }
            if (!string.IsNullOrWhiteSpace(result))
            {
                report.Add("ID " + host.Id.Value + ": " + result);
            }
        }
        // Returns null when no host produced a message; otherwise it returns one "ID n: message"
        // line per host.
        return report.Count == 0 ? null : string.Join("\n", report);
    }
}
#pragma warning restore CA1416
