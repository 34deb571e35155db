/*
 * Finds the places where cable trays and conduits of the active model pass through walls and
 * floors, both in the active model and in every loaded Revit link, and lists them in a table.
 * Execute asks the user for options and calls Run. It then optionally keeps only hits that have a
 * fire rating, and builds summary rows followed by one row per pass. In Run, each tray's straight
 * centre line is mapped into each source document's coordinates and intersected with that
 * document's wall and floor solids. The resulting hits are then merged when the same tray is found
 * again near the same point. FireRating reads the rating from the instance first, then from its
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel.Core.Localization;

namespace PelraRel._10_MEP.Eom
{
    /// <summary>
    /// ЭОМ — Кабель ўтиш жойлари (кабелей). Лоток ва трубаларнинг девор
    /// (огнезащитный проходка учун) ва ёпмалар (плита) орқали ўтишини топади:
    /// бино конструкцияларини таққослаш (Clash Detection).
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class EomProxodkaCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Кабель ўтиш жойлари";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before anything else, and the command returns Cancelled when
            // it is refused.
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                var doc = uidoc.Document;

                var form = new OptionsForm(Lang.Pick("Кабель ўтиш жойлари", "Кабельные проходки"),
                    Lang.Pick("Лоток ва трубаларнинг девор ва ёпмалар орқали ўтиши (огнезащитный проходка учун)", "Проходы лотков и труб через стены и перекрытия (для огнезащитных проходок)"), 600);
                var cW = form.AddCheck(Lang.Pick("Деворлар", "Стены"), true);
                var cF = form.AddCheck(Lang.Pick("Ёпмалар (плиталар)", "Перекрытия (плиты)"), true);
                // This option does not reach Run; it is applied after Run by dropping every hit
                // whose Fire is empty.
                var cOnly = form.AddCheck(Lang.Pick("Фақат ёнғинга чидамлилиги берилган девор/ёпмалар", "Только стены/перекрытия с заданным пределом огнестойкости"), false);
                form.AddNote(Lang.Pick("Девор ва ёпмалар актив моделдан ва юкланган связлардан (АР, КР) олинади. Ёнғинга чидамлилик — тур параметри «Предел огнестойкости» / «Fire Rating» (бўлса).", "Стены и перекрытия берутся из активной модели и загруженных связей (АР, КР). Огнестойкость — параметр типа «Предел огнестойкости» / «Fire Rating» (если есть)."), 3);
                if (!form.ShowOk(Lang.Pick("Ҳисоблаш", "Рассчитать"))) return Result.Cancelled;

                // If both wall and floor boxes are unchecked, Run returns an empty list, so the
                // user sees the "not found" message.
                var hits = Run(doc, cW.Checked, cF.Checked);
                if (cOnly.Checked) hits = hits.Where(h => h.Fire.Length > 0).ToList();

                if (hits.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Ўтиш жойи топилмади.", "Проходы не найдены."));
                    return Result.Succeeded;
                }

                // Итоги — гуруҳлар бўйича жами
                var rows = new List<string[]>();
                var tags = new List<object>();
                // The group key joins size, a wall/floor letter and the fire rating, and groups
                // are sorted by that string. For example, two hits of "лоток 200x100" through
                // walls with no rating give one summary row with count 2.
                foreach (var g in hits.GroupBy(h => h.TraySize + "|" + (h.Floor ? "П" : "С") + "|" + h.Fire).OrderBy(x => x.Key))
                {
                    var s = g.First();
                    // These seven cells match the seven header columns; the source and ID cells
                    // stay empty for summary rows.
                    rows.Add(new[] { Lang.Pick("Жами", "Итого"), s.TraySize, s.Floor ? Lang.Pick("ёпма", "перекрытие") : Lang.Pick("девор", "стена"), s.Fire, g.Count().ToString(), "", "" });
                    // A summary row is tagged with only its first hit's tray, so selecting it
                    // selects that one tray, not the whole group.
                    tags.Add(g.First().Tray);
                }
                // ҳар бир ўтиш жойи — алоҳида қатор (бир хил лоток бир неча марта ўтиши мумкин)
                foreach (var h in hits.OrderBy(x => x.Level).ThenBy(x => x.TraySize))
                {
                    rows.Add(new[]
                    {
                        h.Level, h.TraySize,
                        (h.Floor ? Lang.Pick("ёпма: ", "перекрытие: ") : Lang.Pick("девор: ", "стена: ")) + h.HostType,
                        h.Fire, "1", h.Source, h.Tray.Value.ToString()
                    });
                    // Tags are kept index-aligned with rows, one tag per row, so the table can map
                    // each selected row back to its element.
                    tags.Add(h.Tray);
                }

                var hdr = new[] { Lang.Pick("Қават", "Уровень"), Lang.Pick("Лоток / труба", "Лоток / труба"), Lang.Pick("Тўсиқ", "Преграда"), Lang.Pick("Ёнғинга чидамлилик", "Огнестойкость"), Lang.Pick("Сони", "Кол-во"), Lang.Pick("Манба", "Источник"), "ID" };
                var title = Lang.Pick("Ўтиш жойлари: ", "Проходов: ") + hits.Count + Lang.Pick(" (деворда ", " (в стенах ") + hits.Count(x => !x.Floor) + Lang.Pick(", ёпмада ", ", в перекрытиях ") + hits.Count(x => x.Floor) + Lang.Pick("). Excel'га сақлаш мумкин.", "). Можно сохранить в Excel.");
                var dlg = new TableForm(Lang.Pick("Кабель ўтиш жойлари", "Кабельные проходки"), title, hdr, rows, tags, new[] { Lang.Pick("Танлаш ва кўрсатиш", "Выделить и показать") });
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // A summary row and a detail row can carry the same tray, so the ids are
                    // de-duplicated.
                    var ids = dlg.SelectedTags.OfType<ElementId>().Distinct().ToList();
                    if (ids.Count > 0)
                    {
                        // Each call is wrapped on its own, so a failure to select still allows the
                        // zoom, and neither failure is reported.
                        try { uidoc.Selection.SetElementIds(ids); } catch { }
                        try { uidoc.ShowElements(ids); } catch { }
                    }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Core.Feedback.ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Describes one pass of one tray through one wall or floor element; after merging, Source
        /// can hold several comma-separated source names.
        /// </summary>
        public sealed class Hit
        {
            public ElementId Tray;
            public string TraySize = "";
            public bool Floor;
            public XYZ P;                 // ўтиш жойи (ҳисоблаш координаталарида)
            public string Host = "";      // тўсиқ элементи (девор/ёпма)
            public string HostType = "";  // тип номи
            public string Fire = "";      // ёнғинга чидамлилик
            public string Source = "";    // қаерда: актив / связь номи
            public string Level = "";      // жойлашган қаватлари
        }

        /// <summary>
        /// ToHost maps a source document's coordinates into the active model's coordinates; for the
        /// active document it is the identity.
        /// </summary>
        private sealed class HostSrc { public Document Doc; public Transform ToHost; public string Name; }

        /// <summary>Лоток ва трубаларнинг девор/ёпмалардан ўтишини таққослаб топади.</summary>
        public static List<Hit> Run(Document doc, bool walls, bool floors)
        {
            var res = new List<Hit>();
            // The active document is placed first, so its hits come first in res and are the ones
            // kept when merging finds duplicates from links.
            var hosts = new List<HostSrc> { new HostSrc { Doc = doc, ToHost = Transform.Identity, Name = doc.Title } };
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                var ld = link.GetLinkDocument();
                // A link whose document is not loaded returns null and is skipped.
                if (ld != null) hosts.Add(new HostSrc { Doc = ld, ToHost = link.GetTotalTransform(), Name = ld.Title });
            }
            var hostCats = new List<BuiltInCategory>();
            if (walls) hostCats.Add(BuiltInCategory.OST_Walls);
            if (floors) hostCats.Add(BuiltInCategory.OST_Floors);
            if (hostCats.Count == 0) return res;

            // лоток ва трубалар (актив моделдан)
            var trays = new List<Tuple<Element, Line, string>>();
            foreach (var cat in new[] { BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit })
                foreach (Element te in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType())
                {
                    // Only straight location lines are tested. Curved elements, point-based
                    // elements and lines shorter than 0.01 ft are skipped.
                    var lc = te.Location as LocationCurve;
                    var line = lc != null ? lc.Curve as Line : null;
                    if (line == null || line.Length < 0.01) continue;
                    // The calculated-size parameter is used when it has a value; otherwise the
                    // element name is used.
                    string size = ""; try { size = te.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE)?.AsString() ?? ""; } catch { }
                    if (size.Length == 0) size = te.Name;
                    trays.Add(Tuple.Create(te, line, (cat == BuiltInCategory.OST_Conduit ? Lang.Pick("труба ", "труба ") : Lang.Pick("лоток ", "лоток ")) + size));
                }
            if (trays.Count == 0) return res;

            // Coarse geometry without references is requested, because only solids are needed for
            // the intersection.
            var opt = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Coarse,
                IncludeNonVisibleObjects = false
            };
            foreach (var host in hosts)
            {
                // The inverse brings active-model tray points into the link's own coordinates, so
                // the link geometry is used as read, without transforming it.
                var toLocal = host.ToHost.Inverse;
                var hostFilter = new ElementMulticategoryFilter(hostCats.Select(c => new ElementId(c)).ToList());
                // тўсиқ (девор/ёпма) қаттиқ жисмлари — ҳисоблаш координаталарида
                var hostSolids = new List<Tuple<Element, Solid, BoundingBoxXYZ, bool>>();
                foreach (Element he in new FilteredElementCollector(host.Doc).WherePasses(hostFilter).WhereElementIsNotElementType())
                {
                    // The model bounding box is in the source document's coordinates; elements
                    // without one are skipped.
                    var bb = he.get_BoundingBox(null);
                    if (bb == null) continue;
                    GeometryElement ge = null;
                    try { ge = he.get_Geometry(opt); } catch { }
                    if (ge == null) continue;
                    // Each solid gets its own tuple but shares the element's bounding box; the
                    // last item is true only for the floor category.
                    foreach (var s in Solids(ge)) hostSolids.Add(Tuple.Create(he, s, bb, he.Category.Id.Value == (int)BuiltInCategory.OST_Floors));
                }
                if (hostSolids.Count == 0) continue;

                foreach (var tray in trays)
                {
                    var le = tray.Item2;
                    // эгри чизиққа: бошланиш-охири нуқталари бирма-бир (ҳужжат трансформи орқали)
                    var ga = toLocal.OfPoint(le.GetEndPoint(0));
                    var gb = toLocal.OfPoint(le.GetEndPoint(1));
                    // This is the axis-aligned box of the tray segment in source coordinates, used
                    // for a cheap overlap test before the solid intersection.
                    var tMin = new XYZ(Math.Min(ga.X, gb.X), Math.Min(ga.Y, gb.Y), Math.Min(ga.Z, gb.Z));
                    var tMax = new XYZ(Math.Max(ga.X, gb.X), Math.Max(ga.Y, gb.Y), Math.Max(ga.Z, gb.Z));
                    Line lineLoc;
                    // CreateBound throws when the two points are too close together, and that tray
                    // is then skipped for this source.
                    try { lineLoc = Line.CreateBound(ga, gb); } catch { continue; }
                    // This set is reset for each tray and source, so an element made of several
                    // solids yields at most one hit.
                    var seen = new HashSet<long>();      // тўсиқ бўйича бир ўтиш
                    foreach (var hs in hostSolids)
                    {
                        var bb = hs.Item3;
                        // If the boxes are disjoint on any axis, they cannot overlap and the solid
                        // is not tested.
                        if (tMax.X < bb.Min.X || tMin.X > bb.Max.X || tMax.Y < bb.Min.Y || tMin.Y > bb.Max.Y || tMax.Z < bb.Min.Z || tMin.Z > bb.Max.Z) continue;
                        if (seen.Contains(hs.Item1.Id.Value)) continue;
                        SolidCurveIntersection ix = null;
                        try { ix = hs.Item2.IntersectWithCurve(lineLoc, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside }); } catch { }
                        if (ix == null || ix.SegmentCount == 0) continue;
                        double len = 0;
                        // The inside length is the sum of all segments of the line that lie within
                        // the solid.
                        for (int i = 0; i < ix.SegmentCount; i++) len += ix.GetCurveSegment(i).Length;
                        // 1.5 м дан узун ўтиш — йўлак/қудуқ, кабел эмас
                        if (len > 1.5 / 0.3048) continue;
                        seen.Add(hs.Item1.Id.Value);
                        var he = hs.Item1;
                        var ht = host.Doc.GetElement(he.GetTypeId());
                        // The level comes from the tray in the active document, not from the wall
                        // or floor.
                        var lvl = doc.GetElement(tray.Item1.LevelId) as Level;
                        res.Add(new Hit
                        {
                            Tray = tray.Item1.Id, TraySize = tray.Item3,
                            Host = he.Name, HostType = ht != null ? ht.Name : he.Name,
                            Fire = FireRating(he, ht), Source = host.Name, Floor = hs.Item4,
                            Level = lvl != null ? lvl.Name : "",
                            P = host.ToHost.OfPoint(ix.GetCurveSegment(0).Evaluate(0.5, true))
                        });
                    }
                }
            }
            // такрорни йиғиш — бир хил лоток 60 см ичида бир неча манбада топилса, бир ўтиш деб ҳисобланади
            const double dup = 0.6 / 0.3048;
            // The duplicate distance is 0.6 m, about 1.97 ft.
            var merged = new List<Hit>();
            foreach (var h in res)
            {
                // A hit is a duplicate when the same tray, of the same wall/floor kind, is closer
                // than 0.6 m. For example, the same wall modelled in the active model and in an AR
                // link 0.3 m apart gives a single hit.
                var dpl = merged.FirstOrDefault(u => u.Tray == h.Tray && u.Floor == h.Floor && u.P.DistanceTo(h.P) < dup);
                if (dpl == null) merged.Add(h);
                else
                {
                    // The substring test stops the same source name from being appended twice.
                    if (!dpl.Source.Contains(h.Source)) dpl.Source += ", " + h.Source;
                    // A rating found only in the later source fills an empty Fire on the kept hit.
                    if (dpl.Fire.Length == 0) dpl.Fire = h.Fire;
                }
            }
            return merged;
        }

        /// <summary>
        /// Recursively collects solids: solids with volume of 1e-6 or less are skipped, and nested
        /// instance geometry is expanded through GetInstanceGeometry.
        /// </summary>
        private static IEnumerable<Solid> Solids(GeometryElement ge)
        {
            foreach (GeometryObject go in ge)
            {
                var s = go as Solid;
                if (s != null && s.Volume > 1e-6) yield return s;
                else if (go is GeometryInstance gi)
                    foreach (var s2 in Solids(gi.GetInstanceGeometry())) yield return s2;
            }
        }

        /// <summary>
        /// For the instance first and then its type, the three named parameters are tried in order,
        /// then the built-in fire rating. The first non-blank value is returned trimmed, and an
        /// empty string is returned when nothing is found.
        /// </summary>
        private static string FireRating(Element e, Element type)
        {
            foreach (var el in new[] { e, type })
            {
                if (el == null) continue;
                foreach (var nm in new[] { "ADSK_Предел огнестойкости", "Предел огнестойкости", "Огнестойкость" })
                {
                    var p = el.LookupParameter(nm);
                    // String parameters are read as stored; other storage types are read through
                    // their display value string.
                    string v = p == null ? "" : p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
                try { var bp = el.get_Parameter(BuiltInParameter.FIRE_RATING)?.AsString(); if (!string.IsNullOrWhiteSpace(bp)) return bp.Trim(); } catch { }
            }
            return "";
        }
    }
}
