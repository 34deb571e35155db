/*
 * Builds or refreshes a key schedule of technical-economic indicators in a Revit document from a
 * list of TepRow items. Write picks Areas or Rooms as the category, binds four text shared
 * parameters to it if they are missing, then finds the schedule by name or creates it with those
 * parameters as columns. Each run deletes the schedule's existing key elements, inserts one body
 * row per input row, and fills the new key elements in ascending id order. Write changes the
 * document, so the caller must have a transaction open; non-fatal problems are appended to the
 * caller's warnings list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Kvartira.Services
{
    // "PelraRel — ТЭП" калит жадвали: техник-иқтисодий кўрсаткичлар. Жадвал таҳрирланадиган
    // ҳисоблаш шакли сифатида яратилади, ҳар кўрсаткич алоҳида калит қатори бўлади.
    public static class TepSchedule
    {
        /// <summary>
        /// Write looks up an existing schedule by this exact name, so renaming it in the model
        /// makes the next run create a second schedule.
        /// </summary>
        public const string Name = "PelraRel — ТЭП";
        public const string KeyName = "PelraRel ТЭП ключ";
        /// <summary>
        /// Parameter names that are bound, matched as schedule fields and written; all lookups of
        /// these names ignore case.
        /// </summary>
        public const string PNo = "PELRAREL_TEP_NO";
        public const string PNomi = "PELRAREL_TEP_NOMI";
        public const string PBirlik = "PELRAREL_TEP_BIRLIK";
        public const string PQiymat = "PELRAREL_TEP_QIYMAT";

        /// <summary>
        /// Fixed GUIDs are given to the shared parameter definitions when EnsureParams has to
        /// create them.
        /// </summary>
        static readonly Guid GNo = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7c01");
        static readonly Guid GNomi = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7c02");
        static readonly Guid GBirlik = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7c03");
        static readonly Guid GQiymat = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7c04");

        static BuiltInCategory Cat()
        {
            // Areas is used when the API accepts it for key schedules; a false answer or any
            // exception falls back to Rooms.
            try
            {
                if (ViewSchedule.IsValidCategoryForKeySchedule(new ElementId(BuiltInCategory.OST_Areas))) return BuiltInCategory.OST_Areas;
            }
            catch { }
            return BuiltInCategory.OST_Rooms;
        }

        public static ViewSchedule Write(Document doc, List<TepRow> rows, List<string> warnings)
        {
            var bic = Cat();
            // Parameters must be bound before Create runs, because Add can only find fields among
            // the schedulable ones.
            EnsureParams(doc, bic, warnings);
            var vs = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => v.Name == Name && v.Definition.IsKeySchedule);
            if (vs == null) vs = Create(doc, bic, warnings);
            Align(vs);
            PolEksplikatsiya.PolSchedule.Title(vs, "Технико-экономические показатели");

            // Эски қаторлар ҳар доим тозаланиб, қайта тўлдирилади.
            var old = KeyElements(doc, vs).Select(e => e.Id).ToList();
            // Only elements that KeyElements finds are deleted, so key elements without the PNomi
            // parameter survive.
            if (old.Count > 0) doc.Delete(old);
            doc.Regenerate();

            // Қаторлар жадвалнинг ўзида қўшилади — ҳар қатор янги калит элементи бўлади.
            var td = vs.GetTableData().GetSectionData(SectionType.Body);
            for (int i = 0; i < rows.Count; i++)
            {
                // Each row is appended after the last body row; if that position is refused, it is
                // inserted at the first body row.
                int r = td.LastRowNumber + 1;
                if (!td.CanInsertRow(r)) r = td.FirstRowNumber;
                td.InsertRow(r);
            }
            doc.Regenerate();
            // Input rows are paired with key elements by ascending element id.
            var elems = KeyElements(doc, vs).OrderBy(e => e.Id.Value).ToList();
            // Fewer elements than rows only produces a warning; the extra input rows are left out.
            if (elems.Count < rows.Count)
                warnings.Add("Жадвалга " + elems.Count + " / " + rows.Count + " қатор қўшилди.");
            for (int i = 0; i < rows.Count && i < elems.Count; i++)
            {
                var e = elems[i];
                // Key names are two-digit positions such as "01"; a failed rename is ignored.
                try { e.Name = (i + 1).ToString("00"); } catch { }
                // A name starting with three spaces marks a sub-item: its number is blank and its
                // name gets one "в т.ч. " prefix. For example, "   в т.ч. жилая" trims to "в т.ч.
                // жилая", loses the prefix to "жилая", and is written as "в т.ч. жилая".
                Set(e, PNo, rows[i].Name.StartsWith("   ") ? string.Empty : rows[i].No);
                Set(e, PNomi, rows[i].Name.StartsWith("   ") ? "в т.ч. " + rows[i].Name.Trim().Replace("в т.ч. ", string.Empty) : rows[i].Name.Trim());
                Set(e, PBirlik, rows[i].Unit);
                Set(e, PQiymat, rows[i].Value);
            }
            return vs;
        }

        static ViewSchedule Create(Document doc, BuiltInCategory bic, List<string> warnings)
        {
            var vs = ViewSchedule.CreateKeySchedule(doc, new ElementId(bic));
            try { vs.Name = Name; } catch { }
            // Name and key-parameter-name failures are swallowed, so the schedule may keep Revit's
            // default names.
            try { vs.KeyScheduleParameterName = KeyName; } catch { }

            var def = vs.Definition;
            var keyParam = new ElementId((BuiltInParameter)(-1007850));
            ScheduleField keyField = null;
            // The key field is taken from the existing fields or added from the schedulable ones;
            // if neither has it, the four columns are still added but nothing is hidden or sorted.
            for (int i = 0; i < def.GetFieldCount(); i++)
                if (def.GetField(i).ParameterId == keyParam) { keyField = def.GetField(i); break; }
            if (keyField == null)
            {
                var k = def.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == keyParam);
                if (k != null) keyField = def.AddField(k);
            }
            // Widths are in millimetres and are converted to feet inside Add.
            Add(doc, def, PNo, "№", 10, warnings);
            Add(doc, def, PNomi, "Наименование показателя", 125, warnings);
            Add(doc, def, PBirlik, "Ед. изм.", 20, warnings);
            Add(doc, def, PQiymat, "Значение", 30, warnings);
            if (keyField != null)
            {
                // The key column is hidden but still used for sorting, so rows appear in key-name
                // order.
                keyField.IsHidden = true;
                try { def.AddSortGroupField(new ScheduleSortGroupField(keyField.FieldId)); } catch { }
            }
            return vs;
        }

        // Наименование — чап, қолганлари — марказ.
        static void Align(ViewSchedule vs)
        {
            var def = vs.Definition;
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                var f = def.GetField(i);
                // Only the field whose name equals PNomi, ignoring case, is left-aligned.
                bool left = string.Equals(f.GetName(), PNomi, StringComparison.OrdinalIgnoreCase);
                PolEksplikatsiya.PolSchedule.CellAlign(f,
                    left ? ScheduleHorizontalAlignment.Left : ScheduleHorizontalAlignment.Center);
            }
        }

        static void Add(Document doc, ScheduleDefinition sd, string name, string heading, double mm, List<string> w)
        {
            var fld = sd.GetSchedulableFields().FirstOrDefault(f => string.Equals(f.GetName(doc), name, StringComparison.OrdinalIgnoreCase));
            // A missing parameter only adds a warning, and the column is skipped.
            if (fld == null) { w.Add("«" + name + "» параметри жадвалга қўшилмади."); return; }
            var sf = sd.AddField(fld);
            sf.ColumnHeading = heading;
            // 304.8 mm per foot converts the width into Revit's internal feet; for example, 125 mm
            // gives about 0.41 ft.
            try { sf.GridColumnWidth = mm / 304.8; } catch { }
        }

        static List<Element> KeyElements(Document doc, ViewSchedule vs)
        {
            try
            {
                // Collects non-type elements shown in the schedule view, excluding the schedule
                // itself and anything without the PNomi parameter; any exception yields an empty
                // list.
                return new FilteredElementCollector(doc, vs.Id)
                    .WhereElementIsNotElementType().ToElements()
                    .Where(e => e.Id != vs.Id && e.LookupParameter(PNomi) != null).ToList();
            }
            catch { return new List<Element>(); }
        }

        static void Set(Element e, string name, string v)
        {
            var p = e.LookupParameter(name);
            // Writes only to an existing, writable text parameter, and a null value is stored as
            // an empty string.
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(v ?? string.Empty);
        }

        static void EnsureParams(Document doc, BuiltInCategory bic, List<string> warnings)
        {
            var need = new List<Tuple<string, Guid>>
            {
                Tuple.Create(PNo, GNo), Tuple.Create(PNomi, GNomi),
                Tuple.Create(PBirlik, GBirlik), Tuple.Create(PQiymat, GQiymat),
            }.Where(x => !Bound(doc, x.Item1)).ToList();
            if (need.Count == 0) return;
            var app = doc.Application;
            var cat = Category.GetCategory(doc, bic);
            // The application's shared parameter file is switched temporarily, and the finally
            // block restores it even when an exception is thrown.
            string prev = app.SharedParametersFilename;
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Arxitektura", "PelraRel_TEP_SharedParameters.txt");
            try
            {
                Core.Utils.SharedParamFileUtil.Ensure(path, "PelraRel TEP");
                app.SharedParametersFilename = path;
                var file = app.OpenSharedParameterFile();
                // This exception is not caught here; it propagates out of Write after the file
                // setting is restored.
                if (file == null) throw new InvalidOperationException("PelraRel параметрлар файлини очиб бўлмади: " + path);
                var group = file.Groups["PelraRel TEP"] ?? file.Groups.Create("PelraRel TEP");
                foreach (var item in need)
                {
                    try
                    {
                        // An existing definition in the group is reused, otherwise a text
                        // definition with the fixed GUID is created.
                        var def = group.Definitions[item.Item1] as ExternalDefinition
                                  ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(item.Item1, SpecTypeId.String.Text)
                                     { GUID = item.Item2, Visible = true, UserModifiable = true, Description = "ТЭП жадвали" }) as ExternalDefinition;
                        var ecs = app.Create.NewCategorySet(); ecs.Insert(cat);
                        var binding = app.Create.NewInstanceBinding(ecs);
                        // Insert returns false when the definition is already bound, and ReInsert
                        // then replaces that binding.
                        if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data))
                            doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.Data);
                    }
                    catch (Exception ex) { warnings.Add(item.Item1 + ": " + ex.Message); }
                }
            }
            finally { try { app.SharedParametersFilename = prev ?? string.Empty; } catch { } }
        }

        static bool Bound(Document doc, string name)
        {
            // Scans every binding in the document and stops at the first name that matches,
            // ignoring case.
            var it = doc.ParameterBindings.ForwardIterator(); it.Reset();
            while (it.MoveNext()) { var d = it.Key; if (d != null && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return true; }
            return false;
        }
    }

    /// <summary>
    /// One indicator line with number, name, unit and value, all as text written into the
    /// schedule's parameters.
    /// </summary>
    public sealed class TepRow
    {
        public string No;
        public string Name;
        public string Unit;
        public string Value;
        public bool Estimate;
    }
}
