/*
 * Builds a metal specification for opening frames (posts and lintels) in a Revit document and lays
 * it out on sheets. CollectMarks groups top-level post and lintel instances by mark, summing count
 * and length. Build then gathers schedule groups: first the GOST schedules (copied from an
 * embedded template document when missing) or, if none exist, a per-metre schedule plus a totals
 * text; then up to three schedules per mark, found by name, duplicated from a sample schedule with
 * its mark filter rewritten, or created from ADSK_ fields. Layout clears earlier placements and
 * flows the groups into columns and onto numbered sheets. OpenTemplate has to run before Build for
 * the template copy to happen, and CloseTemplate after it; most failures end up as text in Notes
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._11_Metall;

/// <summary>
/// Проёмлар каркаси (Стойка/Перемычка) учун металл спецификация: лойиҳадаги маркалар бўйича
/// марка жадваллари, ГОСТ жадваллари ва уларни листларга жойлаштириш.
/// Жадваллар намунадан фақат фильтр қиймати ўзгартирилиб нусхаланади;
/// намуна бўлмаганда эса жадвал тайёр параметрлардан («ADSK_») яратилади.
/// </summary>
internal sealed class ProyomKarkasSpec
{
    /// <summary>
    /// First specification sheet used by the latest Layout; stays null when Build returns early
    /// because there are no marks.
    /// </summary>
    public ViewSheet Sheet { get; private set; }
    /// <summary>
    /// User-facing messages about what was created or failed; they accumulate across calls and are
    /// never cleared here.
    /// </summary>
    public List<string> Notes { get; } = new List<string>();

    private readonly Document _doc;
    public ProyomKarkasSpec(Document doc) { _doc = doc; }

    /// <summary>
    /// Revit stores lengths in feet, so this converts millimetre values to and from internal units.
    /// </summary>
    private const double MmPerFt = 304.8;

    /// <summary>
    /// Matched against the end of manifest resource names, ignoring case, and reused as the file
    /// name of the temporary copy.
    /// </summary>
    private const string GostResource = "metall-spec-template.rvt";
    /// <summary>
    /// Template document opened by OpenTemplate; null when it was not opened or opening failed, and
    /// GostSchedules copies from it only while it is set.
    /// </summary>
    private Document _tpl;
    /// <summary>
    /// Temporary file path whose whole folder CloseTemplate deletes.
    /// </summary>
    private string _tplPath;

    // Марка жадваллари номларининг суффикслари (Стойка / Перемычка)
    static readonly string[] Suffixes = { "_Спецификация обобщенной модели_1-часть",
                                          "_Спецификация обобщенной модели_2-часть",
                                          "_Спецификация соединений несущих конструкций" };

    // ГОСТ спецификация жадваллари — ичига жойланган шаблон файлидан
    internal static readonly string[] GostNames =
    {
        "Общий_Спецификация обобщенной модели_2-часть",
        "Общий_Спецификация соединений несущих конструкций_1-часть",
        "Общий_Спецификация соединений несущих конструкций_2-часть",
    };
    /// <summary>
    /// Page 1 uses this name as is and later pages append " (n)"; Layout treats every sheet whose
    /// name starts with it as its own.
    /// </summary>
    internal const string SheetName = "Металл спецификацияси";
    /// <summary>
    /// Written into ADSK_Назначение вида of every schedule this class finds, duplicates or creates.
    /// </summary>
    internal const string ViewPurpose = "Усиление проёмов";

    /// <summary>
    /// Opens the totals text, and Layout uses it as the prefix to recognise and delete old totals
    /// notes, so the two must stay identical.
    /// </summary>
    const string NoteMarker = "Жами металл сарфи (стойка ва перемычкалар)";

    /// <summary>
    /// ADSK_Назначение вида ни ViewPurpose га тенглашти.
    /// </summary>
    static void SetPurpose(View v)
    {
        // Skips silently when the parameter is absent, read-only or not a string, and swallows
        // exceptions so the purpose never blocks creating a schedule.
        try
        {
            Parameter p = v.LookupParameter("ADSK_Назначение вида");
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
            {
                p.Set(ViewPurpose);
            }
        }
        catch { }
    }

    /// <summary>
    /// The order of groups decides the order on the sheets: the GOST or per-metre group first, then
    /// posts before lintels. Totals text is produced only in the fallback without GOST schedules.
    /// </summary>
    public void Build()
    {
        List<MarkInfo> marks = CollectMarks();
        if (marks.Count == 0)
        {
            // Returning here skips Layout entirely, so old placements remain and Sheet stays null.
            Notes.Add("Лойиҳада стойка/перемычка йўқ — спецификация яратилмади.");
            return;
        }

        var groups = new List<List<ViewSchedule>>();
        List<ViewSchedule> gost = GostSchedules();
        string totalsText = null;
        if (gost.Count > 0)
        {
            groups.Add(gost);
        }
        else
        {
            // An existing per-metre schedule is reused by exact name; if creation also fails the
            // group is omitted but the totals are still placed.
            ViewSchedule perM = FindSchedule("Спецификация элементов стен") ?? CreatePerMeterSchedule();
            if (perM != null) groups.Add(new List<ViewSchedule> { perM });
            totalsText = TotalsText(marks);
        }

        // Posts get key 0 and lintels 1, then marks compare ordinally; for Ст2, П1, Ст10, Ст1 the
        // order is Ст1, Ст10, Ст2, П1.
        foreach (MarkInfo m in marks.OrderBy(x => !x.IsPost ? 1 : 0).ThenBy(x => x.Mark, StringComparer.Ordinal))
        {
            var setM = new List<ViewSchedule>(MarkSchedules(m));
            // A mark that yields no schedule adds no group, so no empty slot reaches Layout.
            if (setM.Count > 0) groups.Add(setM);
        }

        Layout(groups, totalsText);
    }

    /// <summary>
    /// True when any GOST name has no matching non-template schedule, letting the caller skip
    /// opening the template when all three are present.
    /// </summary>
    internal bool NeedsTemplate()
    {
        return GostNames.Any(n => FindSchedule(n) == null);
    }

    /// <summary>
    /// Copies the embedded .rvt into a fresh temporary folder and opens it through the application.
    /// With no matching resource it returns without touching _tpl; on failure it records a note and
    /// clears _tpl, while _tplPath may already be set so CloseTemplate still removes the folder.
    /// </summary>
    internal void OpenTemplate(Autodesk.Revit.ApplicationServices.Application app)
    {
        try
        {
            Assembly asm = typeof(ProyomKarkasSpec).Assembly;
            string res = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(GostResource, StringComparison.OrdinalIgnoreCase));
            if (res == null) return;
            // A random eight-character folder per run keeps the copy from colliding with a file
            // another run still has open.
            string dir = Path.Combine(Path.GetTempPath(), "PelraRel", "spec-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, GostResource);
            using (Stream src = asm.GetManifestResourceStream(res))
            using (FileStream dst = File.Create(path))
            {
                src.CopyTo(dst);
            }
            _tplPath = path;
            _tpl = app.OpenDocumentFile(path);
        }
        catch (Exception ex)
        {
            Notes.Add("ГОСТ спецификация шаблони очилмади: " + ex.Message);
            _tpl = null;
        }
    }

    /// <summary>
    /// Closes the template without saving, then deletes its folder; each step has its own catch so
    /// a failed close does not stop the deletion, and both fields end as null so a second call does
    /// nothing.
    /// </summary>
    internal void CloseTemplate()
    {
        try
        {
            if (_tpl != null && _tpl.IsValidObject) _tpl.Close(false);
        }
        catch { }
        _tpl = null;
        try
        {
            if (_tplPath != null) Directory.Delete(Path.GetDirectoryName(_tplPath), true);
        }
        catch { }
        _tplPath = null;
    }

    /// <summary>
    /// Copies only the missing GOST schedules, in a single CopyElements call, then returns those
    /// now present in GostNames order. The result may hold fewer than three, and an empty list
    /// sends Build to the per-metre fallback.
    /// </summary>
    private List<ViewSchedule> GostSchedules()
    {
        List<string> missing = GostNames.Where(n => FindSchedule(n) == null).ToList();
        // Without an open template nothing is copied and only schedules already in the project are
        // returned.
        if (missing.Count > 0 && _tpl != null)
        {
            List<ElementId> ids = new FilteredElementCollector(_tpl).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && missing.Contains(v.Name)).Select(v => v.Id).ToList();
            if (ids.Count > 0)
            {
                try
                {
                    var opt = new CopyPasteOptions();
                    // Types whose names already exist in the project are taken from the project
                    // instead of being duplicated from the template.
                    opt.SetDuplicateTypeNamesHandler(new UseDestinationTypes());
                    ElementTransformUtils.CopyElements(_tpl, ids, _doc, Transform.Identity, opt);
                    // Each missing name that now resolves gets its combined «Наименование» column
                    // rebuilt after the copy.
                    foreach (string n in missing)
                    {
                        ViewSchedule vs = FindSchedule(n);
                        if (vs != null) RestoreCombinedName(vs);
                    }
                    Notes.Add("ГОСТ спецификация жадваллари лойиҳага қўшилди (" + ids.Count + ").");
                }
                catch (Exception ex)
                {
                    Notes.Add("ГОСТ спецификация жадваллари қўшилмади: " + ex.Message);
                }
            }
        }
        return GostNames.Select(FindSchedule).Where(v => v != null).ToList();
    }

    /// <summary>Нусхаланган жадвалда бирлаштирилган «Наименование» устунини қайта тиклайди.</summary>
    private void RestoreCombinedName(ViewSchedule vs)
    {
        // Leaves the schedule untouched when any combined field already exists. Otherwise it
        // chooses a part list by the schedule name, resolves each part to a shared parameter of
        // the project by name, and inserts one combined field.
        ScheduleDefinition d = vs.Definition;
        for (int i = 0; i < d.GetFieldCount(); i++)
        {
            if (d.GetField(i).IsCombinedParameterField) return;
        }

        // Each tuple is shared parameter name, prefix and separator; names containing «обобщенной
        // модели» use the Текст1/Префикс/Наименование set, all others
        // Префикс/Наименование/Размер_Длина.
        Tuple<string, string, string>[] parts = vs.Name.IndexOf("обобщенной модели", StringComparison.Ordinal) >= 0
            ? new[]
            {
                Tuple.Create("ADSK_Наименование_Текст1", "", "  "),
                Tuple.Create("ADSK_Наименование_Префикс", " ", " "),
                Tuple.Create("ADSK_Наименование", "", "    L=, п.м"),
            }
            : new[]
            {
                Tuple.Create("ADSK_Наименование_Префикс", "", ""),
                Tuple.Create("ADSK_Наименование", "", "           L="),
                Tuple.Create("ADSK_Размер_Длина", "", "  мм"),
            };

        var data = new List<TableCellCombinedParameterData>();
        foreach (Tuple<string, string, string> p in parts)
        {
            ElementId id = new FilteredElementCollector(_doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>()
                .Where(e => e.Name == p.Item1).Select(e => e.Id).FirstOrDefault();
            // A parameter missing from the project is skipped, so the combined field is built from
            // the parts that remain.
            if (id == null) continue;
            TableCellCombinedParameterData c = TableCellCombinedParameterData.Create();
            c.ParamId = id;
            c.Prefix = p.Item2;
            c.Suffix = string.Empty;
            c.Separator = p.Item3;
            data.Add(c);
        }

        try
        {
            // Having no parts is turned into an exception so the same fallback as an API failure
            // runs.
            if (data.Count == 0) throw new InvalidOperationException("ADSK параметрлари йўқ");
            // The field goes at index min(2, count): with five fields it becomes the third column,
            // with one field it follows that field.
            d.InsertCombinedParameterField(data, "Наименование", Math.Min(2, d.GetFieldCount())).GridColumnWidth = 0.180446194225722;
        }
        catch (Exception ex)
        {
            // Fallback makes the first plain ADSK_Наименование field visible so the name still
            // shows, then records a note.
            for (int j = 0; j < d.GetFieldCount(); j++)
            {
                ScheduleField f = d.GetField(j);
                if (f.GetName() == "ADSK_Наименование")
                {
                    f.IsHidden = false;
                    break;
                }
            }
            Notes.Add("«" + vs.Name + "»: «Наименование» устуни тўлиқ тикланмади (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Scans every family instance and keys them by mark, falling back to the type name when the
    /// mark is empty. Posts are recognised by the family names in ProyomKarkasRules.Posts and
    /// lintels by one fixed family name; anything else is ignored.
    /// </summary>
    private List<MarkInfo> CollectMarks()
    {
        var map = new Dictionary<string, MarkInfo>(StringComparer.Ordinal);
        foreach (FamilyInstance fi in new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            // Nested instances are skipped so components inside a frame family are not counted as
            // frames of their own.
            if (fi.SuperComponent != null) continue;
            string fam = fi.Symbol.FamilyName;
            bool isPost = ProyomKarkasRules.Posts.Any(p => p.FamilyName == fam);
            if (!isPost && fam != "Металлическая перемычка_R23") continue;

            string mark = ProyomKarkasRules.Mark(fi);
            if (string.IsNullOrEmpty(mark)) mark = fi.Symbol.Name;

            if (!map.TryGetValue(mark, out MarkInfo m))
            {
                // Mass per metre comes from the first instance of a mark only: total angle plus
                // total plate mass, e.g. 12.5 + 3.0 = 15.5; if that is not positive, angle mass
                // times count, e.g. 2.4 × 4 = 9.6, and a count of 0 still gives 2.4 through
                // Math.Max.
                double kg = ProyomKarkasRules.Dbl(fi.Symbol, "PELRAREL_Уголок_Масса_общ")
                            + ProyomKarkasRules.Dbl(fi.Symbol, "PELRAREL_Пластина_Масса_общ");
                if (kg <= 0) kg = ProyomKarkasRules.Dbl(fi.Symbol, "PELRAREL_Уголок_Масса")
                                  * Math.Max(1, ProyomKarkasRules.Dbl(fi.Symbol, "PELRAREL_Уголок_Кол"));
                map[mark] = m = new MarkInfo { Mark = mark, IsPost = isPost, KgPerM = kg,
                    Title = ProyomKarkasRules.Str(fi.Symbol, "ADSK_Наименование") };
            }
            // Count and length accumulate for every instance, the first one included.
            m.Count++;
            if (isPost)
            {
                // The post length is read in millimetres and converted to feet; a NaN result adds
                // nothing, while lintels use the length of their location curve, already in feet.
                double l = ProyomKarkasRules.Mm(fi, "");
                if (!double.IsNaN(l)) m.LengthFt += l / MmPerFt;
            }
            else if (fi.Location is LocationCurve lc)
                m.LengthFt += lc.Curve.Length;
        }
        return map.Values.ToList();
    }

    /// <summary>
    /// Writes one line per mark in Build's order and a grand total, formatted with ru-RU so
    /// decimals use a comma.
    /// </summary>
    private string TotalsText(List<MarkInfo> marks)
    {
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        var sb = new StringBuilder();
        sb.AppendLine(NoteMarker);
        double sum = 0;
        foreach (MarkInfo x in marks.OrderBy(x => !x.IsPost ? 1 : 0).ThenBy(x => x.Mark, StringComparer.Ordinal))
        {
            // Feet back to metres: 10 ft gives 10 × 304.8 / 1000 = 3.048 m, printed as «3,05»; at
            // 15.5 kg/m that is 47.244 kg, printed as «47,2».
            double l = x.LengthFt * MmPerFt / 1000d;
            double kg = l * x.KgPerM;
            // The total adds unrounded values, so it can differ slightly from the sum of the
            // printed lines.
            sum += kg;
            sb.AppendLine((x.IsPost ? "Стойка " : "Перемычка ") + x.Mark + ": " + x.Count + " шт., L = "
                + l.ToString("0.00", ru) + " м × " + x.KgPerM.ToString("0.00", ru) + " кг/м = " + kg.ToString("0.0", ru) + " кг");
        }
        sb.Append("Жами: " + sum.ToString("0.0", ru) + " кг");
        return sb.ToString();
    }

    /// <summary>Маркага тегишли жадваллар: фильтрланган намуна нусхаси ёки тайёр параметрлардан яратиш.</summary>
    private IEnumerable<ViewSchedule> MarkSchedules(MarkInfo m)
    {
        // For each suffix the name is prefix, space, mark and suffix, e.g. «Стойка
        // Ст1_Спецификация обобщенной модели_1-часть». An existing schedule of that name is
        // reused; otherwise posts at every index and lintels at indexes 1 and 2 duplicate a
        // sample, and the lintel at index 0 is created as a structural framing header schedule.
        string prefix = m.IsPost ? "Стойка" : "Перемычка";
        var made = new List<ViewSchedule>();
        for (int k = 0; k < Suffixes.Length; k++)
        {
            string name = prefix + " " + m.Mark + Suffixes[k];
            ViewSchedule vs = FindSchedule(name);
            if (vs == null)
            {
                if (m.IsPost || k > 0)
                    vs = DuplicateTemplate(Suffixes[k], name, m.Mark);
                else
                    vs = CreateLintelHeaderSchedule(name, m.Mark);
                // Fallbacks when duplication gives nothing: a generic-model header schedule for a
                // post at index 0, a basic generic-model schedule at index 1, and a basic
                // structural-connections schedule at index 2.
                if (vs == null && k == 0 && m.IsPost)
                    vs = CreateHeaderSchedule(name, m.Mark, BuiltInCategory.OST_GenericModel, "Стойка ");
                if (vs == null && k == 1)
                    vs = CreateBasicSchedule(name, BuiltInCategory.OST_GenericModel, m.Mark, null);
                else if (vs == null && k == 2)
                    vs = CreateBasicSchedule(name, BuiltInCategory.OST_StructConnections, m.Mark, null);
            }
            if (vs != null)
            {
                // Purpose is also set on reused schedules, so earlier ones get the current value.
                SetPurpose(vs);
                made.Add(vs);
            }
        }
        // The note appears only when none of the three schedules was found or built.
        if (made.Count == 0)
        {
            Notes.Add(prefix + " " + m.Mark + ": намуна жадваллари («Стойка СтN" + Suffixes[0] + "» каби) лойиҳада йўқ — марка жадваллари яратилмади.");
        }
        return made;
    }

    /// <summary>
    /// Matches the exact name among non-template schedules; if two share a name, the first in
    /// collector order wins.
    /// </summary>
    private ViewSchedule FindSchedule(string name) =>
        new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .FirstOrDefault(s => !s.IsTemplate && s.Name == name);

    /// <summary>Шу суффиксли энг қисқа номли «Стойка …» жадвали марка жадвали сифатида нусхаланади.</summary>
    private ViewSchedule DuplicateTemplate(string suffix, string name, string mark)
    {
        // Picks the shortest matching name, ties broken by string order, so «Стойка Ст1…» is
        // chosen before «Стойка Ст12…». Lintels reuse post samples too, and a schedule duplicated
        // for an earlier mark can itself become the sample for later ones.
        ViewSchedule tpl = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .Where(s => !s.IsTemplate && s.Name.EndsWith(suffix, StringComparison.Ordinal) && s.Name.StartsWith("Стойка ", StringComparison.Ordinal))
            .OrderBy(s => s.Name.Length).ThenBy(s => s.Name).FirstOrDefault();
        // Returning null lets MarkSchedules fall back to building the schedule from fields.
        if (tpl == null || !tpl.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) return null;
        var vs = (ViewSchedule)_doc.GetElement(tpl.Duplicate(ViewDuplicateOption.Duplicate));
        vs.Name = name;
        SetPurpose(vs);
        // The schedule is kept even without a mark filter, with a note saying it may list every
        // mark.
        if (!SetMarkFilter(vs, mark))
            Notes.Add("«" + name + "»: «ADSK_Марка изделия» фильтри топилмади — жадвал барча маркаларни кўрсатиши мумкин.");
        return vs;
    }

    /// <summary>Намунадаги «ADSK_Марка изделия» фильтри қийматини янги маркага алмаштиради.</summary>
    private static bool SetMarkFilter(ViewSchedule vs, string mark)
    {
        // Rewrites every string-valued filter on an ADSK_Марка изделия field and writes it back at
        // the same index; other filters stay as they are, and false means none matched.
        ScheduleDefinition d = vs.Definition;
        bool any = false;
        for (int i = 0; i < d.GetFilterCount(); i++)
        {
            ScheduleFilter f = d.GetFilter(i);
            if (d.GetField(f.FieldId).GetName() != "ADSK_Марка изделия" || !f.IsStringValue) continue;
            f.SetValue(mark);
            d.SetFilter(i, f);
            any = true;
        }
        return any;
    }

    private ViewSchedule CreateLintelHeaderSchedule(string name, string mark)
    {
        return CreateHeaderSchedule(name, mark, BuiltInCategory.OST_StructuralFraming, "Перемычка ");
    }

    /// <summary>
    /// Creates a schedule on the given category with position, designation, mark and count columns,
    /// filtered to the mark. Any exception records a note and returns null.
    /// </summary>
    private ViewSchedule CreateHeaderSchedule(string name, string mark, BuiltInCategory cat, string prefix)
    {
        try
        {
            ViewSchedule vs = ViewSchedule.CreateSchedule(_doc, new ElementId(cat));
            vs.Name = name;
            SetPurpose(vs);
            ScheduleDefinition d = vs.Definition;
            ScheduleField posF = AddField(d, "ADSK_Позиция");
            if (posF != null) posF.ColumnHeading = "Поз.";
            // Only the generic-model version keeps rows whose position equals «а»;
            // CreateBasicSchedule applies the complementary NotEqual filter.
            if (posF != null && cat == BuiltInCategory.OST_GenericModel)
                d.AddFilter(new ScheduleFilter(posF.FieldId, ScheduleFilterType.Equal, "а"));
            ScheduleField desF = AddField(d, "ADSK_Обозначение");
            if (desF != null) desF.ColumnHeading = "Обозначение";
            ScheduleField markF = AddField(d, "ADSK_Марка изделия");
            if (markF != null)
            {
                markF.ColumnHeading = "Наименование (марка)";
                d.AddFilter(new ScheduleFilter(markF.FieldId, ScheduleFilterType.Equal, mark));
            }
            ScheduleField cnt = AddCount(d);
            if (cnt != null) cnt.ColumnHeading = "Кол-во";
            try
            {
                // Header text is best effort; a missing header or an API error leaves the default
                // title.
                TableSectionData header = vs.GetTableData().GetSectionData(SectionType.Header);
                if (header != null && header.NumberOfRows > 0)
                    header.SetCellText(header.FirstRowNumber, header.FirstColumnNumber, "Спецификация к схеме крепления перегородок");
            }
            catch { }
            // Turning off itemizing merges equal rows, so the count column shows quantities.
            d.IsItemized = false;
            if (posF != null) d.AddSortGroupField(new ScheduleSortGroupField(posF.FieldId));
            return vs;
        }
        catch (Exception ex)
        {
            Notes.Add("«" + name + "» яратилмади: " + ex.Message);
            return null;
        }
    }

    /// <summary>Марка бўйича фильтрланган жадвал тайёр параметрлардан («ADSK_») яратилади.</summary>
    private ViewSchedule CreateBasicSchedule(string name, BuiltInCategory cat, string mark, string title)
    {
        // The mark field is required: without it the new schedule is deleted and null returned, so
        // no unfiltered schedule listing every mark is left behind. The mark column is hidden but
        // still filters.
        try
        {
            ViewSchedule vs = ViewSchedule.CreateSchedule(_doc, new ElementId(cat));
            vs.Name = name;
            SetPurpose(vs);

            ScheduleDefinition d = vs.Definition;
            ScheduleField markF = AddField(d, "ADSK_Марка изделия");
            if (markF == null) { _doc.Delete(vs.Id); return null; }
            markF.IsHidden = true;
            d.AddFilter(new ScheduleFilter(markF.FieldId, ScheduleFilterType.Equal, mark));

            ScheduleField posF = AddField(d, "ADSK_Позиция");
            if (posF != null)
            {
                posF.ColumnHeading = "Поз.";
                d.AddFilter(new ScheduleFilter(posF.FieldId, ScheduleFilterType.NotEqual, "а"));
            }
            ScheduleField desF = AddField(d, "ADSK_Обозначение");
            if (desF != null) desF.ColumnHeading = "Обозначение";
            ScheduleField nameF = AddField(d, "ADSK_Наименование");
            if (nameF != null) nameF.ColumnHeading = "Наименование";
            ScheduleField lenF = AddField(d, "ADSK_Размер_Длина");
            if (lenF != null) lenF.ColumnHeading = "L, мм";
            ScheduleField cntF = AddCount(d);
            if (cntF != null) cntF.ColumnHeading = "Кол.";
            ScheduleField unitF = AddField(d, "ADSK_Масса на единицу длины");
            if (unitF != null) unitF.ColumnHeading = "Масса ед., кг/м";

            // Sorting and grouping by position, name and length, with itemizing off, collapses
            // identical items into one row with a count.
            foreach (ScheduleField f in new[] { posF, nameF, lenF })
                if (f != null) d.AddSortGroupField(new ScheduleSortGroupField(f.FieldId));
            d.IsItemized = false;

            // A title, when given, becomes the header text; otherwise the title row is hidden.
            if (!string.IsNullOrEmpty(title))
            {
                try
                {
                    TableSectionData header = vs.GetTableData().GetSectionData(SectionType.Header);
                    if (header != null && header.NumberOfRows > 0)
                        header.SetCellText(header.FirstRowNumber, header.FirstColumnNumber, title);
                }
                catch { }
            }
            else
            {
                d.ShowTitle = false;
            }
            return vs;
        }
        catch (Exception ex)
        {
            Notes.Add("«" + name + "» яратилмади: " + ex.Message);
            return null;
        }
    }

    /// <summary>«Спецификация элементов стен» жадвали «PELRAREL_СП_» параметрларидан яратилади.</summary>
    private ViewSchedule CreatePerMeterSchedule()
    {
        // Requires PELRAREL_СП_Заголовок; the schedule is named only after that check, so a failed
        // attempt does not take the name FindSchedule looks for. Rows are limited to titles
        // containing «(на 1 п.м.)».
        try
        {
            ViewSchedule vs = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ScheduleDefinition d = vs.Definition;
            ScheduleField sortF = AddField(d, "PELRAREL_СП_Сортировка");
            ScheduleField titleF = AddField(d, "PELRAREL_СП_Заголовок");
            if (titleF == null) { _doc.Delete(vs.Id); return null; }
            vs.Name = "Спецификация элементов стен";
            SetPurpose(vs);

            ScheduleField posF = AddField(d, "PELRAREL_СП_Позиция");
            ScheduleField desF = AddField(d, "PELRAREL_СП_Обозначение");
            ScheduleField nameF = AddField(d, "PELRAREL_СП_Наименование");
            ScheduleField szF = AddField(d, "PELRAREL_СП_Размер");
            ScheduleField cntF = AddField(d, "PELRAREL_СП_Количество");
            ScheduleField massF = AddField(d, "PELRAREL_СП_Масса");
            ScheduleField noteF = AddField(d, "PELRAREL_СП_Масса_общ");
            if (posF != null) posF.ColumnHeading = "Марка, поз.";
            if (desF != null) desF.ColumnHeading = "Обозначение";
            if (nameF != null) nameF.ColumnHeading = "Наименование";
            if (szF != null) szF.ColumnHeading = "";
            if (cntF != null) cntF.ColumnHeading = "Кол.";
            if (massF != null) massF.ColumnHeading = "Масса, кг.";
            if (noteF != null) noteF.ColumnHeading = "Примеч.";

            d.AddFilter(new ScheduleFilter(titleF.FieldId, ScheduleFilterType.Contains, "(на 1 п.м.)"));
            if (sortF != null)
            {
                sortF.IsHidden = true;
                d.AddSortGroupField(new ScheduleSortGroupField(sortF.FieldId));
            }
            titleF.IsHidden = true;
            // The title column is hidden, so the group header row is what carries the title text
            // of each group; the hidden sort field orders the groups before it.
            d.AddSortGroupField(new ScheduleSortGroupField(titleF.FieldId) { ShowHeader = true });
            foreach (ScheduleField f in new[] { posF, szF })
                if (f != null) d.AddSortGroupField(new ScheduleSortGroupField(f.FieldId));
            d.IsItemized = false;

            return vs;
        }
        catch (Exception ex)
        {
            Notes.Add("«Спецификация элементов стен» яратилмади: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Matches by displayed name among instance and type fields only and adds the first match; null
    /// means the parameter cannot be scheduled, and most callers treat that column as optional.
    /// </summary>
    private ScheduleField AddField(ScheduleDefinition d, string paramName)
    {
        foreach (SchedulableField sf in d.GetSchedulableFields())
        {
            if (sf.FieldType != ScheduleFieldType.Instance && sf.FieldType != ScheduleFieldType.ElementType) continue;
            if (sf.GetName(_doc) == paramName) return d.AddField(sf);
        }
        return null;
    }

    /// <summary>
    /// Adds the first field of Count type, or returns null when the category has none.
    /// </summary>
    private static ScheduleField AddCount(ScheduleDefinition d)
    {
        foreach (SchedulableField sf in d.GetSchedulableFields())
            if (sf.FieldType == ScheduleFieldType.Count) return d.AddField(sf);
        return null;
    }

    /// <summary>
    /// Matches by built-in parameter id instead of by name.
    /// </summary>
    private static ScheduleField AddField(ScheduleDefinition d, BuiltInParameter bip)
    {
        var target = new ElementId(bip);
        foreach (SchedulableField sf in d.GetSchedulableFields())
            if (sf.ParameterId == target) return d.AddField(sf);
        return null;
    }

    /// <summary>
    /// Page 1 maps to SheetName and page 3 to «Металл спецификацияси (3)»; an existing
    /// non-placeholder sheet with that name is reused as is.
    /// </summary>
    private ViewSheet GetOrCreateSheet(int page)
    {
        string name = page == 1 ? SheetName : SheetName + " (" + page + ")";
        ViewSheet sheet = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .FirstOrDefault(s => !s.IsPlaceholder && s.Name == name);
        if (sheet != null) return sheet;
        // Title block preference: ADSK_ОсновнаяНадпись «Форма 3», then other types of that family,
        // then any type; with none the sheet is created without a title block.
        FamilySymbol fs = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType().OfType<FamilySymbol>()
            .OrderBy(s => s.FamilyName == "ADSK_ОсновнаяНадпись" && s.Name == "Форма 3" ? 0
                       : s.FamilyName == "ADSK_ОсновнаяНадпись" ? 1 : 2).FirstOrDefault();
        sheet = ViewSheet.Create(_doc, fs != null ? fs.Id : ElementId.InvalidElementId);
        sheet.Name = name;
        var used = new HashSet<string>(
            new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber));
        // Takes the first free «КМ-n» number, e.g. КМ-3 when КМ-1 and КМ-2 are taken.
        for (int n = 1; ; n++)
        {
            string num = "КМ-" + n;
            if (used.Contains(num)) continue;
            sheet.SheetNumber = num;
            break;
        }
        Notes.Add("«" + name + "» листи яратилди (" + sheet.SheetNumber + ").");
        return sheet;
    }

    /// <summary>
    /// Returns the usable rectangle in sheet coordinates. It sets the title block's «Формат А» to 1
    /// when it differs and regenerates, so the bounding box read below reflects that format.
    /// </summary>
    private void Area(ViewSheet sheet, out double left, out double top, out double right, out double bottom)
    {
        FamilyInstance tb = new FilteredElementCollector(_doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType().Cast<FamilyInstance>().FirstOrDefault();
        Parameter fmt = tb?.LookupParameter("Формат А");
        if (fmt != null && !fmt.IsReadOnly && fmt.StorageType == StorageType.Integer && fmt.AsInteger() != 1)
            fmt.Set(1);
        _doc.Regenerate();
        left = 0.08202099737532809;
        top = 0.9416010498687664;
        right = 1.3451443569553805;
        bottom = 0.03280839895013123;

        BoundingBoxXYZ frame = tb?.get_BoundingBox(sheet);
        // Only a frame box wider than 0.3 replaces the fixed defaults; the insets keep a wider
        // margin at the bottom than at the top or right.
        if (frame != null && frame.Max.X - frame.Min.X > 0.3)
        {
            left = frame.Min.X + 0.08202099737532809;
            top = frame.Max.Y - 0.03280839895013123;
            right = frame.Max.X - 0.03280839895013123;
            bottom = frame.Min.Y + 0.19685039370078738;
        }
    }

    /// <summary>
    /// Regenerates so the box is current, then moves the element so its top-left corner lands on
    /// (x, y); e.g. Min.X 0.5 and Max.Y 0.7 with target (0.1, 0.9) gives a move of (-0.4, 0.2).
    /// </summary>
    private void PlaceTopLeft(Element e, ViewSheet sheet, double x, double y)
    {
        _doc.Regenerate();
        BoundingBoxXYZ bb = e.get_BoundingBox(sheet);
        if (bb == null) return;
        var m = new XYZ(x - bb.Min.X, y - bb.Max.Y, 0);
        if (m.GetLength() > 1e-6) ElementTransformUtils.MoveElement(_doc, e.Id, m);
    }

    /// <summary>
    /// Гуруҳлар листга қўйилади: устун тўлганда янги устун; лист тўлганда янги лист.
    /// </summary>
    private void Layout(List<List<ViewSchedule>> groups, string totals)
    {
        // аввалги жойлаштиришдан қолган жадваллар ва жами ёзуви ўчирилади
        foreach (ViewSheet os in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                     .Where(s => !s.IsPlaceholder && s.Name.StartsWith(SheetName, StringComparison.Ordinal)).ToList())
        {
            // Only non-revision schedule instances and notes starting with NoteMarker are removed;
            // everything else on those sheets stays.
            var junk = new FilteredElementCollector(_doc, os.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                .Where(x => !x.IsTitleblockRevisionSchedule).Select(x => x.Id).ToList();
            junk.AddRange(new FilteredElementCollector(_doc, os.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
                .Where(t => (t.Text ?? "").StartsWith(NoteMarker, StringComparison.Ordinal)).Select(t => t.Id));
            if (junk.Count > 0) _doc.Delete(junk);
        }

        int page = 1;
        // Sheet always records the first page, even when content spills onto later ones.
        ViewSheet sheet = GetOrCreateSheet(page);
        Sheet = sheet;
        Area(sheet, out double left, out double top, out double right, out double bottom);
        // gap separates stacked items, colGap separates columns, and colW tracks the widest item
        // in the current column.
        double x = left, y = top, colW = 0, gap = 0.01968503937007874, colGap = 0.03280839895013123;

        // Places one element at the cursor, assuming 0.5 × 0.2 when it has no box. A schedule
        // instance moved to a new page is deleted and recreated on that sheet.
        void PlaceNext(Element e)
        {
            _doc.Regenerate();
            BoundingBoxXYZ bb = e.get_BoundingBox(sheet);
            double w = bb != null ? bb.Max.X - bb.Min.X : 0.5;
            double h = bb != null ? bb.Max.Y - bb.Min.Y : 0.2;
            // A new column starts only if the item does not fit and the column is not empty: with
            // top 0.94, y 0.2, h 0.3, bottom 0.03 it moves; at y = top an oversized item stays so
            // the loop cannot stall.
            if (y - h < bottom && y < top - 1e-6)
            {
                x += colW + colGap;
                y = top;
                colW = 0;
            }
            // A new page likewise starts only when the current column is not the first one on the
            // sheet.
            if (x + w > right && x > left + 1e-6)
            {
                page++;
                sheet = GetOrCreateSheet(page);
                Area(sheet, out left, out top, out right, out bottom);
                x = left; y = top; colW = 0;
                if (e is ScheduleSheetInstance pp)
                {
                    ElementId sid = pp.ScheduleId;
                    _doc.Delete(pp.Id);
                    e = ScheduleSheetInstance.Create(_doc, sheet.Id, sid, new XYZ(x, y, 0));
                }
            }
            PlaceTopLeft(e, sheet, x, y);
            colW = Math.Max(colW, w);
            y -= h + gap;
        }

        // The totals note goes first so it heads the first column.
        if (totals != null)
        {
            try
            {
                ElementId tnt = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                PlaceNext(TextNote.Create(_doc, sheet.Id, new XYZ(x, y, 0), totals, tnt));
            }
            catch (Exception ex)
            {
                Notes.Add("Жами ёзуви листга қўйилмади: " + ex.Message);
            }
        }

        foreach (List<ViewSchedule> grp in groups)
        {
            // A whole group is created, regenerated and measured together: width is the widest
            // member, height the sum, e.g. 0.1 + 0.25 + 0.15 = 0.5, so a group is never split
            // across columns or pages.
            List<ScheduleSheetInstance> made = grp.Select(vs => ScheduleSheetInstance.Create(_doc, sheet.Id, vs.Id, new XYZ(x, y, 0))).ToList();
            _doc.Regenerate();
            List<XYZ> sizes = made.Select(ssi =>
            {
                BoundingBoxXYZ bb = ssi.get_BoundingBox(sheet);
                return bb != null ? new XYZ(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, 0) : new XYZ(0.5, 0.1, 0);
            }).ToList();
            double gw = sizes.Max(z => z.X);
            double gh = sizes.Sum(z => z.Y);
            if (y - gh < bottom && y < top - 1e-6)
            {
                x += colW + colGap;
                y = top;
                colW = 0;
            }
            if (x + gw > right && x > left + 1e-6)
            {
                page++;
                // On a page break the instances are deleted and recreated on the new sheet,
                // reusing the sizes measured before.
                _doc.Delete(made.Select(pp => pp.Id).ToList());
                sheet = GetOrCreateSheet(page);
                Area(sheet, out left, out top, out right, out bottom);
                x = left; y = top; colW = 0;
                made = grp.Select(vs => ScheduleSheetInstance.Create(_doc, sheet.Id, vs.Id, new XYZ(x, y, 0))).ToList();
            }
            // Members of a group stack without a gap; gap is added only after the whole group.
            for (int j = 0; j < made.Count; j++)
            {
                PlaceTopLeft(made[j], sheet, x, y);
                y -= sizes[j].Y;
            }
            y -= gap;
            colW = Math.Max(colW, gw);
        }

        // олдинги жойлаштиришдан қолган бўш листлар ўчирилади
        for (int n = page + 1; n < 100; n++)
        {
            // Checks later sheets from page + 1 upward, stopping at the first missing name and
            // below 100. A sheet is deleted only when it has no non-revision schedule instance and
            // no placed view.
            string nm = SheetName + " (" + n + ")";
            ViewSheet os = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(s => !s.IsPlaceholder && s.Name == nm);
            if (os == null) break;
            if (!new FilteredElementCollector(_doc, os.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                    .Any(x => !x.IsTitleblockRevisionSchedule)
                && os.GetAllPlacedViews().Count == 0)
            {
                _doc.Delete(os.Id);
            }
        }

        // The page-count note appears only when more than one sheet was used.
        if (page > 1) Notes.Add("Спецификация " + page + " та листга жойланди.");
    }

    /// <summary>
    /// Per-mark accumulator filled by CollectMarks: Count and LengthFt (in feet) grow with each
    /// instance, while KgPerM and Title come from the first instance only.
    /// </summary>
    private sealed class MarkInfo
    {
        public string Mark;
        public bool IsPost;
        public int Count;
        public double LengthFt;
        public double KgPerM;
        public string Title;
    }

    /// <summary>
    /// Answers every duplicate type name found during CopyElements by keeping the destination
    /// document's type.
    /// </summary>
    private sealed class UseDestinationTypes : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
