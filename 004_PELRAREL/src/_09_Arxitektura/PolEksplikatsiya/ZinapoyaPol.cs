/*
 * Builds floor-finish schedule rows for stairs in a Revit document and writes them back into the
 * model. Collect gathers every stair, including stairs inside multistory stairs. For each stair,
 * Build makes up to three rows: landings, treads and risers. Area and plinth length come from run
 * and landing geometry. Each row's composition comes from the type "Описание", else from the
 * finish material, else from the floor of the room the stair stands in. Apply writes row values
 * into named parameters on each element, saves edited or computed text into the stair type, then
 * creates or reuses three schedules and stacks them on a sheet. The static wall-face cache is
 * reset by Collect and filled while plinths are measured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.PolEksplikatsiya
{
    // Лестницы: экспликация полов (ступени, подступенки, площадки).
    // Площадь и плинтус — по геометрии лестницы.
    // Состав: из «Описания» типа лестницы, иначе из материала отделки, иначе из пола лестничной клетки.
    public static partial class ZinapoyaPol
    {
        /// <summary>
        /// These five names are used both by LookupParameter in Write and by the schedulable-field
        /// lookup in Ensure, so a rename must stay in step with the parameters that exist in the
        /// project.
        /// </summary>
        public const string Nomi = "PELRAREL_ZP_NOMI";
        public const string Turi = "PELRAREL_ZP_TURI";
        public const string Tarkibi = "PELRAREL_ZP_TARKIBI";
        public const string Plintus = "PELRAREL_ZP_PLINTUS";
        public const string Maydon = "PELRAREL_ZP_MAYDON";
        /// <summary>
        /// Ensure finds existing schedules by exact name, so changing one of these texts makes the
        /// next run create a second schedule instead of reusing the old one.
        /// </summary>
        public const string NameLanding = "PelraRel — Экспликация полов — лестницы (1 площадки)";
        public const string NameRun = "PelraRel — Экспликация полов — лестницы (2 ступени)";
        public const string NameRiser = "PelraRel — Экспликация полов — лестницы (3 подступенки)";
        static readonly Guid GNomi = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7b11");
        static readonly Guid GTuri = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7b12");
        static readonly Guid GTarkibi = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7b13");
        static readonly Guid GPlintus = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7b14");
        static readonly Guid GMaydon = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7b15");
        /// <summary>
        /// The Russian culture gives a comma decimal separator in levels and thicknesses, for
        /// example 3.048 becomes "3,048".
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Feet-to-metres factor; areas are multiplied by it twice, lengths once.
        /// </summary>
        const double Ft = 0.3048;
        /// <summary>
        /// Case-insensitive substring test on room names; any room whose name contains one of these
        /// fragments counts as a stair-cell candidate.
        /// </summary>
        static readonly Regex CellName = new Regex(@"лестн|зинапоя|zinapoya|lestn|stair",
            RegexOptions.IgnoreCase);
        public enum StairKind { Landing, Tread, Riser }

        /// <summary>
        /// One schedule line. AreaM2 and PlinthM are totals in metres, while Items keep per-element
        /// shares in feet for writing. OrigType and OrigData are filled by Collect after building,
        /// so the edit flags compare user text against the computed text.
        /// </summary>
        public sealed class StairRow
        {
            public StairKind Kind;
            public string Name;
            public string Type;
            public string Data;
            public double AreaM2;
            public double PlinthM;
            public bool Unknown;
            public string Label;
            internal string OrigType;
            internal string OrigData;
            internal string AutoDesc;
            /// <summary>
            /// Type compares only after trimming. Data compares after collapsing all whitespace
            /// (including line breaks) to single spaces, so re-wrapping lines alone is not counted
            /// as an edit.
            /// </summary>
            public bool TypeEdited => !string.Equals((Type ?? string.Empty).Trim(), (OrigType ?? string.Empty).Trim());
            public bool DataEdited => Norm(Data) != Norm(OrigData);
            public bool Edited => TypeEdited || DataEdited;
            /// <summary>
            /// Set by Resolve to "описание", "материал" or "пол клетки"; it stays empty when
            /// nothing was found. Collect reads the "пол клетки" value to add notes.
            /// </summary>
            public string Source = string.Empty;
            internal List<Item> Items = new List<Item>();
            /// <summary>
            /// Type element that SaveEdits and SaveAutoDesc write into: the run type for tread and
            /// riser rows, the landing type for the landing row, or invalid when there is no such
            /// type.
            /// </summary>
            internal ElementId SaveTypeId = ElementId.InvalidElementId;
            /// <summary>
            /// Layer list passed to the scheme image in Write whenever the row text was not edited
            /// by hand.
            /// </summary>
            internal List<PolLayer> Layers = new List<PolLayer>();
        }

        /// <summary>
        /// One model element together with the part of the row's area and plinth (in feet) that
        /// Write stores on it.
        /// </summary>
        internal sealed class Item
        {
            public Element El;
            public double AreaFt2;
            public double PlinthFt;
        }

        // ---------------- Отделка лестничной клетки ----------------
        class RoomFinish
        {
            public string Type;
            public string Data;
            public List<PolLayer> Layers = new List<PolLayer>();
        }

        /// <summary>
        /// Collapses every run of whitespace, including line breaks, to one space and trims; a null
        /// input gives an empty string.
        /// </summary>
        static string Norm(string s) => Regex.Replace(s ?? string.Empty, @"\s+", " ").Trim();

        /// <summary>
        /// Cache of vertical wall faces by wall id. Collect replaces it on each run so faces from
        /// an earlier model state are not reused.
        /// </summary>
        static Dictionary<ElementId, List<SideFace>> _faces = new Dictionary<ElementId, List<SideFace>>();

        // Помещения лестничных клеток (по имени), в которые попадает центр площадки
        // или середина марша.
        public static HashSet<ElementId> CellRooms(Document doc, IEnumerable<Room> rooms)
        {
            var cell = new HashSet<ElementId>();
            // Only rooms whose name parameter matches CellName are tested; with none, no stair
            // geometry is read at all.
            var hostRooms = rooms.Where(r =>
            {
                Parameter nm = r.get_Parameter(BuiltInParameter.ROOM_NAME);
                string s = nm == null ? null : nm.AsString();
                return !string.IsNullOrEmpty(s) && CellName.IsMatch(s);
            }).ToList();
            if (hostRooms.Count == 0) return cell;
            var pts = new List<XYZ>();
            foreach (Stairs st in CollectStairs(doc, null))
            {
                try
                {
                    // Each landing contributes the average of its tessellated footprint vertices;
                    // Z is dropped because the room test below sets its own height.
                    foreach (StairsLanding l in st.GetStairsLandings().Select(id => doc.GetElement(id))
                        .OfType<StairsLanding>())
                    {
                        CurveLoop fp = SafeLoop(() => l.GetFootprintBoundary());
                        if (fp == null) continue;
                        List<XYZ> pl = Tess(fp);
                        if (pl.Count == 0) continue;
                        pts.Add(new XYZ(pl.Average(v => v.X), pl.Average(v => v.Y), 0));
                    }
                    // Each run contributes the point halfway along its stairs path, measured by
                    // length through At.
                    foreach (StairsRun r in st.GetStairsRuns().Select(id => doc.GetElement(id))
                        .OfType<StairsRun>())
                    {
                        CurveLoop d = SafeLoop(() => r.GetStairsPath());
                        if (d == null) continue;
                        List<XYZ> pp = Tess(d);
                        if (pp.Count < 2) continue;
                        At(pp, 0.5, out XYZ pt, out XYZ dd);
                        pts.Add(new XYZ(pt.X, pt.Y, 0));
                    }
                }
                catch { }
            }
            // A room is added on the first stair point found inside it; the bounding-box check
            // skips the costlier IsPointInRoom call for points clearly outside.
            if (pts.Count == 0) return cell;
            foreach (Room r in hostRooms)
            {
                BoundingBoxXYZ bb = r.get_BoundingBox(null);
                if (bb == null) continue;
                // Testing one foot above the room's bounding-box bottom keeps the point off the
                // floor boundary, where IsPointInRoom can fail.
                double zTest = bb.Min.Z + 1.0;
                foreach (XYZ p in pts)
                {
                    if (p.X < bb.Min.X || p.X > bb.Max.X || p.Y < bb.Min.Y || p.Y > bb.Max.Y) continue;
                    bool inside = false;
                    try { inside = r.IsPointInRoom(new XYZ(p.X, p.Y, zTest)); } catch { }
                    if (inside) { cell.Add(r.Id); break; }
                }
            }
            return cell;
        }

        /// <summary>
        /// Returns one to three rows per stair, ordered landings, treads, risers, with stairs
        /// sorted by base height. A stair whose Build throws adds a note and yields no rows; the
        /// counter still advances, so numbered labels stay tied to sort order.
        /// </summary>
        public static List<StairRow> Collect(Document doc, Level onlyLevel, List<PolRow> roomRows, List<string> notes)
        {
            var rows = new List<StairRow>();
            List<Stairs> list = CollectStairs(doc, onlyLevel);
            if (list.Count == 0) return rows;
            // Reset here because Build, through the plinth calculations, fills this cache.
            _faces = new Dictionary<ElementId, List<SideFace>>();
            // All walls in the document are collected once and reused for every stair's plinth
            // search.
            List<Wall> walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            int n = 1;
            // With a single stair and no Mark, the label is the generic cell name instead of a
            // number.
            bool many = list.Count > 1;
            foreach (Stairs st in list)
            {
                try { rows.AddRange(Build(doc, st, Label(st, n, many), walls, roomRows ?? new List<PolRow>())); }
                catch (Exception e) { notes?.Add("Зинапоя " + st.Id + ": " + e.Message); }
                n++;
            }
            // Эталон для счётчика правок
            foreach (StairRow r in rows) { r.OrigType = r.Type; r.OrigData = r.Data; }
            if (notes != null && rows.Count > 0)
            {
                notes.Add(Lang.Pick(
                    "Зинапоялар (пастда): майдон ва плинтус зинапоя геометриясидан. Таркиб зинапоя турининг «Описание»сидан ёки пардоз материалидан олинади; кўк катаклар — пардоз берилмагани учун лестничная клетка полидан олинди, сариқ — топилмади (ёзинг). Ўзгартирилган матн зинапоя турига сақланади.",
                    "Лестницы (внизу): площадь и плинтус — по геометрии лестницы. Состав берётся из «Описания» типа лестницы или материала отделки; голубые ячейки — отделка не задана, взят пол лестничной клетки, жёлтые — не найдено (впишите). Изменённый текст сохраняется в тип лестницы."));
                // Distinct labels make one note per stair, even when both tread and riser rows
                // fell back to the room floor.
                foreach (string m in rows.Where(r => r.Source == "пол клетки").Select(r => r.Label).Distinct())
                    notes.Add("«" + m + "»: зинапояда пардоз берилмаган — таркиб лестничная клетка полидан олинди.");
                foreach (string m in rows.Where(r => r.Unknown).Select(r => r.Label).Distinct())
                    notes.Add("«" + m + "»: пардоз аниқланмади — ойнада таркибни ёзинг.");
            }
            return rows;
        }

        // ---------------- Запись в модель ----------------
        public static int Apply(Document doc, List<StairRow> rows, ViewSheet sheet, List<string> warn, List<ElementId> created)
        {
            // With no rows, nothing is written and no schedules are created; the return value is
            // 0.
            if (rows == null || rows.Count == 0) return 0;
            EnsureParams(doc, warn);
            // Each element gets its own area and plinth share but shares the row's name, type and
            // composition text.
            foreach (StairRow r in rows) foreach (Item it in r.Items) Write(doc, it, r, warn);
            // Изменённая вручную таблица не затирается, а фиксируется в типе лестницы:
            // описание — для следующих расчётов, маркировка типа — для экспликации.
            SaveEdits(doc, rows, warn);
            // SaveEdits runs first. When an edited row has already filled a type description,
            // SaveAutoDesc then sees it non-empty and leaves it alone.
            SaveAutoDesc(doc, rows, warn);
            // Unknown rows the user did not fill in get a warning telling them to complete the
            // type description or type the composition.
            foreach (string m in rows.Where(r => r.Unknown && !r.Edited).Select(r => r.Label).Distinct())
                warn.Add("«" + m + "»: зинапоя пардози аниқланмади — зинапоя турининг «Описание»сини тўлдиринг ёки экспликация ойнасида таркибни ёзинг.");

            // Only the landings schedule gets first=true, so it alone keeps title and headers; the
            // run and riser schedules appear as continuation rows beneath it.
            ViewSchedule v1 = Ensure(doc, NameLanding, BuiltInCategory.OST_StairsLandings, true, warn);
            ViewSchedule v2 = Ensure(doc, NameRun, BuiltInCategory.OST_StairsRuns, false, warn);
            ViewSchedule v3 = Ensure(doc, NameRiser, BuiltInCategory.OST_Stairs, false, warn);
            // Schedules that failed to be created are dropped. The rest are reported through
            // created and placed in the order landings, runs, risers.
            List<ViewSchedule> made = new[] { v1, v2, v3 }.Where(v => v != null).ToList();
            foreach (ViewSchedule v in made) created?.Add(v.Id);
            if (sheet != null && made.Count > 0)
            {
                try { Place(doc, sheet, made, warn); }
                catch (Exception e) { warn.Add("Зинапоя жадвали листга қўйилмади: " + e.Message); }
            }
            // The count is of distinct stair labels, not of rows or elements.
            return rows.Select(r => r.Label).Distinct().Count();
        }

        static void SaveEdits(Document doc, List<StairRow> rows, List<string> warn)
        {
            // Rows are grouped by target type because tread and riser rows of one stair share the
            // same run type.
            foreach (System.Linq.IGrouping<ElementId, StairRow> g in rows
                .Where(r => r.Edited && r.SaveTypeId != ElementId.InvalidElementId)
                .GroupBy(r => r.SaveTypeId))
            {
                Element el = doc.GetElement(g.Key);
                if (el == null) continue;
                // The first data-edited row in the group supplies the description; the description
                // is saved whitespace-collapsed, so line breaks become spaces.
                StairRow dataRow = g.FirstOrDefault(x => x.DataEdited);
                // Тип — у участка с изменённым типом; если его в группе нет — у участка с изменённым составом.
                StairRow typeRow = g.FirstOrDefault(x => x.TypeEdited) ?? dataRow;
                // Разные таблицы дали разный состав одной лестнице — сохраняем первый.
                if (g.Where(x => x.DataEdited).Select(x => Norm(x.Data)).Distinct().Count() > 1)
                    warn.Add("«" + el.Name + "»: ступенлар ва подступенклар бир турда — сақланган таркиб: «"
                        + dataRow.Name + "» қаторидаги.");
                if (dataRow != null)
                {
                    Parameter pd = el.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                    if (pd != null && !pd.IsReadOnly)
                    { try { pd.Set(Norm(dataRow.Data)); } catch (Exception e) { warn.Add(el.Name + ": " + e.Message); } }
                }
                // An empty type or the "—" placeholder is not written as a type mark.
                if (typeRow != null && !string.IsNullOrWhiteSpace(typeRow.Type) && typeRow.Type.Trim() != "—")
                {
                    Parameter pt = el.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    if (pt != null && !pt.IsReadOnly)
                    { try { pt.Set(typeRow.Type.Trim()); } catch { } }
                }
            }
        }

        // Расчётный состав записывается в описание типа — только если оно пусто.
        static void SaveAutoDesc(Document doc, List<StairRow> rows, List<string> warn)
        {
            // Only unedited rows that produced material-based text (AutoDesc) are candidates.
            foreach (System.Linq.IGrouping<ElementId, StairRow> g in rows
                .Where(r => !r.Edited && !string.IsNullOrEmpty(r.AutoDesc) && r.SaveTypeId != ElementId.InvalidElementId)
                .GroupBy(r => r.SaveTypeId))
            {
                Element el = doc.GetElement(g.Key);
                Parameter p = el?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                // An existing, non-blank description is never overwritten.
                if (p == null || p.IsReadOnly || !string.IsNullOrWhiteSpace(p.AsString())) continue;
                // Tread and landing rows sort before risers, so a run type gets the tread
                // composition rather than the riser one.
                StairRow row = g.OrderBy(r => r.Kind == StairKind.Riser ? 1 : 0).First();
                try { p.Set(row.AutoDesc); }
                catch (Exception e) { warn.Add(el.Name + ": " + e.Message); }
            }
        }

        // ---------------- Поиск и разбор ----------------
        static List<Stairs> CollectStairs(Document doc, Level onlyLevel)
        {
            // The dictionary keyed by id removes duplicates when a stair is found both on its own
            // and inside a multistory stair.
            var found = new Dictionary<ElementId, Stairs>();
            foreach (Stairs s in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType().OfType<Stairs>())
                found[s.Id] = s;
            foreach (MultistoryStairs ms in new FilteredElementCollector(doc)
                .OfClass(typeof(MultistoryStairs)).Cast<MultistoryStairs>())
            {
                try
                {
                    // A failure while reading one multistory stair only skips its members.
                    foreach (ElementId id in ms.GetAllStairsIds())
                        if (doc.GetElement(id) is Stairs s) found[s.Id] = s;
                }
                catch { }
            }
            IEnumerable<Stairs> qq = found.Values;
            // The level filter uses the base level parameter; the base offset does not affect it.
            if (onlyLevel != null) qq = qq.Where(s => BaseLevelId(s) == onlyLevel.Id);
            // Ordering by base height, then by id text, keeps row order and numbered labels stable
            // between runs.
            return qq.OrderBy(BaseZ).ThenBy(s => s.Id.ToString()).ToList();
        }

        /// <summary>
        /// The stair's Mark wins; otherwise the index is used, and for a single stair a fixed cell
        /// name, as in "Лестница 2" or "Лестничная клетка".
        /// </summary>
        static string Label(Stairs st, int idx, bool many)
        {
            Parameter p = st.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            string kn = p == null ? string.Empty : (p.AsString() ?? string.Empty).Trim();
            if (kn.Length > 0) return "Лестница " + kn;
            return many ? "Лестница " + idx : "Лестничная клетка";
        }

        /// <summary>
        /// Returns the row list for one stair. Tread and riser areas use the stair's actual tread
        /// depth and riser height together with each run's width and counts; landing areas use
        /// footprints. The composition of each row goes through Resolve with a lazily computed room
        /// fallback.
        /// </summary>
        static List<StairRow> Build(Document doc, Stairs st, string label, List<Wall> walls, List<PolRow> roomRows)
        {
            var outp = new List<StairRow>();
            double baseZ = BaseZ(st);
            double tr = st.ActualTreadDepth;
            double rr = st.ActualRiserHeight;
            Element type = doc.GetElement(st.GetTypeId());

            List<StairsRun> runs = st.GetStairsRuns().Select(id => doc.GetElement(id)).OfType<StairsRun>().ToList();
            List<StairsLanding> lands = st.GetStairsLandings().Select(id => doc.GetElement(id)).OfType<StairsLanding>().ToList();
            // Материалы — из параметров типа марша, по части имени параметра.
            StairsRunType rt = runs.Count > 0 ? doc.GetElement(runs[0].GetTypeId()) as StairsRunType : null;
            Material tFin = MatOf(doc, rt, "проступ", "tread");
            // Risers without their own material reuse the tread material.
            Material rFin = MatOf(doc, rt, "подступ", "riser") ?? tFin;
            Material mono = MatOf(doc, rt, "монолит", "monolithic") ?? MatOf(doc, rt, "конструк", "structur");
            // SafeD returns 0 when the run type is null or the property throws, which later gives
            // a 0 mm coating.
            double ttk = SafeD(() => rt.TreadThickness);
            double rtk = SafeD(() => rt.RiserThickness);
            string tmark = TypeMark(rt);
            string desc = Desc(rt);
            // The run type's description and type mark come first; the stair type's are used only
            // when those are empty.
            if (desc.Length == 0) desc = Desc(type);
            if (tmark.Length == 0) tmark = TypeMark(type);
            // Запасной вариант: состав из пола помещения клетки, где стоит лестница.
            RoomFinish room = null;
            bool roomTried = false;
            // The room search runs at most once per stair, and only if some row reaches the room
            // fallback; a null result is cached too.
            Func<RoomFinish> roomOf = () =>
            {
                if (!roomTried) { roomTried = true; room = FindRoomFinish(doc, st, runs, lands, baseZ, roomRows, mono); }
                return room;
            };

            // ---- Геометрия ----
            double areaTreadFt2 = 0, areaRisFt2 = 0, plinthRunFt = 0, plinthRisFt = 0;
            double zMin = double.MaxValue, zMax = double.MinValue;
            foreach (StairsRun r in runs)
            {
                double w = r.ActualRunWidth;
                int tread = r.ActualTreadsNumber;
                int risers = r.ActualRisersNumber;
                // Plan area of treads, for example a 4 ft wide run with 1 ft treads and 10 treads
                // gives 40 ft², while risers use riser height in place of tread depth.
                areaTreadFt2 += w * tr * tread;
                areaRisFt2 += w * rr * risers;
                // Плинтус — по граням стен, которых касаются боковые кромки марша.
                double pc = RunWallContact(r, baseZ, walls);
                // Касание не длиннее двух горизонтальных проекций проступей марша.
                double vyl = tr * tread;
                if (pc > 2 * vyl) pc = 2 * vyl;
                plinthRunFt += pc;
                // Riser plinth scales the contact by rise over going and by risers per tread;
                // contact 10 ft, riser 0.5 ft, tread 1 ft, 11 risers and 10 treads gives 10 × 0.5
                // × 1.1 = 5.5 ft.
                plinthRisFt += (tr > 1e-9) ? pc * rr / tr * ((tread > 0) ? (double)risers / tread : 1.0) : 0;
                zMin = Math.Min(zMin, baseZ + r.BaseElevation);
                zMax = Math.Max(zMax, baseZ + r.TopElevation);
            }
            // The level range spans the lowest run bottom to the highest run top across all runs.
            string otm = runs.Count > 0 ? " (с отм. " + Otm(doc, zMin) + " до " + Otm(doc, zMax) + ")" : string.Empty;
            if (runs.Count > 0 && areaTreadFt2 > 1e-6)
            {
                StairRow r1 = NewRow(StairKind.Tread, label, label + " — ступени" + otm, areaTreadFt2, plinthRunFt, rt);
                Resolve(r1, desc, tmark, tFin, ttk, mono, "Марш", roomOf);
                double total = runs.Sum(r => r.ActualRunWidth * r.ActualTreadsNumber);
                foreach (var r in runs)
                {
                    // Each run's share is width times tread count over the total. Runs of 4×10 and
                    // 4×5 get 2/3 and 1/3 of the area and plinth; with a zero total, shares are
                    // equal.
                    double sh = total > 1e-9 ? r.ActualRunWidth * r.ActualTreadsNumber / total : 1.0 / runs.Count;
                    r1.Items.Add(new Item { El = r, AreaFt2 = areaTreadFt2 * sh, PlinthFt = plinthRunFt * sh });
                }
                outp.Add(r1);
            }
            if (runs.Count > 0 && areaRisFt2 > 1e-6)
            {
                StairRow r2 = NewRow(StairKind.Riser, label, label + " — подступенки" + otm, areaRisFt2, plinthRisFt, rt);
                Resolve(r2, desc, tmark, rFin, rtk, mono, "Марш", roomOf);
                // The whole riser area is stored on the stair element, not split among runs.
                r2.Items.Add(new Item { El = st, AreaFt2 = areaRisFt2, PlinthFt = plinthRisFt });
                outp.Add(r2);
            }

            // ---- Площадки ----
            if (lands.Count > 0)
            {
                // Landing levels within 10 mm of each other are listed once, in ascending order.
                List<string> zs = lands.Select(l => baseZ + l.BaseElevation).Distinct(new ZEq()).OrderBy(z => z)
                    .Select(z => Otm(doc, z)).ToList();
                // Only the first landing's type supplies materials, description, mark and the
                // target for saving.
                StairsLandingType lt = doc.GetElement(lands[0].GetTypeId()) as StairsLandingType;
                Material tFinL = MatOf(doc, lt, "проступ", "tread") ?? tFin;
                Material monoL = MatOf(doc, lt, "монолит", "monolithic") ?? mono;
                // A thickness found by parameter-name fragment; 0 means none, and then the run
                // tread thickness is used.
                double ttkL = DParam(lt, "толщина проступ", "tread thickness");
                string descL = Desc(lt);
                string markL = TypeMark(lt);

                var r3 = NewRow(StairKind.Landing, label, label + " — площадки на отм. " + string.Join("; ", zs),
                    0, 0, lt);
                // The landing description and mark override those of the runs only when they are
                // non-empty.
                Resolve(r3, descL.Length > 0 ? descL : desc, markL.Length > 0 ? markL : tmark,
                    tFinL, ttkL > 1e-9 ? ttkL : ttk, monoL, "Площадка", roomOf);
                foreach (StairsLanding l in lands)
                {
                    CurveLoop fp = SafeLoop(() => l.GetFootprintBoundary());
                    var it = new Item { El = l };
                    // Absolute shoelace area, so footprint orientation does not matter; a landing
                    // without a footprint adds an item with zero area and plinth.
                    it.AreaFt2 = fp != null ? Math.Abs(SignedArea(fp)) : 0;
                    it.PlinthFt = fp != null ? LandingPlinth(fp, baseZ + l.BaseElevation, walls) : 0;
                    r3.Items.Add(it);
                }
                // Площадь и плинтус площадок — суммой по элементам.
                r3.AreaM2 = r3.Items.Sum(i => i.AreaFt2) * Ft * Ft;
                r3.PlinthM = r3.Items.Sum(i => i.PlinthFt) * Ft;
                // Inserted at the front so that landings come before treads and risers.
                outp.Insert(0, r3);
            }
            return outp;
        }

        /// <summary>
        /// Tells base layers from finish layers when a room floor is reused for a stair.
        /// </summary>
        static bool IsSlab(PolLayer l)
        {
            string s = (l.Name ?? string.Empty).ToLowerInvariant();
            // Плита перекрытия и бетонные слои от 100 мм (кроме стяжек) — основание, не отделка.
            if (s.StartsWith("плита перекрытия")) return true;
            // Concrete-like layers count as base only from 100 mm up and when they are not
            // screeds; a "Стяжка бетонная 120 мм" stays a finish layer.
            return l.Mm >= 100 && new[] { "бетон", "ж/б", "монолит", "плита" }.Any(s.Contains)
                && !s.Contains("стяжк") && !s.Contains("пескобетон");
        }

        /// <summary>
        /// Converts area and plinth from feet to metres; a null type gives an invalid save target.
        /// </summary>
        static StairRow NewRow(StairKind kind, string label, string name, double areaFt2, double plinthFt, Element saveType)
        {
            return new StairRow
            {
                Kind = kind, Label = label, Name = name,
                AreaM2 = areaFt2 * Ft * Ft, PlinthM = plinthFt * Ft,
                SaveTypeId = saveType != null ? saveType.Id : ElementId.InvalidElementId
            };
        }

        // Состав по материалу отделки: толщина покрытия — по роду материала,
        // остаток толщины (от 5 мм) — стяжка.
        static List<string> AutoFinish(Material finish, double thkFt, out List<PolLayer> layers)
        {
            // The coating thickness follows from the material name; whatever is left of the total
            // thickness becomes screed.
            string name = PolService.MaterialName(finish);
            string low = name.ToLowerInvariant();
            // Total thickness in millimetres, rounded; 0.1 ft becomes 30.
            double fact = Math.Round(thkFt * 304.8);
            double fin;
            bool adhesive = true;
            // Stone gets 20 mm. The check for porcelain tile keeps "керамогранит" out of the stone
            // branch even though it contains "гранит".
            if (new[] { "гранит", "мрамор", "камен", "камн", "травертин" }.Any(low.Contains)
                && !low.Contains("керамогранит")) fin = 20;
            else if (new[] { "керамогранит", "плитк", "кафел", "керамик", "мозаик" }.Any(low.Contains)) fin = 10;
            else if (low.Contains("ламинат")) { fin = 8; adhesive = false; }
            else if (new[] { "паркет", "доск", "дерев" }.Any(low.Contains)) fin = 15;
            else if (new[] { "линолеум", "пвх", "ковр", "резин" }.Any(low.Contains)) fin = 3;
            else fin = 10;

            layers = new List<PolLayer>();
            var auto = new List<string>();
            // A screed is listed only if at least 5 mm remain. Granite at 30 mm gives 20 mm
            // coating plus 10 mm screed; tile at 12 mm gives one 12 mm layer.
            if (fact - fin >= 5)
            {
                auto.Add("1. Покрытие – " + name + " – " + fin.ToString("0", Ru) + " мм" + (adhesive ? " на клею" : string.Empty));
                auto.Add("2. Стяжка из цементно-песчаного раствора М-150 – " + (fact - fin).ToString("0", Ru) + " мм");
                layers.Add(new PolLayer { Name = "Покрытие — " + name, Mm = fin });
                layers.Add(new PolLayer { Name = "Стяжка цементно-песчаная", Mm = fact - fin });
            }
            else
            {
                // With zero total thickness, the millimetre figure is left out of the text.
                auto.Add("1. Покрытие – " + name
                    + (fact > 0 ? " – " + fact.ToString("0", Ru) + " мм" : string.Empty) + (adhesive ? " на клею" : string.Empty));
                layers.Add(new PolLayer { Name = "Покрытие — " + name, Mm = fact });
            }
            return auto;
        }

        // Состав одного участка: «Описание» типа лестницы → материал отделки →
        // пол лестничной клетки.
        static void Resolve(StairRow r, string desc, string mark, Material finish, double thk, Material mono,
            string what, Func<RoomFinish> roomOf)
        {
            // Default layers from material and thickness, replaced below whenever a description or
            // room floor supplies something better.
            r.Layers = Layers(finish, thk, mono, what);
            if (desc.Length > 0)
            {
                // Описание типа лестницы — строка как она есть.
                r.Data = desc;
                r.Source = "описание";
                List<PolLayer> parsed = LayersFromText(desc, null);
                // Parsed description layers are followed by the base-material layer; Skip(1) drops
                // the placeholder coating from Layers.
                if (parsed != null) r.Layers = parsed.Concat(Layers(null, 0, mono, what).Skip(1)).ToList();
                // A description with neither a mark nor a finish material still borrows the room
                // floor's type for the mark.
                if (mark.Length == 0 && finish == null)
                {
                    RoomFinish sv = roomOf();
                    if (sv != null && !string.IsNullOrWhiteSpace(sv.Type)) mark = sv.Type;
                }
            }
            else if (finish != null)
            {
                List<PolLayer> autoLayers;
                List<string> auto = AutoFinish(finish, thk, out autoLayers);
                r.Layers = autoLayers.Concat(Layers(null, 0, mono, what).Skip(1)).ToList();
                r.Data = string.Join("\n", auto);
                // Stored on one line because SaveAutoDesc writes it into a single type
                // description.
                r.AutoDesc = string.Join(" ", auto);   // одна строка — в описание типа
                r.Source = "материал";
            }
            else
            {
                RoomFinish sv = roomOf();
                if (sv != null)
                {
                    // Состав и тип — из пола лестничной клетки.
                    r.Layers = sv.Layers.Count > 0
                        ? sv.Layers.Concat(Layers(null, 0, mono, what).Skip(1)).ToList() : r.Layers;
                    // When the room row has layers, the text is rebuilt from the combined layers;
                    // otherwise the room's raw text is used.
                    r.Data = sv.Layers.Count > 0 ? PolService.DataText(r.Layers) : sv.Data;
                    r.Source = "пол клетки";
                    if (mark.Length == 0 && !string.IsNullOrWhiteSpace(sv.Type)) mark = sv.Type;
                }
                else
                {
                    r.Data = PolService.DataText(r.Layers);
                    r.Unknown = true;
                }
            }
            // Type order: mark, then two letters of the finish material, then "—" for unknown
            // rows.
            r.Type = mark.Length > 0 ? mark : (finish != null ? Abbr(finish) : (r.Unknown ? "—" : r.Type ?? "—"));
        }

        static RoomFinish FindRoomFinish(Document doc, Stairs st, List<StairsRun> runs,
            List<StairsLanding> lands, double baseZ, List<PolRow> roomRows, Material mono)
        {
            var pts = new List<XYZ>();
            foreach (StairsLanding l in lands)
            {
                CurveLoop fp = SafeLoop(() => l.GetFootprintBoundary());
                if (fp == null) continue;
                List<XYZ> pl = Tess(fp);
                if (pl.Count == 0) continue;
                // Probe points sit one foot above each landing's centroid, so they fall inside the
                // room volume rather than on its floor.
                var p = new XYZ(pl.Average(v => v.X), pl.Average(v => v.Y), baseZ + l.BaseElevation + 1.0);
                pts.Add(p);
            }
            foreach (StairsRun r in runs)
            {
                CurveLoop d = SafeLoop(() => r.GetStairsPath());
                if (d == null) continue;
                List<XYZ> pp = Tess(d);
                if (pp.Count < 2) continue;
                // Runs are probed near their start (10% along the path) so the probe lands in the
                // room at the run's base.
                At(pp, 0.1, out XYZ pt, out XYZ dir);
                pts.Add(new XYZ(pt.X, pt.Y, baseZ + r.BaseElevation + 1.0));
            }
            foreach (XYZ p in pts)
            {
                Room room = null;
                try { room = doc.GetRoomAtPoint(p); } catch { }
                if (room == null) continue;
                // The first probe point that falls in a room belonging to some room row wins;
                // further points are not checked.
                PolRow pr = roomRows.FirstOrDefault(x => x.RoomIds.Contains(room.Id));
                if (pr == null) continue;
                // Отделка пола помещения — без плиты перекрытия и основания.
                var sv = new RoomFinish { Type = pr.Type };
                // Slab and base layers are removed so only the finish is carried onto the stair.
                sv.Layers = pr.Layers.Where(x => !IsSlab(x)).ToList();
                // If no finish layers remain, the room's text is used, unless it is empty or "—",
                // in which case the next point is tried.
                if (sv.Layers.Count == 0) { sv.Data = (pr.Data ?? string.Empty).Trim(); if (sv.Data.Length == 0 || sv.Data == "—") continue; }
                return sv;
            }
            return null;
        }

        /// <summary>
        /// Always returns the coating layer first, which callers rely on when they Skip(1). The
        /// base layer is added only when a base material exists, and it has 0 mm.
        /// </summary>
        static List<PolLayer> Layers(Material finish, double thkFt, Material mono, string what)
        {
            var ls = new List<PolLayer>();
            ls.Add(new PolLayer { Name = "Покрытие — " + (finish != null ? PolService.MaterialName(finish) : "по проекту"), Mm = Math.Round(thkFt * 304.8) });
            if (mono != null) ls.Add(new PolLayer { Name = what + " (основание) — " + PolService.MaterialName(mono), Mm = 0 });
            return ls;
        }

        // Длина касания со стенами боковых кромок марша (кромок вдоль направления хода),
        // на средней высоте марша; двери не вычитаются.
        static double RunWallContact(StairsRun r, double baseZ, List<Wall> walls)
        {
            CurveLoop fp = SafeLoop(() => r.GetFootprintBoundary());
            CurveLoop ax = SafeLoop(() => r.GetStairsPath());
            if (fp == null || ax == null) return 0;
            List<XYZ> p = Tess(ax);
            if (p.Count < 2) return 0;
            // The walking direction is the straight line from the first to the last path point, so
            // on a curved path it is only the chord.
            var d0 = new XYZ(p[p.Count - 1].X - p[0].X, p[p.Count - 1].Y - p[0].Y, 0);
            if (d0.GetLength() < 1e-6) return 0;
            d0 = d0.Normalize();
            // Walls are checked at the run's mid height, because a plan footprint carries no
            // height.
            double z = baseZ + (r.BaseElevation + r.TopElevation) / 2;
            // Only footprint edges within about 26° of the walking direction count, and doors are
            // not subtracted.
            return LandingPlinth(fp, z, walls, d0, false);
        }

        // Плинтус площадки: длина кромок контура, прилегающих к боковым граням стен,
        // за вычетом дверей в этих стенах.
        static double LandingPlinth(CurveLoop fp, double z, List<Wall> walls)
        {
            return LandingPlinth(fp, z, walls, null, true);
        }

        static double LandingPlinth(CurveLoop fp, double z, List<Wall> walls, XYZ onlyDir, bool doors)
        {
            List<XYZ> loop = Tess(fp);
            if (loop.Count < 3) return 0;
            // The loop is closed explicitly, so the last vertex pairs with the first one.
            if (!loop[0].IsAlmostEqualTo(loop[loop.Count - 1])) loop.Add(loop[0]);
            // A footprint edge counts as against a wall face when both its ends are within 60 mm
            // of the face plane.
            const double tol = 60 / 304.8;       // допуск расстояния кромка–грань
            const double lift = 100 / 304.8;     // высота проверки над отметкой
            double plinth = 0;
            for (int i = 0; i + 1 < loop.Count; i++)
            {
                var p1 = new XYZ(loop[i].X, loop[i].Y, 0);
                var p2 = new XYZ(loop[i + 1].X, loop[i + 1].Y, 0);
                double len = p1.DistanceTo(p2);
                // Edges shorter than 50 mm, such as tessellation slivers, are ignored.
                if (len < 50 / 304.8) continue;
                XYZ uv = (p2 - p1) / len;
                if (onlyDir != null && Math.Abs(uv.DotProduct(onlyDir)) < 0.9) continue;
                var spans = new List<double[]>();
                var hostWalls = new List<Wall>();
                foreach (Wall w in walls)
                {
                    BoundingBoxXYZ bb = w.get_BoundingBox(null);
                    // Walls whose bounding box does not include the test height (100 mm above z)
                    // are skipped before any face is read.
                    if (bb == null || z + lift < bb.Min.Z || z + lift > bb.Max.Z) continue;
                    bool inTouched = false;
                    foreach (SideFace sf in SideFacesOf(w))
                    {
                        // The face normal must be nearly perpendicular to the edge, that is, the
                        // face is parallel to it.
                        if (Math.Abs(sf.N.DotProduct(uv)) > 0.02) continue;
                        double d1 = Math.Abs((p1 - sf.O).DotProduct(sf.N));
                        double d2 = Math.Abs((p2 - sf.O).DotProduct(sf.N));
                        if (d1 > tol || d2 > tol) continue;
                        // грань должна перекрывать высоту проверки
                        if (z + lift < sf.ZMin || z + lift > sf.ZMax) continue;
                        double lo = double.MaxValue, hi = double.MinValue;
                        foreach (XYZ v in sf.Pts)
                        {
                            // Face vertices are projected onto the edge, giving the covered part
                            // as a parameter range from 0 to len.
                            double u = (new XYZ(v.X, v.Y, 0) - p1).DotProduct(uv);
                            lo = Math.Min(lo, u); hi = Math.Max(hi, u);
                        }
                        lo = Math.Max(0, lo); hi = Math.Min(len, hi);
                        // Overlaps shorter than 10 mm are ignored.
                        if (hi - lo < 10 / 304.8) continue;
                        spans.Add(new[] { lo, hi }); inTouched = true;
                    }
                    if (inTouched) hostWalls.Add(w);
                }
                // Overlapping spans from several faces or walls are merged, so a length is counted
                // only once.
                double seg = Union(spans);
                if (seg <= 0) continue;
                if (!doors) plinth += seg;
                else
                    {
                        // Двери в прилегающих стенах вычитаются по ширине (из типа или по габаритам).
                        foreach (Wall w in hostWalls)
                        foreach (ElementId did in w.FindInserts(true, false, false, false))
                        {
                            if (w.Document.GetElement(did) is not FamilyInstance door) continue;
                            if (door.Category == null || door.Category.BuiltInCategory != BuiltInCategory.OST_Doors)
                                continue;
                            if (door.Location is not LocationPoint lp) continue;
                            // Only doors whose insertion point lies within 600 mm of the landing
                            // height are subtracted.
                            if (Math.Abs(lp.Point.Z - z) > 600 / 304.8) continue;
                            double t = (new XYZ(lp.Point.X, lp.Point.Y, 0) - p1).DotProduct(uv);
                            double w2 = DoorWidthFt(door);
                            if (w2 <= 1e-6)
                            {
                                BoundingBoxXYZ bc = door.get_BoundingBox(null);
                                if (bc == null) continue;
                                XYZ sz = bc.Max - bc.Min;
                                // Without a width from the door type, the bounding-box extent
                                // along the edge is used; for a box 3 ft by 0.5 ft and an edge
                                // along X, the width is 3 ft.
                                w2 = Math.Abs(sz.X * uv.X) + Math.Abs(sz.Y * uv.Y);
                            }
                            // The door opening is clipped to the edge, and a door off the edge
                            // subtracts nothing.
                            double q1 = Math.Max(0, t - w2 / 2), q2 = Math.Min(len, t + w2 / 2);
                            if (q2 <= q1) continue;
                            seg -= q2 - q1;
                        }
                        // A negative result after subtracting doors is treated as zero.
                        plinth += Math.Max(0, seg);
                    }
            }
            return plinth;
        }

        // Вертикальные боковые грани стен (с кэшем по стене).
        sealed class SideFace { public XYZ O, N; public List<XYZ> Pts = new List<XYZ>(); public double ZMin, ZMax; }
        /// <summary>
        /// Reads the exterior and interior side faces of a wall once and caches them. Non-planar
        /// and non-vertical faces are skipped.
        /// </summary>
        static List<SideFace> SideFacesOf(Wall w)
        {
            if (_faces.TryGetValue(w.Id, out List<SideFace> hit)) return hit;
            var list = new List<SideFace>();
            foreach (Autodesk.Revit.DB.ShellLayerType ly in new[] { Autodesk.Revit.DB.ShellLayerType.Exterior, Autodesk.Revit.DB.ShellLayerType.Interior })
            {
                IList<Reference> refs;
                try { refs = HostObjectUtils.GetSideFaces(w, ly); } catch { continue; }
                foreach (Reference rf in refs)
                {
                    PlanarFace pf = null;
                    try { pf = w.GetGeometryObjectFromReference(rf) as PlanarFace; } catch { }
                    if (pf == null || Math.Abs(pf.FaceNormal.Z) > 0.05) continue;
                    // N = нормаль только в горизонтальной плоскости (в XY) — как у p1/p2
                    var sf = new SideFace { O = new XYZ(pf.Origin.X, pf.Origin.Y, 0), N = new XYZ(pf.FaceNormal.X, pf.FaceNormal.Y, 0).Normalize() };
                    sf.ZMin = double.MaxValue; sf.ZMax = double.MinValue;
                    foreach (EdgeArray loop in pf.EdgeLoops)
                        foreach (Edge e in loop)
                            foreach (XYZ v in e.Tessellate())
                            { sf.Pts.Add(v); sf.ZMin = Math.Min(sf.ZMin, v.Z); sf.ZMax = Math.Max(sf.ZMax, v.Z); }
                    if (sf.Pts.Count > 0) list.Add(sf);
                }
            }
            // The result is cached even when empty, so a wall without usable faces is not read
            // again.
            _faces[w.Id] = list;
            return list;
        }
        /// <summary>
        /// Treats levels within 10 mm as equal so that near-identical landing levels are listed
        /// once.
        /// </summary>
        sealed class ZEq : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 10 / 304.8; }
            public int GetHashCode(double v) { return Math.Round(v * Ft * 50).GetHashCode(); }
        }

        /// <summary>
        /// Total length of the union of [start, end] spans: [0,2], [1,3], [5,6] give 3 + 1 = 4.
        /// </summary>
        static double Union(List<double[]> spans)
        {
            double sum = 0, cs = double.NaN, ce = double.NaN;
            foreach (double[] s in spans.OrderBy(x => x[0]))
            {
                if (double.IsNaN(cs)) { cs = s[0]; ce = s[1]; continue; }
                if (s[0] <= ce) ce = Math.Max(ce, s[1]);
                else { sum += ce - cs; cs = s[0]; ce = s[1]; }
            }
            if (!double.IsNaN(cs)) sum += ce - cs;
            return sum;
        }

        // ---------------- Запись ----------------
        static void Write(Document doc, Item it, StairRow r, List<string> warn)
        {
            // Writes the row's text and the item's area and plinth in feet; SetD stores the value
            // through Parameter.Set, which takes internal units.
            if (it.El == null) return;
            SetS(it.El, Nomi, r.Name);
            SetS(it.El, Turi, r.Type);
            SetS(it.El, Tarkibi, r.Data);
            SetD(it.El, Plintus, it.PlinthFt);
            SetD(it.El, Maydon, it.AreaFt2);
            // После ручной правки схема строится по изменённому составу.
            List<PolLayer> glyphLayers = r.Edited ? LayersFromText(r.Data, r.Layers) : r.Layers;
            if (glyphLayers.Count > 0)
            {
                Parameter pi = it.El.get_Parameter(BuiltInParameter.ALL_MODEL_IMAGE);
                if (pi != null && !pi.IsReadOnly)
                { try { pi.Set(PolSchedule.ImageFor(doc, glyphLayers)); } catch (Exception e) { warn.Add("Схема расми: " + e.Message); } }
            }
        }

        static List<PolLayer> LayersFromText(string text, List<PolLayer> fallback)
        {
            var ls = new List<PolLayer>();
            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // The last "N мм" in a line is the thickness. The lookbehind ignores the second
                // figure of a size like "600х600 мм", so that line gets 0.
                MatchCollection mm = Regex.Matches(line, @"(?<![\dxх×])(\d+(?:[.,]\d+)?)\s*мм", RegexOptions.IgnoreCase);
                double d = 0;
                if (mm.Count > 0) double.TryParse(mm[mm.Count - 1].Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out d);
                // A leading "3. " item number is stripped from the layer name.
                ls.Add(new PolLayer { Name = Regex.Replace(line, @"^\d+\.\s*", string.Empty), Mm = d });
            }
            // Null is returned only when fallback is null and the text has no lines; Resolve
            // checks for this.
            return ls.Count > 0 ? ls : fallback;
        }

        /// <summary>
        /// Writes only to a writable string parameter with this name; otherwise, or if Set fails,
        /// nothing happens.
        /// </summary>
        static void SetS(Element e, string n, string v)
        {
            Parameter p = e.LookupParameter(n);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                try { p.Set(v ?? string.Empty); } catch { }
        }
        static void SetD(Element e, string n, double v)
        {
            Parameter p = e.LookupParameter(n);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                try { p.Set(v); } catch { }
        }

        // ---------------- Графики (отдельные по виду элемента) ----------------
        static ViewSchedule Ensure(Document doc, string name, BuiltInCategory bic, bool first, List<string> warn)
        {
            // An existing schedule with this name is returned as it is, without re-adding fields
            // or settings.
            ViewSchedule ex = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => v.Name == name);
            if (ex != null) return ex;
            ViewSchedule vs;
            try { vs = ViewSchedule.CreateSchedule(doc, new ElementId(bic)); }
            catch (Exception e) { warn.Add("«" + name + "» яратилмади: " + e.Message); return null; }
            try { vs.Name = name; } catch { }
            ScheduleDefinition sd = vs.Definition;
            // Without itemizing, elements with the same name are merged into one line, and area
            // and plinth are summed.
            sd.IsItemized = false;

            ScheduleField fNm = Shared(doc, sd, Nomi, "Наименование", 30, warn);
            Shared(doc, sd, Turi, "Тип пола", 15, warn);
            ElementId imgId = new ElementId(BuiltInParameter.ALL_MODEL_IMAGE);
            SchedulableField sf = sd.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == imgId);
            if (sf != null)
            {
                ScheduleField fp = sd.AddField(sf);
                fp.ColumnHeading = "Схема пола";
                W(fp, 40);
            }
            else warn.Add("«" + name + "»: схема расми устуни йўқ.");
            Shared(doc, sd, Tarkibi, "Данные элементов пола (наименование, толщина, основание и др.), мм", 60, warn);
            ScheduleField fPli = Shared(doc, sd, Plintus, "Плинтус, п.м.", 25, warn);
            ScheduleField fM = Shared(doc, sd, Maydon, "Площадь, м²", 20, warn);

            Total(fPli, UnitTypeId.Meters);
            Total(fM, UnitTypeId.SquareMeters);
            if (fNm != null)
            {
                // Elements without a name value are filtered out, so stairs that were not
                // processed stay out of the schedule.
                try { sd.AddFilter(new ScheduleFilter(fNm.FieldId, ScheduleFilterType.HasValue)); } catch { }
                sd.AddSortGroupField(new ScheduleSortGroupField(fNm.FieldId));
            }
            sd.ShowGrandTotal = false;
            // The run and riser schedules show neither title nor headers, so on the sheet they
            // read as further rows of the landings table.
            if (!first)
            {
                try { sd.ShowTitle = false; } catch { }
                try { sd.ShowHeaders = false; } catch { }
            }
            PolSchedule.Align(doc, vs);
            // Наименование и состав — по левому краю.
            for (int j = 0; j < sd.GetFieldCount(); j++)
            {
                ScheduleField f = sd.GetField(j);
                // Alignment is set after PolSchedule.Align so the name and composition columns end
                // up left-aligned.
                if (string.Equals(f.GetName(), Tarkibi, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.GetName(), Nomi, StringComparison.OrdinalIgnoreCase))
                    PolSchedule.CellAlign(f, ScheduleHorizontalAlignment.Left);
            }
            if (first) PolSchedule.Title(vs, "Экспликация полов лестничных клеток");
            return vs;
        }

        static void Total(ScheduleField f, ForgeTypeId unit)
        {
            if (f == null) return;
            try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            // Totals are shown in the given unit, rounded to 0.01.
            try { f.SetFormatOptions(new FormatOptions(unit) { UseDefault = false, Accuracy = 0.01 }); } catch { }
        }
        /// <summary>
        /// The column width is given in millimetres and converted to feet.
        /// </summary>
        static void W(ScheduleField f, double mm) { if (f != null) try { f.GridColumnWidth = mm / 304.8; } catch { } }
        static ScheduleField Shared(Document doc, ScheduleDefinition sd, string name, string heading, double mm, List<string> w)
        {
            // Fields are matched by name, ignoring case; when a field is missing a warning is
            // added and null is returned, which later steps accept.
            SchedulableField sf = sd.GetSchedulableFields().FirstOrDefault(f =>
                string.Equals(f.GetName(doc), name, StringComparison.OrdinalIgnoreCase));
            if (sf == null) { w.Add("«" + name + "» параметри жадвалга қўшилмади."); return null; }
            ScheduleField f = sd.AddField(sf);
            f.ColumnHeading = heading;
            W(f, mm);
            return f;
        }

        /// <summary>
        /// Stacks the schedules top to bottom on the sheet, starting from the landings schedule if
        /// it is already placed, or else below the lowest other schedule.
        /// </summary>
        static void Place(Document doc, ViewSheet sheet, List<ViewSchedule> list, List<string> warn)
        {
            const double mm = 1.0 / 304.8;
            var existing = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>().Where(i => !i.IsTitleblockRevisionSchedule).ToList();
            ScheduleSheetInstance anchor = existing.FirstOrDefault(i => i.ScheduleId == list[0].Id);
            XYZ at;
            if (anchor != null) at = anchor.Point;
            else
            {
                // Used when the sheet holds no other schedule: 25 mm from the left, 287 mm from
                // the bottom.
                at = new XYZ(25 * mm, 287 * mm, 0);
                // Sorting by bounding-box bottom puts the lowest schedule first; the new block
                // starts 8 mm below it.
                ScheduleSheetInstance last = existing
                    .Where(i => !list.Any(v => v.Id == i.ScheduleId))
                    .OrderBy(i => { BoundingBoxXYZ bb = i.get_BoundingBox(sheet); return bb == null ? 0 : bb.Min.Y; })
                    .FirstOrDefault();
                BoundingBoxXYZ lb = last?.get_BoundingBox(sheet);
                if (lb != null) at = new XYZ(last.Point.X, lb.Min.Y - 8 * mm, 0);
            }
            foreach (ViewSchedule vs in list)
            {
                ScheduleSheetInstance si = existing.FirstOrDefault(i => i.ScheduleId == vs.Id);
                if (si == null)
                { try { si = ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, at); } catch (Exception e) { warn.Add("«" + vs.Name + "» листга қўйилмади: " + e.Message); continue; } }
                else if (!si.Point.IsAlmostEqualTo(at))
                { try { si.Point = at; } catch { ElementTransformUtils.MoveElement(doc, si.Id, at - si.Point); } }
                // Regeneration is needed so the bounding box of a new or moved instance is up to
                // date.
                doc.Regenerate();
                BoundingBoxXYZ bb = si.get_BoundingBox(sheet);
                // The next schedule starts at this one's bottom edge, adjusted by how far the box
                // rises above the insertion point.
                if (bb != null) at = new XYZ(at.X, bb.Min.Y + Math.Max(0, bb.Max.Y - si.Point.Y), 0);
            }
        }

        // ---------------- Общее ----------------
        static ElementId BaseLevelId(Stairs s)
        {
            Parameter p = s.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM);
            return p == null ? ElementId.InvalidElementId : p.AsElementId();
        }
        /// <summary>
        /// Absolute base height: the project elevation of the base level plus the base offset;
        /// either one is taken as 0 when missing.
        /// </summary>
        static double BaseZ(Stairs s)
        {
            var lvl = s.Document.GetElement(BaseLevelId(s)) as Level;
            Parameter p = s.get_Parameter(BuiltInParameter.STAIRS_BASE_OFFSET);
            return (lvl != null ? lvl.ProjectElevation : 0) + (p != null ? p.AsDouble() : 0);
        }

        /// <summary>
        /// Level text in metres to three decimals: 10 ft gives "+3,048". Values that round to zero
        /// give "±0,000"; negative values use the minus sign.
        /// </summary>
        static string Otm(Document doc, double zFt)
        {
            double m = Math.Round(zFt * Ft, 3);
            if (Math.Abs(m) < 0.0005) return "±0,000";
            return (m > 0 ? "+" : "−") + Math.Abs(m).ToString("0.000", Ru);
        }

        /// <summary>
        /// Returns the material of the first ElementId parameter whose lowercase name contains any
        /// key, so parameter order decides when several match.
        /// </summary>
        static Material MatOf(Document doc, Element type, params string[] keys)
        {
            if (type == null) return null;
            foreach (Parameter p in type.Parameters)
            {
                if (p.StorageType != StorageType.ElementId || p.Definition == null) continue;
                string n = (p.Definition.Name ?? string.Empty).ToLowerInvariant();
                if (!keys.Any(k => n.Contains(k))) continue;
                if (doc.GetElement(p.AsElementId()) is Material m) return m;
            }
            return null;
        }

        // Числовой параметр типа — по части имени параметра.
        static double DParam(Element type, params string[] keys)
        {
            if (type == null) return 0;
            foreach (Parameter p in type.Parameters)
            {
                if (p.StorageType != StorageType.Double || p.Definition == null) continue;
                string n = (p.Definition.Name ?? string.Empty).ToLowerInvariant();
                if (keys.Any(k => n.Contains(k))) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>
        /// Trimmed type mark, or empty when the element or parameter is missing.
        /// </summary>
        static string TypeMark(Element t)
        {
            Parameter p = t == null ? null : t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            return p == null ? string.Empty : (p.AsString() ?? string.Empty).Trim();
        }
        // «Описание» типа лестницы: «1. Котлован; 2. Бетонная лестница; 3. Кафель керамич. 10мм;
        // 4. Клей 5мм; 5. Затирка 2мм» — каждый пункт с новой строки.
        static string Desc(Element t)
        {
            Parameter p = t == null ? null : t.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
            string s = p == null ? string.Empty : (p.AsString() ?? string.Empty).Trim();
            if (s.Length == 0) return s;
            // Пункты «2.»…«9.» переносятся на новую строку; числа с точкой (10.09) не трогаются
            s = Regex.Replace(s, @"\s*(?<![\d.,])([2-9])\.\s+(?=\p{L})", "\n$1. ");
            return s.Trim();
        }

        /// <summary>
        /// The first two letters of the material name, first capitalised: "гранит" gives "Гр"; with
        /// no letters, "Л".
        /// </summary>
        static string Abbr(Material m)
        {
            string nm = string.Concat((m != null ? PolService.MaterialName(m) : string.Empty)
                .Where(char.IsLetter).Take(2));
            if (nm.Length == 0) return "Л";
            char c0 = char.ToUpper(nm[0]);
            return c0 + nm.Substring(1).ToLower();
        }

        /// <summary>
        /// Removes every warning-severity message from a transaction so it commits without dialogs;
        /// errors are left for normal handling.
        /// </summary>
        public sealed class QuietWarnings : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor m in a.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(m);
                return FailureProcessingResult.Continue;
            }
            public static void Attach(Transaction t)
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                o.SetFailuresPreprocessor(new QuietWarnings());
                t.SetFailureHandlingOptions(o);
            }
        }

        /// <summary>
        /// Wrappers turn Revit exceptions into 0 or null, so one bad run or landing skips only its
        /// own measurement.
        /// </summary>
        static double SafeD(Func<double> f) { try { return f(); } catch { return 0; } }
        static CurveLoop SafeLoop(Func<CurveLoop> f) { try { return f(); } catch { return null; } }
        /// <summary>
        /// Tessellates each curve in turn and drops a point that repeats the previous one, so
        /// shared curve ends appear once.
        /// </summary>
        static List<XYZ> Tess(CurveLoop loop)
        {
            var outp = new List<XYZ>();
            foreach (Curve c in loop)
            {
                IList<XYZ> t = c.Tessellate();
                for (int i = 0; i < t.Count; i++)
                    if (outp.Count == 0 || !outp[outp.Count - 1].IsAlmostEqualTo(t[i])) outp.Add(t[i]);
            }
            return outp;
        }
        /// <summary>
        /// Shoelace formula over the tessellated points; when the last point repeats the first, the
        /// wrap-around term adds zero.
        /// </summary>
        static double SignedArea(CurveLoop loop)
        {
            List<XYZ> p = Tess(loop);
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ u = p[i], v = p[(i + 1) % p.Count];
                a += u.X * v.Y - v.X * u.Y;
            }
            return a / 2;
        }
        /// <summary>
        /// Point at fraction t of the polyline's length with that segment's flat direction. For
        /// (0,0), (4,0), (4,3) and t = 0.5, the target is 3.5, which gives (3.5,0); past the end it
        /// returns the last point.
        /// </summary>
        static void At(List<XYZ> pts, double t, out XYZ p, out XYZ d)
        {
            double total = 0;
            for (int i = 0; i + 1 < pts.Count; i++) total += pts[i].DistanceTo(pts[i + 1]);
            double target = total * t, run = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double seg = pts[i].DistanceTo(pts[i + 1]);
                if (run + seg >= target && seg > 1e-9)
                {
                    double k = (target - run) / seg;
                    p = pts[i] + (pts[i + 1] - pts[i]) * k;
                    d = new XYZ(pts[i + 1].X - pts[i].X, pts[i + 1].Y - pts[i].Y, 0);
                    return;
                }
                run += seg;
            }
            p = pts[pts.Count - 1];
            d = new XYZ(pts[pts.Count - 1].X - pts[0].X, pts[pts.Count - 1].Y - pts[0].Y, 0);
        }
    }
}
