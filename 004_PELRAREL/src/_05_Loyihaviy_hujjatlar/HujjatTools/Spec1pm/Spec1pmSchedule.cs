/*
 * Builds two rebar schedules in a Revit document: a one-linear-metre element specification and a
 * detail list. BuildSpec resets a same-named schedule, or creates one, through Prepare. It then
 * adds the columns described by Col records through AddFields, filters on the first hidden field,
 * sorts by the three hidden fields and finishes the view. BuildDetails first tries to duplicate
 * and adapt a matching ADSK detail schedule, and only when that fails builds a plain two-column
 * schedule the same way. Both report problems into the shared warnings list and tell the caller
 * through created whether a new view was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._09_Arxitektura.PolEksplikatsiya;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    /// <summary>
    /// «Спецификация элементов на 1 п.м» and «Ведомость деталей» for rebar.
    /// The detail list reuses an ADSK «Ведомость деталей» schedule where one
    /// exists and falls back to a plain schedule otherwise.
    /// </summary>
    public static class Spec1pmSchedule
    {
        public const string SpecName = "PelraRel — Спецификация элементов на 1 п.м";
        public const string SpecTitle = "Спецификация элементов на 1 п.м";
        public const string DetName = "PelraRel — Ведомость деталей (1 п.м)";
        public const string DetTitle = "Ведомость деталей";

        // Text size of the spacer column, in points.
        private const double RowPt8 = 15.08;

        public static ViewSchedule BuildSpec(Document doc, List<string> warnings, out bool created)
        {
            // Prepare leaves the schedule with no fields, filters or sort/group entries, so the
            // column list below fully defines it on every run.
            var vs = Prepare(doc, SpecName, out created);
            var def = vs.Definition;
            // Order matters: indexes 0 to 2 are the hidden order, section and sort fields used by
            // Filter and Group below, so new columns must go after them.
            var cols = new List<Col>
            {
                // Hidden order, section and sort fields.
                new Col { Param = "PELRAREL_SP_TARTIB", Hidden = true },
                new Col { Param = "PELRAREL_SP_BOLIM", Hidden = true },
                new Col { Param = "PELRAREL_SP_SORT", Hidden = true },
                new Col { Param = "PELRAREL_SP_POZ", Caption = "Марка,\nпоз.", Mm = 15 },
                new Col { Param = "PELRAREL_SP_OBOZ", Caption = "Обозначение", Mm = 60 },
                new Col { Param = "PELRAREL_SP_NOMI", Caption = "Наименование", Mm = 65 },
                new Col { Param = "PELRAREL_SP_SONI", Caption = "Кол.\nшт.", Mm = 10 },
                new Col { Param = "PELRAREL_SP_MASSA", Caption = "Масса,\nед.кг", Mm = 15 },
                new Col { Param = "PELRAREL_SP_IZOH", Caption = "Примечание", Mm = 20 },
                // Empty spacer column.
                new Col { Param = "PELRAREL_SP_BOSH", Caption = "", Mm = 0.001, Spacer = true, Pt = RowPt8 }
            };
            AddFields(doc, def, cols, warnings);
            // Rows whose order value is not at least 0 are dropped; nothing is filtered when that
            // field could not be added.
            Filter(def, cols[0], warnings);
            // Sorts ascending by order, then section, then sort key; with itemizing turned off in
            // Finish, elements sharing the same values in these sort fields are shown as one row.
            Group(def, cols[0], false);
            Group(def, cols[1], false);
            Group(def, cols[2], false);
            Finish(doc, vs, SpecTitle);
            return vs;
        }

        public static ViewSchedule BuildDetails(Document doc, List<string> warnings, out bool created)
        {
            // An older own copy (with the PELRAREL_SP_BOSH spacer) is dropped
            // so the schedule is built fresh.
            var vs = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>().FirstOrDefault(v =>
                    v.Name == DetName && !v.IsTemplate);
            if (vs != null && HasField(doc, vs, "PELRAREL_SP_BOSH"))
            {
                // A failed delete is swallowed and vs stays non-null, so that schedule goes on to
                // AdaptAdsk as it is.
                try { doc.Delete(vs.Id); vs = null; } catch { }
            }
            // created stays false when an existing copy without the spacer is reused, and is true
            // for a fresh ADSK duplicate.
            created = vs == null;
            if (vs == null)
            {
                // Copy of the ADSK «Ведомость деталей» schedule.
                var adskVs = AdskDetails(doc);
                if (adskVs != null)
                {
                    vs = doc.GetElement(adskVs.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule;
                    // A failed rename is ignored and the duplicate keeps its generated name.
                    try { vs.Name = DetName; } catch { }
                }
            }
            // Both a reused copy and a fresh duplicate go through AdaptAdsk; on success the ADSK
            // layout is returned, changed only in its filters and position field.
            if (vs != null && AdaptAdsk(doc, vs, warnings))
                return vs;
            // When this delete succeeds, Prepare below finds no view named DetName, creates a new
            // one and sets created to true.
            if (vs != null) { try { doc.Delete(vs.Id); } catch { } }

            // Fallback: plain schedule with position and shape image.
            vs = Prepare(doc, DetName, out created);
            var def = vs.Definition;
            var cols = new List<Col>
            {
                new Col { Param = "PELRAREL_SP_DETAL_POZ", Caption = "Поз.", Mm = 15 },
                // Shape image, with the English parameter name as alternative.
                new Col { Param = "Изображение формы", Alt = "Shape Image", Caption = "Эскиз", Mm = 75 }
            };
            AddFields(doc, def, cols, warnings);
            // Filter and sort both need the position field; when it could not be found the
            // schedule lists rows unfiltered and unsorted.
            if (cols[0].Field != null)
            {
                try
                {
                    def.AddFilter(new ScheduleFilter(
                        cols[0].Field.FieldId, ScheduleFilterType.GreaterThanOrEqual, 0));
                }
                catch (Exception e) { warnings.Add(Core.Localization.Lang.Pick("Ведомость фильтри: ", "Фильтр ведомости: ") + e.Message); }
                Group(def, cols[0], false);
            }
            warnings.Add(Core.Localization.Lang.Pick("ADSK «Ведомость деталей_часть(НА)» шаблони топилмади — оддий ведомость яратилди.", "Шаблон ADSK «Ведомость деталей_часть(НА)» не найден — создана обычная ведомость."));
            // Finish turns itemizing off, so elements with the same position collapse into one
            // row.
            Finish(doc, vs, DetTitle);
            return vs;
        }

        /// <summary>Best ADSK «Ведомость деталей» rebar schedule: «(НА)»
        /// first, non-IFC next, then the shortest name.</summary>
        private static ViewSchedule AdskDetails(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate
                         && v.Definition.CategoryId == new ElementId(BuiltInCategory.OST_Rebar)
                         && v.Name.IndexOf(DetTitle, StringComparison.OrdinalIgnoreCase) >= 0
                         // copies made earlier carry « — » in the name
                         && v.Name.IndexOf(" — ", StringComparison.Ordinal) < 0)
                .Where(v => !v.Name.StartsWith("PelraRel"))
                .OrderByDescending(v => v.Name.Contains("(НА)"))
                .ThenBy(v => v.Name.Contains("IFC") ? 1 : 0)
                .ThenBy(v => v.Name.Length).FirstOrDefault();

        /// <summary>
        /// Replaces the «Метка основы»/«Марка» filters of the ADSK schedule
        /// with a filter on PELRAREL_SP_DETAL_POZ.
        /// </summary>
        private static bool AdaptAdsk(Document doc, ViewSchedule vs, List<string> warnings)
        {
            try
            {
                var def = vs.Definition;
                // Runs from the last filter down because RemoveFilter shifts the later indexes;
                // going forward would skip the filter after each removed one.
                for (int i = def.GetFilterCount() - 1; i >= 0; i--)
                {
                    // The test is a case-insensitive substring test, so any field whose name
                    // contains «Марка» also loses its filter.
                    string nm = def.GetField(def.GetFilter(i).FieldId).GetName() ?? "";
                    // Any filter from an earlier run on PELRAREL_SP_DETAL_POZ is removed too, so
                    // rerunning never stacks duplicate filters.
                    if (nm.IndexOf("Метка основы", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("Марка", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.StartsWith("PELRAREL_SP_DETAL_POZ", StringComparison.Ordinal))
                        def.RemoveFilter(i);
                }
                // The position field is added hidden when the schedule lacks it.
                ScheduleField poz = null;
                // The field is matched by exact name; an existing visible field is reused as it
                // is, and only a newly added one is hidden.
                for (int i = 0; i < def.GetFieldCount(); i++)
                    if (def.GetField(i).GetName() == "PELRAREL_SP_DETAL_POZ") poz = def.GetField(i);
                if (poz == null)
                {
                    var sf = def.GetSchedulableFields().FirstOrDefault(x => x.GetName(doc) == "PELRAREL_SP_DETAL_POZ");
                    if (sf == null) { warnings.Add(Core.Localization.Lang.Pick("Ведомость: «PELRAREL_SP_DETAL_POZ» майдони топилмади.", "Ведомость: поле «PELRAREL_SP_DETAL_POZ» не найдено.")); return false; }
                    poz = def.AddField(sf);
                    poz.IsHidden = true;
                }
                // Keeps only rows whose position is at least 0, like the fallback filter, and
                // Regenerate updates the document after the definition change.
                def.AddFilter(new ScheduleFilter(poz.FieldId, ScheduleFilterType.GreaterThanOrEqual, 0));
                doc.Regenerate();
                return true;
            }
            catch (Exception e)
            {
                // Filters removed before the exception stay removed; false makes BuildDetails
                // delete this copy and build the fallback.
                warnings.Add("ADSK ведомостини мослаб бўлмади: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on field names, used to spot a schedule carrying the spacer
        /// field.
        /// </summary>
        private static bool HasField(Document doc, ViewSchedule vs, string name)
        {
            var def = vs.Definition;
            for (int i = 0; i < def.GetFieldCount(); i++)
                if (def.GetField(i).GetName() == name) return true;
            return false;
        }

        /// <summary>
        /// Finds a non-template schedule by exact name or creates a new rebar schedule, and in both
        /// cases strips its sort/group entries, filters and fields so the caller starts from an
        /// empty definition.
        /// </summary>
        private static ViewSchedule Prepare(Document doc, string name, out bool created)
        {
            var vs = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => v.Name == name && !v.IsTemplate);
            created = vs == null;
            if (created)
            {
                vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rebar));
                // A failed rename leaves the new view under its default name, so a later lookup by
                // name will not match it.
                try { vs.Name = name; } catch { }
            }
            var def = vs.Definition;
            try { def.ClearSortGroupFields(); } catch { }
            try { def.ClearFilters(); } catch { }
            // Always removes index 0 because each removal shifts the rest down; the loop ends when
            // no field is left.
            while (def.GetFieldCount() > 0)
                def.RemoveField(def.GetFieldId(0));
            return vs;
        }

        /// <summary>
        /// One column: the field name to look up and an alternative, heading, width in millimetres,
        /// flags, and after AddFields the ScheduleField that was added, or null when none was.
        /// </summary>
        private sealed class Col
        {
            public string Param, Caption, Alt;
            public double Mm;
            public bool Hidden, Left, Spacer;
            /// <summary>
            /// -1 means no built-in parameter, so AddFields looks the field up by name instead.
            /// </summary>
            public BuiltInParameter Bip = (BuiltInParameter)(-1);
            public ScheduleField Field;
            /// <summary>Cell text size, in points.</summary>
            public double Pt = RowPt8;
        }

        /// <summary>
        /// Adds one field per Col in list order; a column that is not found, or fails before being
        /// added, is reported and keeps Field null, so later filter and group calls skip it.
        /// </summary>
        private static void AddFields(Document doc, ScheduleDefinition sd, List<Col> cols, List<string> warnings)
        {
            var schedulable = sd.GetSchedulableFields();
            foreach (var c in cols)
            {
                try
                {
                    SchedulableField sf;
                    // Matches by built-in parameter id when one is set, otherwise by name
                    // case-insensitively, trying Alt only when Param has no match; the shape
                    // column tries «Изображение формы», then «Shape Image».
                    if ((long)c.Bip != -1)
                        sf = schedulable.FirstOrDefault(f => f.ParameterId == new ElementId(c.Bip));
                    else
                        sf = schedulable.FirstOrDefault(f => string.Equals(f.GetName(doc), c.Param, StringComparison.OrdinalIgnoreCase))
                             ?? (c.Alt == null ? null : schedulable.FirstOrDefault(f => string.Equals(f.GetName(doc), c.Alt, StringComparison.OrdinalIgnoreCase)));
                    if (sf == null) { warnings.Add($"«{c.Param ?? c.Caption}» майдони жадвалга қўшилмади."); continue; }
                    var field = sd.AddField(sf);
                    c.Field = field;
                    // Hidden fields get only IsHidden; heading, width and style are left as added.
                    if (c.Hidden) { field.IsHidden = true; continue; }
                    field.ColumnHeading = c.Caption;
                    // Column width (mm → ft).
                    try { field.GridColumnWidth = c.Mm / 304.8; } catch { }
                    if (c.Spacer)
                    {
                        // Spacer: only the text size is overridden.
                        try
                        {
                            var st = field.GetStyle();
                            var opt = st.GetCellStyleOverrideOptions();
                            // Only the font size option is switched on before TextSize is set, so
                            // no other cell style property of this column is overridden.
                            opt.FontSize = true;
                            st.SetCellStyleOverrideOptions(opt);
                            st.TextSize = c.Pt;
                            field.SetStyle(st);
                        }
                        catch (Exception e) { warnings.Add($"Эскиз қатори баландлиги: {e.Message}"); }
                        continue;
                    }
                    // Reached only for visible non-spacer columns; alignment is left only when
                    // Left is set, otherwise centred.
                    PolSchedule.CellAlign(field, c.Left ? ScheduleHorizontalAlignment.Left
                                                      : ScheduleHorizontalAlignment.Center);
                }
                catch (Exception e) { warnings.Add($"Устун «{c.Caption ?? c.Param}»: {e.Message}"); }
            }
        }

        /// <summary>
        /// Adds a "value ≥ 0" filter on the given column; it does nothing when that field was not
        /// added, and a rejected filter becomes a warning.
        /// </summary>
        private static void Filter(ScheduleDefinition sd, Col tartib, List<string> warnings)
        {
            if (tartib.Field == null) return;
            try { sd.AddFilter(new ScheduleFilter(tartib.Field.FieldId, ScheduleFilterType.GreaterThanOrEqual, 0)); }
            catch (Exception e) { warnings.Add($"Жадвал фильтри: {e.Message}"); }
        }

        /// <summary>
        /// Adds an ascending sort entry without footer or blank line; each option that throws is
        /// ignored on its own, so one rejected option does not stop the rest.
        /// </summary>
        private static void Group(ScheduleDefinition sd, Col c, bool header)
        {
            if (c.Field == null) return;
            var sgf = new ScheduleSortGroupField(c.Field.FieldId, ScheduleSortOrder.Ascending);
            try { sgf.ShowHeader = header; } catch { }
            try { sgf.ShowFooter = false; } catch { }
            try { sgf.ShowBlankLine = false; } catch { }
            sd.AddSortGroupField(sgf);
        }

        /// <summary>
        /// Turns off itemizing and the grand total, shows title and headers, regenerates, and only
        /// then hands the view and its title text to PolSchedule.Title.
        /// </summary>
        private static void Finish(Document doc, ViewSchedule vs, string title)
        {
            var sd = vs.Definition;
            sd.IsItemized = false;
            sd.ShowGrandTotal = false;
            try { sd.ShowTitle = true; sd.ShowHeaders = true; } catch { }
            doc.Regenerate();
            PolSchedule.Title(vs, title);
        }
    }
}
