/*
 * Collects door-like elements from a Revit document and builds schedule rows from them. In the
 * default mode these are top-level family instances of the configured category; when the current
 * kind is curtain, they are curtain walls. Collect reads sizes, level, bottom elevation, host wall
 * material and fire rating. ApplyNames then fills Mark, Section and Name. LevelRows, Sections and
 * Materials prepare the inputs that Build uses to group doors by mark, count them per level
 * column, write notes and order the rows inside each section. Warnings collects messages from
 * ApplyNames and Build on the same instance, and Revit feet are converted with 0.3048 to metres
 * and 304.8 to millimetres.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    public sealed class EshikService
    {
        private readonly Document _doc;
        /// <summary>
        /// Read from JadvalKind.Current on every access, so it follows whichever kind is current;
        /// Sections always sorts this value first and ApplyNames assigns it when the section is
        /// blank.
        /// </summary>
        public static string NoSection => JadvalKind.Current.NoSection;
        /// <summary>
        /// Nothing in this class clears the list, so calling ApplyNames or Build again on the same
        /// instance appends more messages.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        public EshikService(Document doc) { _doc = doc; }

        /// <summary>
        /// Returns one DoorInfo per qualifying element; in curtain mode the whole job is handed to
        /// CollectCurtain.
        /// </summary>
        public List<DoorInfo> Collect()
        {
            if (JadvalKind.Current.IsCurtain)
                return CollectCurtain();

            var list = new List<DoorInfo>();
            foreach (FamilyInstance fi in new FilteredElementCollector(_doc)
                .OfCategory(JadvalKind.Current.Category).WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                // Nested components are skipped so that only the outermost family is counted.
                if (fi.SuperComponent != null) continue;
                if (Demolished(fi)) continue;
                // Doors hosted in curtain walls or panels, and panels themselves, are left out
                // here.
                if (InCurtain(fi)) continue;
                if (IsEmptyOpening(fi)) continue;
                FamilySymbol ty = fi.Symbol;
                var d = new DoorInfo { Id = fi.Id, El = fi, Type = ty, SymbolId = ty?.Id ?? ElementId.InvalidElementId };
                // Mm tries the kind's width parameter, then FAMILY_WIDTH_PARAM, then the named
                // parameter, on the instance before the type; the first positive double wins.
                d.WidthMm = Mm(fi, ty, "ADSK_Размер_Ширина", JadvalKind.Current.WidthBip, BuiltInParameter.FAMILY_WIDTH_PARAM);
                d.HeightMm = Mm(fi, ty, "ADSK_Размер_Высота", JadvalKind.Current.HeightBip, BuiltInParameter.FAMILY_HEIGHT_PARAM);
                d.FireRating = Text(fi, ty, "ADSK_Предел огнестойкости").Trim();
                // If the instance has no level of its own, the level of its host wall is used
                // instead.
                Level lv = _doc.GetElement(fi.LevelId) as Level;
                if (lv == null && fi.Host is Wall hw)
                    lv = _doc.GetElement(hw.LevelId) as Level;
                // Elevation is converted from feet to metres and rounded to three decimals, so 10
                // ft becomes 3.048.
                if (lv != null) { d.LevelName = lv.Name; d.LevelElevM = Math.Round(lv.Elevation * 0.3048, 3); }
                double off = 0;
                Parameter op = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                // The instance elevation offset is added to the level: 3.048 m plus a 2.953 ft
                // (0.900 m) offset gives BottomElevM 3.948.
                if (op != null && op.HasValue) off = op.AsDouble() * 0.3048;
                d.BottomElevM = Math.Round(d.LevelElevM + off, 3);
                d.WallMaterial = WallMaterial(fi.Host as Wall);
                list.Add(d);
            }
            return list;
        }

        /// <summary>Витраж панелини таърифловчи сигнатура: панел типи + тўр чизиқлари
        /// (H = девор пастига нисбатан баландлик, см; V = бошланғичга нисбатан узоқлик, см).</summary>
        private static string CurtainSignature(Wall w)
        {
            // Builds a text key from the wall's grid line positions and panel type ids, so walls
            // with the same layout get equal strings; any missing grid or location curve, or any
            // exception, yields an empty string.
            try
            {
                CurtainGrid g = w.CurtainGrid;
                LocationCurve loc = w.Location as LocationCurve;
                if (g == null || loc == null) return string.Empty;
                Document doc = w.Document;
                XYZ a = loc.Curve.GetEndPoint(0);
                XYZ dir = (loc.Curve.GetEndPoint(1) - a).Normalize();
                // If there is no bounding box, baseZ stays at MaxValue and no heights are recorded
                // for the horizontal grid lines.
                double baseZ = double.MaxValue;
                BoundingBoxXYZ bb = w.get_BoundingBox(null);
                if (bb != null) baseZ = bb.Min.Z;
                var vv = new List<int>();
                var hh = new List<int>();
                foreach (ElementId id in g.GetUGridLineIds())
                {
                    CurtainGridLine l = doc.GetElement(id) as CurtainGridLine;
                    Curve c = l != null ? l.FullCurve : null;
                    if (c == null) continue;
                    double z = c.GetEndPoint(0).Z;
                    if (baseZ < double.MaxValue)
                        hh.Add((int)Math.Round((z - baseZ) * 304.8 / 10.0));
                }
                foreach (ElementId id in g.GetVGridLineIds())
                {
                    CurtainGridLine l = doc.GetElement(id) as CurtainGridLine;
                    Curve c = l != null ? l.FullCurve : null;
                    if (c == null) continue;
                    // Distance from the wall start is the projection of the line's start point
                    // onto the unit wall direction, so lines before the start come out negative.
                    double d = (c.GetEndPoint(0) - a).DotProduct(dir);
                    vv.Add((int)Math.Round(d * 304.8 / 10.0));
                }
                // Sorting makes the key independent of the order in which grid ids are returned.
                vv.Sort(); hh.Sort();
                var pl = new List<string>();
                foreach (ElementId id in g.GetPanelIds())
                {
                    Element pe = doc.GetElement(id);
                    // A panel whose type id is null is recorded as "0".
                    if (pe != null) { ElementId tid = pe.GetTypeId(); pl.Add(tid != null ? tid.ToString() : "0"); }
                }
                // Ordinal string sorting puts "10" before "9"; all that matters is that the order
                // stays consistent between walls.
                pl.Sort(StringComparer.Ordinal);
                return "U" + string.Join(",", vv) + "|V" + string.Join(",", hh) + "|P" + string.Join(",", pl);
            }
            catch { return string.Empty; }
        }

        /// <summary>Витраж (стена) эшиклари (категория — стена «Витраж»).</summary>
        private List<DoorInfo> CollectCurtain()
        {
            // Each non-demolished curtain-kind wall becomes one entry, with its length as the
            // width and its height taken from the wall.
            var list = new List<DoorInfo>();
            foreach (Wall w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (w.WallType == null || w.WallType.Kind != WallKind.Curtain) continue;
                if (Demolished(w)) continue;
                WallType ty = w.WallType;
                var d = new DoorInfo { Id = w.Id, El = w, Type = ty, SymbolId = ty.Id };
                Parameter wp = w.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                // Width is the wall curve length in millimetres, and 0 when the parameter is
                // missing.
                d.WidthMm = wp != null && wp.HasValue ? (int)Math.Round(wp.AsDouble() * 304.8) : 0;
                Parameter hp = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                double hFt = hp != null && hp.HasValue ? hp.AsDouble() : 0;
                // When the user height is missing or near zero, the height of the bounding box is
                // used instead.
                if (hFt < 1e-6) { var bbw = w.get_BoundingBox(null); if (bbw != null) hFt = bbw.Max.Z - bbw.Min.Z; }
                d.HeightMm = (int)Math.Round(hFt * 304.8);
                d.FireRating = Text(w, ty, "ADSK_Предел огнестойкости").Trim();
                d.CurtainSig = CurtainSignature(w);
                Level lv = _doc.GetElement(w.LevelId) as Level;
                if (lv != null) { d.LevelName = lv.Name; d.LevelElevM = Math.Round(lv.Elevation * 0.3048, 3); }
                double off = 0;
                // The wall base offset plays the same part as the instance elevation offset in
                // Collect.
                Parameter bp = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (bp != null && bp.HasValue) off = bp.AsDouble() * 0.3048;
                d.BottomElevM = Math.Round(d.LevelElevM + off, 3);
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// True when the instance is itself a panel, or when its host is a curtain-kind wall, a
        /// panel, or an element in the curtain panel category.
        /// </summary>
        public static bool InCurtain(FamilyInstance fi)
        {
            if (fi is Panel) return true;
            Element h = fi.Host;
            if (h is Wall hw && hw.WallType != null && hw.WallType.Kind == WallKind.Curtain) return true;
            if (h is Panel) return true;
            return h != null && h.Category != null
                && h.Category.Id == new ElementId(BuiltInCategory.OST_CurtainWallPanels);
        }

        /// <summary>Бўш проёмни жадвалга қўшмаслик:
        /// 1) оила/тип номида «проем/проём/opening» каби сўз бўлса-ю,
        ///    ичида «дверь/полотно/створ/блок/окно» каби сўзлар йўқ бўлса;
        /// 2) ёки геометриясида қаттиқ жисм (Solid/Mesh) йўқ бўлса.</summary>
        public static bool IsEmptyOpening(FamilyInstance fi)
        {
            // Returns true either by name or by geometry; for a null instance it returns false.
            if (fi == null) return false;
            string fam = (fi.Symbol != null ? fi.Symbol.FamilyName : "") ?? "";
            string nm = (fam + " " + (fi.Name ?? "")).ToLowerInvariant();
            // The family name and the instance name are lowercased together. "Проем прямоугольный"
            // matches by name, while "Проём дверной блок" does not, because it contains "блок".
            if (OpeningWords.Any(nm.Contains) && !BlockWords.Any(nm.Contains)) return true;
            try
            {
                // The geometry is read at Fine detail so that solids shown only at that level are
                // counted; if reading it throws, the instance is kept in the schedule.
                GeometryElement g = fi.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                return g != null && !HasSolid(g, 0);
            }
            catch { return false; }
        }

        /// <summary>
        /// Solids with a volume of 1e-9 or less and meshes with no triangles are ignored; nested
        /// geometry instances are searched recursively.
        /// </summary>
        private static bool HasSolid(GeometryElement g, int depth)
        {
            foreach (GeometryObject o in g)
            {
                if (o is Solid s) { if (s.Volume > 1e-9) return true; continue; }
                if (o is Mesh m) { if (m.NumTriangles > 0) return true; continue; }
                // Recursion stops at depth 4, so geometry nested more deeply is not examined.
                if (o is GeometryInstance gi && depth < 4)
                {
                    GeometryElement ig = gi.GetInstanceGeometry();
                    if (ig != null && HasSolid(ig, depth + 1)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An element counts as demolished when any phase is set in its demolished parameter.
        /// </summary>
        private static bool Demolished(Element e)
        {
            Parameter p = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            return p != null && p.AsElementId() != ElementId.InvalidElementId;
        }

        /// <summary>
        /// Fills Mark, Section and Name for every door in place; when warn is true it also records
        /// the ids of doors left without a mark.
        /// </summary>
        public void ApplyNames(List<DoorInfo> doors, EshikSettings s, bool warn)
        {
            var bad = new List<string>();
            foreach (DoorInfo d in doors)
            {
                Element fi = d.El;
                ElementType ty = d.Type;

                // In curtain mode the instance Mark is read directly and the configured mark
                // parameter is ignored.
                if (JadvalKind.Current.IsCurtain)
                    d.Mark = ParamText(fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)) ?? string.Empty;
                else
                    d.Mark = Read(fi, ty, s.MarkParam);
                // Fallback order: the configured parameter, then the type mark, then the instance
                // mark; instance values come before type values at each step.
                if (string.IsNullOrWhiteSpace(d.Mark))
                    d.Mark = BuiltinText(fi, ty, BuiltInParameter.ALL_MODEL_TYPE_MARK);
                if (string.IsNullOrWhiteSpace(d.Mark))
                    d.Mark = BuiltinText(fi, ty, BuiltInParameter.ALL_MODEL_MARK);
                d.Mark = (d.Mark ?? string.Empty).Trim();
                // Doors with no mark are grouped under "?" so they still appear in Build.
                if (d.Mark.Length == 0) { d.Mark = "?"; bad.Add(fi.Id.ToString()); }

                d.Section = Read(fi, ty, s.SectionParam).Trim();
                if (d.Section.Length == 0) d.Section = NoSection;

                d.Name = Read(fi, ty, s.NameParam).Trim();
                // A blank name falls back to the type name.
                if (d.Name.Length == 0 && ty != null) d.Name = ty.Name;
            }
            // The message lists at most 15 ids and adds an ellipsis when there are more.
            if (warn && bad.Count > 0)
                Warnings.Add("Маркаси бўш эшиклар (" + bad.Count + " та, «?» гуруҳига тушди): ID " +
                    string.Join(", ", bad.Take(15)) + (bad.Count > 15 ? " …" : ""));
        }

        /// <summary>
        /// Copies the full values into the Show fields, undoing the blanking that Merge applies.
        /// </summary>
        public static void Unmerge(List<MarkRow> rows)
        {
            foreach (MarkRow r in rows)
            { r.ShowName = r.Name; r.ShowGabarit = r.Gabarit; r.ShowArea = r.Area; r.ShowNote = r.Note; }
        }

        /// <summary>
        /// Clearing every section makes all doors share one empty section, so Build produces a
        /// single group.
        /// </summary>
        public static void Ungroup(List<DoorInfo> doors)
        {
            foreach (DoorInfo d in doors) d.Section = string.Empty;
        }

        /// <summary>
        /// Returns an empty string for a blank parameter name. Otherwise it reads the named
        /// parameter, falling back to built-in values for the two standard names.
        /// </summary>
        private static string Read(Element fi, ElementType ty, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string v = Text(fi, ty, name);
            if (string.IsNullOrEmpty(v))
            {
                // «Описание» номи остида стандарт Description параметри
                if (name == "Описание" || name == "Description")
                    v = BuiltinText(fi, ty, BuiltInParameter.ALL_MODEL_DESCRIPTION);
            }
            if (string.IsNullOrEmpty(v))
            {
                if (name == "Маркировка типоразмера" || name == "Type Mark")
                    v = BuiltinText(fi, ty, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            }
            return v ?? string.Empty;
        }

        /// <summary>
        /// Looks at only one door per symbol id, since its type parameters stand for the whole
        /// group, and returns a sorted list of distinct string parameter names, compared
        /// case-insensitively.
        /// </summary>
        public List<string> TextParamNames(List<DoorInfo> doors)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DoorInfo d in doors.GroupBy(x => x.SymbolId).Select(g => g.First()))
            {
                var elems = new List<Element> { d.El };
                if (d.Type != null) elems.Add(d.Type);
                foreach (Element e in elems)
                    foreach (Parameter p in e.Parameters)
                        if (p.Definition != null && p.StorageType == StorageType.String
                            && !p.Definition.Name.StartsWith("PELRAREL_", StringComparison.OrdinalIgnoreCase))
                            set.Add(p.Definition.Name);
            }
            return set.OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Returns the name of the material of the structural layer, or of the first core layer
        /// when no structural layer is set; a null wall, a missing structure or an exception all
        /// give an empty string.
        /// </summary>
        private string WallMaterial(Wall w)
        {
            if (w == null) return string.Empty;
            try
            {
                CompoundStructure cs = w.WallType.GetCompoundStructure();
                if (cs == null) return string.Empty;
                int i = cs.StructuralMaterialIndex;
                if (i < 0) i = cs.GetFirstCoreLayerIndex();
                if (i < 0) return string.Empty;
                Material m = _doc.GetElement(cs.GetMaterialId(i)) as Material;
                return m != null ? m.Name : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns one row per level in the document, sorted by elevation, with a suggested column
        /// label, a saved override and the number of doors on it.
        /// </summary>
        public List<LevelRow> LevelRows(List<DoorInfo> doors, Dictionary<string, string> saved)
        {
            List<Level> levels = new FilteredElementCollector(_doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var rows = new List<LevelRow>();
            int auto = 0;
            foreach (Level l in levels)
            {
                double m = Math.Round(l.Elevation * 0.3048, 3);
                string calc;
                string lc = l.Name.ToLowerInvariant();
                // Levels below -0.05 m are labelled basement, and levels whose names contain a
                // roof-like word are labelled with their elevation.
                if (m < -0.05)
                    calc = "подвал";
                else if (new[] { "кровл", "крыш", "покрыт", "roof", "чердак", "парапет", "отм" }.Any(lc.Contains))
                    calc = "на отм. " + Elev(m);
                else
                {
                    // The counter only advances for floor-type levels, so basements and roofs do
                    // not shift floor numbers.
                    auto++;
                    Match mm = Regex.Match(l.Name, @"\d+");
                    int n = auto; int fnum;
                    // The first number found in the name is used if it is between 1 and 99 and the
                    // name has no comma or dot. "Этаж 3" gives "3 этаж"; "Уровень 1.5" falls back
                    // to the counter.
                    if (mm.Success && int.TryParse(mm.Value, out fnum) && fnum > 0 && fnum < 100
                        && !l.Name.Contains(",") && !l.Name.Contains(".")) n = fnum;
                    calc = n.ToString() + " этаж";
                }
                // A non-blank saved value for the level name replaces the computed label.
                string v; if (!saved.TryGetValue(l.Name, out v) || string.IsNullOrWhiteSpace(v)) v = calc;
                rows.Add(new LevelRow { Name = l.Name, ElevM = m, Column = v,
                    DoorCount = doors.Count(d => d.LevelName == l.Name) });
            }
            return rows;
        }

        public List<string> Sections(List<DoorInfo> doors, List<string> savedOrder)
        {
            return doors.Select(d => d.Section).Distinct().OrderBy(x => x == NoSection ? 0 : 1)
                .ThenBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Maps each distinct non-blank wall material to its saved phrase, or to DefaultPhrase when
        /// none is saved; keys are compared case-insensitively.
        /// </summary>
        public Dictionary<string, string> Materials(List<DoorInfo> doors, Dictionary<string, string> saved)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string m in doors.Select(x => x.WallMaterial)
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
            {
                string v;
                dict[m] = saved.TryGetValue(m, out v) && !string.IsNullOrWhiteSpace(v)
                    ? v : DefaultPhrase(m);
            }
            return dict;
        }

        /// <summary>
        /// Checks keyword groups in a fixed order, and the first match wins. "газобетон" contains
        /// "бетон" but is caught by the gas-block check first, and "газоблок" is caught there
        /// before the plain "блок" check.
        /// </summary>
        public static string DefaultPhrase(string material)
        {
            string l = (material ?? string.Empty).ToLowerInvariant();
            if (l.Contains("гипсокартон") || l.Contains("гкл") || l.Contains("гвл") || l.Contains("knauf") || l.Contains("кнауф"))
                return "установка в гипсокартонной перегородке";
            if (l.Contains("газо") || l.Contains("пенобетон") || l.Contains("ячеист") || l.Contains("aac"))
                return "установка в стене из газоблока";
            if (l.Contains("кирпич") || l.Contains("brick"))
                return "установка в кирпичной стене";
            if (l.Contains("бетон") || l.Contains("ж/б") || l.Contains("железобетон") || l.Contains("concrete"))
                return "установка в железобетонной стене";
            if (l.Contains("блок"))
                return "установка в стене из блоков";
            return "установка в стене (" + NoAdsk(material) + ")";
        }

        private static readonly string[] OpeningWords = new[] { "проем", "проём", "opening", "отверстие", "пустой" };
        private static readonly string[] BlockWords = new[] { "дверь", "двери", "полотн", "створк", "блок", "окно", "leaf", "panel" };
        /// <summary>
        /// Captures the word that follows ADSK plus an underscore or space, so that the prefix can
        /// be dropped and the word kept.
        /// </summary>
        private static readonly Regex AdskRx = new Regex(@"ADSK[_ ]+(?<w>\S*)", RegexOptions.IgnoreCase);

        /// <summary>Материал/фраза ичида ADSK оила номи қолмасин: ADSK_Рамочные дверные блоки
        /// → Рамочные дверные блоки.</summary>
        public static string NoAdsk(string v)
        {
            // Text without ADSK is returned unchanged, and null becomes empty.
            if (string.IsNullOrEmpty(v) || v.IndexOf("ADSK", StringComparison.OrdinalIgnoreCase) < 0) return v ?? string.Empty;
            // "ADSK_Дверь_Стальная" becomes "Дверь Стальная", because underscores in the captured
            // word turn into spaces.
            string r = AdskRx.Replace(v, m => m.Groups["w"].Value.Replace('_', ' '));
            // The following steps clean up leftovers: "установка в стене (ADSK)" loses ADSK, then
            // the empty "()", then the extra spaces, giving "установка в стене".
            r = Regex.Replace(r, "ADSK", string.Empty, RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"\(\s*\)", string.Empty);
            r = Regex.Replace(r, @"[ \t]{2,}", " ");
            return r.Trim();
        }

        /// <summary>
        /// Groups doors by mark into rows. It returns only the marks whose section is listed in
        /// sections, ordered section by section, and outputs the level column labels in level
        /// order.
        /// </summary>
        public List<MarkRow> Build(List<DoorInfo> doors, List<LevelRow> levels,
            List<string> sections, Dictionary<string, string> materials, out List<string> columns)
        {
            // Converting the level names to a dictionary throws ArgumentException if two level
            // rows share a name.
            Dictionary<string, string> phrase = levels.ToDictionary(l => l.Name, l => (l.Column ?? "").Trim());
            foreach (DoorInfo d in doors)
            {
                string c;
                // A door's column is its level's label, or its level name when the label is blank,
                // or "—" when it has no level.
                d.Column = phrase.TryGetValue(d.LevelName, out c) && c.Length > 0
                    ? c : d.LevelName.Length > 0 ? d.LevelName : "—";
            }
            // Columns follow the order of the levels that have doors. Columns from doors that
            // match no level row, such as "—", are added afterwards.
            columns = levels.Where(l => doors.Any(d => d.LevelName == l.Name))
                .Select(l => doors.First(d => d.LevelName == l.Name).Column).Distinct().ToList();
            foreach (string c in doors.Select(d => d.Column).Distinct())
                if (!columns.Contains(c)) columns.Add(c);

            var all = new List<MarkRow>();
            var cmp = new MarkComparer();
            var colList = columns;
            foreach (IGrouping<string, DoorInfo> g in doors.GroupBy(d => d.Mark))
            {
                List<DoorInfo> items = g.ToList();
                DoorInfo rep = items[0];
                var mr = new MarkRow
                {
                    Mark = g.Key,
                    Section = items.GroupBy(d => d.Section).OrderByDescending(x => x.Count()).First().Key,
                    Name = rep.Name, WidthMm = rep.WidthMm, HeightMm = rep.HeightMm, Doors = items
                };
                // A 900 by 2100 door gives "900x2100(h)" and an area of 1.89, written as "1,89".
                mr.Gabarit = mr.WidthMm + "x" + mr.HeightMm + "(h)";
                // Юза — эни × баландлиги (квадрат метр)
                mr.Area = Math.Round(mr.WidthMm * mr.HeightMm / 1000000.0, 2)
                    .ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
                // Every column gets a count, including zero.
                foreach (string c in colList)
                    mr.Counts[c] = items.Count(d => d.Column == c);
                mr.Elevations = items.Select(d => d.BottomElevM).Distinct().OrderByDescending(e => e).ToList();
                // Width, height and section are taken from the first door, so a warning is added
                // when the doors under one mark differ in these.
                if (items.Select(d => d.WidthMm + "x" + d.HeightMm).Distinct().Count() > 1)
                    Warnings.Add("«" + mr.Mark + "» маркасида ҳар хил габаритли элементлар бор: " +
                        string.Join(", ", items.Select(d => d.WidthMm + "x" + d.HeightMm).Distinct()));
                if (items.Select(d => d.Section).Distinct().Count() > 1)
                    Warnings.Add("«" + mr.Mark + "» маркаси бир нечта «Описание»да учради — «" + mr.Section + "» олинди.");

                // Each distinct material phrase and each distinct fire rating becomes one note
                // line starting with "– ", and the lines are joined with newlines.
                var parts = new List<string>();
                foreach (string m in items.Select(d => d.WallMaterial).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                {
                    string p; if (!materials.TryGetValue(m, out p)) p = DefaultPhrase(m);
                    p = NoAdsk(p);
                    if (!string.IsNullOrWhiteSpace(p) && !parts.Contains("– " + p)) parts.Add("– " + p);
                }
                foreach (string fr in items.Select(d => NoAdsk(d.FireRating)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                    parts.Add("– с пределом огнестойкости не менее " + fr);
                mr.Note = string.Join("\n", parts);
                all.Add(mr);
            }

            var rows = new List<MarkRow>();
            for (int s = 0; s < sections.Count; s++)
            {
                List<MarkRow> sec = all.Where(r => r.Section == sections[s]).OrderBy(r => r.Mark, cmp).ToList();
                // Order is (section index) × 1000 plus the position in the section, so the third
                // mark of the second section gets 2003.
                for (int i = 0; i < sec.Count; i++) { sec[i].SectionIndex = s + 1; sec[i].Order = (s + 1) * 1000 + i + 1; }
                rows.AddRange(sec);
                // Merge runs after AddRange but works on the same objects, so its blanking shows
                // up in the returned rows.
                Merge(sec);
            }
            return rows;
        }

        /// <summary>
        /// Neighbouring rows with the same value show it once. The size and area runs use name plus
        /// size as their key, so they never merge across different names.
        /// </summary>
        private static void Merge(List<MarkRow> sec)
        {
            foreach (List<MarkRow> run in Runs(sec, r => r.Name))
                Show(run, r => r.Name, (r, v) => r.ShowName = v);
            foreach (List<MarkRow> run in Runs(sec, r => r.Name + "\x1" + r.Gabarit))
            {
                Show(run, r => r.Gabarit, (r, v) => r.ShowGabarit = v);
                Show(run, r => r.Area, (r, v) => r.ShowArea = v);
            }
            foreach (List<MarkRow> run in Runs(sec, r => r.Note))
                Show(run, r => r.Note, (r, v) => r.ShowNote = v);
        }

        /// <summary>
        /// Splits the list into runs of consecutive rows with equal keys: keys A, A, B, A give [A,
        /// A], [B], [A].
        /// </summary>
        public static List<List<MarkRow>> Runs(List<MarkRow> sec, Func<MarkRow, string> key)
        {
            var runs = new List<List<MarkRow>>();
            foreach (MarkRow r in sec)
            {
                if (runs.Count > 0 && key(runs[runs.Count - 1][0]) == key(r)) runs[runs.Count - 1].Add(r);
                else runs.Add(new List<MarkRow> { r });
            }
            return runs;
        }

        private static void Show(List<MarkRow> run, Func<MarkRow, string> val, Action<MarkRow, string> set)
        {
            // Only the middle row of a run gets the value: index 1 for a run of 3 or 4, and the
            // only row for a run of 1.
            int middle = (run.Count - 1) / 2;
            for (int i = 0; i < run.Count; i++) set(run[i], i == middle ? val(run[i]) : string.Empty);
        }

        public static string Elev(double m)
        {
            // 3.2 gives "+3,200", -0.45 gives "-0,450", and anything within 0.0005 of zero is
            // shown as "±0,000".
            if (Math.Abs(m) < 0.0005) return "±0,000";
            string s = Math.Abs(m).ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ',');
            return (m > 0 ? "+" : "-") + s;
        }

        /// <summary>
        /// Instance value first, then the type's; an empty string counts as missing.
        /// </summary>
        private static string Text(Element fi, ElementType ty, string name)
        {
            string v = ParamText(fi.LookupParameter(name));
            if (string.IsNullOrEmpty(v) && ty != null) v = ParamText(ty.LookupParameter(name));
            return v ?? string.Empty;
        }

        private static string BuiltinText(Element fi, ElementType ty, BuiltInParameter bip)
        {
            string v = ParamText(fi.get_Parameter(bip));
            if (string.IsNullOrEmpty(v) && ty != null) v = ParamText(ty.get_Parameter(bip));
            return v ?? string.Empty;
        }

        /// <summary>
        /// Returns null when the parameter is absent or has no value; non-string values come back
        /// as their formatted value string.
        /// </summary>
        private static string ParamText(Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            if (p.StorageType == StorageType.String) return p.AsString();
            return p.AsValueString();
        }

        /// <summary>
        /// Candidates are checked in order: each built-in on the instance and then the type, then
        /// the named parameter on each. The first positive double is converted from feet, so 2.953
        /// ft gives 900; if none is found, the result is 0.
        /// </summary>
        private static int Mm(Element fi, ElementType ty, string name, params BuiltInParameter[] bips)
        {
            var cands = new List<Parameter>();
            foreach (BuiltInParameter bip in bips) { cands.Add(fi.get_Parameter(bip)); if (ty != null) cands.Add(ty.get_Parameter(bip)); }
            cands.Add(fi.LookupParameter(name)); if (ty != null) cands.Add(ty.LookupParameter(name));
            foreach (Parameter p in cands)
                if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    return (int)Math.Round(p.AsDouble() * 304.8);
            return 0;
        }
    }
}
