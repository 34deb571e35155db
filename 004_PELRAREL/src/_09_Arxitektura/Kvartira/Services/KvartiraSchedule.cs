/*
 * Finds a Rooms schedule by a fixed name or creates one, adding built-in room fields and
 * KvartiraParams shared fields under Russian headings. It also sets area formatting, per-room area
 * totals, a filter on the room count, and level/apartment/room grouping. An existing schedule is
 * returned unchanged, so edits to the layout here reach only newly created schedules. A field that
 * cannot be found is reported in warnings and skipped, and every later step checks for null.
 * Shared fields appear among schedulable fields only once they are bound to Rooms.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Kvartira.Services;

/// <summary>
/// «PelraRel — Квартирография» жадвали. Гуруҳ тартиби:
/// Кават → № кв. → Хона рақами. № кв. бошқа ҳеч бирига
/// қўшилмайди — кватира чегараси «жами» сатри билан кўрсатилади.
/// </summary>
public static class KvartiraSchedule
{
    /// <summary>
    /// This is the lookup key, compared case-sensitively. A schedule that was renamed, or that
    /// failed to take this name, is not found again, and the next call creates another.
    /// </summary>
    public const string Name = "PelraRel — Квартирография";

    public static ViewSchedule Ensure(Document doc, List<string> warnings)
    {
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .FirstOrDefault(v => v.Name == Name);
        if (existing != null) return existing;

        var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rooms));
        try { vs.Name = Name; } catch { }

        var sd = vs.Definition;

        // The hidden level field still drives the outermost grouping, so its value shows only in
        // the group header.
        var lvl = Builtin(sd, "Этаж", BuiltInParameter.ROOM_LEVEL_ID, warnings);
        if (lvl != null) lvl.IsHidden = true;

        var kvNomer = Shared(doc, sd, KvartiraParams.KvNomer, "№ кв.", warnings);
        Shared(doc, sd, KvartiraParams.KvTuri, "Тип", warnings);
        var kvXonalar = Shared(doc, sd, KvartiraParams.KvXonalar, "Комнат", warnings);

        var rNum = Builtin(sd, "№ пом.", BuiltInParameter.ROOM_NUMBER, warnings);
        Builtin(sd, "Наименование", BuiltInParameter.ROOM_NAME, warnings);
        var rM = Builtin(sd, "Площадь, м²", BuiltInParameter.ROOM_AREA, warnings);
        Fmt(rM);
        Shared(doc, sd, KvartiraParams.XonaKoef, "Коэф.", warnings);
        var rMk = Shared(doc, sd, KvartiraParams.XonaMaydonK, "Площадь с коэф., м²", warnings);
        Fmt(rMk);

        Fmt(Shared(doc, sd, KvartiraParams.KvYashash, "Жилая площадь кв., м²", warnings));
        Fmt(Shared(doc, sd, KvartiraParams.KvMaydon, "Площадь кв., м²", warnings));
        Fmt(Shared(doc, sd, KvartiraParams.KvUmumiy, "Общая площадь кв., м²", warnings));

        // Totals on the two per-room area columns make the apartment and level footers and the
        // grand total sum them.
        foreach (var f in new[] { rM, rMk })
        {
            if (f == null) continue;
            try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
        }

        if (kvXonalar != null)
        {
            // Only rooms whose room count is above zero stay in the schedule. If adding the filter
            // fails, every room is listed.
            try { sd.AddFilter(new ScheduleFilter(kvXonalar.FieldId, ScheduleFilterType.GreaterThan, 0)); }
            catch { }
        }

        // 1) Кават — энг асосий гуруҳ
        if (lvl != null)
        {
            var g = new ScheduleSortGroupField(lvl.FieldId) { ShowHeader = true, ShowFooter = true, ShowBlankLine = true };
            sd.AddSortGroupField(g);
        }

        // 2) № кв. — кватира чегараси
        if (kvNomer != null)
        {
            // No header row, only a footer, so each apartment ends with its own subtotal line.
            var g = new ScheduleSortGroupField(kvNomer.FieldId) { ShowHeader = false, ShowFooter = true };
            sd.AddSortGroupField(g);
        }

        // 3) Хона рақами
        if (rNum != null)
            sd.AddSortGroupField(new ScheduleSortGroupField(rNum.FieldId));

        sd.ShowGrandTotal = true;
        try { sd.ShowGrandTotalTitle = true; sd.GrandTotalTitle = "Итого"; } catch { }

        return vs;
    }

    /// <summary>
    /// Matches the schedulable field by built-in parameter id. A null result is reported under the
    /// column heading instead of the parameter name.
    /// </summary>
    private static ScheduleField? Builtin(
        ScheduleDefinition sd, string heading, BuiltInParameter bip, List<string> w)
    {
        var id = new ElementId(bip);
        var sf = sd.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == id);
        if (sf == default)
        {
            w.Add("«" + heading + "» устуни топилмади.");
            return null;
        }
        var field = sd.AddField(sf);
        field.ColumnHeading = heading;
        return field;
    }

    private static ScheduleField? Shared(
        Document doc, ScheduleDefinition sd, string name, string heading, List<string> w)
    {
        // Matches by display name, ignoring case; if several fields share that name, the first one
        // wins.
        var sf = sd.GetSchedulableFields()
            .FirstOrDefault(f => string.Equals(f.GetName(doc), name,
                System.StringComparison.OrdinalIgnoreCase));
        if (sf == default)
        {
            w.Add("«" + name + "» параметри жадвалга қўшилмади.");
            return null;
        }
        var field = sd.AddField(sf);
        field.ColumnHeading = heading;
        return field;
    }

    private static void Fmt(ScheduleField? f)
    {
        if (f == null) return;
        try
        {
            // Shows square metres rounded to hundredths, so 12.345 appears as about 12.35. A
            // failure leaves the default format in place.
            var fo = new FormatOptions(UnitTypeId.SquareMeters)
            {
                UseDefault = false,
                Accuracy = 0.01,
            };
            f.SetFormatOptions(fo);
        }
        catch { }
    }
}
