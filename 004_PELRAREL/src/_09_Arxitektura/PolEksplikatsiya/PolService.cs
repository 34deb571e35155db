/*
 * Builds the rows of a floor finish schedule from a list of rooms. For each room it finds floors
 * whose top face lies over the room's location point near its level. Rooms are grouped by the
 * stack of floor types found, or by the room's floor finish text when there is none, and area and
 * plinth length are summed per group. Rows then get unique type labels, compressed room lists and
 * layer text. Floors and the door-to-room map are collected on first use and kept for the life of
 * the instance, so later Build calls reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.Architecture;
using RevitFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitArc = Autodesk.Revit.DB.Arc;
using RevitLine = Autodesk.Revit.DB.Line;
using RevitFloor = Autodesk.Revit.DB.Floor;
using RevitFloorType = Autodesk.Revit.DB.FloorType;
using RevitElement = Autodesk.Revit.DB.Element;
using RevitElementType = Autodesk.Revit.DB.ElementType;
using RevitLevel = Autodesk.Revit.DB.Level;
using RevitMaterial = Autodesk.Revit.DB.Material;
using RevitCompoundStructureLayer = Autodesk.Revit.DB.CompoundStructureLayer;
using RevitMaterialFunctionAssignment = Autodesk.Revit.DB.MaterialFunctionAssignment;
using RevitStorageType = Autodesk.Revit.DB.StorageType;
using RevitParameter = Autodesk.Revit.DB.Parameter;
using RevitBuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;
using RevitUnitUtils = Autodesk.Revit.DB.UnitUtils;
using RevitUnitTypeId = Autodesk.Revit.DB.UnitTypeId;
using RevitWallType = Autodesk.Revit.DB.WallType;
using RevitGeometryObject = Autodesk.Revit.DB.GeometryObject;
using RevitSpatialElementBoundaryOptions = Autodesk.Revit.DB.SpatialElementBoundaryOptions;
using RevitSpatialElementBoundaryLocation = Autodesk.Revit.DB.SpatialElementBoundaryLocation;

namespace PelraRel._09_Arxitektura.PolEksplikatsiya
{
    /// <summary>Чистый пол по списку помещений. <c>FromParameter</c> — значение параметра помещения, гуруҳланади, қават тузилмасидан ўтказилмайди.</summary>
    public sealed partial class PolService
    {
        /// <summary>
        /// Converts boundary lengths from Revit's internal feet to metres.
        /// </summary>
        const double Ft = 0.3048;
        /// <summary>
        /// Russian culture for printed numbers, which uses a comma decimal separator, so 12.5
        /// prints as 12,5.
        /// </summary>
        static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Build only ever adds to this list, so notes from repeated Build calls accumulate.
        /// </summary>
        public List<string> Notes = new List<string>();
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// All floors of the document, loaded by the first Build and reused afterwards; FloorsAt
        /// scans this list.
        /// </summary>
        private List<RevitFloor> _floors;
        /// <summary>
        /// Doors keyed by room id, built on the first PlinthLengthM call; a door is listed under
        /// every room found on either side of it, once per room.
        /// </summary>
        private Dictionary<Autodesk.Revit.DB.ElementId, List<RevitFamilyInstance>> _doors;

        public PolService(Autodesk.Revit.DB.Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Rooms with the same key from KeyOf merge into one row. The row keeps the layers, source
        /// flag and mark of the room that created it, and sums area and plinth lengths over all its
        /// rooms.
        /// </summary>
        public List<PolRow> Build(PolSettings s, IList<Room> rooms)
        {
            if (_floors == null)
                _floors = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitFloor)).Cast<RevitFloor>().ToList();
            var map = new Dictionary<string, PolRow>();
            int noFloor = 0;
            foreach (var r in rooms)
            {
                List<PolLayer> layers;
                bool fromParam;
                string mark;
                var key = KeyOf(r, s, out layers, out fromParam, out mark);
                // Counts rooms, not rows, that fell back to the finish parameter; the count is
                // reported as a note at the end.
                if (fromParam) noFloor++;

                PolRow row;
                if (!map.TryGetValue(key, out row))
                {
                    row = new PolRow { Key = key, Layers = layers, FromParameter = fromParam, Mark = mark };
                    map[key] = row;
                }
                // Room area is in internal square feet and is summed here in square metres;
                // rounding happens only after every room is added.
                row.Area += RevitUnitUtils.ConvertFromInternalUnits(r.Area, RevitUnitTypeId.SquareMeters);

                // A blank room number is kept as "?" so the room still appears in the row's list.
                row.RoomNumbers.Add(string.IsNullOrWhiteSpace(r.Number) ? "?" : r.Number.Trim());
                row.RoomIds.Add(r.Id);
                // Non-empty PELRAREL_POL_TURI values are kept per room, duplicates included, so
                // the most frequent one can win as the row's letter below.
                var pt = r.LookupParameter("PELRAREL_POL_TURI");
                var ex = pt != null && pt.StorageType == RevitStorageType.String ? (pt.AsString() ?? string.Empty).Trim() : string.Empty;
                if (ex.Length > 0) row.Existing.Add(ex);

                // Plinth length is summed per plinth type name; the empty name is a valid key for
                // rooms with no plinth type, and TryGetValue leaves old at 0 for a new type.
                var pl = PlinthOf(r);
                double old;
                row.PlinthLen.TryGetValue(pl, out old);
                row.PlinthLen[pl] = old + PlinthLengthM(r);
            }

            // Rows found from floor elements come first, because false sorts before true. Within
            // each group rows are ordered by the smallest leading number among their rooms, so
            // rooms 12А and 3 sort by 3.
            var list = map.Values.OrderBy(x => x.FromParameter).ThenBy(x => FirstNumber(x.RoomNumbers)).ToList();

            // Type letters are unique case-insensitively. A floor type mark wins over the most
            // common existing PELRAREL_POL_TURI value. A later row wanting a taken letter gets a
            // number instead.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in list)
            {
                // OrderByDescending is stable, so among equally common values the one seen first
                // wins.
                var letter = !string.IsNullOrWhiteSpace(row.Mark)
                    ? row.Mark.Trim()
                    : row.Existing.GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
                if (!string.IsNullOrEmpty(letter) && used.Add(letter)) row.Type = letter;
            }
            // Rows still without a letter get 1, 2, 3 and so on, skipping any number already used.
            // If one row's mark is "2", the unlabelled rows get 1, 3, 4.
            var n = 1;
            foreach (var row in list)
            {
                if (string.IsNullOrEmpty(row.Type))
                {
                    while (used.Contains(n.ToString(CultureInfo.InvariantCulture))) n++;
                    row.Type = n.ToString(CultureInfo.InvariantCulture);
                    used.Add(row.Type);
                }
                row.Rooms = CompressNumbers(row.RoomNumbers);
                row.Plinth = PlinthText(row.PlinthLen);
                // Parameter rows show the finish text after the two-character "P:" prefix, or "—"
                // when it was empty; floor rows list their layers.
                row.Data = row.FromParameter ? row.Key.Substring(2) : DataText(row.Layers);
                row.Area = Math.Round(row.Area, 1);
            }
            if (noFloor > 0)
                Notes.Add(noFloor + " та хона остида пол элементи топилмади — улар «Отделка пола» параметри бўйича гуруҳланди; қатламларни ойнада ёзинг.");
            return list;
        }

        /// <summary>
        /// Matches a trailing running-metre length such as " — 12,5 п.м." or "12 пм": an optional
        /// dash, a number with dot or comma decimals, then п and м, each with an optional dot.
        /// </summary>
        private static readonly Regex LengthTail = new Regex(
            @"\s*[—–-]?\s*\d+(?:[.,]\d+)?\s*п\.?\s*м\.?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Gives one cleaned plinth type name for a room, or empty when neither the base finish
        /// parameter nor PELRAREL_POL_PLINTUS provides one.
        /// </summary>
        static string PlinthOf(Room r)
        {
            var p = r.get_Parameter(RevitBuiltInParameter.ROOM_FINISH_BASE);
            var b1 = p != null && p.StorageType == RevitStorageType.String ? (p.AsString() ?? string.Empty).Trim() : string.Empty;
            var pb = r.LookupParameter("PELRAREL_POL_PLINTUS");
            var txt = pb != null && pb.StorageType == RevitStorageType.String ? pb.AsString() ?? string.Empty : string.Empty;

            // Lengths are stripped before comparing, so "МДФ — 4 п.м.; мдф" yields a single kind,
            // "МДФ", the first spelling seen.
            var kinds = txt.Split(';').Select(StripLength).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A single distinct plinth type in PELRAREL_POL_PLINTUS wins. When there are several,
            // the base finish parameter decides, then the first listed type.
            var n = kinds.Count == 1 ? kinds[0] : b1.Length > 0 ? b1 : kinds.Count > 0 ? kinds[0] : string.Empty;
            return n.Length == 0 ? string.Empty : CleanName(n);
        }

        static string StripLength(string s)
        {
            // Removes the length tail, then any dash or comma left at the end. For example,
            // "Плинтус МДФ, 12 п.м." becomes "Плинтус МДФ".
            return LengthTail.Replace(s ?? string.Empty, string.Empty).Trim().TrimEnd('—', '–', '-', ',').Trim();
        }

        /// <summary>
        /// Named types come first in case-insensitive order, and the unnamed type comes last.
        /// Lengths of 0.05 m or less print no length, and an unnamed type with no length is
        /// dropped. For example, {МДФ: 10.24, Пластик: 0, "": 3} gives "МДФ — 10,2 п.м.; Пластик;
        /// 3,0 п.м.".
        /// </summary>
        public static string PlinthText(Dictionary<string, double> byType)
        {
            return string.Join("; ", byType
                .OrderBy(x => x.Key.Length == 0).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Key.Length > 0 || x.Value > 0.05)
                .Select(x => x.Value > 0.05
                    ? (x.Key.Length > 0 ? x.Key + " — " : string.Empty) + x.Value.ToString("0.0", Ru) + " п.м."
                    : x.Key));
        }

        /// <summary>
        /// Returns the perimeter of the room's finish boundary in metres, minus the widths of its
        /// doors, and never less than zero.
        /// </summary>
        private double PlinthLengthM(Room r)
        {
            if (_doors == null)
                _doors = DoorsByRoom();
            double ft = 0;
            IList<IList<Autodesk.Revit.DB.BoundarySegment>> loops = null;
            try
            {
                // If Revit throws for this room, loops stays null. The result is then only the
                // negative door total, clamped to 0.
                loops = r.GetBoundarySegments(new RevitSpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = RevitSpatialElementBoundaryLocation.Finish,
                });
            }
            catch { }
            if (loops != null)
            {
                foreach (var loop in loops)
                {
                    foreach (var seg in loop)
                    {
                        // Segments with no host element are skipped. Segments hosted by curve
                        // elements, such as room separation lines, add no length.
                        var host = _doc.GetElement(seg.ElementId);
                        if (host == null) continue;
                        var c = seg.GetCurve();
                        if (ReferenceEquals(c, null))
                            continue;
                        if (!(host is Autodesk.Revit.DB.CurveElement)) ft += c.Length;
                    }
                }
            }
            List<RevitFamilyInstance> dl;
            // Each door bordering the room is subtracted once, because AddDoor keeps doors unique
            // per room.
            if (_doors.TryGetValue(r.Id, out dl))
                foreach (var fi in dl)
                    ft -= DoorWidth(fi);
            return Math.Max(0, ft * Ft);
        }

        /// <summary>
        /// For each door instance, reads the rooms on both sides in its creation phase and in the
        /// document's last phase. A door is therefore matched even when its rooms exist only in the
        /// final phase.
        /// </summary>
        private Dictionary<Autodesk.Revit.DB.ElementId, List<RevitFamilyInstance>> DoorsByRoom()
        {
            var m = new Dictionary<Autodesk.Revit.DB.ElementId, List<RevitFamilyInstance>>();
            // Null when the document has no phases; in that case only the creation phase is tried.
            var last = _doc.Phases.Size > 0 ? _doc.Phases[_doc.Phases.Size - 1] : null;
            foreach (var fi in new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors).WhereElementIsNotElementType()
                .OfType<RevitFamilyInstance>())
            {
                var phases = new List<Autodesk.Revit.DB.Phase>();
                var created = fi.get_Parameter(RevitBuiltInParameter.PHASE_CREATED);
                var ph = created != null ? _doc.GetElement(created.AsElementId()) as Autodesk.Revit.DB.Phase : null;
                if (ph != null) phases.Add(ph);
                if (last != null && (ph == null || ph.Id != last.Id)) phases.Add(last);
                foreach (var p in phases)
                {
                    AddDoor(m, SafeRoom(() => fi.get_FromRoom(p)), fi);
                    AddDoor(m, SafeRoom(() => fi.get_ToRoom(p)), fi);
                }
            }
            return m;
        }

        /// <summary>
        /// Turns an exception from a room lookup into null, which AddDoor ignores.
        /// </summary>
        private static Room SafeRoom(Func<Room> f)
        {
            try { return f(); }
            catch { return null; }
        }

        private static void AddDoor(Dictionary<Autodesk.Revit.DB.ElementId, List<RevitFamilyInstance>> m, Room r, RevitFamilyInstance fi)
        {
            if (r == null) return;
            List<RevitFamilyInstance> l;
            if (!m.TryGetValue(r.Id, out l)) m[r.Id] = l = new List<RevitFamilyInstance>();
            // Stops the same door from being added twice to a room when both phases or both sides
            // return that room.
            if (!l.Contains(fi)) l.Add(fi);
        }

        /// <summary>
        /// Makes a key of "F:" plus each floor type id followed by ';', top floor first, such as
        /// "F:123;456;", so rooms over the same stack of floor types share a row. Without floors
        /// the key is "P:" plus the room's floor finish text. The layers of every floor are also
        /// output in the same order, along with the type mark of the topmost floor.
        /// </summary>
        private string KeyOf(Room r, PolSettings s, out List<PolLayer> layers, out bool fromParam, out string mark)
        {
            layers = new List<PolLayer>();
            fromParam = false;
            mark = null;
            var lp = r.Location as Autodesk.Revit.DB.LocationPoint;
            var lvl = _doc.GetElement(r.LevelId) as RevitLevel;
            // A room without a point location or a level gets no floors and falls through to the
            // parameter branch.
            var floors = lp != null && lvl != null ? FloorsAt(lp.Point, lvl.ProjectElevation) : new List<RevitFloor>();
            // Without IncludeSlab, structural floors are dropped, unless every floor found is
            // structural; in that case all are kept.
            if (!s.IncludeSlab)
            {
                var finish = floors.Where(f => !IsStructural(f)).ToList();
                if (finish.Count > 0) floors = finish;
            }
            if (floors.Count == 0)
            {
                fromParam = true;
                var pf = r.get_Parameter(RevitBuiltInParameter.ROOM_FINISH_FLOOR);
                var txt = pf != null ? (pf.AsString() ?? string.Empty).Trim() : string.Empty;
                return "P:" + (txt.Length > 0 ? txt : "—");
            }
            // The mark comes from the topmost floor only, because floors are ordered by top
            // height.
            var type = _doc.GetElement(floors[0].GetTypeId()) as RevitElementType;
            var pm = type != null ? type.get_Parameter(RevitBuiltInParameter.ALL_MODEL_TYPE_MARK) : null;
            mark = pm != null ? pm.AsString() : null;
            var b = new StringBuilder("F:");
            foreach (var f in floors)
            {
                b.Append(f.GetTypeId().ToString()).Append(';');
                layers.AddRange(LayersOf(f));
            }
            return b.ToString();
        }

        /// <summary>
        /// Keeps floors whose bounding box covers the point in plan and whose box top lies between
        /// 0.6 m below and 0.3 m above the level, given here in feet. A floor must also have a top
        /// face found over the point by TopAt, and the result is ordered from the highest top face
        /// down.
        /// </summary>
        private List<RevitFloor> FloorsAt(Autodesk.Revit.DB.XYZ p, double levelZ)
        {
            var cands = new List<KeyValuePair<double, RevitFloor>>();
            foreach (var f in _floors)
            {
                var bb = f.get_BoundingBox(null);
                if (bb == null || p.X < bb.Min.X || p.X > bb.Max.X || p.Y < bb.Min.Y || p.Y > bb.Max.Y)
                    continue;
                if (bb.Max.Z < levelZ - 1.9685039370078738 || bb.Max.Z > levelZ + 0.9842519685039369 + 1e-6)
                    continue;
                double z;
                if (TopAt(f, p, out z)) cands.Add(new KeyValuePair<double, RevitFloor>(z, f));
            }
            return cands.OrderByDescending(x => x.Key).Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Projects a point at the room's X and Y, raised to the height of the face at its UV
        /// centre, onto each top face. If the projection lands within 0.001 ft of that X and Y, the
        /// face is taken to lie over the point and its Z is returned.
        /// </summary>
        private static bool TopAt(RevitFloor f, Autodesk.Revit.DB.XYZ p, out double z)
        {
            z = 0;
            IList<Autodesk.Revit.DB.Reference> faces;
            try
            {
                faces = Autodesk.Revit.DB.HostObjectUtils.GetTopFaces(f);
            }
            catch { return false; }
            foreach (var face in faces)
            {
                var geol = f.GetGeometryObjectFromReference(face) as Autodesk.Revit.DB.Face;
                if (geol == null) continue;
                var bb = geol.GetBoundingBox();
                var seed = new Autodesk.Revit.DB.XYZ(p.X, p.Y, geol.Evaluate((bb.Min + bb.Max) / 2).Z);
                var r = geol.Project(seed);
                if (r == null) continue;
                var pr = r.XYZPoint;
                if (Math.Abs(pr.X - p.X) < 0.001 && Math.Abs(pr.Y - p.Y) < 0.001)
                {
                    z = pr.Z;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only a stored value of exactly 1 counts as structural; a missing parameter counts as not
        /// structural.
        /// </summary>
        private bool IsStructural(RevitFloor f)
        {
            var p = f.get_Parameter(RevitBuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            return p != null && p.AsInteger() == 1;
        }

        /// <summary>
        /// Converts each layer's thickness from feet to whole millimetres by multiplying by 304.8.
        /// For example, 0.164 ft gives 50 mm.
        /// </summary>
        private List<PolLayer> LayersOf(RevitFloor f)
        {
            var list = new List<PolLayer>();
            var type = _doc.GetElement(f.GetTypeId()) as RevitFloorType;
            var cs = type != null ? type.GetCompoundStructure() : null;
            if (cs == null)
            {
                // A type without a compound structure gives a single layer named after the type,
                // with 0 mm so that DataText prints no size.
                list.Add(new PolLayer { Name = CleanName(type != null ? type.Name : "Пол"), Mm = 0 });
                return list;
            }
            var struct_ = IsStructural(f);
            foreach (var layer in cs.GetLayers())
            {
                var mm = Math.Round(layer.Width * 304.8);
                var mat = layer.MaterialId != Autodesk.Revit.DB.ElementId.InvalidElementId ? _doc.GetElement(layer.MaterialId) as RevitMaterial : null;
                // A layer without a material takes the type name, or "Мембрана" for a membrane.
                // Zero-thickness layers are then dropped, except membranes, which are listed
                // without a size.
                var nm = mat != null ? MaterialName(mat) : CleanName(layer.Function == RevitMaterialFunctionAssignment.Membrane ? "Мембрана" : type.Name);
                if (mm <= 0 && layer.Function != RevitMaterialFunctionAssignment.Membrane) continue;
                // On a structural floor, the structure layer is labelled as the slab.
                if (struct_ && layer.Function == RevitMaterialFunctionAssignment.Structure)
                    nm = "Плита перекрытия — " + nm;
                list.Add(new PolLayer { Name = nm, Mm = mm });
            }
            return list;
        }

        static readonly string[] ClassWords = {
            "Древесина","Изоляция","Бетон","Металл","Камень","Кладка","Пластик","Стекло",
            "Отделка","Разное","Керамика","Краска","Ткань","Земля","Грунт","Штукатурка",
            "Жидкость","Газ","Покрытие","Обший","Общий","Прочее"
        };
        /// <summary>
        /// A non-empty material description is returned as it is. Otherwise the name loses its
        /// prefixes and any leading class word before the first underscore: "ADSK_Бетон_В25" gives
        /// "В25", and "бетон_тяжелый" gives "Тяжелый".
        /// </summary>
        public static string MaterialName(RevitMaterial m)
        {
            var p = m.get_Parameter(RevitBuiltInParameter.ALL_MODEL_DESCRIPTION);
            var desc = p != null ? (p.AsString() ?? string.Empty).Trim() : string.Empty;
            if (desc.Length > 0)
                return desc;
            var n = (m.Name ?? string.Empty).Trim();
            foreach (var pf in new[] { "ADSK_", "ADSK ", "PelraRel_", "PELRAREL_" })
                while (n.StartsWith(pf, StringComparison.OrdinalIgnoreCase))
                    n = n.Substring(pf.Length).TrimStart();
            var ix = n.IndexOf('_');
            // The underscore must be neither first nor last, so this step never reduces a name to
            // nothing.
            if (ix > 0 && ix < n.Length - 1)
            {
                var first = n.Substring(0, ix).Trim();
                var cls = string.Empty;
                // If reading MaterialClass throws, only ClassWords are compared.
                try { cls = (m.MaterialClass ?? string.Empty).Trim(); } catch { }
                if ((cls.Length > 0 && string.Equals(first, cls, StringComparison.OrdinalIgnoreCase))
                    || ClassWords.Any(w => string.Equals(first, w, StringComparison.OrdinalIgnoreCase)))
                    n = n.Substring(ix + 1);
            }
            n = CleanName(n);
            return n.Length > 0 ? char.ToUpper(n[0]) + n.Substring(1) : n;
        }

        /// <summary>
        /// Strips each prefix in list order, repeating while it matches, then turns underscores
        /// into single spaces. For example, "ADSK_Плитка__керамическая" becomes "Плитка
        /// керамическая".
        /// </summary>
        public static string CleanName(string n)
        {
            n = (n ?? string.Empty).Trim();
            foreach (var p in new[] { "ADSK_", "ADSK ", "PelraRel_", "PELRAREL_" })
                while (n.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    n = n.Substring(p.Length).TrimStart();
            n = n.Replace('_', ' ');
            while (n.Contains("  ")) n = n.Replace("  ", " ");
            return n.Trim();
        }

        /// <summary>
        /// Numbers the layers one per line, adding a size only when it is above zero. For example,
        /// Стяжка 50 and Мембрана 0 give "1. Стяжка — 50 мм", a newline, then "2. Мембрана".
        /// </summary>
        public static string DataText(List<PolLayer> layers)
        {
            var b = new StringBuilder();
            int i = 1;
            foreach (var L in layers)
            {
                if (b.Length > 0) b.Append("\n");
                b.Append(i++).Append(". ").Append(L.Name);
                if (L.Mm > 0) b.Append(" — ").Append(L.Mm.ToString("0", Ru)).Append(" мм");
            }
            return b.ToString();
        }

        /// <summary>
        /// Formats one decimal with Russian group and decimal separators, so 1234.56 becomes "1
        /// 234,6", where the group separator is a no-break space.
        /// </summary>
        public static string F(double v) { return v.ToString("N1", Ru); }

        /// <summary>
        /// Returns the smallest leading integer among the numbers, or double.MaxValue when none
        /// starts with a digit, so such rows sort last.
        /// </summary>
        static double FirstNumber(List<string> nums)
        {
            double m = double.MaxValue;
            foreach (var s in nums)
            {
                double v;
                if (double.TryParse(LeadingDigits(s), NumberStyles.Any, CultureInfo.InvariantCulture, out v) && v < m) m = v;
            }
            return m;
        }

        static string LeadingDigits(string s)
        {
            var i = 0;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            return s.Substring(0, i);
        }

        /// <summary>
        /// Only strings made entirely of digits are treated as numbers. Others, such as "12А" or
        /// "?", follow after them in case-insensitive order. For example, 3, 1, 2, 5, 6 and 12А
        /// give "1–3, 5, 6, 12А".
        /// </summary>
        public static string CompressNumbers(IEnumerable<string> numbers)
        {
            var uniq = numbers.Distinct().ToList();
            var ints = new List<int>();
            var others = new List<string>();
            foreach (var x in uniq)
            {
                int v;
                if (int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out v)) ints.Add(v); else others.Add(x);
            }
            ints.Sort();
            var parts = new List<string>();
            for (int i = 0; i < ints.Count;)
            {
                int j = i;
                while (j + 1 < ints.Count && ints[j + 1] == ints[j] + 1) j++;
                // Runs of three or more consecutive numbers become a range with an en dash; a run
                // of two stays as separate numbers.
                if (j - i >= 2) parts.Add(ints[i] + "–" + ints[j]);
                else for (int k = i; k <= j; k++) parts.Add(ints[k].ToString(CultureInfo.InvariantCulture));
                i = j + 1;
            }
            others.Sort(StringComparer.OrdinalIgnoreCase);
            parts.AddRange(others);
            return string.Join(", ", parts);
        }
    }
}
