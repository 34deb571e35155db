/*
 * Colors the reinforcement visible in the active Revit view by bar diameter or by structural role,
 * or removes that coloring again. Run is the single entry point: it checks the view, decides
 * whether filters, category overrides and detail level are written to the view or to its
 * controlling template, collects the bars, and makes every change inside one transaction that
 * discards warnings. Diameter mode groups bars by rounded millimetres and applies one view filter
 * per group, falling back to per-element overrides when no filter can be made. Role mode
 * classifies each bar by shape and host and overrides it directly. Both modes then raise the
 * detail level, make concrete see-through in 3D and make rebar materials opaque.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar
{
    /// <summary>
    /// Арматурани ранглаб қўйиш:
    ///  • диаметр бўйича — ҳар бир Ø учун View Filter (ParameterFilterElement) яратилади;
    ///  • вазифа бўйича — вертикал, кўндаланг, плита, фундамент, девор, хомутлар алоҳида рангга.
    /// 3D кўринишда бетон ҳам шаффоф қилинади, шунда ички стержнлар ҳам ҳар томондан кўринади.
    /// </summary>
    internal static class RebarColorService
    {
        /// <summary>
        /// Every filter this class manages is named this prefix plus an integer millimetre value. A
        /// name that starts with the prefix is how RemoveOurFilters and the stale-filter sweep in
        /// ColorByDiameter recognise those filters, so changing the prefix leaves existing filters
        /// orphaned.
        /// </summary>
        public const string FilterPrefix = "PelraRel_Арм_Ø";

        /// <summary>
        /// Used both as the transaction name and as the title of every dialog shown by Run.
        /// </summary>
        static string Title => Lang.Pick("PelraRel — Арматурани ранглаш", "PelraRel — Раскраска арматуры");
        /// <summary>
        /// Surface transparency percentage applied to the concrete categories when the active view
        /// is 3D. Clear mode sets it back to 0.
        /// </summary>
        const int ConcreteTransparency = 60;
        // Фильтрдаги диаметр тенглиги учун ±0.25 мм рухсат.
        const double DiameterEpsilonFt = 0.25 / 304.8;

        /// <summary>
        /// The categories CollectBars scans. Elements are also type-checked, so only Rebar,
        /// RebarInSystem and FabricSheet instances from these categories are kept.
        /// </summary>
        static readonly BuiltInCategory[] RebarCats =
        {
            BuiltInCategory.OST_Rebar,
            BuiltInCategory.OST_FabricReinforcement,
        };

        /// <summary>
        /// Host categories whose surface transparency is changed. The overrides go on the category
        /// in the chosen view, not on individual elements.
        /// </summary>
        static readonly BuiltInCategory[] ConcreteCats =
        {
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
        };

        /// <summary>Диаметр (мм) → қоидавий ранг.</summary>
        static readonly Dictionary<int, Color> DiameterColors = new()
        {
            [6] = new Color(0xFF, 0xC0, 0xCB),
            [8] = new Color(0xC2, 0x18, 0x5B),
            [10] = new Color(0xE5, 0x39, 0x35),
            [12] = new Color(0xFB, 0x8C, 0x00),
            [14] = new Color(0xFD, 0xD8, 0x35),
            [16] = new Color(0x7C, 0xB3, 0x42),
            [18] = new Color(0x00, 0x89, 0x7B),
            [20] = new Color(0x2E, 0x7D, 0x32),
            [22] = new Color(0x26, 0xC6, 0xDA),
            [25] = new Color(0x1E, 0x88, 0xE5),
            [28] = new Color(0x8D, 0x6E, 0x63),
            [32] = new Color(0x8E, 0x24, 0xAA),
            [36] = new Color(0x3F, 0x51, 0xB5),
        };

        /// <summary>
        /// Colors for diameters missing from DiameterColors, handed out in turn. A fifth unlisted
        /// diameter in one run reuses the first entry.
        /// </summary>
        static readonly Color[] Spare =
        {
            new Color(0x6D, 0x4C, 0x41), new Color(0x00, 0xAC, 0xC1),
            new Color(0xD8, 0x1B, 0x60), new Color(0xFF, 0xB3, 0x00),
        };

        /// <summary>
        /// Has an entry for every role Classify can return, so the direct indexer lookups in
        /// ColorByRole cannot miss.
        /// </summary>
        static readonly Dictionary<RebarRole, Color> RoleColors = new()
        {
            [RebarRole.ColumnBar] = new Color(0xE5, 0x39, 0x35),   // қизил
            [RebarRole.BeamBar] = new Color(0x1E, 0x88, 0xE5),     // кўк
            [RebarRole.SlabMesh] = new Color(0x7C, 0xB3, 0x42),    // яшил
            [RebarRole.Foundation] = new Color(0x8E, 0x24, 0xAA),  // бинафша
            [RebarRole.Wall] = new Color(0x00, 0x89, 0x7B),        // зангори
            [RebarRole.Stirrup] = new Color(0xFB, 0x8C, 0x00),     // олтин-тўқ сариқ
            [RebarRole.Other] = new Color(0x6D, 0x4C, 0x41),       // жигар
        };

        /// <summary>
        /// Label for each role in the summary report. Unlisted values fall to the last arm.
        /// </summary>
        static string RoleName(RebarRole r) => r switch
        {
            RebarRole.Stirrup => Lang.Pick("Хомут / шпилька", "Хомут / шпилька"),
            RebarRole.ColumnBar => Lang.Pick("Колонна бўйламаси", "Продольная колонны"),
            RebarRole.BeamBar => Lang.Pick("Балка бўйламаси", "Продольная балки"),
            RebarRole.SlabMesh => Lang.Pick("Плита тўри", "Сетка плиты"),
            RebarRole.Foundation => Lang.Pick("Фундамент", "Фундамент"),
            RebarRole.Wall => Lang.Pick("Девор", "Стена"),
            _ => Lang.Pick("Бошқа", "Прочее"),
        };

        /// <summary>
        /// Returns Cancelled when the view is unusable or, outside Clear mode, when no bars are
        /// found. Returns Failed, and sets message, only when the transaction throws. Otherwise it
        /// shows a summary dialog and returns Succeeded.
        /// </summary>
        public static Result Run(UIDocument uidoc, RebarColorMode mode, ref string message)
        {
            if (uidoc == null) return Result.Cancelled;
            var doc = uidoc.Document;
            var uiview = doc.ActiveView;
            // Templates, sheets, schedules and views that refuse graphics overrides are rejected
            // before any transaction is opened.
            if (uiview == null || uiview.IsTemplate || uiview is ViewSheet || uiview is ViewSchedule || !GraphicsAllowed(uiview))
            {
                LTaskDialog.Show(Title, Lang.Pick("Фаол кўринишда графикани ўзгартириб бўлмайди. 3D, план ёки кесимни очиб қайта босинг.",
                                                    "В активном виде нельзя менять графику. Откройте 3D, план или разрез и повторите."));
                return Result.Cancelled;
            }

            // Кўриниш шаблони бошқарадиган параметрлар шаблонга, акс ҳолда кўринишнинг ўзига ёзилади.
            var filterView = TemplateControls(doc, uiview, BuiltInParameter.VIS_GRAPHICS_FILTERS) ?? uiview;
            // Each setting is resolved on its own, because a template may control filters but not
            // category visibility, or the reverse. Element overrides always go on the active view
            // itself.
            var catView = TemplateControls(doc, uiview, BuiltInParameter.VIS_GRAPHICS_MODEL) ?? uiview;
            var detailView = TemplateControls(doc, uiview, BuiltInParameter.VIEW_DETAIL_LEVEL) ?? uiview;

            // Collected before the transaction, so all modes work on the same set of elements
            // visible in the active view.
            var bars = CollectBars(doc, uiview);
            var sb = new StringBuilder();
            var warnings = new List<string>();
            try
            {
                using (var tr = new Transaction(doc, Title))
                {
                    tr.Start();
                    var fho = tr.GetFailureHandlingOptions();
                    // Warnings raised by the override and material edits are deleted before
                    // commit. Errors are not touched by the preprocessor.
                    fho.SetFailuresPreprocessor(new WarningSwallower());
                    tr.SetFailureHandlingOptions(fho);

                    // Clear mode runs even when no bars are found, so filters and concrete
                    // transparency can still be reset in an empty view.
                    if (mode == RebarColorMode.Clear)
                    {
                        // Фильтрлар, элемент ранглари ва бетон шаффофлиги тикланади.
                        var removed = RemoveOurFilters(doc, filterView);
                        // Only bars still visible in the active view are reset. Overrides on bars
                        // outside the view stay as they are.
                        var plain = ClearElementOverrides(uiview, bars);
                        SetConcreteTransparency(doc, catView, 0, warnings);
                        sb.AppendLine(Lang.Pick($"Олиб ташланди: {removed} та PelraRel фильтри, {plain} та элемент ранги, бетон шаффофлиги.",
                            $"Удалено: {removed} фильтров PelraRel, {plain} переопределений элементов, прозрачность бетона."));
                    }
                    else
                    {
                        // Rolling back ends the transaction before the early return, so nothing is
                        // committed for an empty view.
                        if (bars.Count == 0)
                        {
                            tr.RollBack();
                            LTaskDialog.Show(Title, Lang.Pick("Фаол кўринишда арматура топилмади.", "В активном виде арматура не найдена."));
                            return Result.Cancelled;
                        }
                        if (mode == RebarColorMode.Diameter)
                        {
                            // Акс ҳолда эски вазифа ранги элемент бўйича қолиб, диаметр ранги ҳеч қачон кўринмайди.
                            ClearElementOverrides(uiview, bars);
                            // Filters go to filterView (possibly the template), while the
                            // element-override fallback uses the active view.
                            ColorByDiameter(doc, uiview, filterView, bars, sb, warnings);
                        }
                        else
                        {
                            // Эски Ø-фильтрлар олиб ташланади — вазифа ранги элементларга берилади.
                            RemoveOurFilters(doc, filterView);
                            // Role colors are always per element on the active view, so the
                            // template note after the transaction is skipped in this mode.
                            ColorByRole(doc, uiview, bars, sb);
                        }
                        // Runs after coloring in both coloring modes. Detail and category changes
                        // may land on the template while unobscured flags are set on the active
                        // view.
                        PrepareView(doc, uiview, detailView, catView, bars, warnings);
                        // Шаффоф материалда арматура қора кўринмаслиги учун.
                        var opaque = MakeRebarMaterialsOpaque(doc, bars, warnings);
                        // Only reported when at least one material actually changed.
                        if (opaque > 0)
                            sb.AppendLine().AppendLine(Lang.Pick($"Арматура материалларининг шаффофлиги 0 га туширилди: {opaque} та материал.",
                                                                 $"Прозрачность материалов арматуры установлена в 0: {opaque} материал(ов)."));
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LTaskDialog.Show(Title, Lang.Pick("Хато: ", "Ошибка: ") + ex.Message);
                return Result.Failed;
            }

            // ReferenceEquals is true when no template controls filters. Otherwise the user is
            // told that the colors now affect every view that uses the template.
            if (!ReferenceEquals(filterView, uiview) && mode != RebarColorMode.Role)
                sb.AppendLine().AppendLine(Lang.Pick($"Кўриниш шаблони «{filterView.Name}» фильтрларни бошқаргани учун ранглар шаблонга ёзилди — шу шаблондаги барча кўринишларга таъсир қилади.",
                                                     $"Фильтры управляются шаблоном «{filterView.Name}», поэтому цвета записаны в шаблон — действуют на все его виды."));
            if (mode == RebarColorMode.Role)
                sb.AppendLine().AppendLine(Lang.Pick("Вазифа бўйича ранг элементларга ёзилади: янги арматура қўшилса, тугмани қайта босинг.",
                                                     "Цвет по назначению задаётся элементам: после добавления арматуры нажмите кнопку ещё раз."));
            // Duplicate warnings are collapsed, and at most eight are listed so the dialog stays
            // short.
            foreach (var w in warnings.Distinct().Take(8)) sb.AppendLine("• " + w);
            LTaskDialog.Show(Title, sb.ToString().TrimEnd());
            return Result.Succeeded;
        }

        // ─────────────────────────── ДИАМЕТР БЎЙИЧА ─────────────────────────────
        private static void ColorByDiameter(Document doc, View active, View target,
                                            List<Element> bars, StringBuilder report, List<string> warnings)
        {
            // Bars with no readable diameter (DiameterFt returned 0) are dropped here. Example:
            // 0.03937 ft × 304.8 = 12.0 mm gives key 12, and 0.0377 ft gives 11.49, which rounds
            // to 11, an unlisted key that takes a spare color.
            var groups = bars
                .Select(b => new { El = b, D = DiameterFt(doc, b) })
                .Where(x => x.D > 0)
                .GroupBy(x => (int)Math.Round(x.D * 304.8))   // ft → mm
                .OrderBy(g => g.Key)
                .ToList();

            var paramId = new ElementId(BuiltInParameter.REBAR_BAR_DIAMETER);
            // Checked once per run. If false, every group uses element overrides and a single
            // warning is added at the end.
            bool filterable = IsFilterable(doc, paramId);
            var solid = SolidFill(doc);
            // Index into Spare, advanced only when a diameter has no entry in DiameterColors.
            int spare = 0;

            // Эски тўпламдаги ортиқча Ø-фильтрлар кўринишдан олиб ташланади.
            var current = new HashSet<string>(groups.Select(g => FilterPrefix + g.Key));
            foreach (var fid in SafeFilters(target))
            {
                var pf = doc.GetElement(fid) as ParameterFilterElement;
                // Removes prefixed filters whose diameter no longer appears in the view, such as
                // one left from bars since deleted. Filters without the prefix are left alone.
                if (pf != null && pf.Name.StartsWith(FilterPrefix, StringComparison.Ordinal) && !current.Contains(pf.Name))
                {
                    // RemoveFilter detaches the filter from the view only. The filter element
                    // stays in the document and can be reused.
                    try { target.RemoveFilter(fid); } catch { /* ignore */ }
                }
            }

            report.AppendLine(Lang.Pick("Диаметр бўйича:", "По диаметру:"));
            foreach (var g in groups)
            {
                if (!DiameterColors.TryGetValue(g.Key, out var col))
                    col = Spare[spare++ % Spare.Length];
                var ogs = Overrides(col, solid);

                // The filter rule is centred on the first bar's exact diameter and matches within
                // DiameterEpsilonFt of it.
                var ft = g.First().D;
                // A null id, whether from an unfilterable parameter or a failed create, sends this
                // group down the element-override branch.
                ElementId filterId = filterable ? EnsureDiameterFilter(doc, paramId, g.Key, ft, warnings) : null;
                if (filterId != null)
                {
                    // Фильтр параметр ҳисобига ишлайди — янги арматура ҳам ушлаб олинади.
                    if (!SafeFilters(target).Contains(filterId)) target.AddFilter(filterId);
                    target.SetFilterOverrides(filterId, ogs);
                    target.SetFilterVisibility(filterId, true);
                }
                else
                {
                    // Фильтр бўлмаса — ранг элементларга ёзилади.
                    foreach (var x in g)
                    {
                        try
                        {
                            // Unlike a filter, these overrides cover only the bars colored now.
                            // Bars placed later stay uncolored until the command is run again.
                            active.SetElementOverrides(x.El.Id, ogs);
                        }
                        catch { /* ignore */ }
                    }
                }
                // The report lists the count and the RGB triple for each diameter, in ascending
                // millimetre order.
                report.AppendLine($"  Ø{g.Key} — {g.Count()} {Lang.Pick("та", "шт.")}  ({col.Red},{col.Green},{col.Blue})");
            }

            // Because groups hold only bars with a positive diameter, the difference counts
            // exactly the bars that were skipped.
            int none = bars.Count - groups.Sum(g => g.Count());
            if (none > 0) warnings.Add(Lang.Pick($"{none} та элементда диаметр ўқилмади (сетка бўлиши мумкин) — рангланмади.",
                                                 $"У {none} элементов не прочитан диаметр (возможно сетки) — не окрашены."));
            if (!filterable) warnings.Add(Lang.Pick("«Диаметр» параметри фильтрга ярамади — ранг элементларга ёзилди.",
                                                    "Параметр «Диаметр» недоступен для фильтров — цвет задан элементам."));
        }

        /// <summary>Ø{мм} номли фильтрни яратади ёки мавжудини янгилайди.</summary>
        /// <param name="doc">Ҳужжат.</param>
        /// <param name="paramId">Диаметр параметри.</param>
        /// <param name="mm">Диаметр, мм.</param>
        /// <param name="exactFt">Аниқ диаметр, фут.</param>
        /// <param name="warnings">Огоҳлантиришлар.</param>
        /// <returns>Фильтр идентификатори ёки хатода null.</returns>
        private static ElementId EnsureDiameterFilter(Document doc, ElementId paramId, int mm, double exactFt, List<string> warnings)
        {
            // The same millimetre value always produces the same name, which is how an existing
            // filter is found and reused across runs.
            var name = FilterPrefix + mm.ToString();
            try
            {
                // Equality with a tolerance, because the stored diameter is a floating-point foot
                // value that rarely equals the rounded millimetre exactly.
                var rule = ParameterFilterRuleFactory.CreateEqualsRule(paramId, exactFt, DiameterEpsilonFt);
                ElementFilter er = new ElementParameterFilter(rule);
                // The filter applies to the OST_Rebar category only, the same category
                // IsFilterable checks against.
                var cats = new List<ElementId> { new ElementId(BuiltInCategory.OST_Rebar) };

                // Searched by exact name across the whole document, not only among the filters on
                // this view.
                var existing = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>().FirstOrDefault(p => p.Name == name);
                if (existing == null)
                {
                    existing = ParameterFilterElement.Create(doc, name, cats, er);
                }
                else
                {
                    // Мавжуд фильтрнинг тоифалари ва қоидаси янгиланади.
                    existing.SetCategories(cats);
                    existing.SetElementFilter(er);
                }
                // Either branch returns an id the caller can attach to the view.
                return existing.Id;
            }
            catch (Exception ex)
            {
                // Фильтр яратилмай қолганда элементлар оддий ранг билан бўялади — ҳисобот шуни кўрсатиши керак.
                warnings.Add(name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Арматура диаметри: аввал экземпляр параметри, бўлмаса тур параметри.</summary>
        /// <param name="doc">Ҳужжат.</param>
        /// <param name="e">Элемент.</param>
        /// <returns>Диаметр (фут) ёки 0.</returns>
        private static double DiameterFt(Document doc, Element e)
        {
            // The instance parameter is tried first, then the same parameter on the element's
            // type. A missing, empty or non-positive value moves on to the next source.
            try
            {
                var p = e.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
                if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
                var type = doc.GetElement(e.GetTypeId());
                p = type?.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
                if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
            }
            catch { /* ignore */ }
            // Zero doubles as the "unreadable" marker, including when a lookup throws.
            // ColorByDiameter filters these out and counts them.
            return 0;
        }

        // ─────────────────────────── ВАЗИФА БЎЙИЧА ─────────────────────────────
        private static void ColorByRole(Document doc, View active, List<Element> bars, StringBuilder report)
        {
            var solid = SolidFill(doc);
            // Counts exist only for roles that actually occur, so the report omits empty roles.
            var counts = new Dictionary<RebarRole, int>();
            foreach (var b in bars)
            {
                var role = Classify(doc, b);
                counts[role] = counts.TryGetValue(role, out var c) ? c + 1 : 1;
                // A bar whose override throws is still counted in the report even though it was
                // not colored.
                try { active.SetElementOverrides(b.Id, Overrides(RoleColors[role], solid)); }
                catch { /* ignore */ }
            }

            report.AppendLine(Lang.Pick("Вазифа бўйича:", "По назначению:"));
            // Ordered by the enum's numeric value, so the report order follows the RebarRole
            // declaration rather than the order in which bars were found.
            foreach (var kv in counts.OrderBy(k => (int)k.Key))
            {
                var c = RoleColors[kv.Key];
                report.AppendLine($"  {RoleName(kv.Key)} — {kv.Value} {Lang.Pick("та", "шт.")}  ({c.Red},{c.Green},{c.Blue})");
            }
        }

        /// <summary>
        /// The order matters: fabric sheets and area/path bars are decided by host alone, and the
        /// stirrup test comes before the host test, so a column tie is reported as Stirrup and not
        /// ColumnBar.
        /// </summary>
        internal static RebarRole Classify(Document doc, Element e)
        {
            // Тўр — хост бўйича, аниқланмаса плита тўри.
            if (e is FabricSheet) return HostRole(doc, HostOf(doc, e), RebarRole.SlabMesh);
            // Майдон/йўл арматураси стержнлари — хост бўйича, аниқланмаса плита тўри.
            if (e is RebarInSystem) return HostRole(doc, HostOf(doc, e), RebarRole.SlabMesh);
            // Only Rebar elements reach this point with a possible shape check. Other element
            // types fall through IsStirrup as false.
            if (IsStirrup(doc, e)) return RebarRole.Stirrup;
            return HostRole(doc, HostOf(doc, e), RebarRole.Other);
        }

        private static RebarRole HostRole(Document doc, Element host, RebarRole fallback)
        {
            // A bar with no host, or a host with no category, takes the caller's fallback, e.g.
            // SlabMesh for a fabric sheet or Other for a plain bar.
            if (host?.Category == null) return fallback;
            // The category id value is cast back to the enum. Categories not listed, including
            // user-defined ones, take the fallback.
            return (BuiltInCategory)CatId(host.Category) switch
            {
                BuiltInCategory.OST_StructuralColumns => RebarRole.ColumnBar,
                BuiltInCategory.OST_Columns => RebarRole.ColumnBar,
                BuiltInCategory.OST_StructuralFraming => RebarRole.BeamBar,
                BuiltInCategory.OST_Floors => RebarRole.SlabMesh,
                BuiltInCategory.OST_Roofs => RebarRole.SlabMesh,
                BuiltInCategory.OST_Stairs => RebarRole.SlabMesh,
                BuiltInCategory.OST_StructuralFoundation => RebarRole.Foundation,
                BuiltInCategory.OST_Walls => RebarRole.Wall,
                _ => fallback,
            };
        }

        private static bool IsStirrup(Document doc, Element e)
        {
            try
            {
                // Арматура услуби параметри: 1 — хомут/боғлама.
                var bip = e.get_Parameter(BuiltInParameter.REBAR_ELEM_HOOK_STYLE);
                // When this parameter exists as an integer, its value alone decides the answer and
                // the shape is never consulted.
                if (bip != null && bip.HasValue && bip.StorageType == StorageType.Integer) return bip.AsInteger() == 1;
            }
            catch { /* ignore */ }
            try
            {
                if (e is Rebar r)
                {
                    // Fallback path: the bar's shape style is compared with StirrupTie. A bar
                    // without a readable shape is not a stirrup.
                    var shape = doc.GetElement(r.GetShapeId()) as RebarShape;
                    if (shape != null) return shape.RebarStyle == RebarStyle.StirrupTie;
                }
            }
            catch { /* ignore */ }
            return false;
        }

        /// <summary>Арматуранинг хост элементи: <see cref="Rebar"/>, <see cref="FabricSheet"/>
        /// ёки <see cref="RebarInSystem"/> учун майдон/йўл арматурасининг хости.</summary>
        /// <param name="doc">Ҳужжат.</param>
        /// <param name="e">Элемент.</param>
        /// <returns>Хост ёки null.</returns>
        private static Element HostOf(Document doc, Element e)
        {
            try
            {
                // Each kind of element exposes its host differently, and a lookup that throws
                // gives null.
                if (e is Rebar r) return doc.GetElement(r.GetHostId());
                if (e is FabricSheet sheet) return doc.GetElement(sheet.HostId);
                // Bars inside area or path reinforcement have no host of their own. The host is
                // read from the owning system element, and any other system type gives null.
                if (e is RebarInSystem rs && doc.GetElement(rs.SystemId) is Element sys)
                {
                    if (sys is AreaReinforcement ar) return doc.GetElement(ar.GetHostId());
                    if (sys is PathReinforcement pr) return doc.GetElement(pr.GetHostId());
                }
            }
            catch { /* ignore */ }
            return null;
        }

        // ─────────────────────────── ТАЙЁРЛАШ ─────────────────────────────

        /// <summary>Детал даражасини юқори қилади; 3D да арматурани олдинга чиқаради ва бетонни шаффоф қилади.</summary>
        private static void PrepareView(Document doc, View active, View detailTarget, View categoryTarget,
                                        List<Element> bars, List<string> warnings)
        {
            // Written to detailTarget, which is the template when it controls detail level, so
            // every view using that template changes too.
            try
            {
                // Детал даражаси — юқори.
                if (detailTarget.DetailLevel != ViewDetailLevel.Fine) detailTarget.DetailLevel = ViewDetailLevel.Fine;
            }
            catch { /* ignore */ }

            // Unobscured flags and concrete transparency are applied only in 3D views. Plans and
            // sections keep their concrete opacity.
            if (active is View3D)
            {
                foreach (var b in bars)
                {
                    try
                    {
                        // Fabric sheets are skipped here because only Rebar and RebarInSystem are
                        // given the flag.
                        if (b is Rebar r) r.SetUnobscuredInView(active, true);
                        else if (b is RebarInSystem rs) rs.SetUnobscuredInView(active, true);
                    }
                    catch { /* attribute unsupported on this element */ }
                }
                // Writes to categoryTarget, which may be the template, so all its views become
                // see-through as well.
                SetConcreteTransparency(doc, categoryTarget, ConcreteTransparency, warnings);
            }
        }

        /// <summary>Арматура турлари материалларининг шаффофлигини 0 га туширади.
        /// <see cref="Material.Transparency"/> ҳужжат бўйича сақланади.</summary>
        private static int MakeRebarMaterialsOpaque(Document doc, List<Element> bars, List<string> warnings)
        {
            // A set, so a material shared by several bar types is changed and counted once.
            var ids = new HashSet<ElementId>();
            // Each bar type is visited once, however many bars share it.
            foreach (var tid in bars.Select(b => b.GetTypeId()).Where(i => i != null && i != ElementId.InvalidElementId).Distinct())
            {
                if (doc.GetElement(tid) is not Element t) continue;
                // Both the general material parameter and the structural material parameter are
                // read, since a type may store its material in either one.
                foreach (var bip in new[] { BuiltInParameter.MATERIAL_ID_PARAM, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM })
                {
                    try
                    {
                        var p = t.get_Parameter(bip);
                        if (p != null && p.StorageType == StorageType.ElementId)
                        {
                            var m = p.AsElementId();
                            if (m != null && m != ElementId.InvalidElementId) ids.Add(m);
                        }
                    }
                    catch { /* ignore */ }
                }
            }
            // Fallback used only when the type parameters gave no material. It asks one bar per
            // type for its materials, capped at 50 types.
            if (ids.Count == 0)
                foreach (var b in bars.GroupBy(x => x.GetTypeId()).Select(g => g.First()).Take(50))
                    try
                    {
                        foreach (var mid in b.GetMaterialIds(false)) ids.Add(mid);
                    }
                    catch { /* ignore */ }

            int changed = 0;
            foreach (var mid in ids)
                if (doc.GetElement(mid) is Material mat)
                    try
                    {
                        if (mat.Transparency != 0)
                        {
                            // Transparency belongs to the Material element itself, so this affects
                            // every element in the document that uses it, not only this view.
                            mat.Transparency = 0;
                            changed++;
                        }
                    }
                    catch (Exception ex) { warnings.Add(mat.Name + ": " + ex.Message); }

            return changed;
        }

        private static void SetConcreteTransparency(Document doc, View target, int percent, List<string> warnings)
        {
            // Each category is handled on its own, so one failure does not stop the others.
            foreach (var cat in ConcreteCats)
            {
                try
                {
                    var cid = new ElementId(cat);
                    // Starting from the existing overrides keeps any other category settings while
                    // only the surface transparency changes.
                    var ogs = target.GetCategoryOverrides(cid);
                    // Skips categories already at the target value, so a repeated run writes
                    // nothing.
                    if (ogs.Transparency == percent) continue;
                    ogs.SetSurfaceTransparency(percent);
                    target.SetCategoryOverrides(cid, ogs);
                }
                catch { /* category hidden from this view — ignore */ }
            }
        }

        // ─────────────────────────── ТАЗАЛАШ ─────────────────────────────

        private static int RemoveOurFilters(Document doc, View target)
        {
            int removed = 0;
            // Only filters applied to this view are examined. Prefixed filters that exist in the
            // document but are not on the view are not counted.
            foreach (var fid in SafeFilters(target))
            {
                var pf = doc.GetElement(fid) as ParameterFilterElement;
                if (pf != null && pf.Name.StartsWith(FilterPrefix, StringComparison.Ordinal))
                {
                    try { target.RemoveFilter(fid); removed++; }
                    catch { /* ignore */ }
                }
            }
            return removed;
        }

        /// <summary>
        /// Returns how many bars were reset. The count is shown in Clear mode and ignored in
        /// Diameter mode.
        /// </summary>
        private static int ClearElementOverrides(View view, List<Element> bars)
        {
            int removed = 0;
            // An empty settings object. Applying it removes every override on the element, not
            // just the color.
            var ogs = new OverrideGraphicSettings();
            foreach (var b in bars)
            {
                try
                {
                    var current = view.GetElementOverrides(b.Id);
                    // Only bars that carry a projection-line or surface-pattern color are reset,
                    // and those are the two properties Overrides always or usually sets.
                    if (current.ProjectionLineColor.IsValid || current.SurfaceForegroundPatternColor.IsValid)
                    {
                        view.SetElementOverrides(b.Id, ogs);
                        removed++;
                    }
                }
                catch { /* ignore */ }
            }
            return removed;
        }

        // ─────────────────────────── ЙИҒИШ ─────────────────────────────

        private static List<Element> CollectBars(Document doc, View view)
        {
            var list = new List<Element>();
            foreach (var cat in RebarCats)
            {
                try
                {
                    // The view-scoped collector returns only elements visible in that view, so
                    // bars hidden or outside the crop are never colored or cleared.
                    list.AddRange(new FilteredElementCollector(doc, view.Id)
                        .OfCategory(cat).WhereElementIsNotElementType()
                        .Where(e => e is Rebar || e is RebarInSystem || e is FabricSheet));
                }
                catch { /* ignore */ }
            }
            return list;
        }

        /// <summary>
        /// Line colors are always set for both projection and cut. Solid fills are added only when
        /// the document has a solid pattern, otherwise bars get colored outlines only.
        /// </summary>
        private static OverrideGraphicSettings Overrides(Color c, FillPatternElement solid)
        {
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(c);
            ogs.SetCutLineColor(c);
            if (solid != null)
            {
                ogs.SetSurfaceForegroundPatternVisible(true);
                ogs.SetSurfaceForegroundPatternId(solid.Id);
                ogs.SetSurfaceForegroundPatternColor(c);
                ogs.SetCutForegroundPatternVisible(true);
                ogs.SetCutForegroundPatternId(solid.Id);
                ogs.SetCutForegroundPatternColor(c);
            }
            return ogs;
        }

        private static bool IsFilterable(Document doc, ElementId paramId)
        {
            try
            {
                // Returns true only when the rebar category can filter on this parameter. Any
                // exception is read as not filterable.
                return ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Rebar)
                }).Contains(paramId);
            }
            catch { return false; }
        }

        private static ICollection<ElementId> SafeFilters(View v)
        {
            // An empty list lets callers loop without a null check when the view cannot report its
            // filters.
            try { return v.GetFilters(); } catch { return new List<ElementId>(); }
        }

        private static bool GraphicsAllowed(View v)
        {
            // Returning false makes Run reject the view rather than fail later inside the
            // transaction.
            try { return v.AreGraphicsOverridesAllowed(); } catch { return false; }
        }

        /// <summary>Кўриниш қўллаётган шаблон, агар у шу параметрни бошқарса; акс ҳолда null.</summary>
        private static View TemplateControls(Document doc, View v, BuiltInParameter bip)
        {
            try
            {
                var tid = v.ViewTemplateId;
                if (tid == null || tid == ElementId.InvalidElementId) return null;
                if (doc.GetElement(tid) is not View t) return null;
                // A parameter absent from the non-controlled list is controlled by the template.
                // Example: if the template controls VIS_GRAPHICS_FILTERS, the template is returned
                // and filters are written there.
                return t.GetNonControlledTemplateParameterIds().Contains(new ElementId(bip)) ? null : t;
            }
            catch { return null; }
        }

        /// <summary>Ҳужжатдаги биринчи яхлит (solid) тўлдириш намунаси.</summary>
        private static FillPatternElement SolidFill(Document doc)
        {
            // Picks the first solid pattern found. A null result makes Overrides skip the surface
            // and cut fills.
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true);
        }

        /// <summary>
        /// Used only by HostRole, which casts this value to BuiltInCategory.
        /// </summary>
        private static long CatId(Category c) => c.Id.Value;

        /// <summary>
        /// Attached in Run so that commit does not stop on warnings. Only warnings are deleted, so
        /// errors still reach Revit's normal handling.
        /// </summary>
        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (var f in a.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
