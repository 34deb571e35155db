/*
 * Supports column documentation by spotting diameter and total columns in schedules, reading
 * numeric schedule cells, laying views and schedules out on a sheet, writing mark and rebar-type
 * parameters, and numbering rebar positions. Sheet layout measures each schedule once with
 * temporary instances and caches its top-right offset and height in _scheduleOffsets. It then
 * stacks the schedules down the right edge using bottoms recorded in _scheduleBottoms. The main
 * rebar-type key row is searched for once and cached in _mainKeyId behind _mainKeySearched. Many
 * Revit calls are wrapped so that a failure skips one step instead of aborting, and methods that
 * create, move, set or delete elements need an open transaction from the caller.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    public partial class ColumnDocumentationService
    {
        /// <summary>
        /// Collects, in schedule field order and with hidden fields included, every field whose
        /// heading reads as a bar diameter or as a total column. Returns an empty list when the
        /// schedule or its definition is null.
        /// </summary>
        private List<ScheduleField> GetVrsOptimizationFields(ViewSchedule schedule)
        {
            var result = new List<ScheduleField>();
            if (schedule == null || schedule.Definition == null)
                return result;

            var definition = schedule.Definition;
            foreach (var fieldId in definition.GetFieldOrder())
            {
                var field = definition.GetField(fieldId);
                if (field == null)
                    continue;

                if (IsVrsDiameterField(field) || IsVrsTotalField(field))
                    result.Add(field);
            }

            return result;
        }

        /// <summary>
        /// Treats a field as a diameter column when its heading parses as a number in (0, 100]
        /// after diameter signs, "ф", "мм" and spaces are dropped and a comma becomes a point.
        /// Lowercasing first lets one replacement cover both cases. Example: "Ø 12 мм" becomes "12"
        /// and passes, "⌀8,5" becomes "8.5" and passes, and "120" fails the range check.
        /// </summary>
        private bool IsVrsDiameterField(ScheduleField field)
        {
            if (field == null)
                return false;

            string text = GetVrsFieldText(field);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var normalized = text.Trim()
                .ToLowerInvariant()
                .Replace("⌀", "")
                .Replace("Ø", "")
                .Replace("ø", "")
                .Replace("ф", "")
                .Replace("мм", "")
                .Replace(" ", "")
                .Replace("\u00A0", "")
                .Replace(",", ".");

            // AllowDecimalPoint permits no sign, so "-12" is not a diameter, and zero is excluded
            // by the lower bound.
            return double.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value)
                && value > 0 && value <= 100;
        }

        private bool IsVrsTotalField(ScheduleField field)
        {
            if (field == null)
                return false;

            string text = GetVrsFieldText(field);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // The match is exact after trimming and lowercasing, so both spellings count in any
            // letter case, but a heading with extra words does not.
            var normalized = text.Trim().ToLowerInvariant();
            return normalized == "итого" || normalized == "имтого";
        }

        /// <summary>
        /// Prefers the column heading and falls back to the field name. Exceptions from either read
        /// are swallowed, and the result is trimmed and never null.
        /// </summary>
        private string GetVrsFieldText(ScheduleField field)
        {
            if (field == null)
                return string.Empty;

            try
            {
                var heading = field.ColumnHeading;
                if (!string.IsNullOrWhiteSpace(heading))
                    return heading.Trim();
            }
            catch
            {
            }

            try
            {
                return (field.GetName() ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps a field to its column in the schedule body by counting only visible fields from
        /// body.FirstColumnNumber, since hidden fields take no column. Example: fields A, B
        /// (hidden) and C with FirstColumnNumber 0 give C index 1. Returns -1 for null inputs or a
        /// target that is hidden or absent.
        /// </summary>
        private int GetVrsVisibleColumnIndex(ScheduleDefinition definition, TableSectionData body, ScheduleField targetField)
        {
            if (definition == null || body == null || targetField == null)
                return -1;

            int columnIndex = body.FirstColumnNumber;
            foreach (var fieldId in definition.GetFieldOrder())
            {
                var field = definition.GetField(fieldId);
                if (field == null || field.IsHidden)
                    continue;

                if (field.FieldId == targetField.FieldId)
                    return columnIndex;

                columnIndex++;
            }

            return -1;
        }

        /// <summary>
        /// Scans every body row, header rows included, and stops at the first cell that parses as
        /// non-zero. Cells that throw on read are skipped, and non-numeric text such as a heading
        /// never counts.
        /// </summary>
        private bool VrsColumnHasNonZeroValue(TableSectionData body, int columnIndex)
        {
            if (body == null)
                return false;

            for (int row = body.FirstRowNumber; row <= body.LastRowNumber; row++)
            {
                string text;
                try
                {
                    text = body.GetCellText(row, columnIndex);
                }
                catch
                {
                    continue;
                }

                if (IsVrsNonZeroValue(text))
                    return true;
            }

            return false;
        }

        private bool IsVrsNonZeroValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Spaces are removed and a decimal comma becomes a point, so "1 250,5" reads as
            // 1250.5. Values within 1e-6 of zero count as zero.
            var normalized = text.Trim()
                .Replace("\u00A0", "")
                .Replace(" ", "")
                .Replace(",", ".");

            if (!double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
                return false;

            return Math.Abs(value) > 0.000001;
        }

        /// <summary>
        /// Unlike IsVrsNonZeroValue, this pulls the first signed decimal run out of the surrounding
        /// text, so units around the number do not block parsing. Example: "Ø12 мм" yields 12, and
        /// "1 250,5 кг" becomes "1250.5кг" and yields 1250.5. Text with no digits returns false
        /// with value 0.
        /// </summary>
        private bool TryParseScheduleNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var normalized = text.Trim()
                .Replace("\u00A0", string.Empty)
                .Replace(" ", string.Empty)
                .Replace(",", ".");

            var match = Regex.Match(normalized, @"[-+]?\d+(?:\.\d+)?" );
            if (!match.Success)
                return false;

            return double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Places the longitudinal and cross-section views, then stacks the four schedules down the
        /// right edge in the order rebar, concrete, element, vrsScheduleId. A null view or an
        /// invalid schedule id is skipped without shifting the others out of order.
        /// </summary>
        private void PlaceOnSheet(
            ViewSheet sheet,
            View longitudinal,
            View crossSection,
            ElementId rebarScheduleId,
            ElementId concreteScheduleId,
            ElementId elementScheduleId,
            ElementId vrsScheduleId)
        {
            if (sheet == null)
                return;

            // With no title block the area falls back to 2.7 by 1.9 feet from the origin (Revit
            // internal units are feet). Width and height are held to at least Mm(500) and Mm(300).
            var titleBlockBounds = GetSheetBounds(sheet);
            double minX = titleBlockBounds?.Min.X ?? 0;
            double maxX = titleBlockBounds?.Max.X ?? 2.7;
            double minY = titleBlockBounds?.Min.Y ?? 0;
            double maxY = titleBlockBounds?.Max.Y ?? 1.9;
            double width = Math.Max(Mm(500), maxX - minX);
            double height = Math.Max(Mm(300), maxY - minY);

            // Anchors are fractions of the area. Example: width 2.7 puts the longitudinal view at
            // minX + 0.54 and the cross-section at minX + 0.972, at half and 77% of the height.
            var longitudinalCenter = new XYZ(minX + width * 0.20, minY + height * 0.50, 0);
            var crossCenter = new XYZ(minX + width * 0.36, minY + height * 0.77, 0);

            if (longitudinal != null)
            {
                try
                {
                    // Regenerating first makes the crop box current, and its height is converted
                    // from feet to millimetres (×304.8) for FitTallView. A failure here leaves the
                    // view as it is, and placement continues.
                    _doc.Regenerate();
                    var cropBox = longitudinal.CropBox;
                    if (cropBox != null)
                    {
                        double cropHeightMm = (cropBox.Max.Y - cropBox.Min.Y) * 304.8;
                        FitTallView(longitudinal, cropHeightMm);
                    }
                }
                catch
                {
                }
            }

            // The longitudinal viewport is created only when the API allows the view on this
            // sheet. It is numbered "0" and the cross-section "1".
            if (longitudinal != null && Viewport.CanAddViewToSheet(_doc, sheet.Id, longitudinal.Id))
            {
                var longitudinalViewport = Viewport.Create(_doc, sheet.Id, longitudinal.Id, longitudinalCenter);
                SetViewportDetailNumber(longitudinalViewport, "0");

                try
                {
                    // The placed outline is measured on the sheet. If it is taller than 620 mm,
                    // the view is fitted again with the rendered height times the view scale and
                    // then re-centred on the same anchor. Example: 700 mm at scale 25 passes 17500
                    // to FitTallView.
                    _doc.Regenerate();
                    Outline rendered = longitudinalViewport.GetBoxOutline();
                    double renderedHeightMm = (rendered.MaximumPoint.Y - rendered.MinimumPoint.Y) * 304.8;
                    if (renderedHeightMm > 310 * 2.0 && longitudinal.Scale > 0)
                    {
                        FitTallView(longitudinal, renderedHeightMm * longitudinal.Scale);
                        _doc.Regenerate();
                        longitudinalViewport.SetBoxCenter(longitudinalCenter);
                    }
                }
                catch
                {
                }
            }

            if (crossSection != null && Viewport.CanAddViewToSheet(_doc, sheet.Id, crossSection.Id))
            {
                var crossSectionViewport = Viewport.Create(_doc, sheet.Id, crossSection.Id, crossCenter);
                SetViewportDetailNumber(crossSectionViewport, "1");
            }

            // Schedules hang from rightLimit = maxX − Mm(10), the first top sits at maxY − Mm(14),
            // and each later top lies Mm(6) below the previous bottom.
            double gap = Mm(10);
            double top = Mm(14);
            double scheduleGap = Mm(6);
            double rightLimit = maxX - gap;
            double nextTop = maxY - top;

            // Measuring all four schedules first fills _scheduleOffsets, so the placements below
            // need no regenerate each.
            MeasureSchedules(
                sheet,
                new[]
                {
                    rebarScheduleId,
                    concreteScheduleId,
                    elementScheduleId,
                    vrsScheduleId
                });

            // When a schedule is not placed, its instance is null and GetNextScheduleTop returns
            // nextTop unchanged, so the next schedule takes the free slot.
            var bbsInstance = CreateAndAlignScheduleTopRight(sheet, rebarScheduleId, rightLimit, nextTop);
            nextTop = GetNextScheduleTop(sheet, bbsInstance, nextTop, scheduleGap);

            var concreteInstance = CreateAndAlignScheduleTopRight(sheet, concreteScheduleId, rightLimit, nextTop);
            nextTop = GetNextScheduleTop(sheet, concreteInstance, nextTop, scheduleGap);

            var elementInstance = CreateAndAlignScheduleTopRight(sheet, elementScheduleId, rightLimit, nextTop);
            nextTop = GetNextScheduleTop(sheet, elementInstance, nextTop, scheduleGap);

            CreateAndAlignScheduleTopRight(sheet, vrsScheduleId, rightLimit, nextTop);
        }

        /// <summary>
        /// Prefers the bottom recorded in _scheduleBottoms at creation. Otherwise it regenerates
        /// and reads the instance's bounding box, and if both fail it returns the current top.
        /// </summary>
        private double GetNextScheduleTop(
            ViewSheet sheet,
            ScheduleSheetInstance instance,
            double currentTop,
            double gap)
        {
            if (sheet == null || instance == null)
                return currentTop;

            if (_scheduleBottoms.TryGetValue(instance.Id, out double measuredBottom))
                return measuredBottom - gap;

            try
            {
                _doc.Regenerate();
                var bbox = instance.get_BoundingBox(sheet);
                if (bbox != null)
                    return bbox.Min.Y - gap;
            }
            catch
            {
            }

            return currentTop;
        }

        /// <summary>
        /// Places one temporary instance at the sheet origin for each schedule id not yet cached,
        /// regenerates once for all of them, stores each box's top-right corner and height, then
        /// deletes the probes. Because a probe sits at XYZ.Zero, box.Max is directly the offset of
        /// the top-right corner from the insertion point. Null, invalid or already cached ids are
        /// skipped. A probe with no bounding box leaves no entry, so its schedule takes the
        /// measuring path in CreateAndAlignScheduleTopRight.
        /// </summary>
        private void MeasureSchedules(ViewSheet sheet, IEnumerable<ElementId> scheduleIds)
        {
            var probes = new List<KeyValuePair<ElementId, ScheduleSheetInstance>>();

            foreach (var scheduleId in scheduleIds)
            {
                if (scheduleId == null
                    || scheduleId == ElementId.InvalidElementId
                    || _scheduleOffsets.ContainsKey(scheduleId))
                    continue;

                try
                {
                    var probe = ScheduleSheetInstance.Create(_doc, sheet.Id, scheduleId, XYZ.Zero);
                    probes.Add(new KeyValuePair<ElementId, ScheduleSheetInstance>(scheduleId, probe));
                }
                catch
                {
                }
            }

            if (probes.Count == 0)
                return;

            _doc.Regenerate();

            foreach (var probe in probes)
            {
                var box = probe.Value.get_BoundingBox(sheet);
                if (box == null)
                    continue;

                _scheduleOffsets[probe.Key] = new ScheduleOffset
                {
                    Right = box.Max.X,
                    Top = box.Max.Y,
                    Height = box.Max.Y - box.Min.Y
                };
            }

            try
            {
                // All probes are removed in one call before the real instances are created, and a
                // failed delete is swallowed.
                _doc.Delete(probes.Select(t => t.Value.Id).ToList());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Places a schedule so the top-right corner of its box lands on (targetRight, targetTop),
        /// records its bottom in _scheduleBottoms and returns the instance. Returns null on invalid
        /// input or any exception.
        /// </summary>
        private ScheduleSheetInstance CreateAndAlignScheduleTopRight(
            ViewSheet sheet,
            ElementId scheduleId,
            double targetRight,
            double targetTop)
        {
            if (sheet == null || scheduleId == null || scheduleId == ElementId.InvalidElementId)
                return null;

            try
            {
                // With a cached offset, the insertion point is the target minus the offset.
                // Example: offset.Right 0.5 and targetRight 2.6 give insertion X 2.1, so the right
                // edge falls at 2.6. The bottom is targetTop − offset.Height, found without
                // regenerating.
                if (_scheduleOffsets.TryGetValue(scheduleId, out ScheduleOffset offset))
                {
                    var cachedInstance = ScheduleSheetInstance.Create(
                        _doc,
                        sheet.Id,
                        scheduleId,
                        new XYZ(targetRight - offset.Right, targetTop - offset.Top, 0));

                    _scheduleBottoms[cachedInstance.Id] = targetTop - offset.Height;
                    return cachedInstance;
                }

                // Without a cache entry, the schedule is placed at the target, measured after a
                // regenerate, and moved by the gap between its top-right corner and the target.
                // Moves shorter than 1e-9 are skipped.
                var instance = ScheduleSheetInstance.Create(_doc, sheet.Id, scheduleId, new XYZ(targetRight, targetTop, 0));
                _doc.Regenerate();

                var box = instance.get_BoundingBox(sheet);
                if (box != null)
                {
                    XYZ translation = new XYZ(targetRight - box.Max.X, targetTop - box.Max.Y, 0);
                    if (translation.GetLength() > 1e-9)
                        ElementTransformUtils.MoveElement(_doc, instance.Id, translation);

                    // The bottom is the measured one shifted by the move. The offset is stored
                    // relative to the insertion point, in the same form MeasureSchedules records,
                    // so later placements of this schedule take the cached path.
                    _scheduleBottoms[instance.Id] = box.Min.Y + translation.Y;
                    _scheduleOffsets[scheduleId] = new ScheduleOffset
                    {
                        Right = box.Max.X - targetRight,
                        Top = box.Max.Y - targetTop,
                        Height = box.Max.Y - box.Min.Y
                    };
                }

                return instance;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the detail number only when the parameter exists, is writable and holds text. An
        /// exception from Set is swallowed, so placement continues.
        /// </summary>
        private void SetViewportDetailNumber(Viewport viewport, string number)
        {
            if (viewport == null)
                return;

            try
            {
                var parameter = viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
                    parameter.Set(number);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the title block's box in sheet coordinates, or null when GetTitleBlockInstance
        /// finds none, which makes PlaceOnSheet use its default area.
        /// </summary>
        private BoundingBoxXYZ GetSheetBounds(ViewSheet sheet)
        {
            return GetTitleBlockInstance(sheet)?.get_BoundingBox(sheet);
        }

        /// <summary>
        /// Reads the built-in mark first and the "Марка" parameter only when the built-in one is
        /// absent. A null AsString falls back to the formatted value, and a missing parameter gives
        /// an empty string.
        /// </summary>
        private string GetMark(Element element)
        {
            if (element == null)
                return string.Empty;

            var mark = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) ?? element.LookupParameter("Марка");
            if (mark == null)
                return string.Empty;

            return mark.AsString() ?? mark.AsValueString() ?? string.Empty;
        }

        /// <summary>
        /// Unlike SetTextParameter, this throws InvalidOperationException for a missing, read-only
        /// or non-text mark, so the caller cannot miss a failed write.
        /// </summary>
        private void SetMark(Element element, string value)
        {
            if (element == null)
                return;

            var parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) ?? element.LookupParameter("Марка");
            if (parameter == null || parameter.IsReadOnly)
                throw new InvalidOperationException("Колоннада 'Марка' параметри топилмади ёки у read-only.");

            if (parameter.StorageType == StorageType.String)
            {
                parameter.Set(value);
                return;
            }

            throw new InvalidOperationException("Колоннада 'Марка' параметри матн типида эмас.");
        }

        /// <summary>
        /// Looks the parameter up by name first and falls back to the built-in mark only for the
        /// name "Марка" in any case. Missing, read-only or non-text parameters and failed writes
        /// are silently ignored, and null is written as an empty string.
        /// </summary>
        private void SetTextParameter(Element element, string parameterName, string value)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
                return;

            var parameter = element.LookupParameter(parameterName);
            if (parameter == null && string.Equals(parameterName, "Марка", StringComparison.OrdinalIgnoreCase))
                parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);

            if (parameter == null || parameter.IsReadOnly)
                return;

            try
            {
                if (parameter.StorageType == StorageType.String)
                    parameter.Set(value ?? string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the two names in order and stops at the first successful write. An ElementId
        /// parameter is set to the key row from FindMainRebarTypeKeyId, and a text parameter takes
        /// RebarTypeValue. Anything else, including an ElementId parameter with no key found, gets
        /// SetValueString with "1. Основная" and then RebarTypeValue. Returns false when no
        /// parameter accepted a value.
        /// </summary>
        private bool SetRebarTypeToMain(Element element)
        {
            if (element == null)
                return false;

            string[] parameterNames = { "Тип арматуры", "ADSK_Тип арматуры" };

            foreach (string parameterName in parameterNames)
            {
                var parameter = element.LookupParameter(parameterName);
                if (parameter == null || parameter.IsReadOnly)
                    continue;

                try
                {
                    if (parameter.StorageType == StorageType.ElementId)
                    {
                        ElementId mainKeyId = FindMainRebarTypeKeyId();
                        if (mainKeyId != null && mainKeyId != ElementId.InvalidElementId)
                        {
                            parameter.Set(mainKeyId);
                            return true;
                        }
                    }

                    if (parameter.StorageType == StorageType.String)
                    {
                        parameter.Set(RebarTypeValue);
                        return true;
                    }

                    if (parameter.SetValueString("1. Основная") || parameter.SetValueString(RebarTypeValue))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the search at most once per service instance. _mainKeySearched is set even when the
        /// result is InvalidElementId, so a failed search is not repeated.
        /// </summary>
        private ElementId FindMainRebarTypeKeyId()
        {
            if (!_mainKeySearched)
            {
                _mainKeyId = SearchMainRebarTypeKeyId();
                _mainKeySearched = true;
            }

            return _mainKeyId;
        }

        private ElementId SearchMainRebarTypeKeyId()
        {
            // Candidate key schedules are non-templates whose names contain both "ключ" and
            // "армат" by ContainsIgnoreCase. Names containing "типы" are tried first, then the
            // rest by name.
            var schedules = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(x => !x.IsTemplate)
                .Where(x => ContainsIgnoreCase(x.Name, "ключ") && ContainsIgnoreCase(x.Name, "армат"))
                .OrderByDescending(x => ContainsIgnoreCase(x.Name, "типы"))
                .ThenBy(x => x.Name)
                .ToList();

            foreach (var schedule in schedules)
            {
                IList<Element> rows;
                try
                {
                    // Collecting with the schedule id returns the elements shown in that schedule,
                    // that is its key rows. A schedule that throws here is skipped.
                    rows = new FilteredElementCollector(_doc, schedule.Id)
                        .WhereElementIsNotElementType()
                        .ToElements();
                }
                catch
                {
                    continue;
                }

                // The highest-scoring row wins, and the strict comparison keeps the earliest row
                // on ties. GetMainRebarKeyScore returns 0 or at least 70, so the threshold of 50
                // accepts any row with some match; with no match the next schedule is tried.
                Element best = null;
                int bestScore = 0;

                foreach (var row in rows)
                {
                    if (row == null)
                        continue;

                    int score = GetMainRebarKeyScore(row);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = row;
                    }
                }

                if (best != null && bestScore >= 50)
                    return best.Id;
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Builds a score from three sources, raising it only through Math.Max: the row name, three
        /// named parameters and every parameter on the row. Example: a row whose name matches
        /// nothing but whose "ADSK_Комплект" equals RebarTypeValue gets 95, and the last pass can
        /// give at most 90, so 95 stands.
        /// </summary>
        private int GetMainRebarKeyScore(Element row)
        {
            int score = 0;

            string name = row.Name ?? string.Empty;
            if (string.Equals(name.Trim(), "1. Основная", StringComparison.OrdinalIgnoreCase))
                score = Math.Max(score, 100);
            else if (string.Equals(name.Trim(), RebarTypeValue, StringComparison.OrdinalIgnoreCase))
                score = Math.Max(score, 90);
            else if (ContainsIgnoreCase(name, "основная"))
                score = Math.Max(score, 70);

            string[] names = { "Ключевое имя", "ADSK_Комплект", "Тип арматуры" };
            foreach (string parameterName in names)
            {
                var parameter = row.LookupParameter(parameterName);
                string value = GetParameterDisplayValue(parameter);
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                if (string.Equals(value.Trim(), "1. Основная", StringComparison.OrdinalIgnoreCase))
                    score = Math.Max(score, 100);
                else if (string.Equals(value.Trim(), RebarTypeValue, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value.Trim(), "основная", StringComparison.OrdinalIgnoreCase))
                {
                    // A match in "ADSK_Комплект" ranks above the same match in the other two
                    // names, 95 against 90.
                    score = Math.Max(score, parameterName == "ADSK_Комплект" ? 95 : 90);
                }
                else if (ContainsIgnoreCase(value, "основная"))
                {
                    score = Math.Max(score, 70);
                }
            }

            // This pass catches the exact text in any parameter at a lower score than the named
            // matches. An exception while enumerating keeps the score reached so far.
            try
            {
                foreach (Parameter parameter in row.Parameters)
                {
                    string value = GetParameterDisplayValue(parameter);
                    if (string.Equals(value?.Trim(), "1. Основная", StringComparison.OrdinalIgnoreCase))
                        score = Math.Max(score, 90);
                    else if (string.Equals(value?.Trim(), "основная", StringComparison.OrdinalIgnoreCase))
                        score = Math.Max(score, 80);
                }
            }
            catch
            {
            }

            return score;
        }

        /// <summary>
        /// Text parameters give their raw string and others their formatted value. Null or any
        /// exception yields an empty string.
        /// </summary>
        private string GetParameterDisplayValue(Parameter parameter)
        {
            if (parameter == null)
                return string.Empty;

            try
            {
                if (parameter.StorageType == StorageType.String)
                    return parameter.AsString() ?? string.Empty;

                return parameter.AsValueString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes value to the first writable parameter among parameterNames that accepts it, with
        /// the same "Марка" fallback as SetTextParameter. Non-text parameters go through
        /// SetValueString, and when that returns false or throws, the next name is tried. Returns
        /// false when none took the value.
        /// </summary>
        private bool SetFlexibleParameter(Element element, IEnumerable<string> parameterNames, string value)
        {
            if (element == null || parameterNames == null)
                return false;

            foreach (string name in parameterNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var parameter = element.LookupParameter(name);
                if (parameter == null && string.Equals(name, "Марка", StringComparison.OrdinalIgnoreCase))
                    parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (parameter == null || parameter.IsReadOnly)
                    continue;

                try
                {
                    if (parameter.StorageType == StorageType.String)
                    {
                        parameter.Set(value ?? string.Empty);
                        return true;
                    }

                    if (parameter.SetValueString(value ?? string.Empty))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Bars with the same type name, shape name and rounded diameter share one position number.
        /// Groups are ordered by diameter, then element length, both descending, then by type id.
        /// Numbers count up from 1 separately for each prefix. Example: three groups in that order
        /// with prefixes "", "K" and "" get 1, 1 and 2.
        /// </summary>
        private void AssignRebarPositions(IList<ElementId> rebarIds)
        {
            if (rebarIds == null || rebarIds.Count == 0)
                return;

            var groups = new Dictionary<string, List<Rebar>>(StringComparer.OrdinalIgnoreCase);
            foreach (var rebarId in rebarIds)
            {
                if (!(_doc.GetElement(rebarId) is Rebar rebar))
                    continue;

                // A shape whose element is not found is keyed by its id value. A failed read
                // leaves the shape name empty or the diameter 0, and that still forms a key.
                string typeName = _doc.GetElement(rebar.GetTypeId())?.Name ?? string.Empty;
                string shapeName = string.Empty;
                try
                {
                    var shapeId = rebar.GetShapeId();
                    shapeName = _doc.GetElement(shapeId)?.Name ?? shapeId.Value.ToString();
                }
                catch
                {
                }

                double diameter = 0;
                try
                {
                    var diameterParameter = rebar.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
                    if (diameterParameter != null && diameterParameter.StorageType == StorageType.Double)
                        diameter = diameterParameter.AsDouble();
                }
                catch
                {
                }

                // The diameter is divided by Mm(1) and rounded to a whole number, so near-equal
                // diameters fall into one group. Example: type "A", shape "B" and a result of 12
                // give key "A|B|12", and keys compare ignoring case.
                string key = $"{typeName}|{shapeName}|{Math.Round(diameter / Mm(1)):0}";
                if (!groups.TryGetValue(key, out var group))
                {
                    group = new List<Rebar>();
                    groups.Add(key, group);
                }

                group.Add(rebar);
            }

            // The first bar of each group stands for the whole group, both when sorting and when
            // reading the prefix.
            var sortedGroups = groups.Values
                .OrderByDescending(g => GetRebarDiameter(g.FirstOrDefault()))
                .ThenByDescending(g => GetRebarElementLength(g.FirstOrDefault()))
                .ThenBy(g => g.FirstOrDefault()?.GetTypeId().Value ?? 0)
                .ToList();

            var nextByPrefix = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in sortedGroups)
            {
                var sample = group.FirstOrDefault();
                string prefix = (GetRebarPositionPrefix(sample) ?? string.Empty).Trim();
                if (!nextByPrefix.TryGetValue(prefix, out int nextIndex))
                    nextIndex = 1;

                foreach (var rebar in group)
                    SetPositionParameter(rebar, nextIndex);

                // The counter advances once per group, not per bar, so every bar in a group gets
                // the same nextIndex.
                nextByPrefix[prefix] = nextIndex + 1;
            }
        }

        /// <summary>
        /// Returns the first non-blank value among the listed prefix names, in that order, trimmed.
        /// Text parameters give their raw string and others their formatted value, and a failed
        /// read moves on to the next name.
        /// </summary>
        private string GetRebarPositionPrefix(Element element)
        {
            if (element == null)
                return string.Empty;

            string[] names =
            {
                "ADSK_Деталь_Префикс",
                "ADSK_Префикс позиции",
                "ADSK_Префикс",
                "Префикс позиции",
                "Префикс"
            };

            foreach (string name in names)
            {
                var parameter = element.LookupParameter(name);
                if (parameter == null)
                    continue;

                try
                {
                    string value = parameter.StorageType == StorageType.String
                        ? parameter.AsString()
                        : parameter.AsValueString();

                    if (!string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }
                catch
                {
                }
            }

            return string.Empty;
        }
    }
}
