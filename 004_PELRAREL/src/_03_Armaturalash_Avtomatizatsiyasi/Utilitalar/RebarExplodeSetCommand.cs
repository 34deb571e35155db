/*
 * A Revit external command that breaks each selected multi-bar rebar set into separate single-bar
 * rebar elements and then deletes the original set. Execute collects the selected rebars and keeps
 * those with more than one bar position. It runs Explode on each set in its own transaction, and
 * all of these sit inside one transaction group. A set that throws is rolled back and its error
 * recorded, while the others carry on. A dialog then reports how many sets were split and how many
 * bars were produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel.Core.Utils;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar;

/// <summary>
/// Бир нечта стерженли наборни алоҳида стерженларга ажратади ва
/// асл наборни ўчиради.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RebarExplodeSetCommand : IExternalCommand
{
    private static string Title => Lang.Pick("PelraRel — Наборни портлатиш", "PelraRel — Взорвать набор");

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        Document doc     = uidoc.Document;

        try
        {
            var sets = RebarSplitCommand.SelectRebars(uidoc)
                .Where(r => r.NumberOfBarPositions > 1)
                .ToList();

            // When no set qualifies and PickGuard.CanPick rejects the active view, the command
            // cancels without showing the "no sets" message below.
            if (sets.Count == 0 && !PickGuard.CanPick(uidoc.ActiveView))
                return Result.Cancelled;
            if (sets.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick(
                    "Танланганлар орасида бир нечта стерженли набор йўқ.",
                    "Среди выбранных нет наборов из нескольких стержней."));
                return Result.Cancelled;
            }

            int split = 0, producedBars = 0;
            var failures = new List<string>();

            // The group's Assimilate call at the end merges every per-set transaction into a
            // single undo entry.
            using (var group = new TransactionGroup(doc, "PelraRel: Наборни портлатиш"))
            {
                group.Start();
                foreach (var rebar in sets)
                {
                    // Each set gets its own transaction, so a failure rolls back only that set's
                    // copies and deletion, and sets already committed stay exploded.
                    using var tx = new Transaction(doc, "PelraRel: Наборни портлатиш");
                    tx.Start();
                    RebarHostSelection.SilenceWarnings(tx);
                    try
                    {
                        int n = Explode(doc, rebar);
                        tx.Commit();
                        split++;
                        producedBars += n;
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        failures.Add($"ID {rebar.Id.Value}: {ex.Message}");
                    }
                }
                group.Assimilate();
            }

            LTaskDialog dlg = new(Title)
            {
                MainInstruction = Lang.Pick($"Портлатилди: {split} / {sets.Count} та набор",
                                            $"Взорвано наборов: {split} / {sets.Count}"),
                MainContent     = Lang.Pick($"Ҳосил бўлган алоҳида стерженлар: {producedBars}",
                                            $"Получено отдельных стержней: {producedBars}"),
                MainIcon        = failures.Count > 0 ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconNone
            };
            if (failures.Count > 0)
                dlg.ExpandedContent = string.Join("\n", failures.Take(30));
            dlg.Show();

            // The command reports Succeeded if at least one set was exploded and Failed only when
            // every qualifying set failed.
            return split > 0 ? Result.Succeeded : Result.Failed;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            CrashReporter.Report(nameof(RebarExplodeSetCommand), ex, "command", false);
            message = ex.Message;
            LTaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>Наборнинг ҳар бир мавжуд стерженини алоҳида нусхага
    /// ажратади ва асл наборни ўчиради.</summary>
    private static int Explode(Document doc, Rebar rebar)
    {
        int count = rebar.NumberOfBarPositions;
        // Excluded positions are skipped. For example, a set of 5 with position 2 excluded gives
        // [0,1,3,4] and produces 4 copies.
        var present = Enumerable.Range(0, count).Where(rebar.DoesBarExistAtPosition).ToList();
        if (present.Count == 0)
            throw new InvalidOperationException(Lang.Pick("Наборда стержень йўқ.", "В наборе нет стержней."));

        // Фақат бир хил узунликдаги стерженли shape-driven наборлар
        // битта стерженга ўтказилиб силжитилади.
        bool shaped = rebar.IsRebarShapeDriven()
            && SameLengths(rebar, present);
        RebarShapeDrivenAccessor accessor = shaped ? rebar.GetShapeDrivenAccessor() : null;
        var shifts = new Dictionary<int, XYZ>();
        // Offsets are read from the original set before any copy is made or the original is
        // deleted. Each offset is the position transform's origin plus the moved-bar transform's
        // origin.
        if (shaped)
            foreach (int i in present)
            {
                XYZ origin = accessor.GetBarPositionTransform(i).Origin;
                XYZ shifted = MovedOffset(rebar, i);
                shifts[i] = origin + shifted;
            }

        int produced = 0;
        foreach (int i in present)
        {
            // Each copy is made in place (zero offset), and the first Rebar among the returned ids
            // is used.
            Rebar copy = ElementTransformUtils.CopyElement(doc, rebar.Id, XYZ.Zero)
                .Select(id => doc.GetElement(id) as Rebar)
                .FirstOrDefault(r => r != null);
            if (copy == null)
                throw new InvalidOperationException(Lang.Pick("Нусха олиб бўлмади.", "Не удалось скопировать."));

            if (shaped)
            {
                // The copy is switched to a single-bar layout and then moved by the offset
                // recorded for position i. A near-zero offset skips the move.
                copy.GetShapeDrivenAccessor().SetLayoutAsSingle();
                XYZ d = shifts[i];
                if (d.GetLength() > 1e-9) ElementTransformUtils.MoveElement(doc, copy.Id, d);
            }
            else
            {
                // Нусхада фақат i-стержен қолдирилади.
                for (int p = 0; p < copy.NumberOfBarPositions; p++)
                    if (p != i) { try { copy.SetBarIncluded(false, p); } catch { } }
            }
            produced++;
        }

        // The original is deleted only after every copy exists. If anything throws earlier,
        // Execute's rollback discards the partial copies.
        doc.Delete(rebar.Id);
        return produced;
    }

    /// <summary>Берилган позициялардаги стерженлар узунлиги бир хилми
    /// (1 мм аниқликда) — текширади.</summary>
    private static bool SameLengths(Rebar rebar, List<int> positions)
    {
        try
        {
            // -1 is a sentinel meaning no length has been recorded yet, because summed curve
            // lengths are never negative.
            double first = -1;
            foreach (int p in positions)
            {
                double len = rebar.GetCenterlineCurves(false, true, true,
                                 MultiplanarOption.IncludeAllMultiplanarCurves, p).Sum(c => c.Length);
                if (first < 0)      first = len;
                else if (Math.Abs(len - first) > 1.0 / 304.8) return false;   // ~1 mm
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Стерженнинг <c>index</c> позициясидаги силжиш трансформи
    /// бошланғич нуқтаси; бўлмаса — ноль.</summary>
    private static XYZ MovedOffset(Rebar rebar, int index)
    {
        try
        {
            Transform moved = rebar.GetMovedBarTransform(index);
            // A null transform or any exception yields zero, so the shift then reduces to the
            // position transform's origin alone.
            return moved != null ? moved.Origin : XYZ.Zero;
        }
        catch { return XYZ.Zero; }
    }
}
