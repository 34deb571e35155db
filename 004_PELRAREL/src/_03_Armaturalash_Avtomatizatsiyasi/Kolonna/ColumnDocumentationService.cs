/*
 * Creates a Revit sheet for one structural column: it gives the column a mark, creates two section
 * views, adds annotations, places prepared schedules and picks a larger sheet format when the
 * layout does not fit. Callers usually call EnsureColumnMark first, then ApplyRebarParameters on
 * the new rebars, then ResolveRebarScheduleId and ResolveConcreteScheduleId, and finally pass all
 * of these to Create. Schedule lookup first matches names by substring, ignoring case, then uses a
 * remembered choice, and asks the user as a last resort. The highest mark found by the first full
 * scan is cached in _maxColumnMark, and later calls build on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Колонна учун лист/кўриниш/жадвалларни тайёр Revit шаблонлар билан яратади.
    /// </summary>
    public partial class ColumnDocumentationService
    {
        private const string TitleBlockFamilyName = "ADSK_ОсновнаяНадпись";
        private const string TitleBlockTypeName = "Форма 3";
        private const string MainViewTemplateName = "ADSK_КЖ_О_Р_Колонны_Армирование";
        private const string CrossViewTemplateName = "ADSK_КЖ_О_Р_Колонны_Армирование_Сечение";
        private const string RebarTypeValue = "Основная";
        private const string ColumnMarkPrefix = "Км-";

        /// <summary>
        /// When greater than zero, Create writes a total mass for this many columns into the rebar
        /// schedule, and on failure it tries a text note on the sheet instead; zero or negative
        /// skips both.
        /// </summary>
        public int WeightNoteCount { get; set; }

        private readonly Document _doc;
        private readonly HashSet<string> _annotationDiagnostics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private ElementId _mainKeyId;
        private bool _mainKeySearched;
        /// <summary>
        /// -1 means the model has not been scanned yet; after the first scan it holds the last
        /// number handed out.
        /// </summary>
        private int _maxColumnMark = -1;
        private readonly Dictionary<ElementId, double> _scheduleBottoms = new Dictionary<ElementId, double>();
        private readonly Dictionary<ElementId, ScheduleOffset> _scheduleOffsets = new Dictionary<ElementId, ScheduleOffset>();

        public ColumnDocumentationService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Колонна маркасини "Км-N" форматида ўрнатади ва жадваллар/янги колонналар
        /// учун кейинги рақамни тайёрлайди.
        /// </summary>
        public string EnsureColumnMark(FamilyInstance column)
        {
            // A null column fails at once, before any mark is read or written.
            if (column == null)
                throw new ArgumentNullException(nameof(column));

            string mark = GetMark(column);
            // The mark must match the whole pattern: "Км-7" or "км-7" is kept as is, while
            // "Км-7а", "К-7" or an empty or null mark gets a new number.
            Match exactMatch = Regex.Match(mark ?? string.Empty, "^Км-(\\d+)$", RegexOptions.IgnoreCase);
            if (exactMatch.Success)
                return mark;

            // After the first scan the next number comes from the cached counter, without scanning
            // the model again.
            if (_maxColumnMark >= 0)
            {
                _maxColumnMark++;
                mark = ColumnMarkPrefix + _maxColumnMark;
                SetMark(column, mark);
                return mark;
            }

            // First scan: for example, existing marks Км-3 and Км-12 give max 12, so the column
            // gets Км-13 and the counter becomes 13; if no mark matches, the column gets Км-1.
            int max = 0;
            Regex markRegex = new Regex("^Км-(\\d+)$", RegexOptions.IgnoreCase);
            foreach (FamilyInstance existing in new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>())
            {
                string existingMark = GetMark(existing);
                Match match = markRegex.Match(existingMark ?? string.Empty);
                int number;
                if (match.Success && int.TryParse(match.Groups[1].Value, out number))
                    max = Math.Max(max, number);
            }

            mark = ColumnMarkPrefix + (max + 1);
            SetMark(column, mark);
            _maxColumnMark = max + 1;
            return mark;
        }

        public void ApplyRebarParameters(IEnumerable<ElementId> rebarIds, string mark)
        {
            // Shorthand that always sets the rebar type as well.
            ApplyRebarParameters(rebarIds, mark, true);
        }

        public void ApplyRebarParameters(IEnumerable<ElementId> rebarIds, string mark, bool setRebarType)
        {
            // A null list does nothing, and then AssignRebarPositions is not called either.
            if (rebarIds == null)
                return;

            // Null and invalid ids are dropped and duplicates removed, so each rebar is handled
            // once.
            List<ElementId> ids = rebarIds
                .Where(x => x != null && x != ElementId.InvalidElementId)
                .Distinct()
                .ToList();

            foreach (ElementId rebarId in ids)
            {
                Element rebar = _doc.GetElement(rebarId);
                // Ids with no element are skipped here but stay in the list given to
                // AssignRebarPositions.
                if (rebar == null)
                    continue;

                // An empty string is passed for the parameter named "Марка".
                SetFlexibleParameter(rebar, new[] { "Марка" }, string.Empty);
                if (setRebarType)
                    SetRebarTypeToMain(rebar);
            }

            // Positions are assigned once, for the whole filtered set, after every rebar has had
            // its parameters set.
            AssignRebarPositions(ids);
        }

        public ElementId ResolveRebarScheduleId()
        {
            List<ViewSchedule> schedules = GetAllSchedules();

            // Preferred match: the name contains "на 1 жб конструкцию деталями". Names that also
            // contain "КЖ_Арматура_Спецификация" come first, then the shortest name wins.
            ViewSchedule scheduleWithMass = schedules
                .Where(x => ContainsIgnoreCase(x.Name, "на 1 жб конструкцию деталями"))
                .OrderByDescending(x => ContainsIgnoreCase(x.Name, "КЖ_Арматура_Спецификация"))
                .ThenBy(x => x.Name.Length)
                .FirstOrDefault();

            if (scheduleWithMass != null)
                return scheduleWithMass.Id;

            // Checked only when no name matches above, so a remembered choice never overrides that
            // match.
            ElementId rememberedRebarSchedule = RememberedSchedule("Rebar", schedules);
            if (rememberedRebarSchedule != ElementId.InvalidElementId)
                return rememberedRebarSchedule;

            // Fallback: the name contains "колон" and one of "армат", "rebar" or "специ"; ties are
            // broken by name in alphabetical order.
            ViewSchedule rebarSchedule = schedules
                .Where(x => ContainsIgnoreCase(x.Name, "колон"))
                .Where(x => ContainsIgnoreCase(x.Name, "армат") || ContainsIgnoreCase(x.Name, "rebar") || ContainsIgnoreCase(x.Name, "специ"))
                .OrderBy(x => x.Name)
                .FirstOrDefault();

            if (rebarSchedule != null)
                return rebarSchedule.Id;

            // Last resort: the user picks a schedule, and RememberChoice receives that pick under
            // the "Rebar" key.
            return RememberChoice("Rebar", AskUserForSchedule(
                "PelraRel — Арматура спецификацияси",
                "Колонна арматураси учун тайёр Revit жадвали автоматик топилмади. Керакли жадвални танланг.",
                schedules));
        }

        public ElementId ResolveConcreteScheduleId()
        {
            List<ViewSchedule> schedules = GetAllSchedules();

            // The name must contain "ведомость материал". Names with "КЖ" or "КР" come first, then
            // the shortest name.
            ViewSchedule concreteSchedule = schedules
                .Where(x => ContainsIgnoreCase(x.Name, "ведомость материал"))
                .OrderByDescending(x => ContainsIgnoreCase(x.Name, "КЖ") || ContainsIgnoreCase(x.Name, "КР"))
                .ThenBy(x => x.Name.Length)
                .FirstOrDefault();

            if (concreteSchedule != null)
                return concreteSchedule.Id;

            // Same order as for rebar: the name match, then the remembered "Concrete" choice, then
            // the broader name search, then the user prompt.
            ElementId rememberedConcreteSchedule = RememberedSchedule("Concrete", schedules);
            if (rememberedConcreteSchedule != ElementId.InvalidElementId)
                return rememberedConcreteSchedule;

            // The name contains "колон" and a volume word, in either spelling of "объем" or in
            // English; the first name in alphabetical order wins.
            concreteSchedule = schedules
                .Where(x => ContainsIgnoreCase(x.Name, "колон"))
                .Where(x => ContainsIgnoreCase(x.Name, "бетон") || ContainsIgnoreCase(x.Name, "объем") || ContainsIgnoreCase(x.Name, "объём") || ContainsIgnoreCase(x.Name, "volume"))
                .OrderBy(x => x.Name)
                .FirstOrDefault();

            if (concreteSchedule != null)
                return concreteSchedule.Id;

            return RememberChoice("Concrete", AskUserForSchedule(
                "PelraRel — Бетон ҳажми",
                "Колонна бетони ҳажми учун тайёр Revit жадвали автоматик топилмади. Volume/Объем майдони бор жадвални танланг.",
                schedules));
        }

        private ElementId ResolveElementScheduleId()
        {
            List<ViewSchedule> schedules = GetAllSchedules();
            // Unlike the rebar and concrete lookups, the remembered choice is checked before any
            // name match.
            ElementId rememberedSchedule = RememberedSchedule("Element", schedules);
            if (rememberedSchedule != ElementId.InvalidElementId)
                return rememberedSchedule;

            // Names containing "расход" (steel usage lists) or "изменен" are left out. Column
            // schedules come first, then names with "(НА)", then alphabetical order.
            ViewSchedule exactSchedule = schedules
                .Where(x =>
                    ContainsIgnoreCase(x.Name, "ведомость элементов") ||
                    ContainsIgnoreCase(x.Name, "element schedule") ||
                    (ContainsIgnoreCase(x.Name, "ведомость") &&
                     (ContainsIgnoreCase(x.Name, "элемент") || ContainsIgnoreCase(x.Name, "детал"))))
                .Where(x => !ContainsIgnoreCase(x.Name, "расход"))
                .Where(x => !ContainsIgnoreCase(x.Name, "изменен"))
                .OrderByDescending(x => ContainsIgnoreCase(x.Name, "колон"))
                .ThenByDescending(x => ContainsIgnoreCase(x.Name, "(НА)"))
                .ThenBy(x => x.Name)
                .FirstOrDefault();

            if (exactSchedule != null)
                return exactSchedule.Id;

            return RememberChoice("Element", AskUserForSchedule(
                "PelraRel — Ведомость элементов",
                "Ведомость элементов автоматик топилмади. Колонна учун ишлатиладиган тайёр Revit жадвалини танланг.",
                schedules));
        }

        /// <summary>
        /// Never asks the user; when no name matches, it returns InvalidElementId, and the VRS
        /// schedule is then left off the sheet.
        /// </summary>
        private ElementId ResolveVrsScheduleId()
        {
            List<ViewSchedule> schedules = GetAllSchedules();
            ViewSchedule scheduleByExactName = schedules
                .Where(x =>
                    ContainsIgnoreCase(x.Name, "врс") ||
                    ContainsIgnoreCase(x.Name, "vrs") ||
                    ContainsIgnoreCase(x.Name, "ведомость расхода стали") ||
                    (ContainsIgnoreCase(x.Name, "расход") && ContainsIgnoreCase(x.Name, "стали")))
                .OrderByDescending(x => ContainsIgnoreCase(x.Name, "колон"))
                .ThenBy(x => x.Name)
                .FirstOrDefault();

            return scheduleByExactName?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Лист ва иккита кўриниш яратади, Арматура/Бетон/Ведомость элементов/ВРС жадвалларини
        /// листга жойлаштиради. Кўринишлар сиғмаса, кейинги катта лист формати
        /// танланади ва раскладка қайта тузилади.
        /// </summary>
        public ColumnDocumentationResult Create(FamilyInstance column, ColumnGeometryResult geometry, IList<ElementId> createdRebarIds, string mark, ElementId rebarScheduleSourceId, ElementId concreteScheduleSourceId)
        {
            // Passes null settings to the full overload.
            return Create(column, geometry, createdRebarIds, null, mark, rebarScheduleSourceId, concreteScheduleSourceId);
        }

        public ColumnDocumentationResult Create(FamilyInstance column, ColumnGeometryResult geometry, IList<ElementId> createdRebarIds, ColumnRebarSettings settings, string mark, ElementId rebarScheduleSourceId, ElementId concreteScheduleSourceId)
        {
            if (column == null)
                throw new ArgumentNullException(nameof(column));
            if (geometry == null)
                throw new ArgumentNullException(nameof(geometry));

            // A blank mark falls back to the column's current mark.
            if (string.IsNullOrWhiteSpace(mark))
                mark = GetMark(column);

            ColumnDocumentationResult result = new ColumnDocumentationResult();
            string massNoteWarning = string.Empty;

            // The title block type is required; without it nothing is created and the method
            // throws.
            FamilySymbol titleBlockType = FindRequiredTitleBlockType();
            if (titleBlockType == null)
                throw new InvalidOperationException($"Лист учун '{TitleBlockFamilyName} : {TitleBlockTypeName}' типи топилмади.");

            ViewSheet sheet = ViewSheet.Create(_doc, titleBlockType.Id);
            sheet.Name = GetUniqueViewName("Колонна " + mark);

            // Project browser'da "Раздел проекта" = "КЖ"
            SetSheetProjectSection(sheet, "КЖ");

            sheet.SheetNumber = GetNextSectionSheetNumber("КЖ", sheet.Id);

            result.SheetId = sheet.Id;

            ViewSection longitudinalView = CreateLongitudinalSection(column, geometry, createdRebarIds, mark);
            ViewSection crossView = CreateCrossSection(column, geometry, mark);

            result.LongitudinalViewId = longitudinalView?.Id ?? ElementId.InvalidElementId;
            result.CrossSectionViewId = crossView?.Id ?? ElementId.InvalidElementId;

            ApplyExactViewTemplate(longitudinalView, MainViewTemplateName);
            ApplyExactViewTemplate(crossView, CrossViewTemplateName);

            UseTemplateScale(longitudinalView);
            UseTemplateScale(crossView);

            // Height in millimetres for FitTallView: 304.8 turns feet into mm, so a 10 ft column
            // gives 3048. The crop box height is used when it is larger.
            double verticalExtent = 0;
            // Any failure while reading the crop box leaves the extent at 0, so only the column's
            // geometry height counts.
            try
            {
                BoundingBoxXYZ cb = longitudinalView?.CropBox;
                if (cb != null)
                    verticalExtent = (cb.Max.Y - cb.Min.Y) * 304.8;
            }
            catch { }
            FitTallView(longitudinalView, Math.Max((geometry.TopZ - geometry.BottomZ) * 304.8, verticalExtent));

            // Regenerates so the new views, templates and scales are up to date before annotations
            // are placed in them.
            _doc.Regenerate();

            CreateColumnAnnotations(longitudinalView, crossView, column, geometry, settings, createdRebarIds);

            // PrepareScheduleForMark may return null for any source, so each of the four results
            // is checked on its own.
            ViewSchedule rebarSchedule = PrepareScheduleForMark(rebarScheduleSourceId, mark, "Арматура");
            ViewSchedule concreteSchedule = PrepareScheduleForMark(concreteScheduleSourceId, mark, "Бетон");
            // The element schedule lookup can open a dialog in the middle of sheet creation if no
            // name matches.
            ElementId elementScheduleSourceId = ResolveElementScheduleId();
            ElementId vrsScheduleSourceId = ResolveVrsScheduleId();
            ViewSchedule elementSchedule = PrepareScheduleForMark(elementScheduleSourceId, mark, "Ведомость элементов");
            ViewSchedule vrsSchedule = PrepareScheduleForMark(vrsScheduleSourceId, mark, "ВРС");
            if (rebarSchedule != null)
            {
                result.RebarScheduleId = rebarSchedule.Id;
                // Rebar, element and VRS schedules pass true as the last argument to
                // TryApplyMarkFilter; the concrete schedule passes false.
                result.RebarScheduleWasFiltered = TryApplyMarkFilter(rebarSchedule, mark, true);

                if (WeightNoteCount > 0)
                {
                    // An error while writing the total row is turned into warning text, so the
                    // sheet is still finished.
                    try
                    {
                        massNoteWarning = WriteScheduleTotalRow(rebarSchedule, mark, WeightNoteCount, createdRebarIds, null);
                    }
                    catch (Exception ex)
                    {
                        massNoteWarning = "Жами масса ёзилмади: " + ex.Message;
                    }
                }
            }
            if (concreteSchedule != null)
            {
                result.ConcreteScheduleId = concreteSchedule.Id;
                result.ConcreteScheduleWasFiltered = TryApplyMarkFilter(concreteSchedule, mark, false);
            }
            if (elementSchedule != null)
            {
                result.ElementScheduleId = elementSchedule.Id;
                result.ElementScheduleWasFiltered = TryApplyMarkFilter(elementSchedule, mark, true);
            }
            if (vrsSchedule != null)
            {
                result.VrsScheduleId = vrsSchedule.Id;
                result.VrsScheduleWasFiltered = TryApplyMarkFilter(vrsSchedule, mark, true);
                HideZeroValueColumnsInVrs(vrsSchedule);
            }

            // Regenerates again so the filtered schedules are current before their size is used
            // for layout.
            _doc.Regenerate();
            PlaceOnSheet(sheet, longitudinalView, crossView, result.RebarScheduleId, result.ConcreteScheduleId, result.ElementScheduleId, result.VrsScheduleId);

            // Larger formats are tried in order; each format that is applied clears the sheet
            // and lays everything out again. The loop stops at the first format that fits, and
            // otherwise ends on the last format that was applied.
            if (!PlacementsFit(sheet))
            {
                bool placed = false;
                foreach (SheetFormat largerFormat in LargerSheetFormats(sheet))
                {
                    if (SetSheetFormat(sheet, largerFormat))
                    {
                        ClearSheetPlacements(sheet, false);
                        PlaceOnSheet(sheet, longitudinalView, crossView, result.RebarScheduleId, result.ConcreteScheduleId, result.ElementScheduleId, result.VrsScheduleId);
                        placed = true;
                        result.SheetFormatNote = $"Кўринишлар сиғмагани учун лист формати {largerFormat} га ўзгартирилди.";
                        if (PlacementsFit(sheet))
                            break;
                    }
                }

                // No format could be applied. The first layout stays; only a sheet with no
                // viewports gets laid out again.
                if (!placed)
                {
                    // Формат бутунлай ўзгартира олмаганимизда, ҳеч бўлмаса имkon борича оқилона
                    // жойлаштирилган вариантни сақлаб қоламиз
                    if (new FilteredElementCollector(_doc, sheet.Id).OfClass(typeof(Viewport)).GetElementCount() == 0)
                        PlaceOnSheet(sheet, longitudinalView, crossView, result.RebarScheduleId, result.ConcreteScheduleId, result.ElementScheduleId, result.VrsScheduleId);

                    result.SheetFormatNote = "Кўринишлар листга тўлиқ сиғмади: штампда «Формат»/«Кратность» параметрлари топилмади.";
                }
                else if (!PlacementsFit(sheet))
                {
                    result.SheetFormatNote = "Кўринишлар энг катта форматга ҳам тўлиқ сиғмади.";
                }
            }

            // The text note is a fallback: it is tried only when writing the total row returned a
            // message or threw.
            if (WeightNoteCount > 0 && !string.IsNullOrWhiteSpace(massNoteWarning))
            {
                string placedMassNote = PlaceWeightTextNote(sheet, result.RebarScheduleId, mark, WeightNoteCount, createdRebarIds);
                // A null result means the note was not placed, so the earlier warning is kept.
                if (placedMassNote != null)
                    massNoteWarning = placedMassNote;
            }

            if (!string.IsNullOrWhiteSpace(massNoteWarning))
            {
                // The mass message is added after any format note, on a new line.
                result.SheetFormatNote = string.IsNullOrWhiteSpace(result.SheetFormatNote)
                    ? massNoteWarning
                    : result.SheetFormatNote + "\n" + massNoteWarning;
            }

            return result;
        }

        private string PlaceWeightTextNote(ViewSheet sheet, ElementId rebarScheduleId, string mark, int count, IList<ElementId> rebarIds)
        {
            try
            {
                // Null means "nothing placed", so the caller keeps its own warning; an empty list
                // or a count below 1 ends here.
                if (sheet == null || rebarIds == null || count < 1)
                    return null;

                // Nonpositive mass, for example when no rebar id resolves, places no note.
                double massKg = ComputeRebarMassKg(rebarIds);
                if (massKg <= 0)
                    return null;

                CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
                // Uses ru-RU number format. For example, count 3 and 120.5 kg give "Колонна Км-1:
                // 3 шт. × 120,5 кг = 361,5 кг".
                string noteText = $"Колонна {mark}: {count.ToString(ru)} шт. × {massKg.ToString("0.0", ru)} кг = {Math.Round(massKg * count, 1).ToString("0.0", ru)} кг";

                // Regenerates so the schedule instances on the sheet have current bounding boxes.
                _doc.Regenerate();

                BoundingBoxXYZ scheduleBox = null;
                foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(_doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                {
                    if (ssi.IsTitleblockRevisionSchedule) continue;
                    // With a valid rebar schedule id, only that schedule's instance counts.
                    // Otherwise the first non-revision schedule with a bounding box is used.
                    if (rebarScheduleId != null && rebarScheduleId != ElementId.InvalidElementId && ssi.ScheduleId != rebarScheduleId)
                        continue;

                    scheduleBox = ssi.get_BoundingBox(sheet);
                    if (scheduleBox != null)
                        break;
                }

                if (scheduleBox == null)
                    return null;

                // The note uses the document's default text note type; without one, nothing is
                // placed.
                ElementId textTypeId = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                if (textTypeId == null || textTypeId == ElementId.InvalidElementId)
                    return null;

                // The note lines up with the schedule's left edge and sits Mm(6) above its top
                // edge.
                double anchorX = scheduleBox.Min.X;
                double topY = scheduleBox.Max.Y + Mm(6);

                TextNote.Create(_doc, sheet.Id, new XYZ(anchorX, topY, 0), noteText, textTypeId);
                return $"Жами масса жадвал тепасига матн билан ёзилди: {noteText}.";
            }
            catch { return null; }
        }
    }
}
