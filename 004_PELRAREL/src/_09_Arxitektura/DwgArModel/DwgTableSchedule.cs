/*
 * Writes data taken from drawing tables into Revit key schedules and builds a grouped
 * exterior-wall schedule. For a table, `Write` first makes sure eight shared text parameters for
 * the chosen slot are bound to the key category. It then replaces any key schedule of the same
 * name and adds one column per header. Next it inserts one key row per data row and fills each
 * resulting key element's parameters in element-id order. `ExteriorWalls` replaces its fixed-name
 * wall schedule and builds it from built-in wall parameters through `F`. That schedule is filtered
 * to exterior walls with volume, grouped by level and type, and ends with totals. All Revit calls
 * assume an open transaction on `doc`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.DwgArModel;

/// <summary>Чизмадаги жадваллар бўйича ведомость (Key Schedule):
/// ҳар сатр = битта элемент, 8 тагача параметр (PELRAREL_Tn_C1..C8) = устунлар.</summary>
public static class DwgTableSchedule
{
    /// <summary>
    /// Caps both the number of parameters bound per slot and the number of columns taken from
    /// `headers`. Headers past the eighth are ignored.
    /// </summary>
    private const int MaxCols = 8;
    /// <summary>
    /// Slot and column are zero-based but named one-based, e.g. slot 0 and column 0 give
    /// "PELRAREL_T1_C1". A different slot gives a separate set of parameters, so several tables can
    /// share the key category without sharing columns.
    /// </summary>
    private static string P(int slot, int i) => "PELRAREL_T" + (slot + 1) + "_C" + (i + 1);
    /// <summary>
    /// Appends slot modulo 16 as one hex digit and column+1 as two decimal digits to a fixed
    /// prefix, e.g. slot 0, column 2 gives the suffix "003".
    /// </summary>
    private static Guid G(int slot, int i) => new("7c2b4d31-6f20-4c1b-8b32-1e6a9d2f8" +
        (slot % 16).ToString("x") + (i + 1).ToString("00"));
    /// <summary>
    /// Prefers Areas as the key category when Revit accepts it for a key schedule. If that check
    /// returns false or throws, Rooms is used.
    /// </summary>
    private static BuiltInCategory Cat()
    {
        try { if (ViewSchedule.IsValidCategoryForKeySchedule(new ElementId(BuiltInCategory.OST_Areas))) return BuiltInCategory.OST_Areas; }
        catch { }
        return BuiltInCategory.OST_Rooms;
    }

    /// <summary>Key Schedule яратади/янгилайди; rows — ҳар сатр устунлар рўйхати (кам бўлса бўш).
    /// Коллизиядан қочиш учун 8 та нейтрал «Текст» параметри ишлатилади.</summary>
    public static ViewSchedule Write(Document doc, string name, string title,
        IList<string> headers, IList<string[]> rows, List<string> warnings, int slot = 0)
    {
        // With 10 headers, `n` is 8; with 3 headers, `n` is 3.
        int n = Math.Min(MaxCols, headers.Count);
        var bic = Cat();
        // All eight parameters of the slot are ensured even when fewer columns are used.
        EnsureParams(doc, bic, slot, warnings);

        // Only a key schedule with exactly this name is replaced. Deleting it before creating the
        // new one lets the new schedule take the name, which the swallowed exception on the next
        // lines would otherwise quietly fail to do.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .FirstOrDefault(v => v.Name == name && v.Definition.IsKeySchedule);
        if (existing != null)
        {
            try { doc.Delete(existing.Id); } catch { }
            doc.Regenerate();
        }
        var vs = ViewSchedule.CreateKeySchedule(doc, new ElementId(bic));
        try { vs.Name = name; } catch { }
        // Drops the "PelraRel — " prefix from the schedule name, e.g. "PelraRel — Doors" gives the
        // key parameter name "PelraRel Doors ключ".
        try { vs.KeyScheduleParameterName = "PelraRel " + name.Replace("PelraRel — ", "") + " ключ"; } catch { }

        var sd = vs.Definition;
        // 1) ишчи устунлар + 2) ички калит устуни (яширин)
        var keyId = new ElementId(BuiltInParameter.REF_TABLE_ELEM_NAME);
        // Finds the built-in key-name column that a new key schedule already contains, so it can
        // be hidden and used for sorting later.
        ScheduleField keyField = null;
        for (int i = 0; i < sd.GetFieldCount(); i++)
            if (sd.GetField(i).ParameterId == keyId) { keyField = sd.GetField(i); break; }
        for (int c = 0; c < n; c++)
        {
            var sf = sd.GetSchedulableFields()
                .FirstOrDefault(f => string.Equals(f.GetName(doc), P(slot, c), StringComparison.OrdinalIgnoreCase));
            // A parameter that is not schedulable only loses its column. Its value is still
            // written into the row elements further down.
            if (sf == null) { warnings.Add(P(slot, c) + " жадвалга қўшилмади"); continue; }
            var field = sd.AddField(sf);
            field.ColumnHeading = headers[c];
            // устун кенглиги — матн узунлигига қараб (тилида узун матн кўпроқ жой олади).
            int len = Math.Max(headers[c].Length, rows.DefaultIfEmpty(Array.Empty<string>())
                .Max(r => c < r.Length && r[c] != null ? r[c].Length : 0));
            double mm = Math.Max(15, Math.Min(95, len * 1.6 + 6));
            try { field.GridColumnWidth = mm / 304.8; } catch { }
            PolEksplikatsiya.PolSchedule.CellAlign(field, len > 25 ? ScheduleHorizontalAlignment.Left
                                                      : ScheduleHorizontalAlignment.Center);
        }
        // The key-name column is hidden but still sorts the rows. Because rows are later named
        // "01", "02" and so on, text order matches row order up to 99 rows.
        if (keyField != null)
        {
            keyField.IsHidden = true;
            try { sd.AddSortGroupField(new ScheduleSortGroupField(keyField.FieldId)); } catch { }
        }
        PolEksplikatsiya.PolSchedule.Title(vs, title);
        doc.Regenerate();

        // қаторлар: LastRowNumber+1 ёки FirstRowNumber
        var tbl = vs.GetTableData().GetSectionData(SectionType.Body);
        // Each inserted body row creates one key element. If appending after the last row is
        // refused, the row is inserted at the first row instead.
        for (int r = 0; r < rows.Count; r++)
        {
            int at = tbl.LastRowNumber + 1;
            if (!tbl.CanInsertRow(at)) at = tbl.FirstRowNumber;
            tbl.InsertRow(at);
        }
        doc.Regenerate();
        List<Element> items;
        try
        {
            // Key elements are picked as the elements visible in this schedule that carry the
            // first column's parameter. Ordering by element id pairs them with `rows` in id order.
            // Any failure yields an empty list, which then triggers the count warning.
            items = new FilteredElementCollector(doc, vs.Id).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Id != vs.Id && e.LookupParameter(P(slot, 0)) != null)
                .OrderBy(e => e.Id.Value).ToList();
        }
        catch { items = new List<Element>(); }
        if (items.Count < rows.Count)
            warnings.Add(name + ": " + items.Count + " / " + rows.Count + " қатор");
        for (int r = 0; r < rows.Count && r < items.Count; r++)
        {
            // Row 0 becomes "01", row 8 becomes "09" and row 99 becomes "100". Only `min(rows,
            // items)` rows are filled.
            try { items[r].Name = (r + 1).ToString("00"); } catch { }
            for (int c = 0; c < n; c++)
            {
                var p = items[r].LookupParameter(P(slot, c));
                if (p != null && !p.IsReadOnly)
                    p.Set(c < rows[r].Length ? (rows[r][c] ?? "") : "");
            }
        }
        return vs;
    }

    /// <summary>
    /// Binds any of the slot's eight parameters that are not yet bound, as instance text parameters
    /// of the key category in the Data group. The application's shared-parameter file setting is
    /// changed for the duration of this method and restored in `finally`, set to an empty string if
    /// it was null. A failure on one parameter becomes a warning, and the remaining parameters are
    /// still tried.
    /// </summary>
    private static void EnsureParams(Document doc, BuiltInCategory bic, int slot, List<string> warnings)
    {
        var need = Enumerable.Range(0, MaxCols).Where(i => !Bound(doc, P(slot, i))).ToList();
        if (need.Count == 0) return;
        var app = doc.Application;
        var cat = Category.GetCategory(doc, bic);
        string oldPath = app.SharedParametersFilename;
        // user-ва бошқа параметрлар файли буфер устига ёзилиб кетмаслиги учун вақтинча PelraRel TBL файли.
        string tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelraRel", "Arxitektura", "PelraRel_TBL_SharedParameters.txt");
        try
        {
            Core.Utils.SharedParamFileUtil.Ensure(tmp, "PelraRel TBL");
            app.SharedParametersFilename = tmp;
            var file = app.OpenSharedParameterFile()
                       ?? throw new InvalidOperationException("PelraRel параметрлар файлини очиб бўлмади: " + tmp);
            var group = file.Groups["PelraRel TBL"] ?? file.Groups.Create("PelraRel TBL");
            foreach (var i in need)
            {
                try
                {
                    var def = group.Definitions[P(slot, i)] as ExternalDefinition
                              ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(P(slot, i),
                                  SpecTypeId.String.Text) { GUID = G(slot, i), Visible = true, UserModifiable = true,
                                  Description = "Чизмадан жадвал устуни" }) as ExternalDefinition;
                    var cats = app.Create.NewCategorySet(); cats.Insert(cat);
                    var binding = app.Create.NewInstanceBinding(cats);
                    // Insert returns false when the definition is already bound. ReInsert then
                    // replaces that binding with one for this category.
                    if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data))
                        doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.Data);
                }
                catch (Exception ex) { warnings.Add(P(slot, i) + ": " + ex.Message); }
            }
        }
        finally { try { app.SharedParametersFilename = oldPath ?? ""; } catch { } }
    }
    /// <summary>
    /// Matches the name case-insensitively against every bound definition, whatever category it is
    /// bound to.
    /// </summary>
    private static bool Bound(Document doc, string name)
    {
        var it = doc.ParameterBindings.ForwardIterator(); it.Reset();
        while (it.MoveNext()) if (it.Key != null && string.Equals(it.Key.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Ташқи деворлар ведомости — Floor / Тип / Площадь / Объём, ҳар қавати бўйича
    /// гуруҳланган, охирида Итого.</summary>
    public static ViewSchedule ExteriorWalls(Document doc, List<string> warnings)
    {
        // The previous schedule is found by name only and deleted, so that the fixed name can be
        // given to the new schedule.
        var old = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .FirstOrDefault(v => v.Name == "PelraRel — Ведомость наружных стен");
        if (old != null) { try { doc.Delete(old.Id); } catch { } doc.Regenerate(); }
        var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls));
        try { vs.Name = "PelraRel — Ведомость наружных стен"; } catch { }
        var sd = vs.Definition;
        var f1 = F(BuiltInParameter.WALL_BASE_CONSTRAINT, "Этаж", 35, sd, doc, warnings);
        var f2 = F(BuiltInParameter.ELEM_TYPE_PARAM, "Тип стены", 70, sd, doc, warnings);
        var f3 = F(BuiltInParameter.HOST_AREA_COMPUTED, "Площадь, м²", 25, sd, doc, warnings);
        var f4 = F(BuiltInParameter.HOST_VOLUME_COMPUTED, "Объём, м³", 25, sd, doc, warnings);
        // фақат ташқи (Function=Exterior) ва ҳажми нолдан баланд деворлар
        var fn = F(BuiltInParameter.FUNCTION_PARAM, "Функция", 20, sd, doc, warnings);
        if (fn != null)
        {
            fn.IsHidden = true;
            // Keeps walls whose function value equals 1. The function column is hidden so it
            // filters without being shown.
            try { sd.AddFilter(new ScheduleFilter(fn.FieldId, ScheduleFilterType.Equal, 1)); } catch (Exception ex) { warnings.Add("фильтр: " + ex.Message); }
        }
        // The 0.001 threshold is in Revit's internal volume units and drops walls whose computed
        // volume is practically zero.
        if (f4 != null) try { sd.AddFilter(new ScheduleFilter(f4.FieldId, ScheduleFilterType.GreaterThan, 0.001)); } catch { }
        // Only area and volume are totalled. If either field is missing it is skipped here.
        foreach (var f in new[] { f3, f4 }.Where(x => x != null)) try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
        try
        {
            if (f1 != null) sd.AddSortGroupField(new ScheduleSortGroupField(f1.FieldId));
            if (f2 != null) sd.AddSortGroupField(new ScheduleSortGroupField(f2.FieldId));
        }
        catch { }
        // Turning off itemization collapses the rows into one line per level and type pair, each
        // showing the summed area and volume. The grand total row follows below, titled "Итого".
        sd.IsItemized = false;
        sd.ShowGrandTotal = true;
        sd.ShowGrandTotalTitle = true;
        try { sd.GrandTotalTitle = "Итого"; } catch { }
        PolEksplikatsiya.PolSchedule.Title(vs, "Ведомость наружных стен");
        return vs;
    }
    /// <summary>
    /// Returns null and adds a warning when the built-in parameter is not schedulable for this
    /// category. Callers check for null before using the field. The width `mm` is converted from
    /// millimetres to feet.
    /// </summary>
    private static ScheduleField F(BuiltInParameter bp, string head, double mm, ScheduleDefinition sd, Document doc, List<string> warnings)
    {
        var sf = sd.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == new ElementId(bp));
        if (sf == null) { warnings.Add(bp.ToString() + " майдони йўқ"); return null; }
        var field = sd.AddField(sf);
        field.ColumnHeading = head;
        try { field.GridColumnWidth = mm / 304.8; } catch { }
        PolEksplikatsiya.PolSchedule.CellAlign(field, ScheduleHorizontalAlignment.Center);
        return field;
    }
}
