/*
 * Places a schedule and a set of view viewports on one sheet found by name, creating the sheet
 * when it is absent. Place drives the whole flow: it picks a title block type by Score, retypes or
 * creates the sheet, writes the section value through WriteSection, then reads the frame with
 * ReadFrame and anchors the schedule at the frame's top-left margin. When views were added, the
 * format is above А3, or StillFits reports a conflict, it tries sheet formats in turn through
 * ColumnDocumentationService. After each format it calls Layout, and if no format works it falls
 * back to PlaceOutside. All sheet coordinates are in feet, derived from millimetre counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraRel.Core;
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    /// <summary>
    /// Спецификация эшиков — чизгилар лист форматига мосланади (А3, сиғмаса — каттароқ формат).
    /// Разверткалар (1:50 кўринишлар) ҳам листга туширилади — бир-бири кесилмайди.
    /// Штамп — «ADSK_ОсновнаяНадпись: Форма 3» (бўлмаса — энг яқини).
    /// </summary>
    public static class EshikSheet
    {
        public static string SheetName { get { return JadvalKind.Current.SheetName; } }
        public const string Section = "АР";

        public const string TitleFamily = "ADSK_ОсновнаяНадпись";
        public const string TitleType = "Форма 3";

        /// <summary>
        /// Листни топади ёки яратади, штамп типини «Форма 3» га алмаштиради,
        /// спецификация ва разверткаларни жойлайди; сиғмаса — лист форматини катталаштиради.
        /// </summary>
        public static ViewSheet Place(Document doc, ViewSchedule vs,
                                      List<View> views, List<string> warnings,
                                      List<string> report)
        {
            // An existing sheet is matched only by exact name, and placeholder sheets are skipped.
            // If several sheets share the name, the first one collected is used.
            ViewSheet sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .FirstOrDefault(s => !s.IsPlaceholder && s.Name == SheetName);
            bool created = false;

            // Types are ordered by Score ascending, lowest first. An exact family and type match
            // scores 0, a matching type name 1, any type of the family 2, a name containing А3 3,
            // one containing А2 4, and anything else 5.
            FamilySymbol title = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .OrderBy(t => Score(t))
                .FirstOrDefault();
            // Any score above 0 means a fallback type was chosen, and the user is warned about it.
            if (title != null && Score(title) > 0)
                warnings.Add("«ADSK_ОсновнаяНадпись: Форма 3» штампи топилмади — «" + title.FamilyName + ": " + title.Name + "» олинди.");

            // эски лист бўлса — штамп типини «Форма 3» га бур
            if (sheet != null && title != null)
            foreach (Element tb in new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements())
                if (tb.GetTypeId() != title.Id && Score(title) == 0)
                {
                    // A failed retype is recorded as a warning, and the loop carries on with the
                    // remaining instances.
                    try { tb.ChangeTypeId(title.Id); }
                    catch (Exception e) { warnings.Add("Штампни алмаштириб бўлмади: " + e.Message); }
                }

            if (sheet == null)
            {
                // Without any title block type no sheet can be created, so the method returns
                // null.
                if (title == null) { warnings.Add("Лист яратилмади: лойиҳада штамп (основная надпись) оиласи йўқ."); return null; }
                sheet = ViewSheet.Create(doc, title.Id);
                // Failures to set the name or number are swallowed, and the sheet keeps the values
                // it received at creation.
                try { sheet.Name = SheetName; } catch { }
                // FreeNumber picks the lowest positive integer not used as a number by another
                // sheet.
                try { sheet.SheetNumber = FreeNumber(doc, sheet); } catch { }
                created = true;
            }

            // WriteSection returns how many parameters accepted the value. Zero means neither the
            // sheet nor its title blocks has a writable string parameter whose name contains
            // "раздел".
            if (WriteSection(doc, sheet) == 0)
                warnings.Add("Листда «Раздел проекта» параметри топилмади — «АР» ёзилмади.");
            // Regeneration makes the bounding box of a new or retyped title block current before
            // the frame is read.
            doc.Regenerate();

            // рамка ва штамп ҳолати
            Element tbi = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstOrDefault();
            // Revit stores lengths in feet, so 1 mm is 1/304.8 ft. Every offset below is a
            // millimetre count multiplied by this factor.
            double mm = 1.0 / 304.8;
            XYZ min, max;
            ReadFrame(tbi, sheet, mm, out min, out max);
            // The schedule anchor sits 25 mm right of the frame's left edge and 10 mm below its
            // top. For example, a frame from (0,0) to (420,297) mm gives an anchor at (25, 287)
            // mm.
            double maxX = min.X + 25 * mm;                 // хошия
            double top  = max.Y - 10 * mm;                 // жадвалнинг юқори чизиғи
            // left is the x at which views may start. It stays at the margin when there is no
            // schedule or its box cannot be read.
            double left = maxX;

            // спецификация ва унинг тугаш чегаралари (разверткалар шунга жойлашади)
            if (vs != null)
            {
                // An instance of the same schedule already on this sheet is reused without moving
                // it, so reruns do not stack copies.
                ScheduleSheetInstance si = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .FirstOrDefault(i => i.ScheduleId == vs.Id && i.OwnerViewId == sheet.Id);
                if (si == null)
                {
                    try { si = ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, new XYZ(maxX, top, 0)); report.Add(PelraRel.Core.Localization.Lang.Pick("Жадвал листга қўйилди.", "Спецификация размещена на листе.")); }
                    catch (Exception e) { warnings.Add("Жадвални листга қўйиб бўлмади: " + e.Message); }
                }
                doc.Regenerate();
                BoundingBoxXYZ sb = si != null ? si.get_BoundingBox(sheet) : null;
                // Views to the right of the schedule start 10 mm past its right edge.
                if (sb != null) left = sb.Max.X + 10 * mm;   // спецификациядан ўнгдаги бўш майдон
            }
            // schedBottom defaults to the top line, so with no schedule the second Layout row
            // starts 10 mm below the top.
            double schedBottom = top;                      // спецификациянинг пасткиси
            if (vs != null)
            {
                // The instance is looked up again so that a freshly created instance and one
                // already present both supply the schedule's bottom edge.
                ScheduleSheetInstance si = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .FirstOrDefault(i => i.ScheduleId == vs.Id && i.OwnerViewId == sheet.Id);
                BoundingBoxXYZ sb = si != null ? si.get_BoundingBox(sheet) : null;
                if (sb != null) schedBottom = sb.Min.Y;
            }

            // мавжуд разверткалар ва янги қўйилганлари
            List<Viewport> vps = new List<Viewport>();
            List<Viewport> existing = new List<Viewport>();
            // A null views list is treated as empty. Views already on this sheet go to existing
            // and are not recreated.
            foreach (View v in views ?? new List<View>())
            {
                Viewport vp = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(Viewport)).Cast<Viewport>()
                    .FirstOrDefault(x => x.ViewId == v.Id);
                if (vp != null) { existing.Add(vp); continue; }
                // New viewports get a provisional centre 50 mm right of and below the free corner.
                // Because any addition triggers the layout block below, they are then
                // repositioned.
                try { vps.Add(Viewport.Create(doc, sheet.Id, v.Id, new XYZ(left + 50 * mm, top - 50 * mm, 0))); }
                catch (Exception e) { warnings.Add(PelraRel.Core.Localization.Lang.Pick("«" + v.Name + "» листга қўйилмади: ", "«" + v.Name + "» не размещён на листе: ") + e.Message); }
            }
            int added = vps.Count;

            // сиғмаса — лист форматини катталаштириш
            doc.Regenerate();
            ColumnDocumentationService svc = new ColumnDocumentationService(doc);
            ColumnDocumentationService.SheetFormat fmt;
            bool hasFmt = svc.TryGetSheetFormat(sheet, out fmt);
            // A format numbered below 3, or one multiplied by K > 1, also forces a relayout. The
            // search then restarts at single А3, so an enlarged sheet can shrink back when the
            // content allows.
            bool needMulti = hasFmt && (fmt.A < 3 || fmt.K > 1);
            if (added > 0 || needMulti || !StillFits(existing, vs, doc, sheet, min, max, mm))
            {
            // Existing viewports come first in the list, so Layout packs them ahead of the new
            // ones.
            List<Viewport> all = existing.Concat(vps).ToList();
            bool done = false;
            // i0 and j0 track the format currently on the sheet. Without a format, i0 = -1 marks a
            // single pass on the current frame.
            int i0 = hasFmt ? fmt.A : -1, j0 = hasFmt ? fmt.K : 1;
            // Formats are tried in this fixed order, and the loop stops at the first one where
            // Layout succeeds. The labels run А3, А2, А1, А0, А1×3, А0×2.
            foreach (var fj in hasFmt
                ? new[] { (3, 1), (2, 1), (1, 1), (0, 1), (1, 3), (0, 2) }
                : new[] { (-1, 1) })
            {
                int i = fj.Item1, j = fj.Item2;
                // The format is changed only when it differs from the current one, and a format
                // the service refuses is skipped.
                if (hasFmt && (i != i0 || j != j0))
                {
                    if (!svc.SetSheetFormat(sheet, new ColumnDocumentationService.SheetFormat(i, j))) continue;
                    i0 = i; j0 = j;
                    // After a format change, the frame, margin, top line and free corner are
                    // recomputed. The schedule is moved back to the new anchor, and its fresh box
                    // gives new left and schedBottom values.
                    ReadFrame(tbi, sheet, mm, out min, out max);
                    maxX = min.X + 25 * mm; top = max.Y - 10 * mm; left = maxX;
                    schedBottom = top;
                    ScheduleSheetInstance si2 = vs == null ? null : new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                        .Cast<ScheduleSheetInstance>().FirstOrDefault(x => x.ScheduleId == vs.Id && x.OwnerViewId == sheet.Id);
                    if (si2 != null)
                    {
                        si2.Point = new XYZ(maxX, top, 0);
                        doc.Regenerate();
                        BoundingBoxXYZ sb = si2.get_BoundingBox(sheet);
                        if (sb != null) { left = sb.Max.X + 10 * mm; schedBottom = sb.Min.Y; }
                    }
                }
                // Layout moves viewports as it goes, so a failed attempt can leave some of them
                // repositioned before the next format is tried.
                done = Layout(all, min, max, left, maxX, top, schedBottom, mm);
                if (done)
                {
                    // For example, i0 = 1 and j0 = 3 give "А1×3", while j0 = 1 gives "А1".
                    string f = "А" + i0 + (j0 > 1 ? "×" + j0 : "");
                    // Nothing is reported for single А3 or for an unknown format; only a real
                    // enlargement is announced.
                    if (i0 >= 3 && j0 <= 1) break;
                    if (i0 < 0) break;
                    report.Add(PelraRel.Core.Localization.Lang.Pick("Развертка сиғмагани учун лист формати " + f + " га катталаштирилди.", "Развертка не поместилась — формат листа увеличен до " + f + "."));
                    break;
                }
            }
            if (!hasFmt) warnings.Add(PelraRel.Core.Localization.Lang.Pick("Штампда «Формат» параметри топилмади — лист катталаштирилмади.", "В штампе не найден параметр «Формат» — лист не увеличен."));
            if (!done)
            {
                // Only viewports that lie outside the frame or overlap an earlier one are moved
                // beside the sheet, and n is how many were moved.
                int n = PlaceOutside(all, min, max, top, mm);
                warnings.Add(PelraRel.Core.Localization.Lang.Pick("Развертка 1:50 да листга сиғмади: " + n + " та кўриниш лист рамкасидан ўнгга қўйилди — қўлда жойланг.", "Развертка в 1:50 не помещается на лист: видов справа от рамки: " + n + " — разместите вручную."));
            }
            }
            if (added > 0) report.Add(PelraRel.Core.Localization.Lang.Pick("Развертка листга қўйилди (" + added + " та кўриниш).", "Развертка размещена на листе (видов: " + added + ")."));

            report.Add(PelraRel.Core.Localization.Lang.Pick((created ? "Лист яратилди: «" : "Лист: «") + sheet.SheetNumber + " — " + sheet.Name + "», раздел «АР».", (created ? "Лист создан: «" : "Лист: «") + sheet.SheetNumber + " — " + sheet.Name + "», раздел «АР»."));
            return sheet;
        }

        /// <summary>
        /// Бошқа листларда банд бўлмаган энг кичик рақамни лист номери сифатида қайтаради.
        /// </summary>
        private static string FreeNumber(Document doc, ViewSheet self)
        {
            // Only sheet numbers that parse as integers after trimming count as used, and this
            // sheet itself is skipped. For example, existing numbers 1, 2, 4 and a non-numeric one
            // yield 3.
            HashSet<int> used = new HashSet<int>();
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (s.Id == self.Id) continue;
                int n; if (int.TryParse((s.SheetNumber ?? string.Empty).Trim(), out n)) used.Add(n);
            }
            int k = 1; while (used.Contains(k)) k++;
            return k.ToString();
        }

        private static void ReadFrame(Element tbi, ViewSheet sheet, double mm,
                                      out XYZ min, out XYZ max)
        {
            BoundingBoxXYZ b = tbi != null ? tbi.get_BoundingBox(sheet) : null;
            min = b != null ? b.Min : XYZ.Zero;
            // With no title block instance, the frame falls back to 420 × 297 mm at the origin.
            max = b != null ? b.Max : new XYZ(420 * mm, 297 * mm, 0);
        }

        /// <summary>
        /// Each viewport must lie inside the frame, stay out of the bottom-right zone right of
        /// max.X − 190 mm and below min.Y + 60 mm, and not overlap the schedule. Viewports are not
        /// checked against each other.
        /// </summary>
        private static bool StillFits(List<Viewport> vps, ViewSchedule vs, Document doc,
                                      ViewSheet sheet, XYZ min, XYZ max, double mm)
        {
            BoundingBoxXYZ sb = vs == null ? null : new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>().Where(i => i.ScheduleId == vs.Id && i.OwnerViewId == sheet.Id)
                .Select(i => i.get_BoundingBox(sheet)).FirstOrDefault();
            double rightLimit = max.X - 190*mm, schedTop = min.Y + 60*mm;
            foreach (Viewport vp in vps)
            {
                Outline o = vp.GetBoxOutline();
                XYZ bMin = o.MinimumPoint, bMax = o.MaximumPoint;
                if (bMin.X < min.X || bMin.Y < min.Y || bMax.X > max.X || bMax.Y > max.Y) return false;
                // On a 420 × 297 mm frame, a viewport whose right edge passes 230 mm and whose
                // bottom is below 60 mm fails this check.
                if (bMax.X > rightLimit && bMin.Y < schedTop) return false;   // ўнг пастки бурчакдаги штамп устига тушади
                // The strict inequalities mean that boxes which only touch at an edge do not count
                // as overlapping.
                if (sb != null && bMin.X < sb.Max.X && sb.Min.X < bMax.X && bMin.Y < sb.Max.Y && sb.Min.Y < bMax.Y) return false;
            }
            return true;
        }

        /// <summary>
        /// Разверткаларни қатор-қатор жойлайди: аввал спецификациядан ўнгда, кейин унинг остида;
        /// ўнг пастки бурчакдаги штамп устига туширмайди.
        /// </summary>
        private static bool Layout(List<Viewport> vps, XYZ min, XYZ max, double rightX, double leftX,
                                   double top, double schedBottom, double mm)
        {
            // gap is in millimetres and is multiplied by mm wherever it is used.
            const double gap = 5;
            double rightLimit = max.X - 190 * mm, schedTop = min.Y + 60 * mm;
            double foot = min.Y + 5*mm, topY = max.X - 5*mm;
            // Each row holds {start x, end x, lowest bottom y, top y}. Row 0 is the strip right of
            // the schedule, down to 5 mm above the frame bottom. Row 1 lies under the schedule,
            // from the margin to 5 mm short of row 0's start.
            var rows = new List<double[]>
            {
                new double[] { rightX, topY, foot, top },
                new double[] { leftX, rightX - gap*mm, foot, schedBottom - 10*mm }
            };
            int ri = 0;
            // This is shelf packing: x is the next free left edge, y the top of the current shelf,
            // and runH the tallest view on that shelf.
            double x = rows[0][0], y = rows[0][3], runH = 0;
            foreach (Viewport vp in vps)
            {
                Outline b = vp.GetBoxOutline();
                double w = b.MaximumPoint.X - b.MinimumPoint.X, h = b.MaximumPoint.Y - b.MinimumPoint.Y;
                bool placed = false;
                while (!placed && ri < rows.Count)
                {
                    double[] row = rows[ri];
                    // Suppose left = 190 mm and row 0 ends at 415 mm. A 120 mm view at x = 190
                    // ends at 310 and is placed, moving x to 315. A second 120 mm view would end
                    // at 435, so it wraps to x = 190, and y drops by the first view's height plus
                    // 5 mm.
                    if (x > row[0] && x + w > row[1]) { x = row[0]; y -= runH + gap * mm; runH = 0; }
                    double ny = y - h;
                    bool clash = (x + w > rightLimit) && ny < schedTop;
                    if (x + w <= row[1] && ny >= row[2] && !clash)
                    { vp.SetBoxCenter(new XYZ(x + w / 2, y - h / 2, 0)); x += w + gap * mm; runH = Math.Max(runH, h); placed = true; }
                    else if (x > row[0]) { x = row[0]; y -= runH + gap * mm; runH = 0; if (y - h < row[2]) { ri++; if (ri < rows.Count) { x = rows[ri][0]; y = rows[ri][3]; runH = 0; } } }
                    else { ri++; if (ri < rows.Count) { x = rows[ri][0]; y = rows[ri][3]; runH = 0; } }
                }
                // A single view that fits in no row fails the whole layout, and views placed
                // before it keep their new positions.
                if (!placed) return false;
            }
            return true;
        }

        /// <summary>
        /// Жой топилмаганда — рамкадан чиқиб кетган ёки бошқасини кесган кўринишларни
        /// лист рамкасидан ўнгга қўяди. Жойлаш фойдаланувчида қолади.
        /// </summary>
        private static int PlaceOutside(List<Viewport> vps, XYZ min, XYZ max, double top, double mm)
        {
            int moved = 0;
            // Moved views stack downward in one column starting 15 mm right of the frame at the
            // top line, with 5 mm between them.
            double x = max.X + 15 * mm, y = top;
            for (int i = 0; i < vps.Count; i++)
            {
                Outline b = vps[i].GetBoxOutline();
                bool clash = b.MinimumPoint.X < min.X || b.MaximumPoint.X > max.X
                          || b.MinimumPoint.Y < min.Y || b.MaximumPoint.Y > max.Y;
                // Overlap is tested only against earlier viewports at their current positions, so
                // of two overlapping views the later one moves.
                for (int j = 0; j < i && !clash; j++)
                {
                    Outline o = vps[j].GetBoxOutline();
                    clash = b.MinimumPoint.X < o.MaximumPoint.X && o.MinimumPoint.X < b.MaximumPoint.X
                         && b.MinimumPoint.Y < o.MaximumPoint.Y && o.MinimumPoint.Y < b.MaximumPoint.Y;
                }
                if (!clash) continue;
                double w = b.MaximumPoint.X - b.MinimumPoint.X;
                double h = b.MaximumPoint.Y - b.MinimumPoint.Y;
                vps[i].SetBoxCenter(new XYZ(x + w / 2, y - h / 2, 0));
                y -= h + 5 * mm;
                moved++;
            }
            return moved;
        }

        /// <summary>
        /// Writes Section into every writable string parameter whose name contains "раздел" in any
        /// case, on the sheet and on each of its title block instances. Exceptions from Set count
        /// as failed writes.
        /// </summary>
        private static int WriteSection(Document doc, ViewSheet sheet)
        {
            int n = 0;
            List<Element> items = new List<Element> { sheet };
            items.AddRange(new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements());
            foreach (Element it in items)
                foreach (Parameter p in it.Parameters)
                {
                    if (p.Definition == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    string nm = p.Definition.Name.ToLowerInvariant();
                    if (!nm.Contains("раздел")) continue;
                    try { if (p.Set(Section)) n++; } catch { }
                }
            return n;
        }

        internal static int Score(FamilySymbol t)
        {
            // Spaces are stripped from the family name only; the type name is just trimmed.
            string fam = ((t.FamilyName ?? string.Empty).Replace(" ", "")).ToLowerInvariant();
            string nm = (t.Name ?? string.Empty).Trim().ToLowerInvariant();
            bool adsk = fam == TitleFamily.ToLowerInvariant();
            if (adsk && nm == TitleType.ToLowerInvariant()) return 0;
            if (nm == TitleType.ToLowerInvariant()) return 1;
            if (adsk) return 2;

            // After upper-casing, Latin A is replaced with Cyrillic А, so both spellings of "А3"
            // match.
            string s = ((t.FamilyName + " " + t.Name)
                          .ToUpperInvariant()).Replace('A', 'А');
            if (s.Contains("А3")) return 3;
            if (s.Contains("А2")) return 4;
            return 5;
        }
    }
}
