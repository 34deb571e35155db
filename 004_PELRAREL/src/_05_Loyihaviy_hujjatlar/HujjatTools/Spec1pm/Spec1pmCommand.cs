/*
 * Builds a per-running-metre specification for every element that shares the picked element's
 * type, and can also place the result on a sheet. Execute gets a host element from the
 * pre-selection or an interactive pick and hands it to Build together with a dialog callback;
 * RunForAgent calls the same Build with a callback that assigns marks without any dialog. Build
 * groups the same-type elements by signature and asks the callback for a name and the marks. It
 * then writes parameters, recomputes, builds both schedules and an optional sheet in one
 * transaction, and returns a summary text and the view to open. Build returns null when the
 * callback cancels, false with an explanation when it fails, and true on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    [Transaction(TransactionMode.Manual)]
    public sealed class Spec1pmCommand : IExternalCommand
    {
        /// <summary>
        /// Caption for every dialog the command shows; the transaction name and the fallback
        /// schedule names use their own literals.
        /// </summary>
        private const string Title = "PelraRel - Спецификация на 1 п.м";

        // Транзакциядаги огоҳлантиришларни ўчириб юборади.
        private sealed class SilentWarnings : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes only warning-severity messages and leaves errors in place, so a commit can
            /// still fail and Build reports that through the non-Committed status.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor f in a.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before any document access; a refused license ends the
            // command as Cancelled without a message.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;
                if (doc.IsFamilyDocument)
                {
                    LTaskDialog.Show(Title, Lang.T("Бу буйруқ лойиҳа файлида ишлайди."));
                    return Result.Cancelled;
                }

                // The pre-selection is used first: the first selected element that passes IsHost
                // wins, so selected rebar or annotations are skipped rather than rejected.
                Element picked = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id)).FirstOrDefault(HostFilter.IsHost);
                if (picked == null)
                {
                    // PickObject cannot work in schedules, sheets, legends and similar views, so
                    // those views get the hint message instead of a pick prompt.
                    if (!CanPick(uidoc.ActiveView))
                    {
                        LTaskDialog.Show(Title, Lang.T("Элементни танлаш учун план, қирқим ёки 3D кўринишни очинг (ёки элементни олдиндан белгилаб, буйруқни қайта ишга туширинг)."));
                        return Result.Cancelled;
                    }
                    try
                    {
                        Reference r = uidoc.Selection.PickObject(ObjectType.Element, new HostFilter(),
                            Lang.T("Битта элементни танланг (сердечник, перемычка, ленточный фундамент, АСП…)"));
                        picked = doc.GetElement(r);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        LTaskDialog.Show(Title, Lang.T("Элементни танлаш учун план, қирқим ёки 3D кўринишни очинг (ёки элементни олдиндан белгилаб, буйруқни қайта ишга туширинг)."));
                        return Result.Cancelled;
                    }
                }
                // Guards against a pick that resolved to nothing or to an element without a
                // category, which Build needs for its collector.
                if (picked == null || picked.Category == null) return Result.Cancelled;

                string text;
                View show;
                // The callback returns null when the dialog is not confirmed with OK, which Build
                // passes back as null, so the command ends as Cancelled without the summary
                // dialog.
                bool? ok = Build(uidoc, picked,
                    (groups, typeName, defName, baseMark) =>
                    {
                        using (Spec1pmForm dlg = new Spec1pmForm(typeName, defName, baseMark, groups))
                        {
                            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
                            return System.Tuple.Create(dlg.ElementName, dlg.MakeSheet);
                        }
                    }, out text, out show);
                if (ok == null) return Result.Cancelled;
                // Switching views may throw in some states; that failure is ignored so the summary
                // still appears.
                if (ok == true && show != null) { try { uidoc.ActiveView = show; } catch { } }
                LTaskDialog.Show(Title, text);
                // A false result still shows its explanation text but reports Cancelled to Revit.
                return ok == true ? Result.Succeeded : Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Спецификацияни тузади. <paramref name="ask"/> га гуруҳлар рўйхати, тур номи,
        /// тавсия этилган элемент номи ва тавсия этилган марка берилади. Натижа: (Элемент номи, Лист яратилсин)
        /// ёки null - бекор.
        /// </summary>
        internal static bool? Build(UIDocument uidoc, Element picked,
            Func<List<TypeGroup>, string, string, string, Tuple<string, bool>> ask,
            out string text, out View show)
        {
            Document doc = uidoc.Document;
            text = "";
            show = null;

            // Every non-type element of the picked category with the same type id is collected, so
            // the whole type is specified, not just the picked element.
            ElementId selTypeId = picked.GetTypeId();
            List<Element> sameType = new FilteredElementCollector(doc)
                .OfCategoryId(picked.Category.Id).WhereElementIsNotElementType()
                .Where(e => e.GetTypeId() == selTypeId).ToList();
            // Rebar is indexed by host once and reused by every Analyze call instead of being
            // collected per element.
            Dictionary<ElementId, List<Element>> byHost = Spec1pmCalc.RebarByHost(doc);
            // Elements whose analysed length is 1 mm or less are dropped as having no measurable
            // length.
            List<HostInfo> hosts = sameType.Select(e => Spec1pmCalc.Analyze(doc, e, byHost))
                                           .Where(h => h.LenMm > 1).ToList();
            if (hosts.Count == 0)
            {
                text = Lang.T("Танланган элементларнинг узунлиги аниқланмади.");
                return false;
            }

            // Groups are ordered with the picked element's group first, then by descending member
            // count, so index 0 is the group that gets the base mark.
            List<TypeGroup> groups = hosts.GroupBy(h => h.Signature)
                .Select(g => new TypeGroup { Hosts = g.ToList(), HasPicked = g.Any(h => h.E.Id == picked.Id) })
                .OrderByDescending(g => g.HasPicked).ThenByDescending(g => g.Hosts.Count).ToList();
            // If the picked element itself was filtered out for having no length, the largest
            // group stands in as the picked group; groups is non-empty here because hosts was.
            if (!groups.Any(g => g.HasPicked)) groups[0].HasPicked = true;

            Element selType = doc.GetElement(selTypeId);
            // For a non-family type the FamilyName part is null, and the Trim turns ": Name" into
            // "Name".
            string typeName = ((selType as ElementType)?.FamilyName + ": " + selType?.Name).Trim(' ', ':');
            string name = Spec1pmParams.GetText(picked, "PELRAREL_SP_EL_NOMI");
            if (name.Length == 0) name = Spec1pmCalc.GuessName(doc, picked);
            // The callback receives the groups themselves, and the marks are read from g.Mark
            // afterwards, so it must assign a mark to every group as well as return the name and
            // sheet flag.
            Tuple<string, bool> asked = ask(groups, typeName, name, Spec1pmCalc.MarkOf(picked));
            if (asked == null) return null;
            name = asked.Item1;
            bool makeSheet = asked.Item2;
            // A single group left without a mark stops everything before any transaction starts.
            if (groups.Any(g => string.IsNullOrWhiteSpace(g.Mark)))
            {
                text = Lang.T("Маркани киритинг (масалан, См1).");
                return false;
            }

            var notes = new List<string>();
            var done = new List<string>();
            List<MarkGroup> marks;
            ViewSchedule spec, details;
            ViewSheet sheet = null;
            // Ordinal comparison, so marks that differ only in case count as different.
            HashSet<string> newMarks = new HashSet<string>(groups.Select(g => g.Mark), StringComparer.Ordinal);
            HashSet<ElementId> sameIds = new HashSet<ElementId>(sameType.Select(e => e.Id));
            bool createdSpec, createdDet;

            // Finds marked non-rebar elements outside this type that already carry one of the new
            // marks, so the user is warned that they will be merged.
            List<string> usedBy = Spec1pmParams.Marked(doc)
                .Where(e => !Spec1pmEngine.IsRebar(e) && !sameIds.Contains(e.Id)
                            && newMarks.Contains(Spec1pmCalc.MarkOf(e)))
                .Select(e => Spec1pmCalc.MarkOf(e)).Distinct().ToList();
            if (usedBy.Count > 0)
                notes.Add(Lang.Pick(
                    "Диққат: «" + string.Join(", ", usedBy) + "» маркаси бошқа турдаги элементларда ҳам бор — улар бир маркага бирлашди.",
                    "Внимание: марка «" + string.Join(", ", usedBy) + "» есть и у элементов другого типа — они объединены в одну марку."));

            TransactionStatus committed;
            using (Transaction tx = new Transaction(doc, "PelraRel — Спецификация на 1 п.м"))
            {
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SilentWarnings());
                tx.SetFailureHandlingOptions(fho);
                tx.Start();
                // The static flag is raised only while this transaction edits the model, and the
                // finally block clears it even when something throws.
                Spec1pmUpdater.Suppress = true;
                try
                {
                    Spec1pmParams.Ensure(doc, new[] { picked.Category }, notes);
                    doc.Regenerate();   // янги киритилган параметр унинг устидаги ҳисобга кирсин
                    int noMark = 0;
                    foreach (TypeGroup g in groups)
                        foreach (HostInfo h in g.Hosts)
                        {
                            // Elements whose mark cannot be written are counted, not treated as
                            // errors, and reported once as a note.
                            if (!Spec1pmParams.SetMark(h.E, g.Mark)) noMark++;
                            Spec1pmParams.SetText(h.E, "PELRAREL_SP_EL_NOMI", name);
                            Spec1pmParams.SetInt(h.E, "PELRAREL_SP_TARTIB", 1);   // хоста элемент 1-бандга
                        }
                    if (noMark > 0) notes.Add(Lang.Pick(
                        noMark + " та элементга «Марка» ёзилмади (группа ичида ёки ёзиш ҳуқуқи йўқ).",
                        "«Марка» не записана у " + noMark + " элем. (в группе или нет прав на запись)."));
                    // A second regenerate makes the new marks and parameter values visible to
                    // Recompute and the schedules.
                    doc.Regenerate();
                    marks = Spec1pmEngine.Recompute(doc, notes);
                    spec = Spec1pmSchedule.BuildSpec(doc, notes, out createdSpec);
                    details = Spec1pmSchedule.BuildDetails(doc, notes, out createdDet);
                    if (makeSheet)
                        sheet = Spec1pmSheet.Place(doc, spec, details, notes, done);
                    committed = tx.Commit();
                }
                finally
                {
                    Spec1pmUpdater.Suppress = false;
                    // Rolls back only if an exception interrupted the transaction before Commit
                    // ended it.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                }
            }
            if (committed != TransactionStatus.Committed)
            {
                text = Lang.T("Ўзгаришлар сақланмади: Revit транзакцияни бекор қилди. Моделдаги хатоларни (огоҳлантиришлар ойнасини) текшириб, буйруқни қайта ишга туширинг.");
                return false;
            }

            // Either schedule may be null or deleted, so the default names keep the summary
            // readable.
            string specN = Alive(spec) ? spec.Name : "PelraRel — Спецификация элементов на 1 п.м";
            string detN = Alive(details) ? details.Name : "PelraRel — Ведомость деталей (1 п.м)";
            // The sheet is preferred as the view to open, then the specification; null leaves the
            // active view unchanged.
            show = Alive(sheet) ? (View)sheet : (Alive(spec) ? (View)spec : null);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Lang.T(createdSpec ? "Жадвал яратилди: " : "Жадвал янгиланди: ") + "«" + specN + "», «" + detN + "»");
            foreach (string d in done) sb.AppendLine(Lang.T(d));
            sb.AppendLine();
            // One summary line per group, for example "См1 — 3 шт., 7.20 п.м (…)".
            foreach (TypeGroup g in groups)
                sb.AppendLine(g.Mark + " — " + g.Hosts.Count + " " + Lang.Pick("та", "шт.") + ", "
                              + g.LenM.ToString("0.00") + " п.м  (" + g.Summary + ")");
            // Counts marks returned by Recompute that this run did not assign, meaning other
            // groups already present in the schedule.
            int other = marks.Count(m => !newMarks.Contains(m.Mark));
            if (other > 0) sb.AppendLine(Lang.T("Жадвалдаги бошқа маркалар: ") + other);
            if (notes.Count > 0)
            {
                sb.AppendLine();
                // Notes can repeat across steps, so duplicates are removed before printing.
                foreach (string n in notes.Distinct()) sb.AppendLine(Lang.T(n));
            }
            text = sb.ToString().TrimEnd();
            return true;
        }

        // ==================================================================
        // Агент учун — диалогсиз ишга тушириш.
        // ==================================================================
        public static bool RunForAgent(UIDocument uidoc, Element picked, string mark,
            string elementName, bool makeSheet, out string result)
        {
            // Index 0 is empty and is never used by the increment below; it only shifts the
            // letters to start at index 1.
            string[] suffix = { "", "а", "б", "в", "г", "д", "е", "ж", "з", "и", "к", "л", "м", "н" };
            View show;
            bool? ok = Build(uidoc, picked,
                (groups, typeName, defName, baseMark) =>
                {
                    // Марка берилмаган бўлса - элементнинг ўз маркаси олинади; танланган гуруҳ
                    // шу маркани, қолганлари эса а, б, в… қўшимчасини олади.
                    string m = !string.IsNullOrWhiteSpace(mark) ? mark.Trim() : (baseMark ?? "").Trim();
                    // With no usable mark, the groups keep no mark, so Build fails with the mark
                    // prompt, which is rewritten below.
                    if (m.Length == 0)
                        return Tuple.Create(string.IsNullOrWhiteSpace(elementName) ? defName : elementName.Trim(), makeSheet);
                    // Example: mark "См1" with the picked group first and two others gives См1,
                    // См1а, См1б; the fourteenth non-picked group has run past the table and gets
                    // "См1-14".
                    int ti = 0;
                    foreach (TypeGroup g in groups)
                        g.Mark = g.HasPicked ? m : m + (++ti < suffix.Length ? suffix[ti] : "-" + ti);
                    return Tuple.Create(string.IsNullOrWhiteSpace(elementName) ? defName : elementName.Trim(), makeSheet);
                }, out result, out show);
            if (ok == true && show != null) { try { uidoc.ActiveView = show; } catch { } }
            // Matches the localized missing-mark text that Build returns and replaces it with a
            // hint that the mark argument must be supplied.
            if (ok == false && result == Lang.T("Маркани киритинг (масалан, См1).")) result = "элементда марка йўқ — mark беринг (масалан «См1»)";
            return ok == true;
        }

        private static bool Alive(Element e) { return e != null && e.IsValidObject; }

        /// <summary>
        /// Views where interactive element picking is expected to fail; the cast value is compared
        /// as it stands.
        /// </summary>
        private static bool CanPick(View v)
        {
            return v != null && !(v is ViewSchedule) && !(v is ViewSheet)
                && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                && (int)v.ViewType != 214 && v.ViewType != ViewType.Legend
                && v.ViewType != ViewType.DraftingView && v.ViewType != ViewType.DrawingSheet
                && v.ViewType != ViewType.Report;
        }

        // ==================================================================
        // Танлаш фильтри
        // ==================================================================
        private sealed class HostFilter : ISelectionFilter
        {
            /// <summary>
            /// Only model-category instances qualify, never types, and the five reinforcement
            /// categories are excluded so rebar cannot become a host.
            /// </summary>
            public static bool IsHost(Element e)
            {
                if (e == null || e is ElementType || e.Category == null) return false;
                if (e.Category.CategoryType != CategoryType.Model) return false;
                long id = e.Category.Id.Value;
                // арматура тоифалари хост ҳисобланмайди
                return id != (long)BuiltInCategory.OST_Rebar
                    && id != (long)BuiltInCategory.OST_AreaRein
                    && id != (long)BuiltInCategory.OST_PathRein
                    && id != (long)BuiltInCategory.OST_FabricReinforcement
                    && id != (long)BuiltInCategory.OST_FabricAreas;
            }
            public bool AllowElement(Element e) { return IsHost(e); }
            /// <summary>
            /// Rejecting every reference limits picking to whole elements, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
