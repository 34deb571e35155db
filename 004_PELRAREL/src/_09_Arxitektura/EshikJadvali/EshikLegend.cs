/*
 * Builds or refreshes a legend view that shows one Legend Component per mark row, grouped and
 * ordered by section, with a title per section, a mark-and-count label, elevation marks and a
 * dimensioned frame for each item. Build finds the target legend by name or duplicates an existing
 * legend, picks a seed component, clears the target's other view-specific elements, then copies
 * the seed once per row, sets its symbol and moves it into a left-to-right layout that wraps at a
 * fixed paper width. The view direction is chosen once by FrontView on the first copy and reused
 * for the rest. DimsRect draws the frame lines and Revit dimensions and rolls back what it created
 * if the outer dimensions fail, in which case Build writes the sizes as text. Everything creates
 * or deletes elements, so it must run inside an open Revit transaction.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.EshikJadvali;

/// <summary>
/// Эшиклар жадвалининг иккинчи варақаси (развертка): Revit'нинг Legend Component'лари бўлимлар бўйича
/// тартибланиб, ортига ўлчам рамкаси (detail lines + dimensions) қўйилади; ўлчам қўйилмаса — ўлчамлари
/// (balandligi / eni) матн билан ёзилади.
/// </summary>
public static class EshikLegend
{
    /// <summary>
    /// Applied only to a newly duplicated legend; spacing later uses target.Scale, so an existing
    /// legend keeps its own scale.
    /// </summary>
    private const int Scale = 50;   // 1:50
    /// <summary>
    /// The target legend is found by exact name match against this value, so renaming it makes the
    /// next run create a new legend.
    /// </summary>
    public static string ViewName => JadvalKind.Current.LegendName;

    /// <param name="rows">Тартиблаштирилган марк қаторлари (бўлимлар бўйича).</param>
    /// <param name="columns">Эшик сатҳ белгилари (Ур.X.XXX) — «марк (Nшт)» билан биргаликда кўрсатилади.</param>
    /// <param name="otmFile">Отметка мосламасининг файли.</param>
    /// <param name="warnings">Огоҳлантиришлар.</param>
    /// <param name="report">Ҳисобот қаторлари.</param>
    public static Autodesk.Revit.DB.View? Build(Autodesk.Revit.DB.Document doc, List<MarkRow> rows,
        List<string> columns, string otmFile, List<string> warnings, List<string> report)
    {
        // All non-template legends: searched for the target by name, and the first one is the
        // source for duplication when the target is missing.
        var views = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
            .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate).ToList();
        Autodesk.Revit.DB.View? target = views.FirstOrDefault(v => v.Name == ViewName);
        bool made = false;
        // Намуна: мақсадли легендадан ташқаридаги биринчи Legend Component (бўлмаса — исталгани).
        var catalog = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LegendComponents)
            .WhereElementIsNotElementType().ToList();
        // A component outside the target is preferred because the target's own elements are
        // rebuilt; one inside the target is used only when nothing else exists.
        Element? seed = catalog.FirstOrDefault(e => target == null || e.OwnerViewId != target.Id)
                     ?? catalog.FirstOrDefault();
        // Without any Legend Component nothing can be copied, so this returns before a legend is
        // created.
        if (seed == null)
        {
            warnings.Add("Развертка яратилмади: лойиҳада бирорта ҳам Legend Component йўқ. Ихтиёрий легендага (Вид → Легенды) битта эшикни «Компонент легенды» қилиб қўйинг ва қайта ишга туширинг.");
            return null;
        }
        if (target == null)
        {
            // Янги легенда мавжуд легендани нусхалаш орқали яратилади.
            Autodesk.Revit.DB.View? first = views.FirstOrDefault();
            if (first == null) { warnings.Add("Развертка яратилмади: лойиҳада Legend кўриниши йўқ."); return null; }
            // Errors while naming or scaling the duplicate are swallowed, so the legend may keep
            // the duplicate's default name or scale.
            target = doc.GetElement(first.Duplicate(ViewDuplicateOption.Duplicate)) as Autodesk.Revit.DB.View;
            if (target == null) { warnings.Add("Легендани нусхалаб бўлмади."); return null; }
            try { target.Name = ViewName; } catch { }
            try { target.Scale = Scale; } catch { }
            made = true;
        }

        // Легендадаги ортиқча элементлар (намунанинг ўзидан ташқари) ўчирилади.
        List<ElementId> excess = new FilteredElementCollector(doc, target.Id).WhereElementIsNotElementType()
            .Where(e => e.Id != seed.Id && e.Category != null && e.ViewSpecific && e.OwnerViewId == target.Id)
            .Select(e => e.Id).ToList();
        // Excess covers only categorized, view-specific elements owned by the target other than
        // the seed, so a re-run clears the previous layout but keeps the seed; a failed delete
        // only adds a warning.
        if (excess.Count > 0)
            try { doc.Delete(excess); }
            catch (System.Exception ex) // тозалаш шарт эмас — огоҳлантириб давом этамиз
            { warnings.Add("Легенда тозаланмади: " + ex.Message); }
        // Regenerates so the deletions take effect before anything is copied or measured.
        doc.Regenerate();
        // When the seed lives in the target itself this is the target, and Copy then duplicates in
        // place instead of copying across views.
        var sourceView = doc.GetElement(seed.OwnerViewId) as Autodesk.Revit.DB.View;
        // Converts paper millimetres to model feet at the legend scale: at 1:50, k = 50 / 304.8 ≈
        // 0.164 ft, so 25 * k is 25 mm on the sheet.
        double k = target.Scale / 304.8;
        var textType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        // Frame sizing from block parameters, transom lines and sill hiding apply only to the
        // windows category; for other categories the frame is the component's bounding box.
        bool dims = JadvalKind.Current.Category == BuiltInCategory.OST_Windows;
        if (dims) HideSills(doc, target);
        // Holds the view-direction value picked by FrontView for the first placed copy; null until
        // then.
        int? type = null;
        FamilySymbol? otm = EshikOtmetka.Symbol(doc, otmFile, warnings);
        ElementId invisible = InvisibleLines(doc);
        int ok = 0, dimmed = 0;
        // Rows usable for placement: at least one door whose symbol id is valid; used here only
        // for layout metrics.
        var groups = rows.Where(r => r.Doors.Count > 0 && r.Doors[0].SymbolId != ElementId.InvalidElementId).ToList();
        // Tallest item in feet, each height taken as at least 1 mm, so one row band fits every
        // section.
        double maxH = groups.Count > 0 ? groups.Max(r => System.Math.Max(r.HeightMm, 1)) / 304.8 : 0;
        // Label lines per item: the largest number of nonzero count columns plus one line for the
        // mark.
        int maxCols = groups.Count > 0 ? groups.Max(r => r.Counts.Count(c => c.Value > 0)) + 1 : 1;
        // Example: maxCols = 3 gives (18 + 18) * k = 36 mm on paper reserved above the items for
        // the title and label lines.
        double titleH = (18 + maxCols * 6) * k;      // сарлавҳа + марк қаторлари баландлиги
        double sectionStep = titleH + maxH + 22 * k;
        // y starts one band down so the first band's top lands at 0; x starts 25 mm in to leave
        // room for the section title's left edge; rows wrap at 210 mm of paper width.
        double rowLimit = 210 * k, y = -(titleH + maxH), x = 25 * k;
        const double GapX = 40;                      // эшиклар орасидаги горизонтал оралиқ, мм

        // Sections are laid out in ascending SectionIndex order; rows keep their incoming order
        // inside a section.
        foreach (var section in rows.GroupBy(r => r.SectionIndex).OrderBy(g => g.Key))
        {
            var group = section.Where(r => r.Doors.Count > 0 && r.Doors[0].SymbolId != ElementId.InvalidElementId).ToList();
            if (group.Count == 0) continue;
            // Title wrapped at 28 characters per line; a null section name gives an empty string,
            // which Text skips.
            string title = WrapTitle(section.First().Section ?? string.Empty, 28);
            // Rough title width: 2 mm per character of the longest line plus 35 mm, so a
            // 20-character line takes 75 mm of paper.
            double titleW = (title.Split('\r').Max(ln => ln.Length) * 2.0 + 35) * k;
            // A section starts a new band only when it is not already at the band start and its
            // title would cross the row limit.
            if (x > 25 * k && x - 25 * k + titleW > rowLimit) { x = 25 * k; y -= sectionStep; }
            double left = x - 25 * k, rowY0 = y;
            // Title's top-left sits at the band's left edge, 2 mm below the top of the title area.
            Text(doc, target, textType, new XYZ(left, y + maxH + titleH - 2 * k, 0), title,
                HorizontalTextAlignment.Left, VerticalTextAlignment.Top, 0);
            foreach (var row in group)
            {
                var placed = Copy(doc, seed, sourceView, target);
                if (placed == null) { warnings.Add($"«{row.Mark}»: Legend Component нусхаланмади."); continue; }
                var pSymbol = placed.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                // If the symbol cannot be set the copy is deleted and the row skipped, so no
                // component with the seed's symbol stays behind.
                try { pSymbol.Set(row.Doors[0].SymbolId); }
                catch (System.Exception ex)
                {
                    warnings.Add($"«{row.Mark}»: эшик тури берилмади — {ex.Message}");
                    doc.Delete(placed.Id); continue;
                }
                // The first copy decides the direction using its own row's width and height; later
                // copies reuse it, ignoring any failure to set it.
                if (type == null) type = FrontView(doc, placed, target, row.WidthMm, row.HeightMm);
                else { try { placed.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW)!.Set(type.Value); } catch { } }
                // Regenerates so the bounding box reflects the new symbol and view direction.
                doc.Regenerate();
                var bb = placed.get_BoundingBox(target);
                // With no bounding box the copy is left where it was copied, gets no labels and is
                // not counted.
                if (bb == null) continue;
                // Moves the copy so its bounding-box lower-left corner lands on the current (x, y)
                // slot.
                var shift = new XYZ(x - bb.Min.X, y - bb.Min.Y, 0);
                ElementTransformUtils.MoveElement(doc, placed.Id, shift);
                var bx = bb.Max.X - bb.Min.X; var by = bb.Max.Y - bb.Min.Y;
                double cx = x + bx / 2;
                var labels = new List<string> { row.Mark };
                // Labels follow the columns order and include only positive counts, one per line,
                // for example a mark followed by "Ур.0.000 (4шт)".
                foreach (var c in columns)
                    if (row.Counts.TryGetValue(c, out int n) && n > 0) labels.Add(c + " (" + n + "шт)");
                // Label block centred 3 mm of paper above the item's top.
                Text(doc, target, textType, new XYZ(cx, y + by + 3 * k, 0), string.Join("\r", labels),
                    HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, 0);
                // Elevation marks go 3 mm to the left of the item's lower-left corner, one value
                // per row elevation formatted by EshikService.Elev.
                EshikOtmetka.Place(doc, target, otm, textType,
                    new XYZ(x - 3 * k, y, 0), row.Elevations.Select(EshikService.Elev), k, null, null);

                // Деразаларда ўлчам рамкаси — блокнинг ўзи (монтаж зазорисиз); фрамуга бўлса — унинг чизиғи ҳам.
                double dx = x, dy = y, dw = bx, dh = by;
                // Optional horizontal split inside the frame, measured from the frame bottom.
                List<double>? ysr = null;
                if (dims)
                {
                    // Block sizes are read from the first door of the row only, instance before
                    // type.
                    var el = row.Doors[0].El; var ty = row.Doors[0].Type;
                    double fx = FrameSize(el, ty, FrameW);
                    double fy = FrameSize(el, ty, FrameH);
                    double fMount = FrameSize(el, ty, MountGap);
                    // Falls back to the overall size minus the mounting gap on both sides: a 1500
                    // mm box with a 20 mm gap gives 1460 mm.
                    if (fx <= 0 && fMount > 0) fx = bx - 2 * fMount;
                    if (fy <= 0 && fMount > 0) fy = by - 2 * fMount;
                    // A block width is used only when above 50 mm and at least 2 mm narrower than
                    // the box; the frame is then centred in the box.
                    if (fx > 50 / 304.8 && fx < bx - 2 / 304.8) { dx = x + (bx - fx) / 2; dw = fx; }
                    if (fy > 50 / 304.8 && fy < by - 2 / 304.8) { dy = y + (by - fy) / 2; dh = fy; }
                    double ftr = Transom(el, ty);
                    // The transom height counts down from the frame top: with dh 1460 mm and ftr
                    // 400 mm the split line sits 1060 mm above the frame bottom.
                    if (ftr > 50 / 304.8 && ftr < dh - 50 / 304.8) ysr = new List<double> { dh - ftr };
                }

                // No vertical splits are passed here, only the optional transom line.
                if (DimsRect(doc, target, new XYZ(dx, dy, 0), XYZ.BasisX, XYZ.BasisY, dw, dh, k, invisible, null, ysr))
                    dimmed++;
                else
                {
                    // Revit ўлчами чизилмади — ўлчамларни матн билан қўямиз
                    Text(doc, target, textType, new XYZ(cx, y - 2 * k, 0), row.WidthMm.ToString(),
                        HorizontalTextAlignment.Center, VerticalTextAlignment.Top, 0);
                    // Height text rotated 90° and placed 3 mm of paper to the right of the item,
                    // centred vertically.
                    Text(doc, target, textType, new XYZ(x + bx + 3 * k, y + by / 2, 0), row.HeightMm.ToString(),
                        HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, System.Math.PI / 2);
                }
                // Counted whether the sizes ended up as Revit dimensions or as text.
                ok++;
                // Advances by the item width plus a 40 mm paper gap.
                x += bx + GapX * k;
                // The wrap check runs after placement, so the last item in a band may extend past
                // the row limit.
                if (x > rowLimit) { x = 25 * k; y -= sectionStep; }
            }
            // Бўлим сарлавҳаси эшиклардан кенг бўлса, кейинги бўлим сарлавҳанинг устига тушмасин.
            if (y == rowY0) x = System.Math.Max(x, left + titleW);
        }
        // The seed is removed only when it sits in the target and at least one copy was placed;
        // otherwise it stays so a later run still has a seed.
        if (seed.OwnerViewId == target.Id && ok > 0) { try { doc.Delete(seed.Id); } catch { } }
        // The report is given in both languages through Lang.Pick and says whether dimensions were
        // placed on all items, on some, or on none.
        report.Add(PelraRel.Core.Localization.Lang.Pick(
            (made ? "Развертка яратилди: «" : "Развертка янгиланди: «") + ViewName + "» — " + ok + " та эшик" + (ok == 0 ? "." : dimmed == ok ? ", ўлчамлар (Revit ўлчами) қўйилди." : ", Revit ўлчами " + dimmed + " тасига қўйилди, қолганларида ўлчам матн билан."),
            (made ? "Развертка создана: «" : "Развертка обновлена: «") + ViewName + "» — " + ok + " шт." + (ok == 0 ? "." : dimmed == ok ? ", размеры (размеры Revit) проставлены." : ", размеры Revit проставлены у " + dimmed + ", у остальных — текстом.")));
        return target;
    }

    /// <summary>
    /// Greedy wrap on single spaces: a word longer than max stays whole on its own line, and lines
    /// are joined with carriage returns to match the label format.
    /// </summary>
    private static string WrapTitle(string text, int max)        // бўлим номини қаторларга бўлиш
    {
        var lines = new List<string>();
        var cur = string.Empty;
        foreach (var w in text.Split(' '))
        {
            if (cur.Length > 0 && cur.Length + 1 + w.Length > max) { lines.Add(cur); cur = w; }
            else cur = cur.Length == 0 ? w : cur + " " + w;
        }
        if (cur.Length > 0) lines.Add(cur);
        return string.Join("\r", lines);
    }

    // Блок ўлчами параметрлари (аввал нусхада, сўнг турда қидирилади)
    private static readonly string[] FrameW = { "ADSK_Размер_Ширина", "Примерная ширина", "Ширина рамы", "Ширина блока", "Ширина_рамы", "Ширина_блока", "Frame Width" };
    /// <summary>
    /// Names are tried in array order; the first one with a positive length wins.
    /// </summary>
    private static readonly string[] FrameH = { "ADSK_Размер_Высота", "Примерная высота", "Высота рамы", "Высота блока", "Высота_рамы", "Высота_блока", "Frame Height" };
    /// <summary>
    /// Mounting gap parameter names, used only when a block size is missing.
    /// </summary>
    private static readonly string[] MountGap = { "Монтажный зазор", "ADSK_Монтажный зазор", "Монтажный_зазор" };
    /// <summary>
    /// The name order is the outer loop, so an earlier name found on the type beats a later name on
    /// the instance; the result is in feet, 0 when nothing is found.
    /// </summary>
    private static double FrameSize(Element? inst, ElementType? ty, string[] names)
    {
        foreach (var n in names)
        {
            double v = Len(inst?.LookupParameter(n)); if (v <= 0) v = Len(ty?.LookupParameter(n));
            if (v > 0) return v;
        }
        return 0;
    }

    /// <summary>Фрамуга баландлиги (параметр номи бўйича; отступ, смещение ва зазор параметрлари
    /// ҳисобга олинмайди); топилмаса 0.</summary>
    private static double Transom(Element? inst, ElementType? ty)
    {
        // Checks the instance first, then the type, and returns the first matching parameter with
        // a positive length.
        double best = 0;
        foreach (var el in new[] { inst, (Element?)ty })
        {
            if (el == null) continue;
            foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
            {
                string n = (p.Definition?.Name ?? string.Empty).ToLowerInvariant();
                // Names are lowercased and must mention a transom, in Russian or English.
                bool t = n.Contains("фрамуг") || n.Contains("transom");
                if (!t) continue;
                bool size = n.Contains("высот") || n.Contains("height") || n.Contains("размер");
                bool offset = n.Contains("отступ") || n.Contains("смещ") || n.Contains("offset");
                bool gap = n.Contains("зазор");
                // A parameter must describe a height or size and must not describe an offset or a
                // gap.
                if (!size || offset || gap) continue;
                double v = Len(p);
                if (v > 0) { best = v; break; }
            }
            if (best > 0) break;
        }
        return best;
    }

    /// <summary>
    /// Returns the raw internal value in feet, or 0 for a missing, empty or non-double parameter.
    /// </summary>
    private static double Len(Autodesk.Revit.DB.Parameter? p)
    {
        if (p is not { HasValue: true, StorageType: StorageType.Double }) return 0;
        // A non-length data type gives 0; if the data-type check itself throws, the value is still
        // returned.
        try { if (p.Definition.GetDataType() != SpecTypeId.Length) return 0; } catch { }
        return p.AsDouble();
    }

    /// <summary>
    /// Деразалар ва умумий модель оилаларидаги подоконник/отлив субкатегорияларини легендада яширади
    /// (умумий моделнинг проём субкатегориялари қолади).
    /// </summary>
    private static void HideSills(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View v)
    {
        // Substrings matched against lowercased subcategory names.
        string[] keys = { "подоконн", "отлив", "sill", "drip", "проем", "проём", "opening" };
        foreach (var bic in new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_GenericModel })
        {
            var cat = Category.GetCategory(doc, bic);
            if (cat == null) continue;
            foreach (Category sub in cat.SubCategories)
            {
                string n = (sub.Name ?? string.Empty).ToLowerInvariant();
                if (!keys.Any(n.Contains)) continue;
                // For generic models, opening subcategories stay visible; for windows they are
                // hidden along with sills and drips.
                if (bic == BuiltInCategory.OST_GenericModel && (n.Contains("проем") || n.Contains("проём") || n.Contains("opening"))) continue;
                // Subcategories that cannot be hidden are skipped, and errors are ignored.
                try { if (v.CanCategoryBeHidden(sub.Id)) v.SetCategoryHidden(sub.Id, true); } catch { }
            }
        }
    }

    /// <summary>Легенда ичидаги намунани битта легенда кўринишидан бошқасига нусхалаш (асл нусхага тегмасдан).</summary>
    private static Element? Copy(Autodesk.Revit.DB.Document doc, Element seed, Autodesk.Revit.DB.View? seedView, Autodesk.Revit.DB.View target)
    {
        // Across views the copy keeps its coordinates (identity transform); within one view it is
        // duplicated at the same spot, and Build moves it afterwards.
        ICollection<ElementId>? ids;
        if (seedView != null && seedView.Id != target.Id)
            ids = ElementTransformUtils.CopyElements(seedView, new List<ElementId> { seed.Id }, target, Transform.Identity, new CopyPasteOptions());
        else
            ids = ElementTransformUtils.CopyElement(doc, seed.Id, XYZ.Zero);
        return ids is { Count: > 0 } ? doc.GetElement(ids.First()) : null;
    }

    /// <summary>
    /// Legend Component учун кўриниш йўналишини танлайди: ўлчамлари эшикникига энг яқин бўлгани
    /// (олд кўриниш афзал).
    /// </summary>
    private static int FrontView(Autodesk.Revit.DB.Document doc, Element comp, Autodesk.Revit.DB.View target, int wMm, int hMm)
    {
        // Without the direction parameter the default -7 is returned and nothing is tried.
        var par = comp.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW);
        if (par == null) return -7;
        int best = -7;
        // With no height to compare against, -7 is forced.
        if (hMm <= 0) { try { par.Set(-7); } catch { } return best; }
        double bestScore = double.MaxValue;
        // Candidates are tried in this order; ones the parameter rejects are skipped.
        foreach (int val in new[] { -7, -6, -8, -5, -4, -3, -2, -1 })
        {
            try
            {
                if (!par.Set(val)) continue;
                doc.Regenerate();
                var bb = comp.get_BoundingBox(target);
                if (bb == null) continue;
                // The bounding box at each direction is converted to millimetres for comparison
                // with the row's sizes.
                double wN = (bb.Max.X - bb.Min.X) * 304.8, hN = (bb.Max.Y - bb.Min.Y) * 304.8;
                // Directions whose drawn height is under half the expected height are ruled out:
                // for 2100 mm, anything below 1050 mm.
                if (hMm > 0 && hN < 0.5 * hMm) continue;
                // Relative error summed over both sides: a drawing 880 × 2100 mm for a 900 × 2100
                // mm row scores 20 / 900 ≈ 0.022.
                double score = System.Math.Abs(wN - wMm) / System.Math.Max(wMm, 1) + System.Math.Abs(hN - hMm) / System.Math.Max(hMm, 1);
                // -7 gets a 0.05 bonus, so it wins near-ties.
                if (val == -7) score -= 0.05;
                if (score < bestScore) { bestScore = score; best = val; }
            }
            catch { }
        }
        // Leaves the component on the winner; if no candidate qualified this is still -7.
        try { par.Set(best); } catch { }
        return best;
    }

    /// <summary>Рамка чизиқлари ва уларга Revit ўлчамлари. <paramref name="xs"/>/<paramref name="ys"/> — рамка
    /// ичидаги оралиқ бўлинишлар. Ташқи ўлчам қўйилмаса — чизилганлар ўчирилиб, false қайтади.</summary>
    public static bool DimsRect(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View v, XYZ bl, XYZ ux, XYZ uy,
        double w, double h, double k, ElementId invisible, IList<double>? xs = null, IList<double>? ys = null)
    {
        // Every line and dimension created is recorded here so a failure can delete all of them.
        var made = new List<ElementId>();
        try
        {
            // Each frame line gets the invisible style when one exists, plus a white weight-1
            // override; styling errors are ignored.
            DetailCurve MakeLine(XYZ a, XYZ b)
            {
                var cur = doc.Create.NewDetailCurve(v, Line.CreateBound(a, b));
                made.Add(cur.Id);
                if (invisible != ElementId.InvalidElementId && doc.GetElement(invisible) is GraphicsStyle gs)
                    { try { cur.LineStyle = gs; } catch { } }
                try
                {
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(new Autodesk.Revit.DB.Color(255, 255, 255));   // оқ
                    ogs.SetProjectionLineWeight(1);
                    v.SetElementOverrides(cur.Id, ogs);
                }
                catch { }
                return cur;
            }

            // Maps local frame coordinates to the view, starting from bl along ux and uy.
            XYZ P(double x, double y) => bl + ux * x + uy * y;
            var left = MakeLine(P(0, 0), P(0, h)); var right = MakeLine(P(w, 0), P(w, h));
            var bottom = MakeLine(P(0, 0), P(w, 0)); var top = MakeLine(P(0, h), P(w, h));
            // 5 mm in model units, not scaled by k.
            const double tol = 5 / 304.8;     // 5 мм
            // Keeps interior positions more than tol from both edges, sorted, and drops any within
            // tol of the previous one: w = 1460 mm and {3, 700, 702, 1458} mm give {700}.
            static List<double> ClampList(IList<double>? list, double max, double tol) => list == null ? new List<double>()
                : list.Where(x => x > tol && x < max - tol).OrderBy(x => x)
                    .Aggregate(new List<double>(), (acc, x) => { if (acc.Count == 0 || x - acc[^1] > tol) acc.Add(x); return acc; });
            var ix = ClampList(xs, w, tol); var iy = ClampList(ys, h, tol);

            // Outer width dimension between the left and right lines, below the frame.
            var ra = new ReferenceArray();
            ra.Append(left.GeometryCurve.Reference); ra.Append(right.GeometryCurve.Reference);
            // The inner chain takes the 8 mm line, so the outer dimension moves out to 16 mm when
            // a chain exists.
            double off = ix.Count > 0 ? 16 : 8;      // оралиқ занжир бўлса — ташқи ўлчам узоқроқда
            var daOuter = doc.Create.NewDimension(v, Line.CreateBound(P(0, -off * k), P(w, -off * k)), ra);
            made.Add(daOuter.Id);
            var rb = new ReferenceArray();
            rb.Append(bottom.GeometryCurve.Reference); rb.Append(top.GeometryCurve.Reference);
            double off2 = iy.Count > 0 ? 16 : 8;
            // Outer height dimension between the bottom and top lines, to the right of the frame.
            var dbOuter = doc.Create.NewDimension(v, Line.CreateBound(P(w + off2 * k, 0), P(w + off2 * k, h)), rb);
            made.Add(dbOuter.Id);
            // Regenerates so the dimension values can be read.
            doc.Regenerate();
            // Both outer dimensions must measure more than 0.001 ft; otherwise the catch below
            // removes everything created.
            if (!Valid(daOuter) || !Valid(dbOuter))
                throw new System.InvalidOperationException();
            // Chain failures are cleaned up inside Chain and do not change the true result.
            if (ix.Count > 0)
                Chain(doc, v, made, () =>
                {
                    var chain = new ReferenceArray();
                    chain.Append(left.GeometryCurve.Reference);
                    foreach (double vx in ix) chain.Append(MakeLine(P(vx, 0), P(vx, h)).GeometryCurve.Reference);
                    chain.Append(right.GeometryCurve.Reference);
                    return doc.Create.NewDimension(v, Line.CreateBound(P(0, -8 * k), P(w, -8 * k)), chain);
                });
            if (iy.Count > 0)
                Chain(doc, v, made, () =>
                {
                    var chain = new ReferenceArray();
                    chain.Append(bottom.GeometryCurve.Reference);
                    foreach (double vy in iy) chain.Append(MakeLine(P(0, vy), P(w, vy)).GeometryCurve.Reference);
                    chain.Append(top.GeometryCurve.Reference);
                    return doc.Create.NewDimension(v, Line.CreateBound(P(w + 8 * k, 0), P(w + 8 * k, h)), chain);
                });
            return true;
        }
        catch
        {
            // Deletes all recorded lines and dimensions; errors during the delete are ignored.
            if (made.Count > 0) { try { doc.Delete(made); } catch { } }
            return false;
        }
    }

    /// <summary>
    /// Оралиқ ўлчам занжирини қўяди; занжир яратилмаса ёки сегментлардан бири нолга тенг бўлса — шу
    /// занжир учун яратилган элементлар ўчирилади.
    /// </summary>
    private static void Chain(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View v, List<ElementId> made, System.Func<Dimension?> create)
    {
        // Everything appended after this index belongs to this chain, including split lines added
        // by MakeLine through the same list.
        int mark = made.Count;
        Dimension? d = null;
        try
        {
            d = create();
            if (d != null) made.Add(d.Id);
            doc.Regenerate();
            // The chain is kept only if it has segments and each one measures at least 0.001 ft.
            bool ok = d != null && d.NumberOfSegments > 0;
            if (ok)
                foreach (DimensionSegment seg in d!.Segments)
                    if (seg.Value == null || seg.Value < 0.001) { ok = false; break; }
            if (ok) return;
        }
        catch { }
        // Removes this chain's elements from the list and the document, leaving the outer frame
        // untouched.
        var bad = made.Skip(mark).ToList();
        made.RemoveRange(mark, made.Count - mark);
        if (bad.Count > 0) { try { doc.Delete(bad); } catch { } }
    }

    private static bool Valid(Dimension? d)
    {
        // A null Value, as on multi-segment dimensions, or an exception counts as invalid.
        try { return d != null && d.Value is > 0.001; }
        catch { return false; }
    }

    /// <summary>
    /// «Invisible lines» чизиқ субкатегориясининг GraphicsStyle'и; топилмаса InvalidElementId.
    /// </summary>
    public static ElementId InvisibleLines(Autodesk.Revit.DB.Document doc)
    {
        // Searches line subcategories whose lowercased name mentions invisible lines in English or
        // Russian; the first one with a projection style wins.
        var lines = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        if (lines == null) return ElementId.InvalidElementId;
        foreach (Category sub in lines.SubCategories)
        {
            string n = sub.Name.ToLowerInvariant();
            if (n.Contains("invisible") || n.Contains("невидим"))
            {
                var gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (gs != null) return gs.Id;
            }
        }
        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// Blank text is skipped and creation errors are swallowed, so a missing note produces no
    /// warning.
    /// </summary>
    public static void Text(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View v, ElementId type, XYZ at, string text,
        HorizontalTextAlignment h, VerticalTextAlignment vert, double rotation)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // Rotation is in radians; Build passes π/2 for the vertical height text.
            var opt = new TextNoteOptions(type) { HorizontalAlignment = h, VerticalAlignment = vert, Rotation = rotation };
            Autodesk.Revit.DB.TextNote.Create(doc, v.Id, at, text, opt);
        }
        catch { }
    }
}
