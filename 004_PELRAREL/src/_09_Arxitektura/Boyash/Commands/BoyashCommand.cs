/*
 * Colors the elements of one category in the active Revit view by the value of a chosen parameter,
 * or removes their graphic overrides. Execute checks the license and the view type. It then
 * samples one element per candidate category in the view to build the category and parameter lists
 * the form offers. After the user confirms, every non-type element of the chosen category in the
 * view goes to either ApplyColors or ClearOverrides, each of which runs one transaction and
 * reports a count. ValueOf and Read turn a parameter into grouping text, and texts that are equal
 * ignoring case map to one palette color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.Boyash.Forms;
using PelraRel._09_Arxitektura.Boyash.Models;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using View = Autodesk.Revit.DB.View;

namespace PelraRel._09_Arxitektura.Boyash.Commands
{
    /// <summary>
    /// Раскраска активного вида: выбрать категорию и параметр, залить группы элементов
    /// разными цветами. Цвета детерминированы (одно значение => один цвет),
    /// «Ранглашни тозалаш» снимает переопределения с элементов выбранной категории.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class BoyashCommand : IExternalCommand
    {
        /// <summary>
        /// Caption shared by every dialog and by the error report this command shows.
        /// </summary>
        private const string Title = "PelraRel - \u0420\u0430\u043D\u0433\u043B\u0430\u0448";

        // базовые категории для раскраски
        private static readonly Tuple<BuiltInCategory, string>[] Candidates = new[]
        {
            Tuple.Create(BuiltInCategory.OST_Rooms, "Хоналар (Room)"),
            Tuple.Create(BuiltInCategory.OST_Areas, "Майдонлар (Area)"),
            Tuple.Create(BuiltInCategory.OST_Walls, "Деворлар"),
            Tuple.Create(BuiltInCategory.OST_Floors, "Пол"),
            Tuple.Create(BuiltInCategory.OST_Ceilings, "Шип (потолок)"),
            Tuple.Create(BuiltInCategory.OST_Roofs, "Том (крыша)"),
            Tuple.Create(BuiltInCategory.OST_Doors, "Эшиклар"),
            Tuple.Create(BuiltInCategory.OST_Windows, "Деразалар"),
            Tuple.Create(BuiltInCategory.OST_Columns, "Устунлар (арх.)"),
            Tuple.Create(BuiltInCategory.OST_StructuralColumns, "Устунлар (констр.)"),
            Tuple.Create(BuiltInCategory.OST_StructuralFraming, "Балка/ригель"),
            Tuple.Create(BuiltInCategory.OST_StructuralFoundation, "Пойдевор"),
            Tuple.Create(BuiltInCategory.OST_Furniture, "Мебель"),
            Tuple.Create(BuiltInCategory.OST_Casework, "Casework"),
            Tuple.Create(BuiltInCategory.OST_PlumbingFixtures, "Сантехника"),
            Tuple.Create(BuiltInCategory.OST_GenericModel, "Умумий модель"),
        };

        // детерминированная палитра из 24 цветов (RGB)
        private static readonly byte[][] Palette = new[]
        {
            new byte[]{31,119,180}, new byte[]{255,127,14}, new byte[]{44,160,44},
            new byte[]{214,39,40}, new byte[]{148,103,189}, new byte[]{140,86,75},
            new byte[]{227,119,194}, new byte[]{188,189,34}, new byte[]{23,190,207},
            new byte[]{174,199,232}, new byte[]{255,187,120}, new byte[]{152,223,138},
            new byte[]{255,152,150}, new byte[]{197,176,213}, new byte[]{196,156,148},
            new byte[]{247,182,210}, new byte[]{219,219,141}, new byte[]{158,218,229},
            new byte[]{65,125,193}, new byte[]{240,110,40}, new byte[]{90,180,90},
            new byte[]{200,60,60}, new byte[]{120,120,200}, new byte[]{110,70,60},
        };

        /// <summary>
        /// Entry point Revit calls for the command. It returns Cancelled when the license check
        /// fails, there is no active document, the view cannot be colored, no candidate category
        /// has elements in the view, or the form is not confirmed. Any exception inside the try is
        /// shown to the user, copied into message and turned into Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the try, so an exception thrown by it is not caught
            // here.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;
                View view = doc.ActiveView;
                // View templates and view types outside CanOverride are refused before any element
                // is collected.
                if (view == null || view.IsTemplate || !CanOverride(view))
                {
                    LTaskDialog.Show(Title, "Бу кўринишда ранглаб бўлмайди. План, разрез, фасад ёки 3D кўринишни очинг.");
                    return Result.Cancelled;
                }

                // готовим список доступных категорий + их параметров
                List<BoyashCategoryData> cats = new List<BoyashCategoryData>();
                // A category is listed only if it has at least one non-type element in the active
                // view. The first such element is the sample whose instance and type parameters
                // fill the parameter list for the whole category, so a parameter present only on
                // other elements of that category is not offered.
                foreach (Tuple<BuiltInCategory, string> cand in Candidates)
                {
                    Element sample = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(cand.Item1)
                        .WhereElementIsNotElementType()
                        .FirstElement();
                    if (sample == null) continue;
                    cats.Add(new BoyashCategoryData
                    {
                        Category = cand.Item1,
                        DisplayName = cand.Item2,
                        ParameterNames = CollectParameterNames(sample)
                    });
                }

                if (cats.Count == 0)
                {
                    LTaskDialog.Show(Title, "Актив кўринишда ранглаш мумкин бўлган элемент топилмади.");
                    return Result.Cancelled;
                }

                // The form is disposed when this block exits, including on the early returns for
                // cancel, clear and apply.
                using (BoyashForm form = new BoyashForm(cats))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;

                    // Collected again after the dialog, this time every matching non-type element
                    // visible in the view rather than a single sample.
                    IList<Element> items = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(form.SelectedCategory)
                        .WhereElementIsNotElementType()
                        .ToElements();

                    // Clearing ignores the selected parameter.
                    if (form.Action == BoyashAction.Clear)
                        return ClearOverrides(doc, view, items);

                    return ApplyColors(doc, view, items, form.SelectedParameter);
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Allowed view types are floor, ceiling, engineering and area plans, elevations, sections,
        /// detail views and 3D views; any other type, such as a schedule or drafting view, is
        /// rejected.
        /// </summary>
        private static bool CanOverride(View v)
        {
            ViewType t = v.ViewType;
            return t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.Elevation
                || t == ViewType.ThreeD || t == ViewType.EngineeringPlan || t == ViewType.AreaPlan
                || t == ViewType.Section || t == ViewType.Detail;
        }

        /// <summary>
        /// Groups items by the text ValueOf returns for paramName and gives each distinct text the
        /// next palette color in order of first appearance. Example: values A, B, A, C get indices
        /// 0, 1, 0, 2; the 25th distinct value gets 24 % 24 = 0 and repeats the first color. The
        /// comparer ignores case under the current culture, so "Office" and "office" share a color.
        /// </summary>
        private Result ApplyColors(Document doc, View view, IList<Element> items, string paramName)
        {
            // сплошная заливка
            FillPatternElement solid = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f => { FillPattern fp = f.GetFillPattern(); return fp != null && fp.IsSolidFill; });

            // значение => индекс палитры (детерминированно)
            Dictionary<string, int> groupIndex = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // Counts only elements whose override call succeeded, so it can be lower than
            // items.Count.
            int applied = 0;
            // All overrides go into one transaction, and an element that throws is skipped without
            // rolling back the others.
            using (Transaction t = new Transaction(doc, "PelraRel — Ранглаш"))
            {
                t.Start();
                foreach (Element e in items)
                {
                    // Elements with no readable value all receive the same placeholder text and
                    // therefore share one color.
                    string value = ValueOf(e, paramName);
                    int idx;
                    if (!groupIndex.TryGetValue(value, out idx))
                    {
                        // Count is read before the new key is added, so it equals the number of
                        // distinct values seen so far.
                        idx = groupIndex.Count % Palette.Length;
                        groupIndex[value] = idx;
                    }
                    byte[] rgb = Palette[idx];
                    Color col = new Color(rgb[0], rgb[1], rgb[2]);

                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    // When the document has no solid fill pattern, surfaces and cut faces keep
                    // their look and only the line color changes.
                    if (solid != null)
                    {
                        ogs.SetSurfaceForegroundPatternVisible(true);
                        ogs.SetSurfaceForegroundPatternId(solid.Id);
                        ogs.SetSurfaceForegroundPatternColor(col);
                        ogs.SetCutForegroundPatternVisible(true);
                        ogs.SetCutForegroundPatternId(solid.Id);
                        ogs.SetCutForegroundPatternColor(col);
                    }
                    // The line color is set even without a solid pattern, so the element still
                    // shows its group color.
                    ogs.SetProjectionLineColor(col);

                    try
                    {
                        view.SetElementOverrides(e.Id, ogs);
                        applied++;
                    }
                    catch
                    {
                        // переопределение не применилось — пропускаем элемент
                    }
                }
                t.Commit();
            }

            StringBuilder res = new StringBuilder();
            res.AppendLine("Тайёр.");
            res.AppendLine("Бўялган элементлар: " + applied);
            res.AppendLine("Ноёб қийматлар (ранглар): " + groupIndex.Count);
            // The note appears when there are more distinct values than palette entries, which is
            // exactly when colors start to repeat.
            if (groupIndex.Count > Palette.Length)
                res.AppendLine("(Қийматлар палитрадан кўп — ранглар такрорланиши мумкин.)");
            res.AppendLine();
            res.AppendLine("Ранглашни олиб ташлаш учун яна «Ранглаш» тугмасини босиб,");
            res.AppendLine("«Ранглашни тозалаш» ни танланг.");

            // TrimEnd drops the trailing line break left by the last AppendLine.
            LTaskDialog.Show(Title, res.ToString().TrimEnd());
            return Result.Succeeded;
        }

        /// <summary>
        /// Writes a default OverrideGraphicSettings onto every item, which removes all per-element
        /// overrides in this view, including ones not made by ApplyColors. Failures are skipped,
        /// and done counts only the successes.
        /// </summary>
        private static Result ClearOverrides(Document doc, View view, IList<Element> items)
        {
            OverrideGraphicSettings empty = new OverrideGraphicSettings();
            int done = 0;
            using (Transaction t = new Transaction(doc, "PelraRel — Ранглашни тозалаш"))
            {
                t.Start();
                foreach (Element e in items)
                {
                    try { view.SetElementOverrides(e.Id, empty); done++; }
                    catch { /* пропускаем элемент */ }
                }
                t.Commit();
            }
            LTaskDialog.Show(Title, "Ранглаш тозаланди. Элементлар: " + done);
            return Result.Succeeded;
        }

        /// <summary>Имена параметров (экземпляра + типа) одного элемента.</summary>
        private static List<string> CollectParameterNames(Element e)
        {
            // The set is sorted case-insensitively under the current culture, so the form lists
            // names alphabetically, and an instance parameter and a type parameter with the same
            // name appear only once.
            SortedSet<string> set = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            AddParams(e, set);
            // Type parameters are merged in because ValueOf falls back to the type when the
            // instance gives no value for the name.
            ElementId tid = e.GetTypeId();
            if (tid != ElementId.InvalidElementId)
            {
                Element type = e.Document.GetElement(tid);
                if (type != null) AddParams(type, set);
            }
            return set.ToList();
        }

        private static void AddParams(Element e, SortedSet<string> set)
        {
            foreach (Parameter p in e.Parameters)
            {
                if (p == null || p.Definition == null) continue;
                // Parameters with no storage hold no value to group by, so they are not offered.
                if (p.StorageType == StorageType.None) continue;
                string n = p.Definition.Name;
                if (!string.IsNullOrWhiteSpace(n)) set.Add(n);
            }
        }

        /// <summary>Безопасное строковое отображение параметра. Фолбэк на параметр типа.</summary>
        private static string ValueOf(Element e, string paramName)
        {
            // Read returns null for a missing parameter, no value, a blank string or an unset
            // element id, which sends the lookup on to the type.
            string v = Read(e, e.LookupParameter(paramName));
            if (v != null) return v;

            ElementId tid = e.GetTypeId();
            if (tid != null && tid != ElementId.InvalidElementId)
            {
                Element type = e.Document.GetElement(tid);
                if (type != null)
                {
                    // The instance e is passed only so Read can resolve element ids through its
                    // document, which is the same document the type belongs to.
                    v = Read(e, type.LookupParameter(paramName));
                    // как запасной вариант для имени типа — имя типа
                    if (v == null && (paramName == "Имя типа" || paramName == "Type Name" ||
                        paramName == "Тип" || paramName == "Type"))
                        v = string.IsNullOrWhiteSpace(type.Name) ? null : type.Name;
                    if (v != null) return v;
                }
            }
            // Placeholder used when neither the instance nor the type gives a value; all such
            // elements form one group.
            return Lang.Pick("(бўш)", "(пусто)");
        }

        /// <summary>
        /// Converts a parameter to grouping text, or returns null when there is nothing usable, so
        /// callers can try the next source.
        /// </summary>
        private static string Read(Element e, Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.String:
                    {
                        string s = p.AsString();
                        return string.IsNullOrWhiteSpace(s) ? null : s;
                    }
                // The raw integer is used when no display string is available.
                case StorageType.Integer:
                    // для перечисления AsValueString вернёт имя
                    return p.AsValueString() ?? p.AsInteger().ToString();
                case StorageType.Double:
                    {
                        string vs = p.AsValueString();
                        // Without a display string, the internal value is formatted with up to
                        // three decimals under the current culture. For example, 1.23456 becomes
                        // "1.235" and 2.5 stays "2.5".
                        return vs ?? p.AsDouble().ToString("0.###");
                    }
                case StorageType.ElementId:
                    {
                        ElementId id = p.AsElementId();
                        if (id == null || id == ElementId.InvalidElementId) return null;
                        Element el = e.Document.GetElement(id);
                        // A referenced element that cannot be found is shown by its id text;
                        // otherwise its Name is used.
                        return el == null ? id.ToString() : el.Name;
                    }
            }
            // Any other storage type gives null and is then treated like a missing value.
            return null;
        }
    }
}
