/*
 * Places precast lintel beams above doors and windows in brick walls, sizes each beam's type to
 * the wall's brick layers, cuts the beam into the wall, and can then reinforce the beams and build
 * sheets for them. Execute drives the run. It collects candidate framing families, resolves
 * openings from the selection or a pick, and finds earlier lintels through stored jobs or a
 * geometric search. It then asks how to sync and shows the settings form unless in update mode.
 * All lintels are created in one transaction. Reinforcement and documentation follow in their own
 * per-lintel and per-mark transactions, passing along the created ids and a lintel-to-rebar map.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PelraRel._04_Boshlangich_elementlar.Serdechnik;
using PelraRel.Core;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;
using PelraRel.Core.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using WinForms = System.Windows.Forms;

namespace PelraRel._04_Boshlangich_elementlar.Peremychka
{
    /// <summary>
    /// Эшик/дераза тепасидаги сборный темир-бетон перемычка.
    /// Танланган оиладан эни/баландлиги бўйича тури яратилади, деворга кесилади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class PeremychkaCommand : IExternalCommand
    {
        /// <summary>
        /// Matched as substrings against text that is lowercased with ToLowerInvariant first, so
        /// entries must stay lowercase to match at all.
        /// </summary>
        static readonly string[] BrickWords = { "кирпич", "ғишт", "гишт", "g'isht", "brick", "керамич", "кладка" };
        // Газоблок/пеноблок/газобетон — тоифаси/номида "кирпич" сўзи учраши мумкин, лекин бу
        // кирпич эмас (қўлда кесилади) — шуларни чиқариб ташлаймиз.
        static readonly string[] AeratedWords = { "газоблок", "газобетон", "газосиликат", "пенобетон",
            "пеноблок", "ячеист", "aerated", "aac", "gas block" };
        /// <summary>
        /// Find tries these names in order and takes the first writable double parameter, so
        /// earlier names win when a family has several.
        /// </summary>
        static readonly string[] WidthNames = { "b", "ADSK_Размер_Ширина", "Ширина", "B", "Width", "Ширина сечения" };
        static readonly string[] HeightNames = { "h", "ADSK_Размер_Высота", "Высота", "H", "Height", "Высота сечения" };

        /// <summary>
        /// Saved as the Tool of every RebarJob written here and passed to FindJobs, which ties
        /// later runs to the records made now.
        /// </summary>
        const string JobTool = "Peremychka";
        static string Title => Lang.Pick("PelraRel — Перемычка", "PelraRel — Перемычки");

        /// <summary>
        /// Fallback for openings without a stored job: returns UniqueIds of beams whose type name
        /// carries the lintel prefix and whose boxes meet a zone above the opening. An opening with
        /// no bounding box gives an empty list.
        /// </summary>
        private static List<string> LegacyLintels(Document doc, FamilyInstance fi)
        {
            BoundingBoxXYZ? bb = fi.get_BoundingBox(null);
            if (bb is null) return new List<string>();
            // The search zone reaches 0.4 m (converted to feet) past the opening on each side in
            // plan, and runs from 0.2 ft below the opening top to 2 ft above it. Only beams whose
            // type name starts with the PelraRel lintel prefix count as earlier lintels.
            const double span = 0.4 / 0.3048;
            Outline zone = new Outline(
                new XYZ(bb.Min.X - span, bb.Min.Y - span, bb.Max.Z - 0.2),
                new XYZ(bb.Max.X + span, bb.Max.Y + span, bb.Max.Z + 2.0));
            // A beam with no symbol yields an empty name and never matches; the prefix test is
            // ordinal, so case and culture never loosen it.
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(zone)).OfType<FamilyInstance>()
                .Where(b => (b.Symbol?.Name ?? "").StartsWith("PelraRel_Перемычка", StringComparison.Ordinal))
                .Select(b => b.UniqueId).ToList();
        }

        /// <summary>
        /// Returns Cancelled on a failed license check or any user cancel, Failed when no usable
        /// family exists or nothing is created, and Succeeded when at least one lintel is placed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // Фон ёзувини қайта ёзишини тақиқлаймиз: бу ерда биз ўзимиз ёзамиз.
            bool priorOpeningSuppress = OpeningSyncUpdater.Suppress;
            OpeningSyncUpdater.Suppress = true;
            try
            {
                // Keeps only framing types with writable double width and height, one per family
                // (the first such type found), ordered so rectangular or lintel-named families
                // come first.
                List<FamilySymbol> baseTypes = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .Cast<FamilySymbol>()
                    .Where(sym => SizeParams(sym, out _, out _))
                    .GroupBy(sym => sym.FamilyName)
                    .Select(g => g.First())
                    .OrderBy(sym => BaseRank(sym))
                    .ThenBy(sym => sym.FamilyName)
                    .ToList();
                if (baseTypes.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Лойиҳада эни ва баландлиги ўзгартириладиган «Несущий каркас» оиласи йўқ (масалан ADSK_Балка_Бетон_Прямоугольная). Уни юкланг.",
                        "В проекте нет семейства «Каркас несущий» с изменяемыми шириной и высотой (например ADSK_Балка_Бетон_Прямоугольная). Загрузите его."));
                    return Result.Failed;
                }

                // Orphan handling runs before any selection work; if it returns false the command
                // stops with no changes.
                if (!OpeningSync.HandleOrphans(uidoc, Title, "lintel"))
                    return Result.Cancelled;
                OpeningSync.MapSelectionToOpenings(uidoc, "lintel");
                List<FamilyInstance> openings = GetOpenings(uidoc);
                if (openings.Count == 0) return Result.Cancelled;

                // Jobs are keyed by opening id; openings with no stored job are then checked
                // geometrically, so lintels lacking a record still count as earlier ones.
                Dictionary<ElementId, RebarJob> jobs = RebarReedit.FindJobs(openings, JobTool);
                foreach (FamilyInstance fi in openings.Where(o => !jobs.ContainsKey(o.Id)))
                {
                    List<string> ids = LegacyLintels(doc, fi);
                    if (ids.Count > 0) jobs[fi.Id] = new RebarJob { Tool = JobTool, RebarUniqueIds = ids };
                }
                // With no earlier lintels the user is not asked and Replace is assumed; prior
                // below then becomes None.
                OpeningSync.Choice sync = jobs.Count == 0 ? OpeningSync.Choice.Replace
                    : OpeningSync.Ask(Title, jobs.Count, openings.Count, OpeningSync.CountNeedsUpdate(doc, openings, "lintel"));
                if (sync == OpeningSync.Choice.Cancel) return Result.Cancelled;
                bool updateMode = sync == OpeningSync.Choice.Update;
                // Both Replace and Update map to Replace, so update mode also deletes earlier
                // lintels and restores their saved settings; only an explicit Add keeps them.
                ReeditChoice prior = jobs.Count == 0 ? ReeditChoice.None
                    : sync == OpeningSync.Choice.Add ? ReeditChoice.Add : ReeditChoice.Replace;

                PeremychkaSettings settings = PeremychkaSettings.Load();
                // Restoring before the form means the dialog opens with the settings stored on the
                // earlier job.
                if (prior == ReeditChoice.Replace)
                    RebarReedit.RestoreSettings(settings, openings, jobs, doc);

                FamilySymbol baseSymbol;
                // Update mode skips the form: it reuses the remembered family (or the best-ranked
                // one), turns off documentation, and does not save settings.
                if (updateMode)
                {
                    baseSymbol = baseTypes.FirstOrDefault(b => b.FamilyName == settings.BaseFamily) ?? baseTypes[0];
                    settings.CreateDocs = false;
                }
                else
                {
                    // The form receives every candidate family and bar type; anything but OK
                    // cancels before any model change. SelectedBase is taken as set once OK is
                    // returned.
                    using var form = new PeremychkaForm(baseTypes, BarTypes(doc), settings, openings.Count);
                    if (RevitOwner.Show(form) != WinForms.DialogResult.OK) return Result.Cancelled;
                    baseSymbol = form.SelectedBase!;
                    settings.BaseFamily = baseSymbol.FamilyName;
                    settings.Save();
                }

                List<ElementId> created = new List<ElementId>();
                int replaced = 0;
                List<string> notes = new List<string>();
                List<string> newTypes = new List<string>();
                // Keyed by the generated type name, so openings with the same brick width and
                // height reuse one symbol within this run.
                Dictionary<string, FamilySymbol> typeCache = new Dictionary<string, FamilySymbol>();
                using (Transaction t = new Transaction(doc, "PelraRel: Перемычкалар"))
                {
                    // Warnings are deleted by the preprocessor so they do not stop the
                    // transaction; errors are left to Revit.
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new QuietWarnings());
                    t.SetFailureHandlingOptions(fho);
                    t.Start();

                    foreach (FamilyInstance fi in openings)
                    {
                        // Label used to prefix each note so the summary shows which opening it
                        // refers to.
                        string hint = fi.Category?.Name + " ID " + fi.Id.Value;
                        // Each opening has its own catch: a failure becomes a note and the loop
                        // moves on, while changes already made for other openings stay in the
                        // transaction.
                        try
                        {
                            if (!(fi.Host is Wall wall)) { notes.Add(hint + ": " + Lang.Pick("девор топилмади", "стена не найдена")); continue; }
                            if (!IsBrickWall(doc, wall, out string? matName))
                            { notes.Add(hint + ": " + Lang.Pick("девор ғишт эмас", "стена не кирпичная") + (string.IsNullOrEmpty(matName) ? "" : " (" + matName + ")")); continue; }

                            // The return value is not needed here: without a brick layer,
                            // BrickSpan gives the widest layer. Example: layers of 20, 380 and 20
                            // mm plaster/brick/plaster give bStart = 20 mm and bEnd = 400 mm, so
                            // the lintel is 380 mm wide.
                            BrickSpan(doc, wall, out double bStart, out double bEnd);
                            double brickWidth = bEnd - bStart;
                            // Height comes from settings in mm; for example 220 / 304.8 ≈ 0.722
                            // ft, and the type is named from the rounded mm values.
                            FamilySymbol sym = GetOrCreateType(doc, baseSymbol, brickWidth, settings.HeightMm / 304.8, typeCache, newTypes);

                            jobs.TryGetValue(fi.Id, out RebarJob? oldRjob);
                            // Old lintels are deleted only in Replace (and Update) and only for
                            // openings that had a job. They are deleted before Place runs, so its
                            // framing-above check does not find them.
                            if (prior == ReeditChoice.Replace && oldRjob != null)
                            {
                                List<ElementId> oldIds = oldRjob.ExistingRebars(doc).Select(e => e.Id).ToList();
                                if (oldIds.Count > 0) { doc.Delete(oldIds); replaced += oldIds.Count; }
                            }

                            FamilyInstance? nf = Place(doc, fi, sym, settings, out string? why);
                            // A null result carries a reason from Place, which is reported and the
                            // opening skipped.
                            if (nf is null) { notes.Add(hint + ": " + why); continue; }
                            created.Add(nf.Id);

                            // In Add mode, the ids of earlier lintels that still exist are kept
                            // beside the new one; in other modes only the new lintel is recorded.
                            // Distinct drops repeats.
                            IEnumerable<string> keepIds = prior == ReeditChoice.Add && oldRjob != null
                                ? oldRjob.ExistingRebars(doc).Select(e => e.UniqueId) : Enumerable.Empty<string>();
                            RebarJobStore.Save(fi, new RebarJob
                            {
                                Tool = JobTool,
                                Settings = SettingsCodec.Write(settings, doc),
                                RebarUniqueIds = keepIds.Concat(new[] { nf.UniqueId }).Distinct().ToList(),
                                CreatedUtc = DateTime.UtcNow
                            });
                            // The link stores the group key that Reinforce later uses to find an
                            // earlier lintel with the same size, length and bar setup.
                            OpeningLinkStore.Save(nf, OpeningSync.NewLink(doc, fi, "lintel", 0, GroupKey(nf, settings)));
                            // Cutting comes last so a join failure, which CutWall swallows, cannot
                            // cancel the placement or records above.
                            CutWall(doc, nf, wall);
                        }
                        catch (Exception ex) { notes.Add(hint + ": " + ex.Message); }
                    }
                    t.Commit();
                }

                // Reinforcement runs after the commit because it opens one transaction per lintel.
                int reinforced = 0;
                Dictionary<ElementId, List<ElementId>> rebarsByLintel = new Dictionary<ElementId, List<ElementId>>();
                if (settings.Reinforce && created.Count > 0)
                    reinforced = Reinforce(doc, created, settings, notes, rebarsByLintel);

                int sheets = 0;
                List<string> sheetNotes = new List<string>();
                // Sheets need rebars, so they are built only for lintels that reinforcement filled
                // into rebarsByLintel; update mode has already turned CreateDocs off.
                if (settings.CreateDocs && settings.Reinforce && rebarsByLintel.Count > 0)
                    sheets = CreateDocumentation(doc, created, rebarsByLintel, sheetNotes);

                // A selection failure is ignored, since the lintels are already committed.
                if (settings.SelectAfter && created.Count > 0)
                    try { uidoc.Selection.SetElementIds(created); } catch { /* tanlash shart emas */ }

                LTaskDialog res = new LTaskDialog(Title)
                {
                    MainInstruction = Lang.Pick("Перемычкалар яратилди: ", "Создано перемычек: ") + created.Count + " / " + openings.Count,
                    MainContent = settings.Reinforce
                        ? Lang.Pick("Арматураланди: ", "Армировано: ") + reinforced + " / " + created.Count
                            + Lang.Pick(". Кейин ўзгартириш учун перемычкани танлаб «Балка арматуралаш» → «Таҳрирлаш».", ". Для изменения выберите перемычку → «Армирование балки» → «Редактировать».")
                            + (settings.CreateDocs ? "\n" + Lang.Pick("Листлар яратилди: ", "Создано листов: ") + sheets : "")
                        : ""
                };
                // Sheet notes come first, then per-opening notes. The two Insert(0) calls put the
                // replaced count at the very top and the new-type list second. Only 40 lines are
                // shown, followed by an ellipsis if more exist.
                List<string> ln = sheetNotes.Concat(notes).ToList();
                if (newTypes.Count > 0) ln.Insert(0, Lang.Pick("Янги турлар: ", "Новые типы: ") + string.Join(", ", newTypes));
                if (replaced > 0) ln.Insert(0, Lang.Pick("Эски перемычкалар алмаштирилди: ", "Заменено старых перемычек: ") + replaced);
                if (ln.Count > 0) res.ExpandedContent = string.Join("\n", ln.Take(40)) + (ln.Count > 40 ? "\n…" : "");
                res.Show();
                // Failed when no lintel was created, even if the user went through every dialog.
                return created.Count > 0 ? Result.Succeeded : Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; ErrorReporter.Show(Title, ex); return Result.Failed; }
            finally { OpeningSyncUpdater.Suppress = priorOpeningSuppress; }
        }

        /// <summary>
        /// Batch guruhiga kiruvchi oʻxshash elementlarni qayta topish kaliti.
        /// </summary>
        static string GroupKey(FamilyInstance lintel, PeremychkaSettings s)
        {
            // Length comes from the beam's location curve, including supports. Example: 5.25 ft ×
            // 304.8 = 1600 mm, which gives a key like "PelraRel_Перемычка 250x200|L1600|...".
            double grossMm = ((lintel.Location as LocationCurve)?.Curve?.Length ?? 0) * 304.8;
            // Without reinforcement the part is "-"; with stirrups off, the stirrup fields are
            // empty, so stirrup type and step do not split groups.
            string reinf = !s.Reinforce ? "-"
                : string.Join("|", s.TopBarType, s.TopCount, s.BottomBarType, s.BottomCount,
                    s.Stirrups ? s.StirrupBarType : "", s.Stirrups ? Math.Round(s.StirrupStepMm).ToString() : "");
            // Two lintels share a key only when the type name, the length rounded to whole mm, and
            // the bar setup all match.
            return (lintel.Symbol?.Name ?? "") + "|L" + Math.Round(grossMm) + "|" + reinf;
        }

        /// <summary>
        /// Gives an empty string for a null element or a missing mark, which callers treat as "no
        /// mark".
        /// </summary>
        private static string MarkOf(Element? e)
            => e?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";

        /// <summary>
        /// Builds one sheet per non-blank mark among the reinforced lintels and skips marks whose
        /// sheet already exists. It returns the number of sheets created with a valid id and writes
        /// each outcome into notes.
        /// </summary>
        private static int CreateDocumentation(Document doc, List<ElementId> lintels,
            Dictionary<ElementId, List<ElementId>> rebars, List<string> notes)
        {
            BalkaScheduleSources sources = new BalkaScheduleSources();
            // If the schedule sources cannot be resolved, no sheet is attempted and the single
            // failure note explains why.
            try { sources.Resolve(doc); }
            catch (Exception ex) { notes.Add(Lang.Pick("Лист яратилмади: ", "Лист не создан: ") + ex.Message); return 0; }

            BalkaDocumentationService docs = new BalkaDocumentationService(doc) { HorizontalSections = false };
            ColumnDocumentationService partition = new ColumnDocumentationService(doc);
            int sheetsCreated = 0;

            // Only lintels that received rebars and still resolve to a family instance are
            // grouped; lintels sharing a mark share one sheet.
            foreach (IGrouping<string, ElementId> bySlab in lintels.Where(id => rebars.ContainsKey(id)
                                                                                     && doc.GetElement(id) is FamilyInstance)
                                                                    .GroupBy(id => MarkOf(doc.GetElement(id))))
            {
                string mark = bySlab.Key;
                // Lintels without a mark are skipped without a note.
                if (string.IsNullOrWhiteSpace(mark)) continue;
                string sheetName = "Перемычка " + mark;
                ViewSheet? existing = OpeningSync.FindSheet(doc, sheetName);
                if (existing != null)
                {
                    notes.Add(mark + ": " + Lang.Pick("лист аввалдан бор — янгиси яратилмади",
                                                       "лист уже существует — новый не создан"));
                    continue;
                }
                // Rebar parameters are applied to the rebars of every lintel under the mark,
                // deduplicated, while the drawing below is built from one sample lintel.
                List<ElementId> rebarIds = bySlab.SelectMany(id => rebars[id]).Distinct().ToList();

                using Transaction t = new Transaction(doc, "PelraRel: Перемычка листи ва спецификацияси");
                try
                {
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new QuietWarnings());
                    t.SetFailureHandlingOptions(fho);
                    t.Start();
                    partition.ApplyRebarParameters(rebarIds, mark);
                    // The first lintel in the group supplies the geometry and its own rebars for
                    // the sheet, since all members carry the same mark.
                    FamilyInstance sample = (FamilyInstance)doc.GetElement(bySlab.First());
                    BalkaDocumentationResult result = docs.Create(BalkaGeometryService.Build(sample),
                        mark, rebars[sample.Id], sources);
                    // The rename runs inside the same transaction, so the commit includes the
                    // final sheet name.
                    OpeningSync.RenameSheet(doc, result.SheetId, sheetName);
                    t.Commit();

                    // A result with an invalid sheet id is not counted, but its note is still
                    // written.
                    if (result.SheetId != ElementId.InvalidElementId) sheetsCreated++;
                    string created = (doc.GetElement(result.SheetId) as ViewSheet)?.SheetNumber ?? "";
                    notes.Add(mark + " (" + bySlab.Count() + Lang.Pick(" та", " шт.") + "): "
                              + created + Lang.Pick(" — лист, бўйлама ва кўндаланг кесим, жадваллар", " — лист, продольный и поперечный разрезы, спецификации")
                              + (result.Warnings.Count > 0 ? "; " + string.Join("; ", result.Warnings.Distinct().Take(3)) : ""));
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that is still open, so an exception thrown
                    // after Commit does not attempt a second rollback.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    notes.Add(mark + ": " + Lang.Pick("Лист яратилмади: ", "Лист не создан: ") + ex.Message);
                }
            }
            return sheetsCreated;
        }

        /// <summary>
        /// True only for door or window family instances hosted by a wall; a null element, one
        /// without a category, or any other category gives false.
        /// </summary>
        internal static bool IsOpening(Element? e)
        {
            if (e?.Category is null) return false;
            long cat = e.Category.Id.Value;
            if (cat == (long)BuiltInCategory.OST_Doors || cat == (long)BuiltInCategory.OST_Windows)
                return e is FamilyInstance fi && fi.Host is Wall;
            return false;
        }

        /// <summary>Танланган деворлар (бутун девор) ва эшик/дераза — камида биттаси.</summary>
        internal static List<FamilyInstance> GetOpenings(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // Pre-selected elements are used as they are; only an empty selection triggers the
            // prompt. Cancelling the pick throws OperationCanceledException, which Execute turns
            // into Cancelled.
            List<Element> sel = uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(e => e != null).ToList();
            if (sel.Count == 0)
            {
                IList<Reference> picked = uidoc.Selection.PickObjects(ObjectType.Element, new Filter(),
                    Lang.Pick("Деворлар ёки эшик/деразаларни танланг ва «Готово» ни босинг", "Выберите стены или двери/окна и нажмите «Готово»"));
                sel = picked.Select(r => doc.GetElement(r)).Where(e => e != null).ToList();
            }

            // Each selected wall pulls in all doors and windows it hosts, found by scanning every
            // family instance in the document.
            HashSet<ElementId> wallIds = new HashSet<ElementId>(sel.OfType<Wall>().Select(w => w.Id));
            List<FamilyInstance> openings = sel.Where(IsOpening).Cast<FamilyInstance>().ToList();
            if (wallIds.Count > 0)
                openings.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .Where(e => IsOpening(e) && wallIds.Contains(((FamilyInstance)e).Host.Id))
                    .Cast<FamilyInstance>());

            // An opening picked both directly and through its wall appears twice, so duplicates
            // are removed by id, keeping the first occurrence.
            return openings.GroupBy(f => f.Id).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Builds the beam line along the wall axis at the opening head, extended by the support
        /// length on both sides. It returns null with a reason when the host, straightness,
        /// position, width or head height is missing, or when framing already sits above.
        /// </summary>
        private static FamilyInstance? Place(Document doc, FamilyInstance fi, FamilySymbol symbol,
                                             PeremychkaSettings s, out string? why)
        {
            why = null;
            if (!(fi.Host is Wall wall)) { why = Lang.Pick("девор топилмади", "стена не найдена"); return null; }

            // Only straight walls pass; an arc wall's curve is not a Line, so it is rejected.
            Line? location = wall.Location is LocationCurve lc ? lc.Curve as Line : null;
            if (location is null) { why = Lang.Pick("девор тўғри чизиқ эмас", "стена не прямая"); return null; }

            XYZ hostDir = new XYZ(location.Direction.X, location.Direction.Y, 0).Normalize();
            XYZ? center = (fi.Location as LocationPoint)?.Point;
            BoundingBoxXYZ? bb = fi.get_BoundingBox(null);
            if (center is null && bb is null) { why = Lang.Pick("жойлашуви аниқланмади", "положение не определено"); return null; }
            // Without a location point, the bounding-box center stands in for the opening
            // position.
            if (center is null) center = (bb!.Min + bb.Max) / 2.0;

            // Девор ўқига проекция
            XYZ p0 = location.GetEndPoint(0);
            // Plan projection onto the wall axis: p = p0 + dir·((c − p0)·dir). Example: p0 (0,0),
            // dir (1,0), center (3.2, 0.7) gives p (3.2, 0).
            XYZ rel = new XYZ(center.X - p0.X, center.Y - p0.Y, 0);
            XYZ p = new XYZ(p0.X, p0.Y, 0) + hostDir * rel.DotProduct(hostDir);

            // For a composite wall, the location line need not lie in the brick layer.
            // Anchor the beam between bricks so gas blocks/plaster cannot make it eccentric.
            if (BrickSpan(doc, wall, out double brickStart, out double brickEnd))
            {
                // Both values are measured from the exterior face, and Wall.Orientation points to
                // the exterior, so a positive delta moves the line inward. Example: location line
                // at 0.70 ft, brick span 0.066–1.312 ft with center 0.689 ft, delta −0.011 ft, a
                // small shift toward the exterior.
                double delta = (brickStart + brickEnd) / 2.0 - LocationLineFromExterior(wall);
                XYZ dirToCore = -new XYZ(wall.Orientation.X, wall.Orientation.Y, 0).Normalize();
                p += dirToCore * delta;
            }

            double ow = OpeningWidth(fi, bb, hostDir);
            if (ow <= 0) { why = Lang.Pick("проём кенглиги аниқланмади", "ширина проёма не определена"); return null; }

            double headZ = HeadElevation(doc, fi, bb);
            if (double.IsNaN(headZ)) { why = Lang.Pick("проём баландлиги аниқланмади", "высота проёма не определена"); return null; }

            // Example: a 1500 mm opening (4.921 ft) with a 250 mm support gives half = 2.461 +
            // 0.820 = 3.281 ft, a 2000 mm beam overall.
            double half = ow / 2.0 + s.SupportFor(ow) / 304.8;
            XYZ lp0 = new XYZ(p.X, p.Y, headZ) - hostDir * half;
            XYZ lp1 = new XYZ(p.X, p.Y, headZ) + hostDir * half;

            if (s.SkipExisting)
            {
                // Uses the brick span width, falling back to the full wall width if that span is
                // not positive.
                double wallWidth = brickEnd - brickStart > 0 ? brickEnd - brickStart : wall.Width;
                if (HasFramingAbove(doc, lp0, lp1, wallWidth, headZ))
                {
                    why = Lang.Pick("устида балка/перемычка бор", "над проёмом уже есть балка/перемычка");
                    return null;
                }
            }

            Level? level = doc.GetElement(wall.LevelId) as Level;
            // The beam is created on the wall's level; if that id does not resolve to a Level,
            // null is passed.
            FamilyInstance nf = doc.Create.NewFamilyInstance(Line.CreateBound(lp0, lp1), symbol, level, StructuralType.Beam);

            Parameter? zJust = nf.get_Parameter(BuiltInParameter.Z_JUSTIFICATION);
            // Bottom justification puts the beam underside on the head line passed in the curve,
            // and centre justification keeps it on the shifted axis.
            if (zJust != null && !zJust.IsReadOnly) zJust.Set(3);      // Bottom
            Parameter? yJust = nf.get_Parameter(BuiltInParameter.Y_JUSTIFICATION);
            if (yJust != null && !yJust.IsReadOnly) yJust.Set(1);      // Center
            try
            {
                // Joins are disallowed at both ends so the lintel's ends are not joined
                // automatically to other framing; if this fails, it is ignored.
                StructuralFramingUtils.DisallowJoinAtEnd(nf, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(nf, 1);
            }
            catch { }
            Parameter? mark = nf.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // The comment is written only when empty, so an existing user comment is kept.
            if (mark != null && !mark.IsReadOnly && string.IsNullOrEmpty(mark.AsString())) mark.Set("PelraRel: перемычка");

            return nf;
        }

        /// <summary>Проём кенглиги (фут): нусха ёки тур параметридан, бўлмаса габаритнинг девор бўйлаб ўлчами.
        /// 0 — аниқланмади.</summary>
        internal static double OpeningWidth(FamilyInstance fi, BoundingBoxXYZ? bb, XYZ dir)
        {
            // For each parameter the instance value is tried first, then the type value; the first
            // positive one is returned.
            foreach (var bip in new[] { BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.DOOR_WIDTH })
            {
                double v = fi.get_Parameter(bip)?.AsDouble() ?? 0;
                if (v <= 0) v = fi.Symbol?.get_Parameter(bip)?.AsDouble() ?? 0;
                if (v > 0) return v;
            }
            // The fallback projects four plan corners of the box onto dir and takes max − min.
            // Example: dir (1,0,0) with a box from x = 2 to x = 5 gives 3 ft. A zero direction or
            // a missing box returns 0.
            if (bb is null || dir.GetLength() < 1e-9) return 0;
            double a = bb.Min.DotProduct(dir), b = new XYZ(bb.Max.X, bb.Min.Y, 0).DotProduct(dir),
                   c = new XYZ(bb.Min.X, bb.Max.Y, 0).DotProduct(dir), d = new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z).DotProduct(dir);
            return Math.Max(Math.Max(a, b), Math.Max(c, d)) - Math.Min(Math.Min(a, b), Math.Min(c, d));
        }

        /// <summary>Проём тепаси белгиси: сатҳ + тепа баландлиги, бўлмаса габарит тепаси.
        /// NaN — аниқланмади.</summary>
        internal static double HeadElevation(Document doc, FamilyInstance fi, BoundingBoxXYZ? bb)
        {
            // Example: level at 9.843 ft (3.0 m) plus head height 6.890 ft (2.1 m) gives 16.732
            // ft. A zero or missing head height falls back to the box top, and with no box the
            // result is NaN.
            Parameter? rel = fi.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
            if (doc.GetElement(fi.LevelId) is Level lvl && rel != null && rel.AsDouble() > 0)
                return lvl.Elevation + rel.AsDouble();
            return bb is not null ? bb.Max.Z : double.NaN;
        }

        /// <summary>
        /// Checks a box around the planned beam, padded by half the wall width plus 0.05 ft in plan
        /// and running from 0.05 ft below the head to 1 ft above it. Any framing instance found
        /// counts, including lintels placed earlier in this same run.
        /// </summary>
        private static bool HasFramingAbove(Document doc, XYZ p0, XYZ p1, double wallWidth, double head)
        {
            double padPlane = wallWidth / 2.0 + 0.05;
            double bottomZ = head - 0.05;
            Outline o = new Outline(
                new XYZ(Math.Min(p0.X, p1.X) - padPlane, Math.Min(p0.Y, p1.Y) - padPlane, bottomZ),
                new XYZ(Math.Max(p0.X, p1.X) + padPlane, Math.Max(p0.Y, p1.Y) + padPlane, head + 1.0));
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(o)).Any();
        }

        /// <summary>True for a dense brick material, false for aerated/other composite walls.</summary>
        private static bool IsBrick(Material? m)
        {
            // A null material gives a blank string that matches nothing, so the result is false.
            // Aerated words are checked first, so a name holding both kinds of word is not brick.
            string n = ((m?.Name) + " " + (m?.MaterialClass)).ToLowerInvariant();
            return !AeratedWords.Any(n.Contains) && BrickWords.Any(n.Contains);
        }

        /// <summary>
        /// Span of the brick layers, measured from the exterior face of the wall.
        /// If the wall has no brick layer, the span of its widest layer is returned.
        /// </summary>
        internal static bool BrickSpan(Document doc, Wall wall, out double start, out double end)
        {
            // Defaults cover walls without a compound structure: the full width from 0 and a false
            // result.
            start = 0;
            end = wall.Width;
            CompoundStructure? cs = wall.WallType?.GetCompoundStructure();
            if (cs is null) return false;

            // Layers are walked from the exterior face, and offset holds each layer's outer edge.
            // Brick layers widen one span from the first brick start to the last brick end, so
            // non-brick layers between them are included.
            var layers = cs.GetLayers();
            double offset = 0;
            double bestStart = double.MaxValue;
            double bestEnd = double.MinValue;
            double firstStart = 0, firstEnd = 0, firstWidth = -1;
            foreach (CompoundStructureLayer layer in layers)
            {
                // A strict comparison keeps the first of equally wide layers as the fallback span.
                if (layer.Width > firstWidth)
                {
                    firstWidth = layer.Width;
                    firstStart = offset;
                    firstEnd = offset + layer.Width;
                }
                // Zero-width layers are skipped so they cannot stretch the brick span.
                if (layer.Width > 0 && IsBrick(doc.GetElement(layer.MaterialId) as Material))
                {
                    bestStart = Math.Min(bestStart, offset);
                    bestEnd = Math.Max(bestEnd, offset + layer.Width);
                }
                offset += layer.Width;
            }

            if (bestStart < bestEnd) { start = bestStart; end = bestEnd; return true; }
            start = firstStart; end = firstEnd;
            return false;
        }

        /// <summary>Distance from the exterior face of the wall to its location line.
        /// The returned value is in Revit internal feet.</summary>
        internal static double LocationLineFromExterior(Wall wall)
        {
            // WALL_KEY_REF_PARAM follows WallLocationLine: 0 wall centerline, 1 core centerline, 2
            // exterior finish face, 3 interior finish face, 4 core exterior face, 5 core interior
            // face. Each is converted into a distance from the exterior face.
            double width = wall.Width;
            int mode = 0;
            // If the parameter cannot be read, the exception is swallowed and mode 0 (wall
            // centerline) is used.
            try { mode = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).AsInteger(); }
            catch { }

            CompoundStructure? cs = wall.WallType?.GetCompoundStructure();
            double coreStart = 0d;
            double coreEnd = width;
            if (cs is not null)
            {
                var layers = cs.GetLayers();
                // Core edges come from the cumulative layer offsets; if no index matches, the
                // defaults 0 and the full width stay.
                int firstCore = cs.GetFirstCoreLayerIndex();
                int lastCore = cs.GetLastCoreLayerIndex();
                double offset = 0d;
                for (int i = 0; i < layers.Count; i++)
                {
                    if (i == firstCore) coreStart = offset;
                    offset += layers[i].Width;
                    if (i == lastCore) coreEnd = offset;
                }
            }

            return mode switch
            {
                1 => (coreStart + coreEnd) / 2.0,
                2 => 0.0,
                3 => width,
                4 => coreStart,  // Core face: Exterior
                5 => coreEnd,    // Core face: Interior
                _ => width / 2.0
            };
        }

        /// <summary>
        /// Unlike BrickSpan, the test uses only the widest layer's material together with the wall
        /// type name. It returns false for walls without a compound structure. materialName is
        /// reported in the skip note.
        /// </summary>
        internal static bool IsBrickWall(Document doc, Wall wall, out string? materialName)
        {
            materialName = null;
            CompoundStructure? cs = wall.WallType?.GetCompoundStructure();
            if (cs is null) return false;
            // OrderByDescending is stable, so among equally wide layers the first listed is taken.
            CompoundStructureLayer? main = cs.GetLayers().OrderByDescending(l => l.Width).FirstOrDefault();
            Material? m = main == null ? null : doc.GetElement(main.MaterialId) as Material;
            string title = ((m?.Name) + " " + m?.MaterialClass + " " + wall.WallType.Name).ToLowerInvariant();
            materialName = m?.Name ?? wall.WallType.Name;
            if (AeratedWords.Any(title.Contains)) return false;     // газоблок/пеноблок — «кирпич» эмас
            return BrickWords.Any(title.Contains);
        }

        /// <summary>
        /// Both parameters must be present; this filters candidate families in Execute and finds
        /// the size parameters on a newly duplicated type.
        /// </summary>
        internal static bool SizeParams(FamilySymbol? sym, out Parameter? width, out Parameter? height)
        {
            width = Find(sym, WidthNames);
            height = Find(sym, HeightNames);
            return width != null && height != null;
        }

        /// <summary>
        /// A parameter counts only when it exists, is writable and stores a double, because the
        /// sizes are later set in feet.
        /// </summary>
        private static Parameter? Find(Element? e, string[] names)
        {
            foreach (var n in names)
            {
                Parameter? p = e.LookupParameter(n);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) return p;
            }
            return null;
        }

        private static int BaseRank(FamilySymbol s)
        {
            string fam = (s.FamilyName ?? "").ToLowerInvariant();
            int r = 0;
            if (!fam.Contains("прямоуг") && !fam.Contains("rectang") && !fam.Contains("перемыч")) r += 2;
            if (fam.Contains("сборн") || fam.Contains("плита") || fam.Contains("тавр") || fam.Contains("двутавр") || fam.Contains("образн")) r += 4;   // тўртбурчак кесим эмас — асос бўла олмайди
            return r;
        }

        /// <summary>
        /// Joins the lintel to the wall if needed, then switches the join order so the lintel is
        /// the cutting element. Any exception is swallowed so a failed join does not stop the
        /// opening.
        /// </summary>
        private static void CutWall(Document doc, Element lintel, Wall wall)
        {
            try
            {
                if (!JoinGeometryUtils.AreElementsJoined(doc, lintel, wall))
                    JoinGeometryUtils.JoinGeometry(doc, lintel, wall);
                if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, lintel, wall))
                    JoinGeometryUtils.SwitchJoinOrder(doc, lintel, wall);
            }
            catch { }
        }

        /// <summary>
        /// Bar types with no positive diameter are dropped. The list is ordered by diameter, then
        /// class rank, then name, and the same list feeds the form and the by-name lookup in
        /// Reinforce.
        /// </summary>
        internal static List<RebarBarType> BarTypes(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                .Where(b => b.BarNominalDiameter > 0)
                .OrderBy(b => b.BarNominalDiameter)
                .ThenBy(b => BarComboFilter.ClassRank(b.Name))
                .ThenBy(b => b.Name).ToList();

        /// <summary>Eshik/deraza tepasidagi perimichkalarni arma bilan ta'minlash (balka bilan bir xil arma motori).</summary>
        private static int Reinforce(Document doc, List<ElementId> lintels, PeremychkaSettings ps, List<string> notes,
                                     Dictionary<ElementId, List<ElementId>> rebarsByLintel)
        {
            // Bar types are matched by the names saved in settings. A missing top or bottom type
            // stops all reinforcement, while a missing stirrup type only turns stirrups off.
            List<RebarBarType> bars = BarTypes(doc);
            RebarBarType? TypeByName(string n) => bars.FirstOrDefault(b => b.Name == n);
            RebarBarType? top = TypeByName(ps.TopBarType), bot = TypeByName(ps.BottomBarType), stir = TypeByName(ps.StirrupBarType);
            if (top is null || bot is null)
            {
                notes.Add(Lang.Pick("Арматура тури танланмаган — арматураланмади.", "Не выбран тип арматуры — не армировано."));
                return 0;
            }

            BalkaDocumentationService partition = new BalkaDocumentationService(doc);
            ColumnDocumentationService columnNumbers = new ColumnDocumentationService(doc);
            int done = 0;
            HashSet<ElementId> frameIds = new HashSet<ElementId>(lintels);
            Dictionary<string, FamilyInstance> groups = new Dictionary<string, FamilyInstance>(StringComparer.Ordinal);
            // Indexes earlier marked lintels that carry an opening link, excluding this batch, by
            // group key (first found wins). New lintels with the same key can then reuse that
            // mark.
            foreach (FamilyInstance member in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .WherePasses(new Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter(OpeningLinkStore.SchemaGuid))
                .OfType<FamilyInstance>())
            {
                if (frameIds.Contains(member.Id) || MarkOf(member).Length == 0) continue;
                OpeningLink? l = OpeningLinkStore.Load(member);
                if (l != null && !string.IsNullOrEmpty(l.GroupKey) && !groups.ContainsKey(l.GroupKey))
                    groups[l.GroupKey] = member;
            }

            foreach (ElementId id in lintels)
            {
                FamilyInstance? fi = doc.GetElement(id) as FamilyInstance;
                if (fi is null) continue;
                // The key was saved with the opening link in Execute; an empty key means no
                // sibling lookup.
                string linkKey = OpeningLinkStore.Load(fi)?.GroupKey ?? "";

                using Transaction t = new Transaction(doc, "PelraRel: Перемычка арматураси");
                try
                {
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new QuietWarnings());
                    t.SetFailureHandlingOptions(fho);
                    t.Start();

                    // Beam settings load from the document and are then overridden for a lintel.
                    // At least 2 top and 2 bottom bars are used, the other bar kinds are off, and
                    // one stirrup step covers both zones (150 mm gives 0.492 ft). Documentation is
                    // off because CreateDocumentation handles sheets.
                    BalkaSettings s = BalkaSettings.Load(doc);
                    s.TopBarType = top;
                    s.TopCount = Math.Max(2, ps.TopCount);
                    s.BottomBarType = bot;
                    s.BottomCount = Math.Max(2, ps.BottomCount);
                    s.SupportBars = false; s.SideBars = false; s.Shpilkas = false; s.SpanBars = false;
                    s.CreateStirrups = ps.Stirrups && stir != null;
                    s.StirrupBarType = stir;
                    s.StirrupAuto = false;
                    s.StirrupSupportStep = ps.StirrupStepMm / 304.8;
                    s.StirrupMiddleStep = ps.StirrupStepMm / 304.8;
                    s.CreateDocumentation = false;

                    try
                    {
                        // If the cover lookup throws, all three covers fall back to 25 mm (about
                        // 0.082 ft).
                        ColumnCoverResult cv = new ColumnCoverService(fi).GetCovers();
                        s.TopCover = cv.TopCover; s.BottomCover = cv.BottomCover; s.SideCover = cv.SideCover;
                    }
                    catch { s.TopCover = s.BottomCover = s.SideCover = 25.0 / 304.8; }
                    int cc = RebarNormsRevit.DetectConcreteClass(fi);
                    // A detected class of 0 or less is replaced by 25.
                    s.ResolvedConcreteClass = cc > 0 ? cc : 25;

                    // The snapshot is taken before any rebar is created and is handed to Record
                    // along with the settings used.
                    HashSet<ElementId> prior = RebarJobStore.SnapshotRebars(doc);
                    BalkaResult r = new BalkaRebarService(doc, s).Create(BalkaGeometryService.Build(fi));
                    // With no rebar produced, the whole lintel transaction is rolled back, and
                    // only the first warning goes into the note.
                    if (r.RebarElements == 0)
                    {
                        t.RollBack();
                        notes.Add("ID " + id.Value + ": " + Lang.Pick("арматура яратилмади", "арматура не создана") + (r.Warnings.Count > 0 ? " — " + r.Warnings[0] : ""));
                        continue;
                    }

                    // An earlier sibling is used only while it is still a valid element. The mark
                    // is then worked out for the sibling and this lintel together, so matching
                    // lintels can share one mark.
                    FamilyInstance? siblingSource = !string.IsNullOrEmpty(linkKey) && groups.TryGetValue(linkKey, out FamilyInstance? foundSibling) && foundSibling.IsValidObject
                        ? foundSibling : null;
                    List<FamilyInstance> scheduleFrames = siblingSource == null
                        ? new List<FamilyInstance> { fi }
                        : new List<FamilyInstance> { siblingSource, fi };
                    string sheetMark = partition.EnsureMark(scheduleFrames);
                    partition.ApplyPartition(r.RebarIds, sheetMark);
                    columnNumbers.ApplyRebarParameters(r.RebarIds, sheetMark);
                    RebarReedit.Record(doc, new Element[] { fi }, "Balka", s, prior, Array.Empty<RebarJob>(), ReeditChoice.None, sheetMark);
                    t.Commit();
                    // Registered only after a successful commit, so later lintels in the batch
                    // with the same key use this one's mark.
                    if (!string.IsNullOrEmpty(linkKey) && !groups.ContainsKey(linkKey)) groups[linkKey] = fi;
                    // This map is what CreateDocumentation later groups by mark.
                    rebarsByLintel[id] = r.RebarIds.ToList();
                    done++;
                }
                catch (Exception ex)
                {
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    notes.Add("ID " + id.Value + ": " + ex.Message);
                }
            }
            return done;
        }

        // ---------- size type ----------

        /// <summary>"PelraRel_Перемычка {eni}x{balandligi}" nomli tur — topish yoki yaratish.</summary>
        private static FamilySymbol GetOrCreateType(Document doc, FamilySymbol baseSymbol, double widthFt, double heightFt,
                                                    Dictionary<string, FamilySymbol> cache, List<string> newTypes)
        {
            // Example: 1.2467 ft × 304.8 rounds to 380 and 0.722 ft rounds to 220, giving a type
            // named with "380x220". Lookup order is the run cache, then an existing type of the
            // same family and name, and only then a duplicate.
            long wMm = (long)Math.Round(widthFt * 304.8), hMm = (long)Math.Round(heightFt * 304.8);
            string typeName = "PelraRel_Перемычка " + wMm + "x" + hMm;
            if (cache.TryGetValue(typeName, out FamilySymbol? cached)) return cached;

            // Аввалдан мавжуд бўлса — ўшани оламиз
            FamilySymbol? sym = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(x => x.Family.Id == baseSymbol.Family.Id && x.Name == typeName);
            if (sym is null)
            {
                // A new type gets the rounded mm sizes converted back to feet, so its size matches
                // its name. The exception for missing parameters is caught per opening in Execute.
                sym = (FamilySymbol)baseSymbol.Duplicate(typeName);
                if (!SizeParams(sym, out Parameter? pW, out Parameter? pH))
                    throw new InvalidOperationException(Lang.Pick("асос оилада эн/баландлик параметрлари топилмади", "в базовом семействе нет параметров ширины/высоты"));
                pW!.Set(wMm / 304.8);
                pH!.Set(hMm / 304.8);
                newTypes.Add(typeName);
            }
            // Activation and regeneration happen before the symbol is cached and used for
            // placement, for new and reused types alike.
            if (!sym.IsActive) sym.Activate();
            doc.Regenerate();
            cache[typeName] = sym;
            return sym;
        }

        /// <summary>
        /// Lets the pick accept walls and wall-hosted doors or windows; reference picks such as
        /// faces or edges are refused.
        /// </summary>
        private sealed class Filter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall || IsOpening(e);
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>Barcha ogohlantirishlarni o'chirib tashlaydi (xato emas).</summary>
        internal sealed class QuietWarnings : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes every warning-severity message and leaves errors alone, then lets the
            /// transaction continue.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor f in a.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
