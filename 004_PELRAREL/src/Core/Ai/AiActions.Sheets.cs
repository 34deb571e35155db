/*
 * Creates sheets and section views for AI actions and builds the text shown on their confirmation
 * cards. CreateSheets picks a title block through FindTitleBlock's chain of looser matches and
 * numbers sheets after the first with NextNumber. CreateSections resolves target elements, a
 * section view type and an optional template. For each element it finds the long axis with
 * AlongDirection and builds a fitted section box with Section. Each create method does all its
 * writes in one transaction and appends new element ids to the caller's created list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelraRel.Core.Ai
{
    public static partial class AiActions
    {
        // ── Тасдиқлаш карточкаси учун тавсиф ──

        internal static string DescribeDoc(AiAction a) => a.Name switch
        {
            "create_sheets" => "Листлар: " + Math.Max(1, Int(a, "count", 1)) + " та"
                               + (Has(a, "number") ? ", рақам «" + Get(a, "number") + "» дан" : "")
                               + (Has(a, "names") ? ", номи «" + Get(a, "names") + "»" : (Has(a, "name") ? ", номи «" + Get(a, "name") + "»" : ""))
                               + ", штамп «" + (Has(a, "title_block") ? Get(a, "title_block") : "ADSK_ОсновнаяНадпись")
                               + " / " + (Has(a, "title_type") ? Get(a, "title_type") : "Форма 3") + "»",
            "create_sections" => "Кесимлар (" + (Get(a, "direction") == "long" ? "бўйлама"
                                    : Get(a, "direction") == "cross" ? "кўндаланг"
                                    : "бўйлама + кўндаланг") + "): " + TargetTitle(a)
                               + (Has(a, "view_template") ? ", шаблон «" + Get(a, "view_template") + "»" : ""),
            "place_views" => "Листга жойлаш: «" + (Has(a, "sheet") ? Get(a, "sheet") : "янги лист")
                             + "» ← " + (Has(a, "views") ? "видлар «" + Get(a, "views") + "»" : "")
                             + (Has(a, "schedules") ? (Has(a, "views") ? ", " : "") + "жадваллар «" + Get(a, "schedules") + "»" : ""),
            "duplicate_schedule" => "Жадвал нусхаси: «" + Get(a, "source") + "» → «"
                                    + (Has(a, "new_name") ? Get(a, "new_name") : Get(a, "source") + " " + Get(a, "filter_value")) + "»"
                                    + (Has(a, "filter_value") ? ", фильтр " + (Has(a, "filter_field") ? Get(a, "filter_field") : "Марка") + " = " + Get(a, "filter_value") : "")
                                    + (Has(a, "sheet") ? ", листга «" + Get(a, "sheet") + "»" : ""),
            _ => null
        };

        static bool CreateSheets(Document doc, AiAction a, List<ElementId> created, out string result)
        {
            // Count is clamped to 1..50, so 0 gives 1 and 80 gives 50.
            int count = Math.Max(1, Math.Min(50, Int(a, "count", 1)));
            FamilySymbol tb = FindTitleBlock(doc, Has(a, "title_block") ? Get(a, "title_block") : "ОсновнаяНадпись",
                                             Has(a, "title_type") ? Get(a, "title_type") : "Форма 3");
            if (tb == null) { result = "лойиҳада штамп (Title Block) оиласи йўқ"; return false; }

            var names = SplitList(Has(a, "names") ? Get(a, "names") : Get(a, "name"));
            // Existing sheet numbers are compared ignoring case; numbers assigned in this run are
            // added too, so a generated series cannot collide with itself.
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            string startNum = Has(a, "number") ? Get(a, "number") : null;

            var made = new List<string>();
            using (var t = new Transaction(doc, "PelraRel AI — листлар"))
            {
                t.Start();
                // A family symbol has to be active before instances of it can be placed, so it is
                // activated inside the transaction.
                if (!tb.IsActive) tb.Activate();
                for (int i = 0; i < count; i++)
                {
                    var sheet = ViewSheet.Create(doc, tb.Id);
                    if (startNum != null)
                    {
                        // The first sheet takes the given number as is; sheet i takes
                        // NextNumber(start, i).
                        string num = i == 0 ? startNum : NextNumber(startNum, i);
                        // Any clash rolls back the whole transaction, so sheets already made in
                        // this loop are undone as well.
                        if (taken.Contains(num))
                        { t.RollBack(); result = "«" + num + "» рақамли лист аллақачон бор — бошқа рақам беринг"; return false; }
                        sheet.SheetNumber = num;
                        taken.Add(num);
                    }
                    // Names past the end of the list repeat the last name with a counter starting
                    // at 2. With names ["Plan","Facade"] and count 4, the sheets are named Plan,
                    // Facade, "Facade 2" and "Facade 3".
                    string nm = names.Count == 0 ? null : (i < names.Count ? names[i] : names[names.Count - 1] + " " + (i - names.Count + 2));
                    // With no name, Revit's default sheet name is kept. Without a start number,
                    // the sheet number Revit assigned is kept and reported.
                    if (!string.IsNullOrWhiteSpace(nm)) sheet.Name = nm;
                    created.Add(sheet.Id);
                    made.Add(sheet.SheetNumber + " — " + sheet.Name);
                }
                t.Commit();
            }
            // Only the first five sheets are listed; an ellipsis marks the rest.
            result = made.Count + " та лист («" + tb.FamilyName + " : " + tb.Name + "»): "
                     + string.Join("; ", made.Take(5)) + (made.Count > 5 ? "…" : "");
            return true;
        }

        static FamilySymbol FindTitleBlock(Document doc, string family, string type)
        {
            // Match tiers: family contains the family text and the type name matches exactly; then
            // both contain the text; then family only; then any title block. An empty family or
            // type text never matches, so those tiers are skipped. The result is null only when
            // the project has no title block types.
            var all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().ToList();
            Func<string, string, bool> has = (s, part) => !string.IsNullOrEmpty(part)
                                                          && (s ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
            return all.FirstOrDefault(s => has(s.FamilyName, family) && string.Equals(s.Name, type, StringComparison.OrdinalIgnoreCase))
                   ?? all.FirstOrDefault(s => has(s.FamilyName, family) && has(s.Name, type))
                   ?? all.FirstOrDefault(s => has(s.FamilyName, family))
                   ?? all.FirstOrDefault();
        }

        static string NextNumber(string start, int step)
        {
            // Walks back over trailing digits to split "A-101" into head "A-" and digits "101".
            int cut = start.Length;
            while (cut > 0 && char.IsDigit(start[cut - 1])) cut--;
            // No trailing digits: "AR" with step 1 becomes "AR-2".
            if (cut == start.Length) return start + "-" + (step + 1);   // рақамсиз → “A-2”
            string head = start.Substring(0, cut);
            string digits = start.Substring(cut);
            // Adds step and zero-pads to the original width: "A-009" with step 1 becomes "A-010".
            // PadLeft never cuts, so "99" with step 1 becomes "100".
            return head + (long.Parse(digits, CultureInfo.InvariantCulture) + step)
                              .ToString(CultureInfo.InvariantCulture).PadLeft(digits.Length, '0');
        }

        // ── create_sections ──

        static bool CreateSections(UIDocument uidoc, AiAction a, List<ElementId> created, out string result)
        {
            var doc = uidoc.Document;
            var targets = Targets(uidoc, a, created).Select(doc.GetElement).Where(OnPlan).ToList();
            if (targets.Count == 0)
            { result = "кесим учун элемент йўқ (танланг ёки category беринг)"; return false; }
            // More than 30 elements is refused outright rather than cut down to 30.
            if (targets.Count > 30)
            { result = targets.Count + " та элемент — бир режада кўпи билан 30 та (level ёки names билан торайтиринг)"; return false; }

            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(v => v.ViewFamily == ViewFamily.Section);
            if (vft == null) { result = "лойиҳада кесим (Section) тури йўқ"; return false; }

            View template = null;
            if (Has(a, "view_template"))
            {
                string tn = Get(a, "view_template");
                // Among section templates whose name contains the text, an exact name match
                // (ignoring case) is sorted first.
                template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => v.IsTemplate && v.ViewType == ViewType.Section)
                    .OrderBy(v => string.Equals(v.Name, tn, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .FirstOrDefault(v => v.Name.IndexOf(tn, StringComparison.OrdinalIgnoreCase) >= 0);
                if (template == null) { result = "«" + tn + "» номли кесим шаблони топилмади"; return false; }
            }

            string dir = Get(a, "direction");
            // "long" gives only the long section, "cross" gives only the cross section, and any
            // other or missing value gives both.
            bool wantLong = dir != "cross", wantCross = dir != "long";
            // The margin defaults to 300 mm, converted to feet, and is added on every side of the
            // box.
            double margin = Num(a, "margin_mm", 300) / MmPerFt;
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            int made = 0;

            using (var t = new Transaction(doc, "PelraRel AI — кесимлар"))
            {
                t.Start();
                foreach (var el in targets)
                {
                    XYZ along = AlongDirection(el);
                    // Rotates the long axis 90° in plan: (x, y) becomes (−y, x).
                    XYZ across = new XYZ(-along.Y, along.X, 0);
                    // A null view gives the element's model-space bounding box.
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    string elLabel = ElementLabel(el);
                    if (wantLong)
                    {
                        var s = Section(doc, vft.Id, bb, along, margin);
                        // The shared set of existing view names goes to Finish along with each new
                        // section's label.
                        Finish(s, template, elLabel + " — бўйлама", taken);
                        created.Add(s.Id); made++;
                    }
                    if (wantCross)
                    {
                        var s = Section(doc, vft.Id, bb, across, margin);
                        Finish(s, template, elLabel + " — кўндаланг", taken);
                        created.Add(s.Id); made++;
                    }
                }
                t.Commit();
            }
            result = made + " та кесим (" + targets.Count + " та элемент)" + (template != null ? ", шаблон «" + template.Name + "»" : "");
            return true;
        }

        /// <summary>Элементнинг узун ўқи: чизиқли жойлашув ёки HandOrientation, бўлмаса X ўқи.</summary>
        static XYZ AlongDirection(Element e)
        {
            if (e.Location is LocationCurve lc && lc.Curve != null)
            {
                // The curve is flattened to XY. A vertical or zero-length curve falls through to
                // the next rule.
                var d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                d = new XYZ(d.X, d.Y, 0);
                if (d.GetLength() > 1e-6) return d.Normalize();
            }
            if (e is FamilyInstance fi)
            {
                // Any exception from reading HandOrientation is swallowed, and the global X axis
                // is used instead.
                try
                {
                    var h = fi.HandOrientation;
                    h = new XYZ(h.X, h.Y, 0);
                    if (h.GetLength() > 1e-6) return h.Normalize();
                }
                catch { }
            }
            return XYZ.BasisX;
        }

        /// <summary>Кесим қутиси: X — узунлик, Y — баландлик, Z — чуқурлик, ҳар бири ±margin.</summary>
        static ViewSection Section(Document doc, ElementId vftId, BoundingBoxXYZ bb, XYZ dir, double margin)
        {
            // right = dir × Z, so BasisX, BasisY and BasisZ (dir, up, right) form a right-handed
            // frame. For dir = X, right = −Y.
            var center = (bb.Min + bb.Max) / 2;
            var up = XYZ.BasisZ;
            var right = dir.CrossProduct(up);
            double halfX = 0, halfY = 0;
            // Projects all eight corners onto the view axes, which fits the world-aligned box to
            // the rotated direction. A 10×2 ft box with dir = X gives halfX 5 and halfY 1.
            foreach (var c in Corners(bb))
            {
                var v = c - center;
                halfX = Math.Max(halfX, Math.Abs(v.DotProduct(dir)));
                halfY = Math.Max(halfY, Math.Abs(v.DotProduct(right)));
            }
            double halfZ = (bb.Max.Z - bb.Min.Z) / 2;
            var tr = Transform.Identity;
            tr.Origin = center;
            tr.BasisX = dir;
            tr.BasisY = up;
            tr.BasisZ = right;
            // Depth in local Z runs from −halfY to +halfY, so the view covers the whole element
            // across its width and not just one side of the cut.
            var box = new BoundingBoxXYZ
            {
                Transform = tr,
                Min = new XYZ(-halfX - margin, -halfZ - margin, -halfY - margin),   // X — кесим узунлиги; Y — баландлик; Z — чуқурлик
                Max = new XYZ(halfX + margin, halfZ + margin, halfY + margin)
            };
            return ViewSection.CreateSection(doc, vftId, box);
        }
    }
}
