/*
 * Builds or refreshes the door/window-type schedule for the kind in JadvalKind.Current, and
 * returns it. Build first settles which schedule to use. It may reuse the schedule that has the
 * target name, delete it and duplicate the project schedule with the most floor columns, or create
 * a blank one for the kind's category. It then rebuilds that schedule's columns, filters and
 * grouping from a fixed list of Col descriptors, with floor columns placed before the count
 * column. After regeneration it redraws the header section as a title row over two caption rows
 * and hides the border between the note and spacer columns. Every step edits the document
 * directly, and problems are added as text to the caller's warnings and report lists rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    /// <summary>
    /// Эшик/дарча спецификация жадвали: поэтажной шаблон асосида ёки янгидан яратилади,
    /// DWG шаклидаги гуруҳли сарлавҳа билан.
    /// </summary>
    public static class EshikSchedule
    {
        /// <summary>
        /// Non-curtain kinds match the mark column by this parameter name; the name column is
        /// always looked up by name, ignoring case.
        /// </summary>
        private const string MarkParam = "ADSK_Марка";
        private const string NameParam = "ADSK_Наименование";

        /// <summary>Ёрдамчи устун шрифт баландлиги (pt).</summary>
        private const double RowPt = 15.08;

        /// <summary>
        /// Read from JadvalKind.Current on each access, so the lookup name, the rename and the
        /// report all follow whichever kind is current at call time.
        /// </summary>
        public static string ViewName { get { return JadvalKind.Current.ScheduleName; } }

        public static string TitleText { get { return JadvalKind.Current.TitleText; } }

        /// <summary>
        /// floors maps floor numbers to captions; when it is null or empty, no template is searched
        /// and no floor columns are built. warnings and report must be non-null, because report is
        /// written on every path. groupSections adds a description grouping with headers and
        /// footers above the mark grouping.
        /// </summary>
        public static ViewSchedule Build(Document doc, bool groupSections,
            System.Collections.Generic.Dictionary<int, string> floors,
            System.Collections.Generic.List<string> warnings,
            System.Collections.Generic.List<string> report)
        {
            // The existing schedule is found by exact name, and the first match wins.
            ViewSchedule vs = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>().FirstOrDefault(v => v.Name == ViewName);
            ViewSchedule floorTpl = floors != null && floors.Count > 0 ? FloorTemplate(doc) : null;
            if (floorTpl == null && floors != null && floors.Count > 0)
            {
                report.Add(PelraRel.Core.Localization.Lang.Pick(
                    "Шаблонда поэтажной жадвал топилмади — қаватлар устунларисиз, фақат «всего».",
                    "В шаблоне нет поэтажной спецификации — без столбцов этажей, только «всего»."));
            }
            // An existing schedule is discarded when a floor template will be duplicated, or when
            // any of its fields still starts with the kind's parameter prefix; otherwise it is
            // reused in place and its fields are stripped further down.
            if (vs != null && (floorTpl != null || HasOldFields(vs)))
            {
                doc.Delete(vs.Id);
                vs = null;
            }
            // Evaluated after the possible deletion, so a deleted-and-rebuilt schedule is reported
            // as created rather than updated.
            bool isNew = vs == null;
            bool fromTemplate = false;
            if (vs == null && floorTpl != null)
            {
                try
                {
                    // A failed rename is ignored, so the copy can keep the name Revit gave the
                    // duplicate.
                    ElementId newId = floorTpl.Duplicate(ViewDuplicateOption.Duplicate);
                    vs = doc.GetElement(newId) as ViewSchedule;
                    fromTemplate = vs != null;
                    if (vs != null) { try { vs.Name = ViewName; } catch { } }
                }
                catch (Exception ex) { warnings.Add("Поэтажной жадвал нусхаланмади: " + ex.Message); }
            }
            // Reached when there is no template or when duplication failed; a blank schedule of
            // the kind's category is created instead.
            if (vs == null)
            {
                vs = ViewSchedule.CreateSchedule(doc, new ElementId(JadvalKind.Current.Category));
                try { vs.Name = ViewName; } catch { }
            }
            // The copy takes the title, header and body text types of a freshly created default
            // schedule instead of keeping the template's.
            if (fromTemplate) CopyDefaultTextTypes(doc, vs);
            if (!JadvalKind.Current.IsCurtain)
            {
                // floors is non-null whenever fromTemplate is true, because a template is only
                // searched for when floors has entries.
                report.Add(fromTemplate
                    ? PelraRel.Core.Localization.Lang.Pick(
                        "Поэтажной: «" + floorTpl.Name + "» асосида, қаватлар: " +
                            string.Join(", ", floors.Keys.OrderBy(x => x)) + ".",
                        "Поэтажная: на основе «" + floorTpl.Name + "», этажи: " +
                            string.Join(", ", floors.Keys.OrderBy(x => x)) + ".")
                    : PelraRel.Core.Localization.Lang.Pick(
                        "Поэтажной ишлатилмади: «Уровень элемента» ёзилган қаватлар " +
                            (floors != null ? floors.Count : 0).ToString() +
                            " та, шаблон " + (floorTpl != null ? "«" + floorTpl.Name + "»" : "топилмади") + ".",
                        "Поэтажная не использована: этажей с «Уровень элемента»: " +
                            (floors != null ? floors.Count : 0).ToString() +
                            ", шаблон: " + (floorTpl != null ? "«" + floorTpl.Name + "»" : "не найден") + "."));
            }

            ScheduleDefinition sd = vs.Definition;
            // Both lists are emptied first because AddFilter and AddSortGroupField append, and a
            // reused or copied schedule would otherwise keep its old grouping and filters.
            try { sd.ClearSortGroupFields(); } catch { }
            try { sd.ClearFilters(); } catch { }
            var floorCols = new System.Collections.Generic.List<Col>();
            if (fromTemplate)
            {
                // In a template copy every existing field is hidden first. Only formula fields
                // whose number is a key of floors come back, as 11 mm floor columns; other fields
                // stay hidden unless Existing matches them later.
                for (int i = 0; i < sd.GetFieldCount(); i++)
                {
                    ScheduleField f = sd.GetField(i);
                    try { f.IsHidden = true; } catch { }
                    int? no = FloorNumber(f);
                    if (no.HasValue && floors.ContainsKey(no.Value))
                        floorCols.Add(new Col { Field = f, IsFloor = true,
                            Caption = FloorCaption(floors[no.Value], no.Value),
                            Mm = 11, FloorNo = no.Value });
                }
                // Floor columns follow floor number, not their template order: keys -1, 2, 1 give
                // columns -1, 1, 2.
                floorCols = floorCols.OrderBy(x => x.FloorNo).ToList();
                // Each requested floor that has no numbered formula field in the template produces
                // one warning and gets no column.
                foreach (int n in floors.Keys.Where(k => floorCols.All(x => x.FloorNo != k)))
                    warnings.Add("Шаблон жадвалида " + n + "-қават устуни йўқ.");
            }
            else while (sd.GetFieldCount() > 0) sd.RemoveField(sd.GetFieldId(0));

            JadvalKind kind = JadvalKind.Current;
            // Kept hidden, and used only as the outer grouping key when groupSections is set.
            Col desc = new Col { Bip = BuiltInParameter.ALL_MODEL_DESCRIPTION,
                Caption = "Описание", Hidden = true };
            // Curtain kinds read the built-in mark; other kinds read the named shared parameter.
            Col mark = new Col
            {
                Param = kind.IsCurtain ? null : MarkParam,
                Bip = kind.IsCurtain ? BuiltInParameter.ALL_MODEL_MARK : (BuiltInParameter?)null,
                Caption = "Обознач.\nна плане",
                Mm = 15
            };
            // List order is the final left-to-right column order. The last entry is a 0.001 mm
            // spacer with an empty caption whose only job is to set the row height through its
            // font size.
            List<Col> cols = new List<Col>
            {
                desc,
                mark,
                new Col { Param = NameParam, Caption = "Наименование", Mm = 32, Left = true },
                new Col { Bip = new BuiltInParameter?(kind.WidthBip), IsLength = true, Mm = 12,
                    Caption = "ширина"},
                new Col { Bip = new BuiltInParameter?(kind.HeightBip), IsLength = true, Mm = 12,
                    Caption = "высота"},
                new Col { Count = true, Mm = 11, Caption = "всего" },
                new Col { Param = "ADSK_Примечание", Caption = "Примечание",
                    Mm = 45, Left = true },
                new Col { Bip = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, Caption = string.Empty,
                    Mm = 0.001, Spacer = true }
            };

            // The count column is in the list, so anchor is a valid index, and the floor columns
            // land directly before "всего".
            int anchor = cols.FindIndex(c => c.Count);
            cols.InsertRange(anchor, floorCols);

            IList<SchedulableField> sfs = sd.GetSchedulableFields();
            foreach (Col c in cols)
            {
                try
                {
                    // Floor columns already point at template fields, so they only need to be
                    // shown.
                    if (c.IsFloor)
                    {
                        c.Field.IsHidden = false;
                    }
                    else
                    {
                        // A matching field that is already present is reused, which prevents
                        // duplicate columns in a reused schedule or a template copy.
                        ScheduleField fld = Existing(sd, c);
                        if (fld != null) { c.Field = fld; c.Field.IsHidden = false; }
                        else if (c.Count)
                        {
                            c.Field = sd.AddField(ScheduleFieldType.Count);
                            try { c.Field.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
                        }
                        else
                        {
                            // The field is matched by built-in parameter id or by case-insensitive
                            // name. When none is found, a warning is added and Field stays null,
                            // so every later step skips this column.
                            SchedulableField sf = c.Bip.HasValue
                                ? sfs.FirstOrDefault(f => f.ParameterId == new ElementId(c.Bip.Value))
                                : sfs.FirstOrDefault(f => string.Equals(f.GetName(doc), c.Param, StringComparison.OrdinalIgnoreCase));
                            if (sf == null) { warnings.Add("«" + (c.Param ?? c.Caption) + "» параметри жадвалга қўшилмади."); continue; }
                            c.Field = sd.AddField(sf);
                        }
                    }
                    // A hidden column keeps its Field and still takes part in grouping, but it
                    // gets no heading, width or style.
                    if (c.Hidden) { c.Field.IsHidden = true; continue; }
                    c.Field.ColumnHeading = c.Caption;
                    // Widths are given in millimetres and stored in feet: 32 mm becomes 32 / 304.8
                    // ≈ 0.105 ft.
                    try { c.Field.GridColumnWidth = c.Mm / 304.8; } catch { }
                    if (c.IsLength) Millimetres(c.Field);
                    // The spacer only gets a font-size override of RowPt, which raises the body
                    // row height, and skips alignment.
                    if (c.Spacer)
                    {
                        try
                        {
                            TableCellStyle st = c.Field.GetStyle();
                            var ov = st.GetCellStyleOverrideOptions();
                            ov.FontSize = true;
                            st.SetCellStyleOverrideOptions(ov);
                            st.TextSize = RowPt;
                            c.Field.SetStyle(st);
                        }
                        catch (Exception ex) { warnings.Add("Қатор баландлиги: " + ex.Message); }
                        continue;
                    }
                    PolEksplikatsiya.PolSchedule.CellAlign(c.Field, c.Left
                        ? ScheduleHorizontalAlignment.Left : ScheduleHorizontalAlignment.Center);
                }
                catch (Exception ex) { warnings.Add("Устун «" + (c.Caption ?? c.Param) + "»: " + ex.Message); }
            }

            // A new schedule already adds its fields in list order; a template copy needs SetOrder
            // because its fields keep the template's positions.
            if (fromTemplate)
            {
                SetOrder(sd, cols, warnings);
            }

            // Curtain kinds keep rows whose mark begins with a fixed letter; other kinds keep rows
            // whose mark both has a value and is not empty.
            if (mark.Field != null)
            {
                try
                {
                    if (kind.IsCurtain)
                        sd.AddFilter(new ScheduleFilter(mark.Field.FieldId, ScheduleFilterType.BeginsWith, "В"));
                    else
                    {
                        sd.AddFilter(new ScheduleFilter(mark.Field.FieldId, ScheduleFilterType.HasValue));
                        sd.AddFilter(new ScheduleFilter(mark.Field.FieldId, ScheduleFilterType.NotEqual, string.Empty));
                    }
                }
                catch (Exception ex) { warnings.Add("Жадвал фильтри: " + ex.Message); }
            }

            // With itemizing off, instances with equal grouping values collapse into one row, and
            // the count column gives their number. The flag is set again after grouping is added.
            sd.IsItemized = false;
            // Description is added first, so it is the outer sort and section level; mark groups
            // inside it with no header or footer.
            if (desc.Field != null && groupSections)
            {
                AddGroup(sd, desc.Field, true, true);
            }
            if (mark.Field != null)
            {
                AddGroup(sd, mark.Field, false, false);
            }
            sd.IsItemized = false;
            sd.ShowGrandTotal = false;
            try { sd.ShowTitle = true; sd.ShowHeaders = true; } catch { }
            PolEksplikatsiya.PolSchedule.Title(vs, TitleText);
            // Regeneration makes the table data match the new definition before the header is
            // edited by row and column index; the later calls do the same after each table edit.
            doc.Regenerate();
            // Header layout assumes these columns map one-to-one, in order, onto the body columns.
            var visible = cols.Where(c => !c.Hidden && c.Field != null).ToList();
            GroupHeaders(vs, visible, report, fromTemplate);
            doc.Regenerate();
            HideSpacerSeam(doc, vs, visible, report);
            doc.Regenerate();
            // Inserted at index 0 so the created/updated line comes first in the report.
            report.Insert(0, Lang.Pick(
                (isNew ? "Жадвал яратилди" : "Жадвал янгиланди") + ": «" + ViewName + "».",
                (isNew ? "Спецификация создана" : "Спецификация обновлена") + ": «" + ViewName + "»."));
            return vs;
        }

        /// <summary>
        /// Поэтажной асос: шу категориядаги, қават устунлари энг кўп бўлган жадвал
        /// (подоконник ва отлив жадваллари ҳисобга олинмайди).
        /// </summary>
        private static ViewSchedule FloorTemplate(Document doc)
        {
            // The result is the schedule with the most numbered formula fields. bestCount starts
            // at 1, so a candidate needs at least two, and on a tie the first one found is kept.
            ElementId cat = new ElementId(JadvalKind.Current.Category);
            ViewSchedule best = null;
            int bestCount = 1;
            foreach (ViewSchedule v in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).OfType<ViewSchedule>())
            {
                // Templates, the target schedule itself and schedules of other categories are
                // skipped, along with names containing either of two fixed substrings.
                if (v.IsTemplate || v.Name == ViewName || v.Definition.CategoryId != cat) continue;
                string vn = (v.Name ?? string.Empty).ToLowerInvariant();
                if (vn.Contains("подоконн") || vn.Contains("отлив")) continue;
                ScheduleDefinition sd = v.Definition;
                int cnt = 0;
                for (int i = 0; i < sd.GetFieldCount(); i++)
                    if (FloorNumber(sd.GetField(i)).HasValue) cnt++;
                if (cnt > bestCount) { bestCount = cnt; best = v; }
            }
            return best;
        }

        private static int? FloorNumber(ScheduleField f)
        {
            // Only formula fields can be floor columns. The heading is tried first, then the field
            // name, and a Unicode minus is turned into a hyphen so "−1" parses as -1.
            if (f.FieldType != ScheduleFieldType.Formula) return null;
            int n;
            if (int.TryParse((f.ColumnHeading ?? string.Empty).Trim().Replace('−', '-'), out n)) return n;
            if (int.TryParse((f.GetName() ?? string.Empty).Trim().Replace('−', '-'), out n)) return n;
            return null;
        }

        private static string FloorCaption(string column, int no)
        {
            // Empty caption for floor 3 gives "3\nэтаж"; "2 этаж" becomes "2\nэтаж"; "подвал" is
            // split over two lines; any other caption is kept as it is.
            string s = (column ?? string.Empty).Trim();
            if (s.Length == 0) return no + "\nэтаж";
            if (s.Equals("подвал", StringComparison.OrdinalIgnoreCase)) return "под-\nвал";
            if (s.EndsWith(" этаж", StringComparison.OrdinalIgnoreCase))
                return s.Replace(" этаж", "\nэтаж");
            return s;
        }

        private static ScheduleField Existing(ScheduleDefinition sd, Col c)
        {
            for (int i = 0; i < sd.GetFieldCount(); i++)
            {
                ScheduleField f = sd.GetField(i);
                // A count descriptor matches the first count field. Formula fields are skipped so
                // floor columns are never reused as parameter columns.
                if (c.Count) { if (f.FieldType == ScheduleFieldType.Count) return f; continue; }
                if (f.FieldType == ScheduleFieldType.Formula) continue;    // қаватлар устунлари
                bool match = c.Bip.HasValue
                    ? f.ParameterId == new ElementId(c.Bip.Value)
                    : string.Equals(f.GetName(), c.Param, StringComparison.OrdinalIgnoreCase);
                if (match) return f;
            }
            return null;
        }

        private static void SetOrder(ScheduleDefinition sd, List<Col> cols, List<string> warnings)
        {
            try
            {
                // Fields from cols come first in list order, then every remaining field, hidden
                // template fields included, in its current order. Ids are compared by integer
                // value, and a failure only adds a warning.
                var order = cols.Where(c => c.Field != null).Select(c => c.Field.FieldId).ToList();
                HashSet<int> used = new HashSet<int>(order.Select(id => id.IntegerValue));
                IList<ScheduleFieldId> rest = sd.GetFieldOrder();
                order.AddRange(rest.Where(id => !used.Contains(id.IntegerValue)));
                sd.SetFieldOrder(order);
            }
            catch (Exception ex) { warnings.Add("Устунлар тартиби: " + ex.Message); }
        }

        private static bool HasOldFields(ViewSchedule vs)
        {
            // Ordinal, case-sensitive prefix test on field names; a single match is enough to make
            // Build discard the schedule.
            string pfx = JadvalKind.Current.ParamPrefix;
            ScheduleDefinition sd = vs.Definition;
            for (int i = 0; i < sd.GetFieldCount(); i++)
                if ((sd.GetField(i).GetName() ?? string.Empty).StartsWith(pfx, StringComparison.Ordinal)) return true;
            return false;
        }

        private static void Millimetres(ScheduleField f)
        {
            try
            {
                // Length columns show whole millimetres regardless of the project's unit settings;
                // failures leave the default format.
                FormatOptions fo = new FormatOptions(UnitTypeId.Millimeters) { Accuracy = 1 };
                fo.UseDefault = false;
                f.SetFormatOptions(fo);
            }
            catch { }
        }

        private static void AddGroup(ScheduleDefinition sd, ScheduleField f, bool header, bool footer)
        {
            // Groups sort ascending with no blank line. When a footer is shown, its title and
            // count are turned off, so the footer row stays empty.
            ScheduleSortGroupField g = new ScheduleSortGroupField(f.FieldId, ScheduleSortOrder.Ascending);
            try { g.ShowHeader = header; } catch { }
            try { g.ShowFooter = footer; } catch { }
            if (footer) { try { g.ShowFooterTitle = false; } catch { } try { g.ShowFooterCount = false; } catch { } }
            try { g.ShowBlankLine = false; } catch { }
            sd.AddSortGroupField(g);
        }

        private static void UngroupBodyHeaders(ViewSchedule vs)
        {
            // Each pass scans the first five body rows for one merged cell spanning several
            // columns that Revit allows to ungroup, ungroups it and regenerates. The section is
            // re-read because indices change after each ungroup. It stops when a pass finds
            // nothing, or after 8 passes.
            for (int pass = 0; pass < 8; pass++)
            {
                TableSectionData esh = vs.GetTableData().GetSectionData(SectionType.Body);
                bool didit = false;
                int last = Math.Min(esh.LastRowNumber, esh.FirstRowNumber + 4);
                for (int r = esh.FirstRowNumber; r <= last && !didit; r++)
                    for (int c = esh.FirstColumnNumber; c <= esh.LastColumnNumber && !didit; c++)
                    {
                        try
                        {
                            TableMergedCell mc = esh.GetMergedCell(r, c);
                            if (mc.Right <= mc.Left) continue;
                            if (!vs.CanUngroupHeaders(mc.Top, mc.Left, mc.Bottom, mc.Right)) continue;
                            vs.UngroupHeaders(mc.Top, mc.Left, mc.Bottom, mc.Right);
                            didit = true;
                        }
                        catch { }
                    }
                if (!didit) break;
                vs.Document.Regenerate();
            }
        }

        private static void CopyDefaultTextTypes(Document doc, ViewSchedule vs)
        {
            ViewSchedule proto = null;
            try
            {
                // The temporary schedule exists only to read its default text types, and the
                // finally block deletes it even when copying fails.
                proto = ViewSchedule.CreateSchedule(doc, new ElementId(JadvalKind.Current.Category));
                vs.TitleTextTypeId = proto.TitleTextTypeId;
                vs.HeaderTextTypeId = proto.HeaderTextTypeId;
                vs.BodyTextTypeId = proto.BodyTextTypeId;
            }
            catch { }
            finally { if (proto != null) { try { doc.Delete(proto.Id); } catch { } } }
        }

        /// <summary>
        /// The header is rebuilt as a title row, an upper caption row and a lower caption row.
        /// Length, floor and count columns put their captions in the lower row under shared group
        /// titles; other columns merge down through both rows.
        /// </summary>
        private static void GroupHeaders(ViewSchedule vs, List<Col> visible, List<string> report, bool fromTemplate)
        {
            TableSectionData esh = vs.GetTableData().GetSectionData(SectionType.Body);
            TableSectionData hdr = vs.GetTableData().GetSectionData(SectionType.Header);
            int c0 = esh.FirstColumnNumber;
            // These indices point into visible: the first and last length columns, the count
            // column, and the first floor-or-count column, which starts the quantity group.
            int widthFirst = visible.FindIndex(c => c.IsLength);
            int widthLast = visible.FindLastIndex(c => c.IsLength);
            int countCol = visible.FindIndex(c => c.Count);
            int furtherLast = visible.FindIndex(c => c.IsFloor || c.Count);
            int n = visible.Count;
            // One fixed category id gets its own group title; otherwise the curtain flag chooses
            // between the other two.
            string bigTitle = (long)JadvalKind.Current.Category == -2000014L
                ? "Габариты\nоконного блока\n(мм)"
                : (JadvalKind.Current.IsCurtain ? "Габариты\n(мм)" : "Габариты\nдверного блока\n(мм)");

            // Grouped body headers are split before the header section is rebuilt, and esh is
            // re-read because the ungrouping changes the table.
            UngroupBodyHeaders(vs);
            esh = vs.GetTableData().GetSectionData(SectionType.Body);
            c0 = esh.FirstColumnNumber;
            bool built = false;
            try
            {
                if (hdr != null && hdr.NumberOfRows >= 1)
                {
                    int hr = hdr.FirstRowNumber;
                    for (int c = hdr.FirstColumnNumber; c <= hdr.LastColumnNumber; c++)
                    {
                        // Every merge in the first header row is split, and then all rows below it
                        // are removed, so the layout starts from a single unmerged row.
                        try { hdr.SetMergedCell(hr, c, new TableMergedCell(hr, c, hr, c)); } catch { }
                    }
                    try
                    {
                        TableCellStyle horig = hdr.GetTableCellStyle(hr, hdr.FirstColumnNumber);
                        horig.ResetOverride();
                        hdr.SetCellStyle(hr, hdr.FirstColumnNumber, horig);
                    }
                    catch { }
                    for (int r = hdr.LastRowNumber; r > hr; r--)
                        if (hdr.CanRemoveRow(r)) hdr.RemoveRow(r);
                    int topRow = hr;
                    // In a template copy a fresh row is appended and the old first row removed, so
                    // the title lands on a clean row. If the old row cannot be removed, it is
                    // emptied and shrunk to 1 mm, and the title goes to the new row.
                    if (fromTemplate)
                    {
                        int bottom = hdr.LastRowNumber;
                        int ins = bottom + 1;
                        if (hdr.CanInsertRow(ins))
                        {
                            hdr.InsertRow(ins);
                            if (hdr.CanRemoveRow(hr))
                                hdr.RemoveRow(hr);
                            else
                            {
                                topRow = ins;
                                try
                                {
                                    hdr.SetCellText(hr, hdr.FirstColumnNumber, string.Empty);
                                    hdr.SetRowHeight(hr, 1D / 304.8);
                                }
                                catch { }
                            }
                        }
                    }
                    // newLast is the upper caption row and newLast2 the lower one; only the first
                    // insertion is checked.
                    int newLast = hdr.LastRowNumber + 1;
                    if (!hdr.CanInsertRow(newLast))
                        throw new InvalidOperationException("сарлавҳага қатор қўшиб бўлмади");
                    hdr.InsertRow(newLast);
                    int newLast2 = hdr.LastRowNumber + 1;
                    hdr.InsertRow(newLast2);
                    hdr = vs.GetTableData().GetSectionData(SectionType.Header);
                    // The header is padded or trimmed to the body's column count. If they still
                    // differ, the added rows are removed and the throw falls through to the
                    // fallback headings.
                    while (hdr.NumberOfColumns < esh.NumberOfColumns && hdr.CanInsertColumn(hdr.LastColumnNumber + 1))
                        hdr.InsertColumn(hdr.LastColumnNumber + 1);
                    while (hdr.NumberOfColumns > esh.NumberOfColumns && hdr.CanRemoveColumn(hdr.LastColumnNumber))
                        hdr.RemoveColumn(hdr.LastColumnNumber);
                    if (hdr.NumberOfColumns != esh.NumberOfColumns)
                    {
                        for (int r = hdr.LastRowNumber; r > hr; r--)
                            if (hdr.CanRemoveRow(r)) hdr.RemoveRow(r);
                        throw new InvalidOperationException(
                            "сарлавҳа устунлари body билан мос эмас (" + hdr.NumberOfColumns + " / " +
                            esh.NumberOfColumns + ")");
                    }
                    int hc0 = hdr.FirstColumnNumber;
                    // Copying the body widths keeps the header cells aligned with the data
                    // columns.
                    for (int i = 0; i < n; i++)
                    {
                        try { hdr.SetColumnWidth(hc0 + i, esh.GetColumnWidth(c0 + i)); } catch { }
                    }
                    for (int i = 0; i < n; i++)
                    {
                        hdr.SetMergedCell(newLast, hc0 + i, new TableMergedCell(newLast, hc0 + i, newLast, hc0 + i));
                        hdr.SetMergedCell(newLast2, hc0 + i, new TableMergedCell(newLast2, hc0 + i, newLast2, hc0 + i));
                    }
                    if (topRow != hr)
                    {
                        for (int i = 0; i < n; i++)
                            hdr.SetMergedCell(topRow, hc0 + i, new TableMergedCell(topRow, hc0 + i, topRow, hc0 + i));
                    }
                    // The title row spans all n columns; it is unmerged first when it is the
                    // freshly inserted row.
                    hdr.MergeCells(new TableMergedCell(topRow, hc0, topRow, hc0 + n - 1));
                    for (int i = 0; i < n; i++)
                    {
                        if (visible[i].IsLength || visible[i].IsFloor || i == countCol)
                        {
                            hdr.SetCellText(newLast2, hc0 + i, visible[i].Caption);
                        }
                        else
                        {
                            hdr.MergeCells(new TableMergedCell(newLast, hc0 + i, newLast2, hc0 + i));
                            hdr.SetCellText(newLast, hc0 + i, visible[i].Caption);
                        }
                    }
                    if (widthFirst >= 0)
                    {
                        // The length group title spans from the first to the last length column;
                        // for example, width at index 3 and height at index 4 gives a two-cell
                        // span.
                        hdr.MergeCells(new TableMergedCell(newLast, hc0 + widthFirst, newLast, hc0 + widthLast));
                        hdr.SetCellText(newLast, hc0 + widthFirst, bigTitle);
                    }
                    // With floors 1 and 2 before the count column, furtherLast is floor 1's index
                    // and countCol is two higher, so three cells merge under the long title. With
                    // no floors, both indices are equal and the short title sits in one cell.
                    if (furtherLast >= 0 && countCol >= furtherLast)
                    {
                        if (countCol > furtherLast)
                            hdr.MergeCells(new TableMergedCell(newLast, hc0 + furtherLast, newLast, hc0 + countCol));
                        hdr.SetCellText(newLast, hc0 + furtherLast, countCol > furtherLast ? "Количество (шт)" : "Кол-во\n(шт)");
                    }
                    hdr.SetCellText(topRow, hc0, TitleText);
                    try
                    {
                        // Heights are in feet: 5 / 127 ft is 12 mm and 14 / 304.8 ft is 14 mm.
                        hdr.SetRowHeight(topRow, 5D / 127D);
                        hdr.SetRowHeight(newLast, 14D / 304.8);
                        hdr.SetRowHeight(newLast2, 5D / 127D);
                    }
                    catch { }
                    // Once the header carries the real captions, the field headings become column
                    // numbers 1..n, and the spacer is left blank.
                    for (int i = 0; i < n; i++)
                    {
                        visible[i].Field.ColumnHeading = visible[i].Spacer ? string.Empty : (i + 1).ToString();
                    }
                    built = true;
                }
            }
            catch (Exception ex)
            {
                // On failure the extra header rows are removed, and the field headings fall back
                // to the plain captions below.
                report.Add("Сарлавҳа (DWG шакли) қўйилмади: " + ex.Message);
                try
                {
                    TableSectionData h2 = vs.GetTableData().GetSectionData(SectionType.Header);
                    for (int r = h2.LastRowNumber; r > h2.FirstRowNumber; r--)
                        if (h2.CanRemoveRow(r)) h2.RemoveRow(r);
                }
                catch { }
            }
            if (built) return;

            try
            {
                for (int i = 0; i < n; i++)
                    visible[i].Field.ColumnHeading = visible[i].Caption;
            }
            catch (Exception ex) { report.Add("Сарлавҳа: " + ex.Message); }
        }

        private static void HideSpacerSeam(Document doc, ViewSchedule vs, List<Col> visible, List<string> report)
        {
            // Both the spacer and the note column must be visible; the note column sits directly
            // left of the spacer, so their shared edge is the seam.
            Col sp = visible.FirstOrDefault(c => c.Spacer);
            Col nt = visible.FirstOrDefault(c => c.Param == "ADSK_Примечание");
            if (sp == null || nt == null) return;

            // When the project has no invisible line style, nothing is changed and nothing is
            // reported.
            ElementId inv = InvisibleLines(doc);
            if (inv == ElementId.InvalidElementId) return;

            int applied = 0;
            if (FieldBorder(sp.Field, inv, true)) applied++;
            if (FieldBorder(nt.Field, inv, false)) applied++;

            TableData td = vs.GetTableData();
            var sections = new[] { SectionType.Header, SectionType.Body };
            foreach (SectionType st in sections)
            {
                TableSectionData sec = td.GetSectionData(st);
                // Sections whose column count differs from the visible columns are skipped,
                // because the index mapping would not hold.
                if (sec == null || sec.NumberOfColumns != visible.Count) continue;

                int c0 = sec.FirstColumnNumber;
                int ci = c0 + visible.IndexOf(sp);
                int ni = c0 + visible.IndexOf(nt);

                // All header rows are styled, but at most the first two body rows.
                int lastRow = st == SectionType.Header
                    ? sec.LastRowNumber
                    : Math.Min(sec.LastRowNumber, sec.FirstRowNumber + 1);

                for (int r = sec.FirstRowNumber; r <= lastRow; r++)
                {
                    if (CellBorder(sec, r, ci, inv, true)) applied++;
                    if (CellBorder(sec, r, ni, inv, false)) applied++;
                }
            }

            // Counts successful overrides on both fields and cells; only a total of zero is
            // reported.
            if (applied == 0)
                report.Add("Ёрдамчи устун чизиғи: Revit катак чегарасини ўзгартиришга рухсат бермади.");
        }

        /// <summary>
        /// Sets one side's border override flag and line style on the field's column style. It
        /// returns false on any exception instead of throwing.
        /// </summary>
        private static bool FieldBorder(ScheduleField f, ElementId inv, bool left)
        {
            try
            {
                TableCellStyle st = f.GetStyle();
                var ov = st.GetCellStyleOverrideOptions();
                if (left)
                {
                    ov.BorderLeftLineStyle = true;
                    st.BorderLeftLineStyle = inv;
                }
                else
                {
                    ov.BorderRightLineStyle = true;
                    st.BorderRightLineStyle = inv;
                }
                st.SetCellStyleOverrideOptions(ov);
                f.SetStyle(st);
                return true;
            }
            catch { return false; }
        }

        private static bool CellBorder(TableSectionData sec, int row, int col, ElementId inv, bool left)
        {
            try
            {
                // Like FieldBorder, but per cell, and it returns false when Revit does not allow
                // overriding that cell's style.
                if (!sec.AllowOverrideCellStyle(row, col)) return false;
                TableCellStyle st = sec.GetTableCellStyle(row, col);
                var ov = st.GetCellStyleOverrideOptions();
                if (left)
                {
                    ov.BorderLeftLineStyle = true;
                    st.BorderLeftLineStyle = inv;
                }
                else
                {
                    ov.BorderRightLineStyle = true;
                    st.BorderRightLineStyle = inv;
                }
                st.SetCellStyleOverrideOptions(ov);
                sec.SetCellStyle(row, col, st);
                return true;
            }
            catch { return false; }
        }

        private static ElementId InvisibleLines(Document doc)
        {
            // Returns the projection style of the first Lines subcategory whose lower-cased name
            // contains either substring, or InvalidElementId when there is none.
            Category cats = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            if (cats == null) return ElementId.InvalidElementId;

            foreach (Category c in cats.SubCategories)
            {
                var nm = c.Name.ToLowerInvariant();
                if (!(nm.Contains("invisible") || nm.Contains("невидим"))) continue;
                GraphicsStyle gs = c.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (gs != null) return gs.Id;
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>Бир устун: параметр, сарлавҳа, кенглик ва белгилари.</summary>
        private sealed class Col
        {
            /// <summary>
            /// Name lookup is used only when Bip is null; Existing and the schedulable-field search
            /// both prefer Bip.
            /// </summary>
            public string Param;
            public BuiltInParameter? Bip;
            public string Caption;
            /// <summary>
            /// Column width in millimetres, converted to feet when applied.
            /// </summary>
            public double Mm;
            public bool Left;
            public bool Hidden;
            public bool IsLength;
            /// <summary>
            /// Marks the single count column; it is the insertion anchor for floor columns and the
            /// end of the quantity header group.
            /// </summary>
            public bool Count;
            public bool Spacer;
            public bool IsFloor;
            /// <summary>
            /// Used only for sorting floor columns and spotting floors missing from the template.
            /// </summary>
            public int FloorNo;
            /// <summary>
            /// Set while Build runs; it stays null when no matching parameter was found, which
            /// removes the column from visible and from SetOrder.
            /// </summary>
            public ScheduleField Field;
        }
    }
}
