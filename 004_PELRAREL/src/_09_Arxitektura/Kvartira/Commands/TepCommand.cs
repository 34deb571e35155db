/*
 * Computes technical-economic indicators for a residential building and writes them to a key
 * schedule. Rows does all the reading. It takes apartments from rooms with an apartment number,
 * takes common-area (МОП) area from room categories, and takes building area and volume from
 * per-level footprints. Execute shows the rows in a form and, on OK, writes them in one
 * transaction. RunForAgent writes without a form and returns a text summary.
 */
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.Kvartira.Forms;
using PelraRel._09_Arxitektura.Kvartira.Models;
using PelraRel._09_Arxitektura.Kvartira.Services;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.Kvartira.Commands;

/// <summary>ТЭП: қаватлар, квартиралар, майдонлар ва қурилиш ҳажми — «PelraRel — ТЭП» калит жадвалига.</summary>
[Transaction(TransactionMode.Manual)]
public class TepCommand : IExternalCommand
{
    private const string Title = "PelraRel — ТЭП";
    /// <summary>
    /// Used only by M2, e.g. 1234.5 formats as "1 234,50".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            var notes = new List<string>();
            // Rows only reads the model, so it runs before any transaction.
            List<TepRow> rows = Rows(doc, notes);
            using (var form = new TepForm(rows, notes))
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;

            var warnings = new List<string>();
            ViewSchedule vs;
            using (var t = new Transaction(doc, "PelraRel: ТЭП"))
            {
                t.Start();
                vs = TepSchedule.Write(doc, rows, warnings);
                t.Commit();
            }
            // A failed view switch is ignored; the schedule is already committed.
            try { uidoc.ActiveView = vs; } catch { }
            if (warnings.Count > 0) LTaskDialog.Show(Title, string.Join("\n", warnings.Distinct().Take(20)));
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>Агент учун: формасиз ҳисоблаб, жадвалга ёзади.</summary>
    public static bool RunForAgent(Document doc, List<ElementId> created, out string result)
    {
        var notes = new List<string>();
        List<TepRow> rows = Rows(doc, notes);
        var warnings = new List<string>();
        ViewSchedule vs;
        using (var t = new Transaction(doc, "PelraRel: ТЭП"))
        {
            t.Start();
            vs = TepSchedule.Write(doc, rows, warnings);
            t.Commit();
        }
        if (vs != null) created?.Add(vs.Id);
        // Rows whose name starts with three spaces are the apartment-type sub-rows, so they are
        // left out of the summary.
        result = "«" + TepSchedule.Name + "»: " + string.Join("; ", rows.Where(r => !r.Name.StartsWith("   ")).Select(r => r.Name + " — " + r.Value + " " + r.Unit))
               + (warnings.Count > 0 ? "; ⚠ " + string.Join("; ", warnings.Distinct().Take(4)) : "");
        // Success means only that the schedule came back non-null; warnings do not change the
        // result.
        return vs != null;
    }

    /// <summary>
    /// Кўрсаткичлар: квартиралар — квартирография параметрларидан (ҳар квартира бир марта), МОП — хона
    /// тоифасидан; бино майдонлари ва ҳажми — қаватлар контуридан (тахминий).
    /// </summary>
    public static List<TepRow> Rows(Document doc, List<string> notes)
    {
        // Unplaced rooms (no Location) and rooms with no area (below 1e-6 in internal units) are
        // dropped.
        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
            .OfType<Room>().Where(r => r.Location != null && r.Area > 1e-6).ToList();
        // Rooms are grouped by trimmed apartment number, ignoring case, and one room represents
        // each apartment. For example, rooms numbered "12", "12 " and "12" count as one apartment,
        // so apartment-level parameters are summed once.
        var apts = rooms.Where(r => KvartiraParams.GetText(r, KvartiraParams.KvNomer).Trim().Length > 0)
            .GroupBy(r => KvartiraParams.GetText(r, KvartiraParams.KvNomer).Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        if (apts.Count == 0) notes.Add("Квартира рақамлари топилмади — аввал «Квартирография»ни бажаринг.");
        // МОП area is summed over all rooms, inside apartments or not, in m².
        double mop = rooms.Where(r => Toifa(r) == XonaToifa.Mop).Sum(r => UnitUtils.ConvertFromInternalUnits(r.Area, UnitTypeId.SquareMeters));

        var footprint = new TepFootprint(doc);
        // Levels are measured in elevation order; levels with no gross area are dropped.
        var storeys = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation)
            .Select(footprint.Measure).Where(s => s.Gross > 1e-6).ToList();
        // Levels at or above -0.01 internal units count as above-ground storeys.
        int above = storeys.Count(s => s.Level.Elevation >= -0.01);

        int n = 0;
        // Only numbered rows call No(), so the type sub-rows have an empty number and do not use
        // up a number.
        string No() => (++n).ToString(CultureInfo.InvariantCulture);
        var rows = new List<TepRow>
        {
            new TepRow { No = No(), Name = "Этажность", Unit = "эт.", Value = above.ToString(CultureInfo.InvariantCulture) },
            new TepRow { No = No(), Name = "Количество квартир", Unit = "шт.", Value = apts.Count.ToString(CultureInfo.InvariantCulture) },
        };
        // Blank apartment types are shown as "—".
        foreach (var g in apts.GroupBy(r => KvartiraParams.GetText(r, KvartiraParams.KvTuri).Trim()).OrderBy(g => g.Key))
            rows.Add(new TepRow { No = string.Empty, Name = "   " + (g.Key.Length > 0 ? g.Key : "—"), Unit = "шт.", Value = g.Count().ToString(CultureInfo.InvariantCulture) });
        rows.Add(new TepRow { No = No(), Name = "Жилая площадь квартир", Unit = "м²", Value = M2(apts.Sum(r => Area(r, KvartiraParams.KvYashash))) });
        rows.Add(new TepRow { No = No(), Name = "Площадь квартир", Unit = "м²", Value = M2(apts.Sum(r => Area(r, KvartiraParams.KvMaydon))) });
        rows.Add(new TepRow { No = No(), Name = "Общая площадь квартир", Unit = "м²", Value = M2(apts.Sum(r => Area(r, KvartiraParams.KvUmumiy))) });
        rows.Add(new TepRow { No = No(), Name = "Площадь МОП", Unit = "м²", Value = M2(mop) });
        // These three rows are marked as estimates because they come from footprints.
        rows.Add(new TepRow { No = No(), Name = "Площадь застройки", Unit = "м²", Value = M2(footprint.OuterArea(storeys)), Estimate = true });
        rows.Add(new TepRow { No = No(), Name = "Площадь здания", Unit = "м²", Value = M2(storeys.Sum(s => s.Gross)), Estimate = true });
        // Volume is the sum of gross area times storey height, e.g. 400 m² × 3.0 gives 1200,
        // formatted by M2.
        rows.Add(new TepRow { No = No(), Name = "Строительный объем", Unit = "м³", Value = M2(storeys.Sum(s => s.Gross * s.HeightM)), Estimate = true });
        return rows;
    }

    /// <summary>
    /// A stored category that matches a category name exactly (ignoring case) wins; otherwise the
    /// classifier decides.
    /// </summary>
    private static XonaToifa Toifa(Room r)
    {
        string saved = KvartiraParams.GetText(r, KvartiraParams.XonaToifa).Trim();
        foreach (XonaToifa t in Enum.GetValues(typeof(XonaToifa)))
            if (string.Equals(XonaToifaInfo.Name(t), saved, StringComparison.OrdinalIgnoreCase)) return t;
        return XonaClassifier.Classify(r);
    }

    /// <summary>Майдон параметри, м² (Area тури ички бирликдан айлантирилади).</summary>
    private static double Area(Element e, string name)
    {
        Parameter p = e.LookupParameter(name);
        // A missing, empty or non-numeric parameter counts as 0.
        if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0;
        bool isArea = false;
        // If the data type cannot be read, the raw value is returned unconverted.
        try { isArea = p.Definition.GetDataType() == SpecTypeId.Area; } catch { }
        // Area parameters are converted from internal units, e.g. 107.64 becomes about 10 m²;
        // other numeric parameters are taken as already in m².
        return isArea ? UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.SquareMeters) : p.AsDouble();
    }

    private static string M2(double v) => v.ToString("N2", Ru);
}
