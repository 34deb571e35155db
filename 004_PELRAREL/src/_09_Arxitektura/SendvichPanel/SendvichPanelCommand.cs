using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.SendvichPanel;

[Transaction(TransactionMode.Manual)]
public class SendvichPanelCommand : IExternalCommand
{
    private const string Title = "PelraRel - Сэндвич панел раскладкаси";

    protected virtual SpLayout? FixedLayout => null;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Without a licence the command ends before touching the model.
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null) return Result.Cancelled;
        Document doc = uidoc.Document;
        try
        {
            List<Wall> walls = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id)).OfType<Wall>().Where(IsValidWall).ToList();
            if (walls.Count == 0)
            {
                IList<Reference> refs;
                try
                {
                    refs = uidoc.Selection.PickObjects(ObjectType.Element, new WallFilter(), "Сэндвич панел деворларини танланг ва «Готово»ни босинг");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                walls = refs.Select(r => doc.GetElement(r)).OfType<Wall>().Where(IsValidWall).ToList();
            }
            if (walls.Count == 0)
            {
                LTaskDialog.Show(Title, "Тўғри чизиқли оддий девор танланмади.");
                return Result.Cancelled;
            }

            // Only sandwich walls are divided. Silently skipping the others (dimension walls,
            // stud frames, drywall) used to leave the plugin looking dead — the biggest
            // "nothing happens" complaint — so when a selection is MIXED we keep the sandwich
            // walls and say plainly what was ignored.
            int skippedOtherTypes = 0;
            List<Wall> sandwiches = walls.Where(IsSandwich).ToList();
            // When nothing in the selection is a sandwich wall, all picked walls are kept and
            // processed as they are.
            if (sandwiches.Count > 0 && sandwiches.Count < walls.Count)
            {
                skippedOtherTypes = walls.Count - sandwiches.Count;
                walls = sandwiches;
            }

            // Revit stores lengths in feet; 304.8 converts to millimetres, so a width of 0.5 ft
            // shows as 152 mm. The thickest wall is passed to the form as its default.
            double maxThick = Math.Round(walls.Max(w => w.Width) * 304.8);
            SendvichSettings s;
            using (var frm = new SendvichForm(
                "Сэндвич деворлар: " + walls.Count + " та,  қалинлиги: " + maxThick + " мм,  умумий узунлик: "
                + Math.Round(walls.Sum(w => ((LocationCurve)w.Location).Curve.Length) * 0.3048, 1) + " м."
                + (skippedOtherTypes > 0 ? "  Бошқа деворлар (" + skippedOtherTypes + " та) бўлинмайди." : ""),
                maxThick, FixedLayout))
            {
                if (RevitOwner.Show(frm) != DialogResult.OK) return Result.Cancelled;
                s = frm.Settings;
            }

            var engine = new SendvichEngine(doc, s);
            var allPanels = new List<SpPanel>();
            var results = new List<SpWallResult>();
            int tagged = 0, revealed = 0;
            string tagNote = null;
            ViewSchedule schedule = null;

            // One transaction group is ONE undo step, so the whole layout reverts with Ctrl+Z
            // instead of leaving the model scattered with panels. Each wall still gets its own
            // transaction (keeps the rollback-per-wall behaviour: a failing wall must not lose
            // the walls before it), but those sub-transactions are assimilated into the group.
            using (var group = new TransactionGroup(doc, "PelraRel — Сэндвич панел раскладкаси"))
            {
                group.Start();

                // --- Step 1: create all panels that fit ---
                foreach (Wall w in walls)
                {
                    using var t = new Transaction(doc, "Сэндвич панеллар: " + w.Id);
                    Quiet(t);
                    t.Start();
                    SpWallResult r;
                    var made = new List<SpPanel>();
                    try { r = engine.ProcessWall(w, made); }
                    catch (Exception ex) { r = new SpWallResult { WallName = SendvichEngine.WallName(w), Skipped = ex.Message }; }
                    // Panels are kept only when the wall reported no skip reason and its
                    // transaction really committed; otherwise the started transaction is rolled
                    // back so a failing wall leaves nothing behind.
                    if (string.IsNullOrEmpty(r.Skipped) && t.Commit() == TransactionStatus.Committed)
                        allPanels.AddRange(made);
                    else if (t.HasStarted() && !t.HasEnded())
                        t.RollBack();
                    // A wall that committed without error but yielded no panels is still reported
                    // as skipped.
                    if (string.IsNullOrEmpty(r.Skipped) && made.Count == 0)
                        r.Skipped = "панеллар ўқилмади";
                    results.Add(r);
                }

                // Every wall failed or produced nothing, so the empty group is rolled back rather
                // than committed and the report lists each wall's reason.
                if (allPanels.Count == 0)
                {
                    // Nothing was created at all — say why, instead of silently returning
                    // and leaving the user with no panels and no idea.
                    group.RollBack();
                    LTaskDialog.Show(Title,
                        "Панеллар яратилмади.\n\n" + Report(results, s, 0, null, null));
                    return Result.Failed;
                }

                // --- Step 2: marks, material, schedule after the model is final ---
                using (var t = new Transaction(doc, "Сэндвич панеллар: марка ва ведомость"))
                {
                    Quiet(t);
                    t.Start();
                    // Material before marking, so identical panels are grouped the same way
                    // the manufacturer sees them.
                    if (s.BaseRal != null)
                    {
                        // The core material of the first wall is handed to the material helper
                        // along with the chosen colour.
                        ElementId mat = engine.EnsureRalMaterial(s.BaseRal, SendvichEngine.WallCoreMaterial(walls[0]));
                        engine.ApplyMaterial(allPanels.Select(p => p.Id), mat);
                        // Regenerate before collecting panels so the marking step sees the new
                        // material.
                        doc.Regenerate();
                    }
                    // Marks are assigned across every panel in the model, so identical panels
                    // share a mark with panels from earlier runs; the list is then narrowed back
                    // to this selection's walls for tagging and the summary.
                    var done = new HashSet<ElementId>(walls.Select(w => w.Id));
                    var allModel = engine.CollectModelPanels();
                    engine.AssignMarks(allModel);
                    allPanels = allModel.Where(p => done.Contains(p.WallId)).ToList();
                    if (s.CreateSchedule)
                        schedule = engine.EnsureSchedule();
                    if (s.ShowPartsInView)
                        revealed = engine.ShowPartsInElevations(doc.ActiveView);
                    if (s.TagInView)
                        tagged = engine.TagInView(doc.ActiveView, allPanels, out tagNote);
                    t.Commit();
                }
                // Assimilate merges the per-wall and marking transactions into a single undo
                // entry.
                group.Assimilate();
            }

            string extra = (skippedOtherTypes > 0 ? "Сэндвич бўлмаган деворлар (" + skippedOtherTypes + " та) ўзгармади.\n" : "")
                         + (revealed > 0 ? "Фасадларда панеллар кўринадиган қилинди: " + revealed + " та вид/шаблон («Видимость частей = Показать части»).\n" : "");
            LTaskDialog.Show(Title,
                Report(results, s, tagged, tagNote, schedule) + "\n" + extra + "\n" + MarkSummary(allPanels));
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The error is reported and shown, and the message is passed back to Revit so the
            // command ends as failed.
            CrashReporter.Report(Title, ex, "sendvich-panel", false);
            message = ex.Message;
            LTaskDialog.Show(Title, "Хато: " + ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Only basic walls on a straight line qualify; curved, stacked and curtain walls are rejected.
    /// </summary>
    private static bool IsValidWall(Wall w)
        => w != null && w.WallType != null && w.WallType.Kind == WallKind.Basic
           && ((w.Location as LocationCurve)?.Curve is Line);

    // Only the dedicated sandwich walls are parametric enough to divide.
    internal static bool IsSandwich(Wall w)
    {
        // The match is on the type name only, case-insensitive, in either Cyrillic spelling or
        // English.
        string n = (w?.WallType?.Name ?? "").ToLowerInvariant();
        return n.Contains("сэндвич") || n.Contains("сендвич") || n.Contains("sandwich");
    }

    private static string Report(List<SpWallResult> results, SendvichSettings s, int tags, string tagNote, ViewSchedule schedule)
    {
        var sb = new System.Text.StringBuilder();
        int ok = results.Count(r => string.IsNullOrEmpty(r.Skipped));
        sb.AppendLine("Деворлар: " + ok + " / " + results.Count + ",  панеллар: " + results.Sum(r => r.Panels) + " та.");
        foreach (SpWallResult r in results.Where(r => !string.IsNullOrEmpty(r.Skipped)))
            sb.AppendLine("  • " + r.WallName + " — ўтказиб юборилди: " + r.Skipped);
        // Plain warning when the span between supports exceeds the catalogue limit
        // for the panel thickness.
        if (s.Layout == SpLayout.Horizontal)
            foreach (var pw in results.Where(x => string.IsNullOrEmpty(x.Skipped) && x.Spans.Count > 0))
            {
                // The catalogue cap depends on panel thickness; the 1 mm slack keeps rounding
                // noise from raising a warning.
                double cap = SpCatalog.MaxSupportSpanMm(pw.ThickMm);
                double longest = pw.Spans.Max();
                if (longest > cap + 1)
                    sb.AppendLine("  ⚠ " + pw.WallName + ": таянчлар орасидаги масофа " + longest
                        + " мм > " + cap + " мм (каталог, " + pw.ThickMm
                        + " мм панел) — оралиқ фахверк стойкаси керак ёки панелни қалинроқ олинг.");
            }
        if (schedule != null)
            sb.AppendLine("Ведомость: «" + schedule.Name + "» (Диспетчер проекта → Ведомости/Спецификации).");
        sb.AppendLine("Спецификация (АР намунаси, масса — Металл Профиль альбоми): «Спецификация стеновых сэндвич-панелей».");
        if (tags > 0) sb.AppendLine("Фасадда маркалар: " + tags + " та.");
        if (!string.IsNullOrEmpty(tagNote)) sb.AppendLine(tagNote);
        return sb.ToString().TrimEnd();
    }

    /// <summary>«марка: размер — сони» summary so the result says what was really made.</summary>
    internal static string MarkSummary(List<SpPanel> panels)
    {
        var sb = new System.Text.StringBuilder("Маркалар:\n");
        foreach (var g in panels.GroupBy(p => p.Mark).OrderBy(g => MarkNo(g.Key)).Take(30))
        {
            SpPanel p = g.First();
            sb.AppendLine("  " + g.Key + "  " + p.LengthMm + "×" + p.WidthMm + "×" + p.ThickMm + (p.Cut ? " (вырез, " + p.AreaM2 + " м²)" : "") + " — " + g.Count() + " та");
        }
        // The summary lists at most 30 marks; the rest are only counted, for example 34 distinct
        // marks print 30 rows and "4 more".
        int more = panels.Select(p => p.Mark).Distinct().Count() - 30;
        if (more > 0) sb.AppendLine("  … яна " + more + " та марка — ведомостда.");
        return sb.ToString().TrimEnd();
    }

    private sealed class WallFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => SendvichPanelCommand.IsValidWall(e as Wall);
        /// <summary>
        /// Returning false stops picking of sub-element references, so only whole walls can be
        /// chosen.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>Number part of a mark, so Г-1, Г-2, … Г-10 sort by value and not as text.</summary>
    internal static int MarkNo(string mark)
    {
        string t = mark ?? "";
        int i = t.Length;
        while (i > 0 && char.IsDigit(t[i - 1])) i--;
        // Trailing digits are read backwards, so "Г-12" gives 12. A mark with no trailing number
        // gets int.MaxValue and sorts last.
        return int.TryParse(t.Substring(i), out int n) ? n : int.MaxValue;
    }

    /// <summary>"Cannot see lines" warnings are cosmetic — don't pop a dialog.</summary>
    internal static void Quiet(Transaction t)
    {
        FailureHandlingOptions o = t.GetFailureHandlingOptions();
        o.SetFailuresPreprocessor(new WarningSwallower());
        t.SetFailureHandlingOptions(o);
    }

    private sealed class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            // Only warnings are deleted; errors still go through normal failure handling and can
            // roll the transaction back.
            foreach (FailureMessageAccessor m in fa.GetFailureMessages())
                if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
            return FailureProcessingResult.Continue;
        }
    }
}

/// <summary>
/// Horizontal-panel «Сэндвич панел» — pin the layout to horizontal for THIS button so the
/// user never has to pick it. All the per-wall logic is shared with the vertical
/// command; only the <see cref="SendvichPanelCommand.FixedLayout"/> value differs.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SendvichHorizontalCommand : SendvichPanelCommand
{
    protected override SpLayout? FixedLayout => SpLayout.Horizontal;
}

/// <summary>Vertical-panel «Сэндвич панел» — pin the layout to vertical for THIS button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class SendvichVerticalCommand : SendvichPanelCommand
{
    protected override SpLayout? FixedLayout => SpLayout.Vertical;
}
