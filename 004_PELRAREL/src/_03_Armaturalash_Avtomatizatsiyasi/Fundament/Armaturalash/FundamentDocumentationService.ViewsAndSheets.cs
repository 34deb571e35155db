/*
 * Produces reinforcement drawings in Revit for a foundation or slab element. It reads or assigns
 * the element's mark, writes that mark onto the rebars, creates plan and section views, prepares
 * schedules filtered by the mark, and lays everything out on one sheet, or on two sheets when a
 * slab has separate bottom and top layer plans. Create drives the whole run: it clears any earlier
 * sheet with the same name, builds the views, then AddSchedulesAndSheet places schedules and views
 * and applies the requested sheet number. The _bottomPlan and _topPlan fields carry the slab plans
 * from the view step to the sheet step. Template, schedule, tagging and sheet-format work is
 * delegated to ColumnDocumentationService, and most failures end up as text in the result's
 * Warnings instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PelraRel.Core;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    /// <summary>Фундамент ёки плита учун КЖ чизмаси: марка, план, кесим, спецификациялар ва лист.</summary>
    public class FundamentDocumentationService
    {
        /// <summary>
        /// Revit stores lengths in feet, so every millimetre value passes through Ft before use.
        /// For example, Ft(500) = 500 / 304.8 ≈ 1.64 ft.
        /// </summary>
        private const double MmPerFt = 304.8;
        private readonly Document _doc;

        /// <summary>
        /// Set only by CreateSlabViews and reset at the start of each Create. AddSchedulesAndSheet
        /// splits output onto two sheets only when both plans are non-null.
        /// </summary>
        private View _bottomPlan;
        private View _topPlan;

        /// <summary>Плита режими: пастки ва юқори қатлам арматураси бир чизмага чиқарилмайди — икки планга ёйилади.</summary>
        public bool SlabMode { get; set; }

        /// <summary>
        /// With SlabMode true, this flag switches the mark prefix, sheet prefix and mark search
        /// category back to the foundation variants ("Фм", "Фундамент ", structural foundations).
        /// It also inverts the flag passed to ApplyMeshKeys.
        /// </summary>
        public bool FoundationSlab { get; set; }

        /// <summary>Листга бериладиган рақам. Бўш бўлса —
        /// Revit автомат белгилайди. Лист рақами уникал бўлгани учун, агар бу рақам бошқа
        /// листда бўлса — огоҳлантириб, янги лист рақами ўрнига Revit автомат рақами қўйилади
        /// (иккита бир хил рақамли лист яратилиб қолмаслиги учун).</summary>
        public string SheetNumber { get; set; }

        /// <summary>
        /// Called only after a sheet has been built, so a conflict leaves the sheet with the number
        /// Revit gave it rather than failing the run.
        /// </summary>
        private void ApplySheetNumber(ViewSheet sheet, FundamentDocumentationResult result)
        {
            string desired = (SheetNumber ?? string.Empty).Trim();
            // A blank requested number, a missing or deleted sheet, or a number that is already
            // exactly right needs no change.
            if (desired.Length == 0 || sheet == null || !sheet.IsValidObject || sheet.SheetNumber == desired) return;

            // The search for another sheet holding the number is case-insensitive and skips this
            // sheet, so a re-used sheet does not conflict with itself.
            ViewSheet conflict = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(v => v.Id != sheet.Id
                                     && string.Equals(v.SheetNumber, desired, StringComparison.OrdinalIgnoreCase));

            if (conflict != null)
            {
                // The warning quotes sheet.SheetNumber, which at this point is still the automatic
                // number the sheet keeps.
                result.Warnings.Add($"«{desired}» рақамли лист аллақачон бор («{conflict.Name}») — янги лист рақами: "
                                    + $"{sheet.SheetNumber}. Эски листни ўчириб қайта ишга туширинг ёки бошқа рақам беринг.");
                return;
            }

            // Revit can still reject the value, for example on a clash the search did not catch.
            // The exception text is kept as a warning.
            try { sheet.SheetNumber = desired; }
            catch (Exception ex) { result.Warnings.Add($"Лист рақамини «{desired}» қилиб бўлмади: {ex.Message}"); }
        }

        /// <summary>
        /// The same prefix names new sheets and finds old ones in ClearOldSheet. Changing it here
        /// changes which earlier sheet a rerun replaces.
        /// </summary>
        private string SheetPrefix => SlabMode && !FoundationSlab ? "Плита " : "Фундамент ";

        public FundamentDocumentationService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Converts millimetres to Revit internal feet, e.g. Ft(20) ≈ 0.0656.
        /// </summary>
        private static double Ft(double mm) => mm / MmPerFt;

        /// <summary>Фундамент элементининг Марка параметрини ўқиб, бўш бўлса янги Фм-N беради ва ётқизади.</summary>
        public string EnsureMark(Element foundation)
        {
            // A non-blank existing mark is returned untouched, so repeated runs on the same
            // element keep its number.
            string mark = GetMark(foundation);
            if (!string.IsNullOrWhiteSpace(mark)) return mark;

            // The new mark is returned even when the parameter is missing, read-only or Set
            // throws, in which case it is not stored on the element.
            mark = NextFreeMark();
            var p = foundation.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (p != null && !p.IsReadOnly)
            {
                try { p.Set(mark); } catch { }
            }
            return mark;
        }

        /// <summary>Арматураларнинг бўлим (Раздел) параметрига маркани ёзади.</summary>
        public void ApplyPartition(IEnumerable<ElementId> rebarIds, string mark)
        {
            // Null ids, InvalidElementId and duplicates are removed first, so each rebar is
            // written once.
            if (rebarIds == null) return;

            var ids = rebarIds.Where(x => x != null && x != ElementId.InvalidElementId).Distinct().ToList();
            foreach (ElementId id in ids)
            {
                var rebar = _doc.GetElement(id);
                if (rebar == null) continue;

                // The mark goes into the rebar's partition parameter. Elements without a writable
                // one are passed over silently.
                var p = rebar.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM);
                if (p != null && !p.IsReadOnly)
                {
                    try { p.Set(mark); } catch { }
                }
            }

            // Қолган хоссалар учун ColumnDocumentationService'дан қайта фойдаланамиз.
            try { new ColumnDocumentationService(_doc).ApplyRebarParameters(ids, mark, !SlabMode); }
            catch { }
        }

        /// <summary>
        /// Collects the class names of rebar types that BarComboFilter.ClassRank ranks 9 or higher
        /// and reports them in one warning.
        /// </summary>
        private void WarnUnknownRebarClasses(IEnumerable<ElementId> rebarIds, FundamentDocumentationResult result)
        {
            if (rebarIds == null) return;
            // The case-insensitive set means types sharing a class (same first word) are listed
            // once.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ElementId id in rebarIds)
            {
                var rebar = _doc.GetElement(id);
                if (rebar == null) continue;
                Element rebarType = _doc.GetElement(rebar.GetTypeId());
                if (rebarType == null || string.IsNullOrWhiteSpace(rebarType.Name)) continue;
                int rank = BarComboFilter.ClassRank(rebarType.Name);
                // The class is taken as the text before the first space of the type name: a type
                // named "Х100 12" contributes "Х100".
                if (rank >= 9) found.Add(rebarType.Name.Split(' ')[0]);
            }
            if (found.Count > 0)
                result.Warnings.Add($"ВРС: арматура синфи ({string.Join(", ", found.ToArray())}) ВРС шаблонида "
                                    + "ҳисобга олинмаган — устунлар 0 чиқади. А500 / А400 / В500С / А240 / А600 "
                                    + "синфларидан бирини танланг.");
        }

        /// <summary>
        /// Returns null when the element has no mark parameter, which the callers treat like a
        /// blank mark.
        /// </summary>
        private static string GetMark(Element e)
        {
            var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            return p?.AsString();
        }

        /// <summary>Лойиҳадаги мавжуд маркаларни текшириб, энг катта рақамдан кейинги Фм-N ни беради.</summary>
        private string NextFreeMark()
        {
            // max stays 0 when no matching mark exists, so the first mark in a project is prefix +
            // "-1".
            int max = 0;
            // Плита — Пм-N, фундамент — Фм-N: икки алоҳида кетма-кетлик.
            string prefix = SlabMode && !FoundationSlab ? "Пм" : "Фм";
            // Spaces are allowed around the prefix, dash and number, so "Фм - 3" counts as 3,
            // while "Фм-2а" does not match and is ignored.
            var rx = new Regex("^\\s*" + prefix + "\\s*-\\s*(\\d+)\\s*$");
            // Slab marks are counted among floors and foundation marks among structural
            // foundations, so the two numbering sequences never see each other's elements.
            foreach (Element e in new FilteredElementCollector(_doc)
                .OfCategory(SlabMode && !FoundationSlab ? BuiltInCategory.OST_Floors : BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType())
            {
                var mark = GetMark(e);
                if (string.IsNullOrWhiteSpace(mark)) continue;
                // "Фм-10 / Перемычка" кабилар ҳам мавжуд рақамни ҳисоблашда инобатга олинсин
                Match m = rx.Match(mark.Split('/')[0]);
                // A digit run too long for int fails TryParse and is skipped. Example: existing
                // marks "Фм-2", "Фм-10 / Перемычка" and "Фм-x" give max = 10 and return "Фм-11".
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n)) max = Math.Max(max, n);
            }
            return prefix + "-" + (max + 1);
        }

        public FundamentDocumentationResult Create(FundamentShape sole, FundamentShape upper, string mark,
                                                     List<ElementId> rebarIds, FundamentScheduleSources sources)
        {
            var result = new FundamentDocumentationResult();
            var col = new ColumnDocumentationService(_doc);

            // Only slab mode calls FundamentArmaturaService.ApplyMeshKeys, before any view or
            // schedule is made for these rebars.
            if (SlabMode) FundamentArmaturaService.ApplyMeshKeys(_doc, rebarIds, !FoundationSlab);

            // Old sheets are cleared before new views exist. ClearOldSheet deletes views whose
            // names contain the mark, and running it later would delete the views just created.
            ViewSheet oldSheet = ClearOldSheet(SheetPrefix + mark, mark);
            // Плита режими: иккинчи (юқори қатлам) лист ҳам илгари яратилган бўлса — бирга тозаланади.
            ViewSheet oldTop = SlabMode ? ClearOldSheet(TopSheetName(mark), mark) : null;

            // Both fields are cleared so that plans from a previous Create call on the same
            // instance cannot trigger the two-sheet layout.
            _bottomPlan = _topPlan = null;
            List<View> views = SlabMode ? CreateSlabViews(col, sole, mark, rebarIds, result) :
                CreateFoundationViews(col, sole, upper, mark, rebarIds, result);

            // The emptied old sheets are handed on for reuse, so the sheets keep their element ids
            // and numbers across reruns.
            AddSchedulesAndSheet(col, views, mark, rebarIds, sources, result, oldSheet, oldTop);
            return result;
        }

        /// <summary>
        /// Name of the second sheet in slab mode, e.g. "Плита Пм-3 — верхняя арматура".
        /// </summary>
        private string TopSheetName(string mark) => SheetPrefix + mark + " — верхняя арматура";

        /// <summary>Шу маркали эски листдаги кўринишлар ва жадвалларни ўчиради, листнинг ўзини қайтаради.</summary>
        private ViewSheet ClearOldSheet(string sheetName, string mark)
        {
            // Only the first non-placeholder sheet whose name matches case-insensitively is
            // cleared. With no match, nothing is deleted and null is returned.
            ViewSheet sheet = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(x => !x.IsPlaceholder && string.Equals(x.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (sheet == null) return null;

            var toDelete = new List<ElementId>();
            var toDeleteView = new List<ElementId>();
            // Each viewport on the sheet is deleted, and its view becomes a candidate for deletion
            // as well.
            foreach (Viewport vp in new FilteredElementCollector(_doc, sheet.Id).OfClass(typeof(Viewport)).Cast<Viewport>())
            {
                toDelete.Add(vp.Id);
                toDeleteView.Add(vp.ViewId);
            }
            foreach (ScheduleSheetInstance si in new FilteredElementCollector(_doc, sheet.Id)
                         .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
            {
                // Title block revision schedules belong to the title block and stay.
                if (si.IsTitleblockRevisionSchedule) continue;
                toDelete.Add(si.Id);
                // A schedule view is deleted only if no other sheet also shows it, so schedules
                // shared with other drawings survive.
                if (!new FilteredElementCollector(_doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                        .Any(x => x.ScheduleId == si.ScheduleId && x.OwnerViewId != sheet.Id))
                {
                    toDeleteView.Add(si.ScheduleId);
                }
            }

            // Placements are removed before their views. A failure here is ignored and the view
            // deletions below are still tried.
            try { if (toDelete.Count > 0) _doc.Delete(toDelete); } catch { }
            foreach (ElementId vid in toDeleteView)
            {
                var v = _doc.GetElement(vid) as View;
                // Legends and drafting views are kept, and other views only if their name lacks
                // the mark. For mark "Фм-1", the view "Фм-1 — план" is deleted, but only when it
                // was on this sheet.
                if (v == null || v.ViewType == ViewType.Legend || v.ViewType == ViewType.DraftingView) continue;
                if ((v.Name ?? string.Empty).IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { _doc.Delete(vid); } catch { }
                }
            }
            // The sheet itself is not deleted; it is returned empty for BuildSheet to fill again.
            _doc.Regenerate();
            return sheet;
        }

        private List<View> CreateFoundationViews(ColumnDocumentationService col, FundamentShape sole, FundamentShape upper,
                                                  string mark, List<ElementId> rebarIds, FundamentDocumentationResult result)
        {
            // Holds only the views that were actually created, in plan-then-section order, which
            // is also their numbering order on the sheet.
            var views = new List<View>();

            var plan = CreatePlan(sole, upper, mark, result);
            if (plan != null) views.Add(plan);

            var section = CreateSection(sole, mark, result);
            if (section != null) views.Add(section);

            // Counts only the views that were created, so 0 to 2 here.
            result.Views = views.Count;

            // Each view gets a template picked from exact candidate names and two keyword lists,
            // then the template's scale, so the scale set in CreatePlan can be replaced.
            if (plan != null) { col.TryApplyTemplate(plan, new[] { "ADSK_КЖ_О_Р_Фундамент_Армирование_План", "ADSK_КЖ_О_Р_Фундаменты_Армирование" }, new[] { "фундамент", "армир" }, new[] { "сечен" });
                                col.UseTemplateScale(plan); }
            if (section != null) { col.TryApplyTemplate(section, new[] { "ADSK_КЖ_О_Р_Фундамент_Армирование_Сечение", "ADSK_КЖ_О_Р_Фундаменты_Армирование_Сечение" }, new[] { "фундамент", "сечен" });
                                    col.UseTemplateScale(section); }

            // Every rebar is set to show unobscured in every created view, so bars inside the
            // concrete are drawn. A failure on one view and rebar pair does not stop the others.
            foreach (var id in rebarIds)
            {
                if (!(_doc.GetElement(id) is Rebar r)) continue;
                foreach (var v in views)
                    try { r.SetUnobscuredInView(v, true); } catch { }
            }
            // Regenerating before tagging lets TagRebars work on views that already reflect the
            // template and visibility changes.
            _doc.Regenerate();

            try
            {
                // Tagging errors become one warning; the views are still returned and placed on
                // the sheet.
                if (plan != null) col.TagRebars(plan, rebarIds, true);
                if (section != null) col.TagRebars(section, rebarIds);
            }
            catch (Exception ex) { result.Warnings.Add($"Выноскалар: {ex.Message}"); }

            return views;
        }

        private void AddSchedulesAndSheet(ColumnDocumentationService col, List<View> views, string mark,
            List<ElementId> rebarIds, FundamentScheduleSources sources, FundamentDocumentationResult result,
            ViewSheet reuse = null, ViewSheet reuseTop = null)
        {
            // Without given sources, a fresh set is resolved from the document with the current
            // SlabMode.
            if (sources == null)
            {
                sources = new FundamentScheduleSources { SlabMode = SlabMode };
                sources.Resolve(_doc);
            }

            // Two placement lists are kept because in the two-sheet layout the top-layer schedule
            // goes only on the second sheet.
            var onSheet = new List<ElementId>();
            var onSheetTop = new List<ElementId>();

            // Two sheets require slab mode and both layer plans. Missing rebar source or failed
            // layer schedules fall back to a single sheet below.
            bool dualBoard = SlabMode && _bottomPlan != null && _topPlan != null;
            ViewSchedule schedule = null;
            if (dualBoard && sources.Rebar != ElementId.InvalidElementId)
            {
                ViewSchedule bot = LayerSchedule(col, sources.Rebar, mark, "основная нижняя", result);
                ViewSchedule top = LayerSchedule(col, sources.Rebar, mark, "основная верхняя", result);
                if (bot != null && top != null)
                {
                    // The bottom layer schedule is the primary one: it goes on the main sheet and
                    // is reported as result.ScheduleId.
                    schedule = bot;
                    onSheet.Add(bot.Id);
                    onSheetTop.Add(top.Id);

                    // Rebars that are not mesh kits would appear in neither layer schedule, so
                    // they get a third schedule on the main sheet.
                    bool hasLoose = rebarIds.Any(id => !MeshLayerDocs.IsMeshKit(_doc.GetElement(id)));
                    if (hasLoose)
                    {
                        ViewSchedule other = col.PrepareSchedule(sources.Rebar, mark, "Арматура — прочая");
                        if (other != null)
                        {
                            col.FilterScheduleByMark(other, mark);
                            // This schedule excludes both layer kits. If either exclusion filter
                            // cannot be added, it would repeat layer bars, so it is deleted
                            // instead.
                            bool keep = MeshLayerDocs.AddKitFilter(_doc, other, "основная нижняя", ScheduleFilterType.NotContains);
                            keep = keep && MeshLayerDocs.AddKitFilter(_doc, other, "основная верхняя", ScheduleFilterType.NotContains);
                            if (keep) onSheet.Add(other.Id); else { try { _doc.Delete(other.Id); } catch { } }
                        }
                    }
                    result.ScheduleId = bot.Id;
                }
                else
                {
                    // When only one layer schedule was made, it is deleted, so the sheet never
                    // shows a single layer alone.
                    foreach (ViewSchedule s in new[] { bot, top }) if (s != null) { try { _doc.Delete(s.Id); } catch { } }
                    dualBoard = false;
                    result.Warnings.Add("Қатлам спецификациялари яратилмади (ADSK_Комплект майдони йўқ) — битта умумий спецификация қўйилди.");
                }
            }
            else if (dualBoard) dualBoard = false;

            // Single-schedule path: first a copy of the source schedule filtered by mark. If no
            // source schedule is available, a new one is built by CreateRebarSchedule.
            if (schedule == null)
            {
                schedule = col.PrepareSchedule(sources.Rebar, mark, "Арматура");
                if (schedule != null)
                {
                    if (!col.FilterScheduleByMark(schedule, mark)) result.Warnings.Add("Арматура жадвалида «Марка/Марка основы» майдони топилмади — фильтр ўрнатилмади.");
                }
                else schedule = CreateRebarSchedule(mark, result);
            }
            // The Contains check keeps the bottom layer schedule from being added to the main
            // sheet twice.
            if (schedule != null && !onSheet.Contains(schedule.Id)) { result.ScheduleId = schedule.Id; onSheet.Add(schedule.Id); }

            // The concrete schedule is filtered with a third argument of false, unlike the rebar
            // schedules, and is placed even when its mark filter could not be set.
            ViewSchedule concrete = col.PrepareSchedule(sources.Concrete, mark, "Бетон");
            if (concrete != null)
            {
                if (!col.FilterScheduleByMark(concrete, mark, false)) result.Warnings.Add("Бетон жадвалида «Марка» майдони топилмади — фильтр ўрнатилмади.");
                onSheet.Add(concrete.Id);
            }

            ViewSchedule element = col.PrepareSchedule(sources.Elements, mark, "Ведомость элементов");
            if (element != null) { col.FilterScheduleByMark(element, mark); onSheet.Add(element.Id); }

            // The ВРС schedule is compacted after filtering. Rebar classes it does not cover are
            // reported only when this schedule is actually made.
            ViewSchedule vrs = col.PrepareSchedule(sources.Vrs, mark, "ВРС");
            if (vrs != null)
            {
                col.FilterScheduleByMark(vrs, mark);
                col.CompactVrs(vrs);
                onSheet.Add(vrs.Id);
                WarnUnknownRebarClasses(rebarIds, result);
            }

            string sheetName = SheetPrefix + mark;
            if (dualBoard)
            {
                // The main sheet gets every view except the top plan: the bottom plan and the
                // section.
                var botViews = views.Where(v => !ReferenceEquals(v, _topPlan)).ToList();
                ViewSheet botSheet = BuildSheet(col, sheetName, reuse, botViews, onSheet, result);
                if (botSheet != null) { result.SheetId = botSheet.Id; ApplySheetNumber(botSheet, result); }

                // The top sheet's id is not stored in the result, and the requested sheet number
                // is applied only to the main sheet.
                BuildSheet(col, TopSheetName(mark), reuseTop, new List<View> { _topPlan }, onSheetTop, result);
            }
            else
            {
                // A leftover top sheet from an earlier two-sheet run is deleted when this run
                // produces only one sheet.
                if (reuseTop != null && reuseTop.IsValidObject) { try { _doc.Delete(reuseTop.Id); } catch { } }
                ViewSheet sheet = BuildSheet(col, sheetName, reuse, views, onSheet, result);
                if (sheet != null) { result.SheetId = sheet.Id; ApplySheetNumber(sheet, result); }
            }
        }

        /// <summary>
        /// Builds one layer schedule named after the kit. It is filtered by mark and by the kit
        /// value, and deleted when the kit filter cannot be added.
        /// </summary>
        private ViewSchedule LayerSchedule(ColumnDocumentationService col, ElementId source, string mark, string kit, FundamentDocumentationResult result)
        {
            ViewSchedule sch = col.PrepareSchedule(source, mark, "Арматура — " + kit);
            if (sch == null) return null;
            if (!col.FilterScheduleByMark(sch, mark)) result.Warnings.Add($"«{kit}» жадвалида «Марка/Марка основы» майдони топилмади — марка фильтри ўрнатилмади.");

            // The kit filter uses Contains, so the value only has to include the kit text, such as
            // "основная нижняя".
            if (MeshLayerDocs.AddKitFilter(_doc, sch, kit, ScheduleFilterType.Contains)) return sch;

            try { _doc.Delete(sch.Id); } catch { }
            return null;
        }

        private ViewSheet BuildSheet(ColumnDocumentationService col, string name, ViewSheet reuse,
            List<View> views, List<ElementId> schedules, FundamentDocumentationResult result)
        {
            try
            {
                // A reused sheet keeps its title block and number. Otherwise a new sheet is
                // created by CreateKjSheet.
                ViewSheet sheet = reuse != null && reuse.IsValidObject ? reuse : col.CreateKjSheet(name);
                if (sheet == null) return null;
                PlaceOnSheet(col, sheet, views, schedules);

                // Content that overflows is retried on each larger format in turn; placements are
                // cleared once a format is set, so no viewport or schedule is placed twice on the
                // same sheet.
                if (!col.PlacementsFit(sheet))
                {
                    // Becomes true once any larger format has been applied, even if none of them
                    // made the content fit.
                    bool recovered = false;
                    foreach (ColumnDocumentationService.SheetFormat fmt in col.LargerSheetFormats(sheet))
                    {
                        if (col.SetSheetFormat(sheet, fmt))
                        {
                            col.ClearSheetPlacements(sheet, false);
                            PlaceOnSheet(col, sheet, views, schedules);
                            recovered = true;
                            if (col.PlacementsFit(sheet))
                            {
                                result.Warnings.Add($"{name}: кўринишлар сиғмагани учун лист формати {fmt} га ўзгартирилди.");
                                break;
                            }
                        }
                    }
                    if (!recovered)
                    {
                        // A sheet that has no viewports gets the views placed once more at the
                        // original size rather than being left empty.
                        if (new FilteredElementCollector(_doc, sheet.Id).OfClass(typeof(Viewport)).GetElementCount() == 0)
                            PlaceOnSheet(col, sheet, views, schedules);
                        result.Warnings.Add($"{name}: кўринишлар листга тўлиқ сиғмади: "
                                          + "штампда «Формат»/«Кратность» параметрлари топилмади.");
                    }
                    else if (!col.PlacementsFit(sheet))
                    {
                        // A format was applied, but the last and largest one tried still
                        // overflows, so the content stays on that format.
                        result.Warnings.Add($"{name}: кўринишлар энг катта форматга ҳам тўлиқ сиғмади.");
                    }
                }
                return sheet;
            }
            catch (Exception ex) { result.Warnings.Add($"{name}: лист яратилмади: {ex.Message}"); return null; }
        }

        /// <summary>
        /// The scale and name suffix defaults give the foundation plan; slab plans pass their own
        /// suffix and a span-based scale.
        /// </summary>
        private View CreatePlan(FundamentShape sole, FundamentShape upper, string mark, FundamentDocumentationResult result,
            string suffix = " — план", int scale = 25)
        {
            try
            {
                // A floor plan type is preferred; a ceiling plan type is used only when the
                // project has no floor plan type.
                ViewFamilyType planType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan)
                    ?? new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.CeilingPlan);
                if (planType == null) { result.Warnings.Add("Лойиҳада план тури топилмади — план яратилмади."); return null; }

                // The plan hangs on the level whose elevation is closest to the top of the sole,
                // so offsets below are measured from that level.
                Level level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => Math.Abs(l.ProjectElevation - sole.TopZ)).FirstOrDefault();
                if (level == null) { result.Warnings.Add("Сатҳ топилмади — план яратилмади."); return null; }

                var viewPlan = ViewPlan.Create(_doc, planType.Id, level.Id);
                viewPlan.Name = UniqueViewName(mark + suffix);
                viewPlan.Scale = scale;
                viewPlan.DetailLevel = ViewDetailLevel.Fine;

                BoundingBoxXYZ bb = sole.Element.get_BoundingBox(null);
                // The cut plane runs through the mid-height of the upper part when there is one,
                // otherwise through the sole's mid-height.
                double clip = upper != null ? (upper.BottomZ + upper.TopZ) / 2.0 : (sole.BottomZ + sole.TopZ) / 2.0;
                try
                {
                    var range = viewPlan.GetViewRange();
                    range.SetLevelId(PlanViewPlane.TopClipPlane, level.Id);
                    // Worked example with the level at 0, a sole from −600 to 0 mm and no upper
                    // part. The top clip sits 500 mm above the element's bounding-box top. The cut
                    // is at −300 mm. View depth and bottom clip are at −1100 mm.
                    range.SetOffset(PlanViewPlane.TopClipPlane, (bb != null ? bb.Max.Z : sole.TopZ) - level.ProjectElevation + Ft(500));
                    range.SetLevelId(PlanViewPlane.CutPlane, level.Id);
                    range.SetOffset(PlanViewPlane.CutPlane, clip - level.ProjectElevation);
                    range.SetLevelId(PlanViewPlane.ViewDepthPlane, level.Id);
                    range.SetOffset(PlanViewPlane.ViewDepthPlane, sole.BottomZ - level.ProjectElevation - Ft(500));
                    range.SetLevelId(PlanViewPlane.BottomClipPlane, level.Id);
                    range.SetOffset(PlanViewPlane.BottomClipPlane, sole.BottomZ - level.ProjectElevation - Ft(500));
                    viewPlan.SetViewRange(range);
                }
                catch { }

                if (bb != null)
                {
                    // The crop box is the element's bounding box grown by 500 mm on every side,
                    // with the crop frame hidden.
                    double m = Ft(500);
                    try
                    {
                        var crop = new BoundingBoxXYZ { Min = new XYZ(bb.Min.X - m, bb.Min.Y - m, bb.Min.Z - m),
                                                        Max = new XYZ(bb.Max.X + m, bb.Max.Y + m, bb.Max.Z + m) };
                        viewPlan.CropBox = crop;
                        viewPlan.CropBoxActive = true;
                        viewPlan.CropBoxVisible = false;
                    }
                    catch { }
                }

                return viewPlan;
            }
            catch (Exception ex) { result.Warnings.Add($"План яратилмади: {ex.Message}"); return null; }
        }

        /// <summary>Кўндаланг кесим: фундаментнинг UV контури габаритининг маркази орқали.</summary>
        private View CreateSection(FundamentShape sole, string mark, FundamentDocumentationResult result)
        {
            // The section runs through the centre of the outer loop's extents in the element's
            // local UV axes, not through the centroid.
            try
            {
                ViewFamilyType sectionType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
                if (sectionType == null) { result.Warnings.Add("Лойиҳада кесим тури топилмади — кесим яратилмади."); return null; }

                BoundingBoxXYZ all = sole.Element.get_BoundingBox(null);
                if (all == null) return null;

                // Only Loops[0] is scanned; the extents are in local coordinates along AxisX (U)
                // and its perpendicular (V).
                double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
                foreach (UV p in sole.Loops[0])
                {
                    if (p.U < uMin) uMin = p.U;
                    if (p.U > uMax) uMax = p.U;
                    if (p.V < vMin) vMin = p.V;
                    if (p.V > vMax) vMax = p.V;
                }

                double zMin = all.Min.Z, zMax = all.Max.Z;
                double halfThick = Ft(400);
                // The section box is oriented with X along AxisX and Y straight up. Z = AxisX × Z
                // is horizontal, which makes the section look across the sole's width.
                Transform t = Transform.Identity;
                t.Origin = sole.ToGlobal((uMin + uMax) / 2, (vMin + vMax) / 2, (zMin + zMax) / 2);
                t.BasisX = sole.AxisX;
                t.BasisY = XYZ.BasisZ;
                t.BasisZ = sole.AxisX.CrossProduct(XYZ.BasisZ);

                // Every half-extent is padded by 400 mm. A 2400 × 1800 mm sole 600 mm high gives a
                // box 3200 mm long, 1400 mm high, and 2600 mm deep, so the whole width is in
                // range.
                double halfLen = (uMax - uMin) / 2, halfHgt = (zMax - zMin) / 2, halfWid = (vMax - vMin) / 2;
                var box = new BoundingBoxXYZ
                {
                    Transform = t,
                    Min = new XYZ(-halfLen - halfThick, -halfHgt - halfThick, -halfWid - halfThick),
                    Max = new XYZ(halfLen + halfThick, halfHgt + halfThick, halfWid + halfThick)
                };

                var section = ViewSection.CreateSection(_doc, sectionType.Id, box);
                // Names get a " (n)" suffix when taken, so reruns after ClearOldSheet usually get
                // the plain name back.
                section.Name = UniqueViewName(mark + " — кесим 1-1");
                section.Scale = 25;
                section.DetailLevel = ViewDetailLevel.Fine;
                try { section.CropBoxActive = true; section.CropBoxVisible = false; } catch { }

                return section;
            }
            catch (Exception ex) { result.Warnings.Add($"Кесим яратилмади: {ex.Message}"); return null; }
        }

        /// <summary>Плита учун икки план (пастки ва юқори арматура) ва кўндаланг кесим яратилади.</summary>
        private List<View> CreateSlabViews(ColumnDocumentationService col, FundamentShape slab, string mark,
                                            List<ElementId> rebarIds, FundamentDocumentationResult result)
        {
            // Rebars are split into three groups by their comments: bottom layer, top layer, and
            // the rest, which appear only in the section.
            var views = new List<View>();
            var bottom = new List<ElementId>();
            var topMaint = new List<ElementId>();
            var topLoad = new List<ElementId>();

            foreach (var id in rebarIds)
            {
                var e = _doc.GetElement(id);
                if (e == null) continue;
                var pp = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                string s = pp?.AsString() ?? string.Empty;
                // The checks run in order, so a comment with both "пастки" and "юқори" counts as
                // bottom. A blank or missing comment puts the rebar in the third group.
                if (s.IndexOf("пастки", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.IndexOf("(паст)", StringComparison.OrdinalIgnoreCase) >= 0) bottom.Add(id);
                else if (s.IndexOf("юқори", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        s.IndexOf("колонна устидаги", StringComparison.OrdinalIgnoreCase) >= 0) topMaint.Add(id);
                else topLoad.Add(id);
            }

            // Both plans share one scale based on the slab span, so they match on the sheets.
            int planScale = SlabPlanScale(slab);
            // A plan is made only when its group has rebars, so a slab with only bottom bars
            // yields one plan and a single sheet.
            View planBot = bottom.Count > 0 ? CreatePlan(slab, null, mark, result, " — пастки арматура", planScale) : null;
            View planTop = topMaint.Count > 0 ? CreatePlan(slab, null, mark, result, " — юқори арматура", planScale) : null;
            View section = CreateSlabSection(slab, mark, result);
            // The element's own category, not FoundationSlab, chooses between foundation and floor
            // template candidates.
            bool foundation = IsFoundationCategory(slab.Element);

            _bottomPlan = planBot;
            _topPlan = planTop;
            foreach (View v in new[] { planBot, planTop })
                if (v != null)
                {
                    if (foundation)
                        col.TryApplyTemplate(v, new[] { "ADSK_КЖ_О_ПЭ_Фундаменты_Армирование_Основное", "ADSK_КЖ_О_ПЭ_Фундаменты_Армирование", "ADSK_КЖ_О_Р_Фундаменты_Армирование" },
                            new[] { "фундам", "армир" }, new[] { "сечен", "плиты перекр" });
                    else
                        col.TryApplyTemplate(v, new[] { "ADSK_КЖ_О_ПЭ_Плиты перекрытия_Армирование_Основное", "ADSK_КЖ_О_ПЭ_Плиты перекрытия_Армирование", "ADSK_КЖ_О_Р_Плиты перекрытия_Армирование", "ADSK_КЖ_О_Р_Плита_Армирование", "ADSK_КЖ_О_Р_Перекрытие_Армирование", "ADSK_КЖ_О_Р_Плиты_Армирование" },
                            new[] { "плит", "армир" }, new[] { "сечен", "фундам" });
                    // After the general template, a layer-specific template from MeshLayerDocs
                    // replaces it when one is returned; the bool tells it whether this is the top
                    // plan.
                    View filtered = MeshLayerDocs.EnsureLayerTemplate(_doc, v, ReferenceEquals(v, planTop), result.Warnings);
                    if (filtered != null)
                        try { v.ViewTemplateId = filtered.Id; }
                        catch (Exception ex) { result.Warnings.Add($"Қатлам шаблонини қўйиб бўлмади: {ex.Message}"); }
                    // The cut is raised only after the template is applied, because
                    // RaiseCutAboveTop must release the view range from whichever template ends up
                    // on the view.
                    if (ReferenceEquals(v, planTop)) RaiseCutAboveTop(v, slab, result);
                    col.UseTemplateScale(v);
                    views.Add(v);
                }
            if (section != null)
            {
                if (foundation)
                    col.TryApplyTemplate(section, new[] { "ADSK_КЖ_О_Р_Фундаменты_Армирование", "ADSK_КЖ_О_Р_Фундамент_Армирование_Сечение", "ADSK_КЖ_О_Р_Фундаменты_Армирование_Сечение" },
                        new[] { "фундам", "армир" }, new[] { "плиты перекр" });
                else
                    col.TryApplyTemplate(section, new[] { "ADSK_КЖ_О_Р_Плита_Армирование_Сечение", "ADSK_КЖ_О_Р_Перекрытие_Армирование_Сечение" },
                    new[] { "плит", "сечен" }, new[] { "фундам" });
                col.UseTemplateScale(section);
                views.Add(section);
            }

            // Counts the plans and the section that exist, from 0 to 3.
            result.Views = views.Count;

            // Each plan hides the other layer and the third group, so the third group stays
            // visible only in the section.
            HideInView(planBot, topMaint.Concat(topLoad));
            HideInView(planTop, bottom.Concat(topLoad));

            // Unobscured display is set for every rebar in every view, hidden ones included, so
            // visibility comes only from the hiding above.
            foreach (var id in rebarIds)
            {
                if (!(_doc.GetElement(id) is Rebar r)) continue;
                foreach (var v in views)
                    try { r.SetUnobscuredInView(v, true); } catch { }
            }
            _doc.Regenerate();

            try
            {
                // Each plan tags only its own group, while the section tags all rebars.
                if (planBot != null) col.TagRebars(planBot, bottom, true);
                if (planTop != null) col.TagRebars(planTop, topMaint, true);
                if (section != null) col.TagRebars(section, rebarIds);
            }
            catch (Exception ex) { result.Warnings.Add($"Выноскалар: {ex.Message}"); }

            return views;
        }

        /// <summary>Юқори қатлам планининг кесим текислигини плита устидан кўтаради; шаблон кўриниш
        /// диапазонини бошқарса, бу параметр шаблон назоратидан чиқарилади.</summary>
        private void RaiseCutAboveTop(View view, FundamentShape slab, FundamentDocumentationResult result)
        {
            // Views that are not plans are left unchanged.
            if (!(view is ViewPlan plan)) return;
            try
            {
                View template = plan.ViewTemplateId != ElementId.InvalidElementId ? _doc.GetElement(plan.ViewTemplateId) as View : null;
                if (template != null)
                {
                    // Releasing the view range from the template changes the template element
                    // itself, so every view using that template stops taking its view range from
                    // it.
                    var rangeParamId = new ElementId(BuiltInParameter.PLAN_VIEW_RANGE);
                    ICollection<ElementId> nonControlled = template.GetNonControlledTemplateParameterIds();
                    if (!nonControlled.Contains(rangeParamId))
                    {
                        nonControlled.Add(rangeParamId);
                        template.SetNonControlledTemplateParameterIds(nonControlled);
                    }
                }

                PlanViewRange range = plan.GetViewRange();
                Level level = _doc.GetElement(range.GetLevelId(PlanViewPlane.CutPlane)) as Level;
                if (level == null) return;

                // Offsets are measured from the level the current cut plane refers to. With that
                // level at 0 and a slab from −250 to 0 mm, the top clip is at +1000 mm, the cut at
                // +500 mm, and depth and bottom clip at −750 mm.
                double elevation = level.ProjectElevation;
                range.SetLevelId(PlanViewPlane.TopClipPlane, level.Id);
                range.SetOffset(PlanViewPlane.TopClipPlane, slab.TopZ - elevation + Ft(1000));
                range.SetLevelId(PlanViewPlane.CutPlane, level.Id);
                range.SetOffset(PlanViewPlane.CutPlane, slab.TopZ - elevation + Ft(500));
                range.SetLevelId(PlanViewPlane.ViewDepthPlane, level.Id);
                range.SetOffset(PlanViewPlane.ViewDepthPlane, slab.BottomZ - elevation - Ft(500));
                range.SetLevelId(PlanViewPlane.BottomClipPlane, level.Id);
                range.SetOffset(PlanViewPlane.BottomClipPlane, slab.BottomZ - elevation - Ft(500));
                plan.SetViewRange(range);
            }
            catch (Exception ex) { result.Warnings.Add($"Юқори план кесимини кўтариб бўлмади: {ex.Message}"); }
        }

        /// <summary>
        /// A null view (a plan that was not created) or an empty list does nothing; a failed hide
        /// is ignored.
        /// </summary>
        private void HideInView(View view, IEnumerable<ElementId> ids)
        {
            if (view == null) return;
            var toHide = ids.Where(id => id != null && id != ElementId.InvalidElementId).ToList();
            if (toHide.Count == 0) return;
            try { view.HideElements(toHide); } catch { }
        }

        /// <summary>
        /// The scale comes from the larger outer-loop extent in millimetres: up to 9 m gives 1:50,
        /// up to 24 m gives 1:100, larger gives 1:200. A 12 × 7 m slab gives 1:100.
        /// </summary>
        private static int SlabPlanScale(FundamentShape slab)
        {
            double uMin = slab.Loops[0].Min(p => p.U), uMax = slab.Loops[0].Max(p => p.U);
            double vMin = slab.Loops[0].Min(p => p.V), vMax = slab.Loops[0].Max(p => p.V);
            double spanMm = Math.Max(uMax - uMin, vMax - vMin) * MmPerFt;
            if (spanMm <= 9000) return 50;
            if (spanMm <= 24000) return 100;
            return 200;
        }

        /// <summary>Плитанинг кўндаланг кесими: плита габаритининг марказидан (у плитадан ташқарида бўлса —
        /// энг яқин ички нуқтадан) ўтказилади.</summary>
        private View CreateSlabSection(FundamentShape slab, string mark, FundamentDocumentationResult result)
        {
            // The section is a short local cut near the slab centre, not a full-length section.
            try
            {
                ViewFamilyType sectionType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
                if (sectionType == null) { result.Warnings.Add("Лойиҳада кесим тури топилмади — кесим яратилмади."); return null; }

                var outer = slab.Loops[0];
                double uMin = outer.Min(p => p.U), uMax = outer.Max(p => p.U);
                double vMin = outer.Min(p => p.V), vMax = outer.Max(p => p.V);
                var center = new UV((uMin + uMax) / 2, (vMin + vMax) / 2);

                // When the centre of the extents lies outside the slab, e.g. in an L-shape or
                // around an opening, a 40 × 40 grid of sample points is scanned for the inside
                // point closest to that centre.
                if (!FundamentGeometryService.IsInsideLoops(slab.Loops, center))
                {
                    UV fallback = null;
                    double bestDist = double.MaxValue;
                    // The step is a fortieth of the larger extent; points start half a step in
                    // from the minimum corner.
                    double sample = Math.Max(uMax - uMin, vMax - vMin) / 40.0;
                    for (double u = uMin + sample / 2; u < uMax; u += sample)
                        for (double v = vMin + sample / 2; v < vMax; v += sample)
                        {
                            var q = new UV(u, v);
                            if (!FundamentGeometryService.IsInsideLoops(slab.Loops, q)) continue;
                            double d = q.DistanceTo(center);
                            if (d < bestDist) { bestDist = d; fallback = q; }
                        }
                    // When no sample point is inside, no section is made and no warning is added.
                    if (fallback == null) return null;
                    center = fallback;
                }

                // The section is at most 4 m long. It is as tall as the slab plus 300 mm above and
                // below, and 300 mm deep.
                double halfLen = Math.Min(Ft(2000), (uMax - uMin) / 2.0);
                double zMid = (slab.BottomZ + slab.TopZ) / 2.0;
                double halfHeight = slab.Thickness / 2.0 + Ft(300);
                double halfWidth = Ft(150);

                // The view is oriented as in CreateSection: along AxisX, looking horizontally
                // across it.
                var origin = slab.ToGlobal(center.U, center.V, zMid);
                Transform t = Transform.Identity;
                t.Origin = origin;
                t.BasisX = slab.AxisX;
                t.BasisY = XYZ.BasisZ;
                t.BasisZ = slab.AxisX.CrossProduct(XYZ.BasisZ);

                var box = new BoundingBoxXYZ
                {
                    Transform = t,
                    Min = new XYZ(-halfLen, -halfHeight, -halfWidth),
                    Max = new XYZ(halfLen, halfHeight, halfWidth)
                };

                var section = ViewSection.CreateSection(_doc, sectionType.Id, box);
                section.Name = UniqueViewName(mark + " — кесим 1-1");
                section.Scale = 25;
                section.DetailLevel = ViewDetailLevel.Fine;
                try { section.CropBoxActive = true; section.CropBoxVisible = false; } catch { }

                return section;
            }
            catch (Exception ex) { result.Warnings.Add($"Кесим яратилмади: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Fallback rebar schedule built from the rebar category when no source schedule could be
        /// copied.
        /// </summary>
        private ViewSchedule CreateRebarSchedule(string mark, FundamentDocumentationResult result)
        {
            try
            {
                var schedule = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Rebar));
                schedule.Name = UniqueViewName("Спецификация арматуры " + mark);

                var def = schedule.Definition;
                // Each field is given by Russian and English names so the schedule can be built in
                // either language. Names with no match are skipped.
                AddField(def, "Тип", "Type");
                AddField(def, "Раздел", "Partition");
                AddField(def, "Полная длина стержня", "Bar Length", "Длина");
                AddField(def, "Количество", "Count");

                try
                {
                    // The partition field is found by name substring after the fields are added.
                    // If it is missing or the lookup throws, the schedule stays unfiltered.
                    ScheduleField sectionField = def.GetField(def.GetFieldOrder()
                        .FirstOrDefault(id => def.GetField(id).GetName().IndexOf("Раздел", StringComparison.OrdinalIgnoreCase) >= 0
                                                || def.GetField(id).GetName().IndexOf("Partition", StringComparison.OrdinalIgnoreCase) >= 0));
                    if (sectionField != null)
                    {
                        // The filter needs an equal value, so mark Фм-1 does not match Фм-10 or Фм-11.
                        var filter = new ScheduleFilter(sectionField.FieldId, ScheduleFilterType.Equal, mark);
                        def.AddFilter(filter);
                    }
                }
                catch { }

                return schedule;
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"Спецификация яратилмади: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Adds the first schedulable field whose name equals one of the names, ignoring case. The
        /// field order decides the match, not the order of the names.
        /// </summary>
        private void AddField(ScheduleDefinition def, params string[] names)
        {
            var candidates = def.GetSchedulableFields();
            foreach (var sf in candidates)
            {
                string fieldName;
                try { fieldName = sf.GetName(_doc); } catch { continue; }

                foreach (string n in names)
                {
                    if (!string.Equals(fieldName, n, StringComparison.OrdinalIgnoreCase)) continue;
                    // The method returns after the first match whether AddField succeeds or
                    // throws, so a field is never added twice.
                    try { def.AddField(sf); return; }
                    catch { return; }
                }
            }
        }

        /// <summary>
        /// Schedules go first, at the top right. Views are then stacked downward in columns from
        /// the top-left corner inside a 20 mm border.
        /// </summary>
        private void PlaceOnSheet(ColumnDocumentationService col, ViewSheet sheet, List<View> views, List<ElementId> schedules)
        {
            col.PlaceSchedulesTopRight(sheet, schedules);
            // Regenerating here gives the placed schedules real extents before the views are
            // positioned.
            _doc.Regenerate();

            BoundingBoxXYZ bb = col.SheetBounds(sheet);
            double border = Ft(20);
            double startLeft = bb.Min.X + border + Ft(5);
            double startTop = bb.Max.Y - border;
            double minTop = bb.Min.Y + Ft(10);
            double left = startLeft, rowTop = startTop, rowLeft = startLeft;

            int number = 1;
            foreach (var view in views)
            {
                // Views that Revit will not place, e.g. ones already on another sheet, are skipped
                // without using up a viewport number.
                if (!Viewport.CanAddViewToSheet(_doc, sheet.Id, view.Id)) continue;
                Viewport vp = Viewport.Create(_doc, sheet.Id, view.Id, new XYZ(left + Ft(60), rowTop - Ft(60), 0));
                col.SetViewportNumber(vp, number.ToString());
                number++;

                double placedBottom = PlaceTopLeft(vp, left, rowTop);
                // A view that would end below the bottom margin starts a new column 12 mm to the
                // right of the widest view so far. The first view never moves, even if it is
                // taller than the sheet.
                if (placedBottom < minTop && number > 2)
                {
                    left = rowLeft + Ft(12);
                    rowTop = startTop;
                    placedBottom = PlaceTopLeft(vp, left, rowTop);
                }
                // rowLeft tracks the rightmost edge reached by any viewport, so a new column
                // clears every earlier one.
                rowLeft = Math.Max(rowLeft, vp.GetBoxOutline().MaximumPoint.X);
                // The next view starts 12 mm below this one.
                rowTop = placedBottom - Ft(12);
            }
        }

        /// <summary>
        /// True only for elements in the structural foundation category; null elements or
        /// categories give false.
        /// </summary>
        private static bool IsFoundationCategory(Element e)
        {
            Category category = e?.Category;
            return category != null && category.Id.Value == (long)BuiltInCategory.OST_StructuralFoundation;
        }

        /// <summary>
        /// Moves the viewport so its outline's left edge sits at left and its top edge at top, then
        /// returns the new bottom edge.
        /// </summary>
        private double PlaceTopLeft(Viewport vp, double left, double top)
        {
            // The outline is read after a regenerate so it reflects the viewport's current size.
            _doc.Regenerate();
            Outline outline = vp.GetBoxOutline();
            XYZ center = vp.GetBoxCenter();
            double centerX = left - outline.MinimumPoint.X;
            double centerY = top - outline.MaximumPoint.Y;
            // Only the offset between the wanted corner and the current outline is applied. With
            // the outline min X at 3.0 and left = 1.0, the centre moves 2.0 to the left.
            vp.SetBoxCenter(new XYZ(center.X + centerX, center.Y + centerY, 0));
            _doc.Regenerate();
            return vp.GetBoxOutline().MinimumPoint.Y;
        }

        /// <summary>
        /// Template names are ignored, and names are matched exactly, case included.
        /// </summary>
        private string UniqueViewName(string baseName)
        {
            var existingNames = new HashSet<string>(new FilteredElementCollector(_doc)
                .OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => v.Name));

            if (!existingNames.Contains(baseName)) return baseName;

            // Numbering starts at 2: if "Фм-1 — план" and "Фм-1 — план (2)" exist, the result is
            // "Фм-1 — план (3)".
            int suffix = 2;
            while (existingNames.Contains($"{baseName} ({suffix})")) suffix++;
            return $"{baseName} ({suffix})";
        }
    }
}
