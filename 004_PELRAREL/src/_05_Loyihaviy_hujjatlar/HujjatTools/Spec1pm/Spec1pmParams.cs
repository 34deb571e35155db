/*
 * Declares the project shared parameters for the per-running-metre ("1 п.м") specification and
 * reads and writes their values on elements. Each value lives in a parameter on the element
 * itself. Ensure must run inside an open transaction before the other members are useful. It
 * creates any missing parameters from a temporary shared parameter file. It then binds every
 * parameter to the rebar category, and the OnHost ones also to the given host categories. Marked
 * and the Get/Set helpers then work by parameter name, while Exists and Marked find the TARTIB
 * parameter by its fixed GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using PelraRel.Core.Utils;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    /// <summary>
    /// «1 п.м» спецификация плагини параметрлари — PELRAREL_SP_ префиксли
    /// жамоа параметрлари (стабил GUID). Спец яратилмайди: қиймат ҳар
    /// элемент параметрида сақланади. Боғлаш: арматура тоифаси + берилган
    /// ҳост тоифалари (фақат OnHost белгили параметрлар учун).
    /// </summary>
    public static class Spec1pmParams
    {
        private const string P = "PELRAREL_SP_";
        /// <summary>
        /// An order value of 0 or less leaves the element out of the specification, because Marked
        /// keeps only values greater than 0.
        /// </summary>
        public const string Tartib   = P + "TARTIB";     // марка тартиби (0 = йўқ)
        public const string ElNomi   = P + "EL_NOMI";
        public const string Bolim    = P + "BOLIM";      // 1 арматура / 2 материал
        public const string Guruh    = P + "GURUH";      // гуруҳ сарлавҳаси
        public const string Sort     = P + "SORT";       // қатор тартиби
        public const string Poz      = P + "POZ";        // Марка, поз.
        public const string Oboz     = P + "OBOZ";       // Обозначение
        public const string Nomi     = P + "NOMI";       // Наименование
        public const string Soni     = P + "SONI";       // Кол. на 1 п.м
        public const string Massa    = P + "MASSA";      // Масса ед., кг
        public const string Izoh     = P + "IZOH";       // Примечание
        public const string DetalPoz = P + "DETAL_POZ";  // ведомость деталей позицияси
        public const string Bosh     = P + "BOSH";       // бўш устун (қатор баландлиги)

        // GUID асоси (7c2d4e19-5b3a-4f8e-a1d6-3e9f0b5d####)
        private const string GuidBase = "7c2d4e19-5b3a-4f8e-a1d6-3e9f0b";
        private const string Group    = "PelraRel_Spec1pm";
        private const string FileName = "PelraRel_Spec1pm_SharedParameters.txt";

        /// <summary>
        /// Must equal the GUID that Specs gives its first entry. Tartib is yielded first, so ++i
        /// gives 1 and "0000" formatting appends "0001" after "5d", completing the last group as
        /// 3e9f0b5d0001.
        /// </summary>
        internal static Guid TartibGuid => new Guid(GuidBase + "5d0001");

        private sealed class Spec
        {
            /// <summary>
            /// Desc becomes the shared parameter description, and Name is also the lookup key used
            /// by the Get/Set helpers.
            /// </summary>
            public string Name, Desc;
            public Guid Guid;
            public ForgeTypeId Type;
            public bool OnHost; // ҳост тоифаларига ҳам боғлансин
        }

        /// <summary>
        /// GUIDs come from yield order, so inserting or reordering entries shifts every later GUID.
        /// Documents that already hold the old GUIDs would then no longer match. The counter
        /// restarts at zero on each enumeration, so repeated calls give the same GUIDs.
        /// </summary>
        private static IEnumerable<Spec> Specs()
        {
            int i = 0;
            Spec S(string n, ForgeTypeId t, bool h, string d) => new Spec
            {
                Name = n, Type = t, OnHost = h, Desc = "PelraRel 1 п.м: " + d,
                Guid = new Guid(GuidBase + "5d" + (++i).ToString("0000"))
            };
            yield return S(Tartib, SpecTypeId.Int.Integer, true, "марка тартиби (0 — жадвалга кирмайди)");
            yield return S(ElNomi, SpecTypeId.String.Text, true, "элемент номи");
            yield return S(Bolim, SpecTypeId.Int.Integer, false, "бўлим (1 — арматура, 2 — материаллар)");
            yield return S(Guruh, SpecTypeId.String.Text, false, "гуруҳ сарлавҳаси");
            yield return S(Sort, SpecTypeId.String.Text, false, "қатор тартиби");
            yield return S(Poz, SpecTypeId.String.Text, false, "Марка, поз.");
            yield return S(Oboz, SpecTypeId.String.Text, false, "Обозначение");
            yield return S(Nomi, SpecTypeId.String.Text, false, "Наименование");
            yield return S(Soni, SpecTypeId.String.Text, false, "Кол. на 1 п.м");
            yield return S(Massa, SpecTypeId.String.Text, false, "Масса ед., кг");
            yield return S(Izoh, SpecTypeId.String.Text, false, "Примечание (на 1 п.м)");
            yield return S(DetalPoz, SpecTypeId.Int.Integer, false, "ведомость деталей позицияси");
            yield return S(Bosh, SpecTypeId.String.Text, false, "бўш устун (қатор баландлиги)");
        }

        /// <summary>Барча параметрларни лойиҳага қўшади ва арматура ҳамда ҳост тоифаларига боғлайди.</summary>
        public static void Ensure(Document doc, IEnumerable<Category> hostCategories, List<string> warnings)
        {
            Application app = doc.Application;
            Category marks = Category.GetCategory(doc, BuiltInCategory.OST_Rebar);
            // Duplicate categories are collapsed by Id, and categories that cannot take bound
            // parameters are dropped before any CategorySet is built.
            List<Category> cats = hostCategories.Where(c => c != null && c.AllowsBoundParameters)
                .GroupBy(c => c.Id).Select(g => g.First()).ToList();

            var wanted = Specs().ToList();
            // Existence is checked by GUID rather than by name, so a project parameter with the
            // same name but a different GUID still counts as missing.
            var missing = wanted.Where(s => SharedParameterElement.Lookup(doc, s.Guid) == null).ToList();

            if (missing.Count > 0)
            {
                // The application-wide shared parameter file path is swapped only for the duration
                // of the creation step and restored in the finally block, even when an exception
                // occurs.
                string oldSharedPath = app.SharedParametersFilename;
                string sharedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Hujjatlar");
                string tempShared = Path.Combine(sharedDir, FileName);
                try
                {
                    SharedParamFileUtil.Ensure(tempShared, Group);
                    app.SharedParametersFilename = tempShared;
                    var file = app.OpenSharedParameterFile() ?? throw new InvalidOperationException("PelraRel параметрлар файлини очиб бўлмади: " + tempShared);
                    // The named group is reused when the file already has it; otherwise it is
                    // created.
                    var defGroup = file.Groups[Group] ?? file.Groups.Create(Group);
                    foreach (var param in missing)
                    {
                        try
                        {
                            // A definition already in the file under this name is reused. Only a
                            // definition that is not already there gets this entry's GUID, type
                            // and description.
                            var def = defGroup.Definitions[param.Name] as ExternalDefinition
                                ?? defGroup.Definitions.Create(new ExternalDefinitionCreationOptions(param.Name, param.Type)
                                { GUID = param.Guid, Description = param.Desc, Visible = true, UserModifiable = true }) as ExternalDefinition;
                            CategorySet set = app.Create.NewCategorySet();
                            set.Insert(marks);
                            if (param.OnHost) foreach (var c in cats) set.Insert(c);
                            // Insert returns false when the definition is already bound, and in
                            // that case the binding is replaced with ReInsert. A failure on one
                            // parameter is recorded in warnings and does not stop the others.
                            if (!doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(set), GroupTypeId.Data))
                                doc.ParameterBindings.ReInsert(def, app.Create.NewInstanceBinding(set), GroupTypeId.Data);
                        }
                        catch (Exception ex) { warnings.Add(param.Name + ": " + ex.Message); }
                    }
                }
                finally
                {
                    try { app.SharedParametersFilename = oldSharedPath ?? string.Empty; } catch { }
                }
            }

            // Ҳар бирининг категориялари — илгари қўйилган лойиҳалар ҳам тўлдирилсин
            foreach (var s in wanted)
            {
                // Parameters that still could not be created are skipped here without a further
                // warning.
                var pe = SharedParameterElement.Lookup(doc, s.Guid);
                if (pe == null) continue;
                InternalDefinition def = (InternalDefinition)pe.GetDefinition();
                try
                {
                    InstanceBinding bind = doc.ParameterBindings[def] as InstanceBinding;
                    CategorySet set = app.Create.NewCategorySet();
                    bool changed = false;
                    // The categories already bound are copied into the new set first, so
                    // categories added by hand are kept rather than overwritten.
                    if (bind != null) foreach (Category c in bind.Categories) set.Insert(c);
                    // A rebind is needed when there is no instance binding or the rebar category
                    // is absent. Host categories mark a change only when they are new.
                    changed = bind == null || !set.Contains(marks);
                    set.Insert(marks);
                    if (s.OnHost)
                        foreach (var c in cats) if (!set.Contains(c)) { set.Insert(c); changed = true; }
                    if (changed)
                        doc.ParameterBindings.ReInsert(def, app.Create.NewInstanceBinding(set), GroupTypeId.Data);
                    // Allowing values to vary between group instances is best effort, and any
                    // failure here is ignored.
                    try { def.SetAllowVaryBetweenGroups(doc, true); } catch { }
                }
                catch (Exception ex) { warnings.Add(s.Name + ": " + ex.Message); }
            }
        }

        public static bool Exists(Document doc) => SharedParameterElement.Lookup(doc, TartibGuid) != null;

        /// <summary>Белгиланган элементлар (Тартиб &gt; 0).</summary>
        public static List<Element> Marked(Document doc)
        {
            var pe = SharedParameterElement.Lookup(doc, TartibGuid);
            if (pe == null) return new List<Element>();
            // The rule keeps only elements whose TARTIB value is strictly greater than 0, so
            // unmarked elements with 0 are excluded.
            var rule = new FilterIntegerRule(new ParameterValueProvider(pe.Id), new FilterNumericGreater(), 0);
            // Only instances are collected; element types are filtered out.
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ElementParameterFilter(rule)).ToList();
        }

        /// <summary>Матн параметрига ёзиш (қиймат ўзгармаса — қайта ёзмайди, док ифлосланмайди).</summary>
        public static bool SetText(Element e, string name, string v)
        {
            var p = e?.LookupParameter(name);
            // Returns false without writing when the parameter is absent, read-only or not text.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
            // Null and empty are treated as equal. For example, a stored null and a requested ""
            // return true with no write.
            if ((p.AsString() ?? string.Empty) == (v ?? string.Empty)) return true;
            // A null value is written as an empty string. An exception from Set is turned into
            // false.
            try { return p.Set(v ?? string.Empty); } catch { return false; }
        }

        /// <summary>Бутун сонни ёзиш, қиймат бир хил бўлса қайта ёзилмайди.</summary>
        public static bool SetInt(Element e, string name, int v)
        {
            var p = e?.LookupParameter(name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer) return false;
            // An equal value returns true without calling Set.
            if (p.AsInteger() == v) return true;
            try { return p.Set(v); } catch { return false; }
        }

        public static int GetInt(Element e, string name)
        {
            var p = e?.LookupParameter(name);
            // A missing, empty or non-integer parameter reads as 0, which is the same value that
            // means "not marked" for TARTIB.
            return p != null && p.HasValue && p.StorageType == StorageType.Integer ? p.AsInteger() : 0;
        }

        public static string GetText(Element e, string name)
        {
            var p = e?.LookupParameter(name);
            // A missing, empty or non-text parameter reads as an empty string, never null.
            return p != null && p.HasValue && p.StorageType == StorageType.String ? (p.AsString() ?? "") : "";
        }

        /// <summary>
        /// Маркани ёзиш — қиймат ALL_MODEL_MARK ва/ёки ADSK_Марка
        /// параметрларига ёзилади. Қиймат бир хил бўлса қайта ёзилмайди.
        /// </summary>
        public static bool SetMark(Element e, string mark)
        {
            bool ok = false;
            var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (p != null && !p.IsReadOnly)
            {
                // A value that already matches short-circuits the Set call. For ALL_MODEL_MARK the
                // storage type is not checked.
                try { ok |= (p.AsString() ?? "") == mark || p.Set(mark); } catch { }
            }
            var p2 = e.LookupParameter("ADSK_Марка");
            if (p2 != null && !p2.IsReadOnly && p2.StorageType == StorageType.String)
            {
                // ADSK_Марка is found by name and is written only when it is text.
                try { ok |= (p2.AsString() ?? "") == mark || p2.Set(mark); } catch { }
            }
            // Returns true if at least one of the two mark parameters ends up holding the mark.
            return ok;
        }
    }
}
