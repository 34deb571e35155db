/*
 * Draws a fixed set of sandwich-panel junction details as 1:20 drafting views and lays them out on
 * a summary sheet, optionally with a schedule. Create first deletes earlier output by name, then
 * picks a drafting view type and a text type, and builds each view through Make, which points the
 * shared _v field at the new view before calling one drawing method. The drawing methods work in
 * millimetres through L, Rect, Poly, Text and Dim, which convert to feet and swallow API failures.
 * Sheet then places the viewports row by row and passes any schedule to Measure and PlaceSpec,
 * which may split it across extra numbered sheets counted in _sheets.
 */
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel;

/// <summary>
/// Сэндвич-панел узеллари: алоҳида «Чертёжный вид» видлар (1:20)
/// + умумлаштирувчи варақ (спецификация билан).
/// </summary>
internal sealed class SpNodeDrawings
{
    /// <summary>
    /// Every generated view name starts with this, and DeleteOld matches it ordinally, so changing
    /// it would leave views from earlier runs undeleted.
    /// </summary>
    public const string Prefix = "PelraRel — Узел ";
    /// <summary>
    /// Used for the first sheet and every continuation sheet, and DeleteOld removes every sheet
    /// whose name equals it exactly.
    /// </summary>
    public const string SheetName = "Узлы сэндвич-панелей";

    private readonly Document _doc;
    /// <summary>
    /// Panel thickness in millimetres, used both as a drawing coordinate and in label texts.
    /// </summary>
    private readonly double _t;
    /// <summary>
    /// The view being drawn right now; Make sets it and every drawing helper writes into it, so the
    /// helpers only make sense inside a draw method run by Make.
    /// </summary>
    private ViewDrafting _v = null!;
    /// <summary>
    /// Null or invalid makes Text skip labels without error.
    /// </summary>
    private ElementId? _textType;
    private const double Mm = 1.0 / 304.8;   // мм → фут
    private int _sheets = 1;                 // яратилган варақлар сони

    public SpNodeDrawings(Document doc, double thickMm)
    {
        _doc = doc;
        _t = thickMm;
    }

    /// <summary>Видларни чиқаради ва умумлаштирувчи варақни йиғади;
    /// spec берилса — у ҳам варақга жойлаштирилади.</summary>
    public string Create(ViewSchedule? spec)
    {
        // Cleanup comes first so the view names set later do not clash with views left by a
        // previous run.
        DeleteOld();
        // Only the first drafting view type is used; without one nothing is drawn and a message is
        // returned instead of an exception.
        var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
        if (vft is null) return "Узел чизмалари: «Чертёжный вид» тури топилмади.";

        // энг кичик, 1,8 мм дан кам бўлмаган матн тури; топилмаса — биринчи матн тури
        _textType = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
            .Select(x => new { x.Id, H = x.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 1 })
            .Where(x => x.H >= 0.005905511811023622)
            .OrderBy(x => x.H).Select(x => x.Id).FirstOrDefault()
            ?? new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).FirstElementId();

        // Each Make call draws immediately, in list order; views whose creation or drawing failed
        // come back null and are filtered out, so the reported count can be below seven.
        var views = new List<ViewDrafting>
        {
            Make(vft, "ПХГ-3 — промежуточная опора панели", Phg3),
            Make(vft, "ПХГ-2 — стык панелей на опоре", Phg2),
            Make(vft, "1.3 — Цоколь", Base),
            Make(vft, "1.5 — Наружный угол", OuterCorner),
            Make(vft, "1.4 — Внутренний угол", InnerCorner),
            Make(vft, "1.8 — Оконный откос (горизонтальный разрез)", WindowJamb),
            Make(vft, "1.9 — Оконный отлив (вертикальный разрез)", WindowSill),
        }.Where(v => v is not null).ToList();

        // Sheet returns null on any failure, and the message below then omits the sheet part.
        var sheet = Sheet(views!, spec);
        // Example: seven views with the schedule spread over three sheets reports 7 views, the
        // first sheet, and "+2" continuation sheets.
        return $"Узел чизмалари: {views.Count} та чертёжный вид" +
            (sheet is not null
                ? ", варақ «" + sheet.SheetNumber + " — " + sheet.Name + "»"
                  + (_sheets > 1 ? " (+" + (_sheets - 1) + " варақ — жадвал давоми)" : "")
                : "") + ".";
    }

    /// <summary>Олдин яратилган варақлар ва «PelraRel — Узел …» видларини ўчиради
    /// (қайта яратишда дубликат бўлмасин).</summary>
    private void DeleteOld()
    {
        // Sheets are matched by exact name and views by ordinal prefix; all ids are gathered first
        // and deleted in one call, and any deletion error is swallowed.
        var ids = new List<ElementId>();
        foreach (var s in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            if (s.Name == SheetName) ids.Add(s.Id);
        foreach (var v in new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>())
            if (v.Name.StartsWith(Prefix, StringComparison.Ordinal))
                ids.Add(v.Id);
        if (ids.Count > 0) try { _doc.Delete(ids); } catch { }
    }

    /// <summary>
    /// Assigns _v before draw runs, since every helper draws into _v. A failed rename keeps the
    /// default name, which the prefix search in DeleteOld will not match later. Any exception from
    /// creating or drawing makes the view drop out of the result as null.
    /// </summary>
    private ViewDrafting? Make(ViewFamilyType vft, string name, Action draw)
    {
        try
        {
            _v = ViewDrafting.Create(_doc, vft.Id);
            try { _v.Name = Prefix + name; } catch { }
            // Coordinates stay in real millimetres; the 1:20 scale only sets how large the view
            // appears on the sheet.
            _v.Scale = 20;
            draw();
            return _v;
        }
        catch { return null; }
    }

    // ---- чизиш ёрдамчилари (коорд. мм; 1:20) ----

    private DetailCurve? L(double x1, double y1, double x2, double y2)
    {
        // A segment shorter than half a millimetre along both axes is skipped and returns null,
        // e.g. L(10, 10, 10.3, 10) draws nothing; Dim relies on that null.
        if (Math.Abs(x1 - x2) < 0.5 && Math.Abs(y1 - y2) < 0.5) return null;
        try
        {
            // Millimetres are multiplied by Mm to reach Revit's internal feet; any API failure
            // yields null so one bad line does not abort the detail.
            return _doc.Create.NewDetailCurve(_v,
                Line.CreateBound(new XYZ(x1 * Mm, y1 * Mm, 0), new XYZ(x2 * Mm, y2 * Mm, 0)));
        }
        catch { return null; }
    }

    /// <summary>
    /// Four separate edges; a degenerate side is dropped by L.
    /// </summary>
    private void Rect(double x1, double y1, double x2, double y2)
    {
        L(x1, y1, x2, y1); L(x2, y1, x2, y2); L(x2, y2, x1, y2); L(x1, y2, x1, y1);
    }

    /// <summary>
    /// Takes x,y pairs and joins consecutive points into an open path, so Poly(0,0,10,0,10,10)
    /// draws two segments and a trailing unpaired value is ignored.
    /// </summary>
    private void Poly(params double[] xy)
    {
        for (int i = 0; i + 3 < xy.Length; i += 2) L(xy[i], xy[i + 1], xy[i + 2], xy[i + 3]);
    }

    /// <summary>
    /// The point is the note's insertion point in millimetres; labels are skipped when no usable
    /// text type was found.
    /// </summary>
    private void Text(double x, double y, string s)
    {
        if (_textType is null || _textType == ElementId.InvalidElementId) return;
        try { TextNote.Create(_doc, _v.Id, new XYZ(x * Mm, y * Mm, 0), s, _textType); } catch { }
    }

    /// <summary>
    /// Draws two 40 mm tick lines across the measured points and dimensions between their
    /// references. With horizontal the ticks are vertical and the dimension line runs at y1 + off,
    /// otherwise at x1 + off. Example: Dim(700, 0, 700, t, 60, false) puts ticks at y=0 and y=t and
    /// a vertical dimension line at x=760.
    /// </summary>
    private void Dim(double x1, double y1, double x2, double y2, double off, bool horizontal)
    {
        try
        {
            DetailCurve? a, b;
            if (horizontal)
            {
                a = L(x1, y1 - 20, x1, y1 + 20); b = L(x2, y2 - 20, x2, y2 + 20);
            }
            else
            {
                a = L(x1 - 20, y1, x1 + 20, y1); b = L(x2 - 20, y2, x2 + 20, y2);
            }
            // If either tick was skipped or failed there is nothing to reference, so no dimension
            // is made.
            if (a is null || b is null) return;
            var refs = new ReferenceArray();
            // Falls back to a reference built from the element when the curve geometry carries
            // none.
            refs.Append(a.GeometryCurve.Reference ?? new Reference(a));
            refs.Append(b.GeometryCurve.Reference ?? new Reference(b));
            var line = horizontal
                ? Line.CreateBound(new XYZ(x1 * Mm, (y1 + off) * Mm, 0), new XYZ(x2 * Mm, (y1 + off) * Mm, 0))
                : Line.CreateBound(new XYZ((x1 + off) * Mm, y1 * Mm, 0), new XYZ((x1 + off) * Mm, y2 * Mm, 0));
            _doc.Create.NewDimension(_v, line, refs);
        }
        catch { }
    }

    /// <summary>Сэндвич-панел: контур, қоплама чизиқлари ва ўзак штриховкаси (×).</summary>
    private void Panel(double x1, double y1, double x2, double y2)
    {
        Rect(x1, y1, x2, y2);
        // The longer side decides orientation, e.g. Panel(-600, 0, 600, 100) is horizontal with
        // len 100.
        bool horiz = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
        double len = horiz ? Math.Abs(y2 - y1) : Math.Abs(x2 - x1);   // панел қалинлиги (мм)
        if (horiz)   // горизонтал панел
        {
            // Skin lines sit 1 mm inside each face. The core is crossed in square cells of side
            // len that stop before overrunning, so a 1200 mm panel 100 mm thick gets 12 crosses
            // and a 1250 mm one also 12, leaving 50 mm unhatched.
            L(x1, y1 + 1, x2, y1 + 1); L(x1, y2 - 1, x2, y2 - 1);
            for (double s = Math.Min(x1, x2); s + len <= Math.Max(x1, x2); s += len)
            { L(s, y1, s + len, y2); L(s, y2, s + len, y1); }   // × — ўзак штриховкаси
            return;
        }
        L(x1 + 1, y1, x1 + 1, y2); L(x2 - 1, y1, x2 - 1, y2);
        for (double s = Math.Min(y1, y2); s + len <= Math.Max(y1, y2); s += len)
        { L(x1, s, x2, s + len); L(x2, s, x1, s + len); }
    }

    /// <summary>
    /// The shank runs from y1 to y2, with a 16 mm head at y1 and a 10 mm washer 4 mm below it, so
    /// the head end is always y1.
    /// </summary>
    private void Screw(double x, double y1, double y2)
    {
        L(x, y1, x, y2);                 // саморез
        L(x - 8, y1, x + 8, y1); L(x - 5, y1 - 4, x + 5, y1 - 4);   // бош + шайба
    }

    /// <summary>
    /// Rounded thickness for labels; Math.Round rounds halves to even, so 100.5 prints as "100".
    /// </summary>
    private string T => Math.Round(_t).ToString();
    /// <summary>
    /// Comes from SpDobor.ScrewLength for this thickness and is used only in label text.
    /// </summary>
    private int ScrewL => SpDobor.ScrewLength(_t);

    // ---- узелы (координаталар мм) ----

    /// <summary>ПХГ-3 — промежуточная опора панели.</summary>
    private void Phg3()
    {
        // The panel lies between y=0 and y=t and everything above is offset by t, so the detail
        // grows upward with thickness; h is the 50 mm profile height quoted in the label.
        double t = _t, h = 50;
        Panel(-600, 0, 600, t);
        Poly(-40, t, -40, t + h, -95, t + h); Poly(40, t, 40, t + h, 95, t + h);
        L(-40, t, 40, t);
        Rect(-15, t, 15, t + 2);                           // уплотнительная лента
        Rect(-200, t + h, 200, t + h + 300);               // колонна
        Screw(0, -5, t + h - 2);                           // саморез
        Screw(-70, t + h + 40, t + h - 2); Screw(70, t + h + 40, t + h - 2);
        // Both dimensions sit at x=760 and measure the panel thickness t and the 50 mm profile
        // height.
        Dim(700, 0, 700, t, 60, false); Dim(700, t, 700, t + h, 60, false);
        Text(-600, -120, $"Стеновая сэндвич-панель t={T} мм");
        Text(250, t + h + 40, "Колонна (стойка фахверка)");
        Text(250, t + 20, $"ПХГ-3 (55-80-55, h=50)");
        Text(-600, t + h + 80, $"Лента уплотнительная ЛБ 30×2");
        Text(-600, -220, $"Самонарезающий винт Ø5,5×{ScrewL} с ЭПДМ шайбой");
    }

    private void Phg2()
    {
        double t = _t, h = 50;
        // Two panels meet with a 10 mm joint at x=0; the wider profile spans ±110 and each side
        // gets its own tape and screws.
        Panel(-600, 0, -5, t); Panel(5, 0, 600, t);        // стык панелей
        Poly(-110, t, -110, t + h, -165, t + h); Poly(110, t, 110, t + h, 165, t + h);
        L(-110, t, 110, t);
        Rect(-80, t, -50, t + 2); Rect(50, t, 80, t + 2);  // икки уплотнительная лента
        Rect(-200, t + h, 200, t + h + 300);
        Screw(-65, -5, t + h - 2); Screw(65, -5, t + h - 2);
        Screw(-140, t + h + 40, t + h - 2); Screw(140, t + h + 40, t + h - 2);
        Dim(700, 0, 700, t, 60, false); Dim(700, t, 700, t + h, 60, false);
        // Measures the 220 mm between the profile walls, 40 mm above the column top line.
        Dim(-110, t + h + 340, 110, t + h + 340, 40, true);
        Text(-600, -120, $"Стык сэндвич-панелей t={T} мм (замок, герметик)");
        Text(250, t + h + 40, "Колонна");
        Text(250, t + 20, $"ПХГ-2 (55-220-55, h=50)");
        Text(-600, t + h + 80, $"Лента уплотнительная ЛБ 30×2 — 2 шт.");
        Text(-600, -220, $"Самонарезающий винт Ø5,5×{ScrewL} — 2 шт. на опору");
    }

    private void Base()
    {
        double t = _t;
        // 1.3: цоколь отлив ФИ2 (развёртка 250 мм), фундамент балкаси устида
        Panel(0, 20, t, 800); Rect(-80, -300, t + 400, 0);
        Poly(0, 210, -2, 210, -2, 18, -60, 18, -60, 0);
        Screw(t / 2, 300, 300); L(t + 60, -250, t + 60, 0);
        Text(-700, 260, "ФИ2 — цокольный отлив, развёртка 250 мм");
        Text(-700, 160, "Саморез 4,2×16 (заклёпка 3,2×8), шаг 300 мм");
        Text(t + 100, -120, "Анкер Ø8×80, шаг 600 мм");
        Text(t + 100, 500, $"Сэндвич-панель t={T} мм");
        Text(-700, -360, "Цоколь (фундаментная балка)");
        // Sits above the panel top at 800 and gives the thickness t.
        Dim(0, 820, t, 820, 40, true);
    }

    private void OuterCorner()
    {
        double t = _t;
        // The horizontal panel owns the corner square and the vertical one starts at y=t, so they
        // do not overlap.
        Panel(0, 0, 700, t); Panel(0, t, t, 700);
        Poly(150, -2, -2, -2, -2, 150);                       // уголок ФИ10
        Text(200, -120, "ФИ10 — уголок наружный, развёртка 300 мм");
        Text(200, -220, "Саморез 4,2×16 (заклёпка 3,2×8), шаг 300 мм");
        Text(t + 60, 400, $"Сэндвич-панель t={T} мм");
        Rect(t + 50, t + 50, t + 450, t + 450); Text(t + 470, t + 250, "Угловая колонна");
    }

    private void InnerCorner()
    {
        double t = _t;
        // The vertical panel ends at y=0 where the horizontal one starts, so the corner square
        // belongs to the horizontal panel.
        Panel(-700, 0, 0, t); Panel(-t, -700, 0, 0);
        Poly(-125, 2, 2, 2, 2, -125);                         // уголок ФИ8
        Text(60, 60, "ФИ8 — уголок внутренний, развёртка 250 мм");
        Text(60, -40, "Саморез 4,2×16 (заклёпка 3,2×8), шаг 300 мм");
        Text(-700, t + 60, $"Сэндвич-панель t={T} мм");
    }

    /// <summary>1.8 — оконный откос (горизонтал кесим): ФИ16 профил.</summary>
    private void WindowJamb()
    {
        double t = _t;
        Panel(-700, 0, 0, t);
        // The 70 mm window block is centred on the panel mid-thickness t/2.
        Rect(10, t / 2 - 35, 80, t / 2 + 35);                 // оконный блок
        Poly(-100, -2, 2, -2, 2, t + 2);                      // ФИ16 профил (развёртка t+100)
        Rect(2, t / 2 - 35, 10, t / 2 + 35);
        Screw(40, -40, t / 2);
        Text(120, t / 2, "Оконный блок");
        // For t=100 the label reads 200 mm.
        Text(-700, -120, $"ФИ16 — откос, развёртка {Math.Round(_t + 100)} мм");
        Text(-700, -220, "Саморез 4,2×76, шаг ≤500 мм; лента ПСУЛ, пена монтажная");
        Text(-700, t + 60, $"Сэндвич-панель t={T} мм");
    }

    /// <summary>1.9 — оконный отлив (вертикал кесим): ФИ17 профил.</summary>
    private void WindowSill()
    {
        double t = _t;
        Panel(0, -700, t, 0);
        // The panel hangs below y=0 and the window block stands 10 to 300 mm above it, centred on
        // t/2; for t=100 the sill label reads 250 mm.
        Rect(t / 2 - 35, 10, t / 2 + 35, 300);                // оконный блок
        Poly(t + 2, 2, t + 2, 10, -100, 10, -100, -30);       // ФИ17 профил (развёртка t+150)
        Text(-700, 160, $"ФИ17 — отлив оконный, развёртка {Math.Round(_t + 150)} мм");
        Text(-700, 60, "Саморез 4,2×76, шаг ≤500 мм; лента ПСУЛ");
        Text(t + 60, 150, "Оконный блок");
        Text(t + 60, -400, $"Сэндвич-панель t={T} мм");
    }

    // ---- варақ (тартиблашган видлар) ----

    private ViewSheet? Sheet(List<ViewDrafting> views, ViewSchedule? spec)
    {
        try
        {
            // Only title block types are gathered; if PickTitleBlock finds none the invalid id
            // creates a sheet without a title block.
            var tbs = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>().ToList();
            var tb = PickTitleBlock(tbs);
            var sh = ViewSheet.Create(_doc, tb?.Id ?? ElementId.InvalidElementId);
            try { sh.Name = SheetName; } catch { }
            try { sh.SheetNumber = "АР-СП-1"; } catch { }
            // Regenerates so the placed title block instance has a bounding box on the sheet.
            _doc.Regenerate();

            // варақ ўлчами: штамп бўлса — унинг чегараси, акс ҳолда A1 (841×594 мм)
            double x0 = 0, y0 = 0, w = 841.0 / 304.8, h = 594.0 / 304.8;
            // Only a title block wider than 0.3 ft replaces the default, so a missing or tiny
            // block leaves the 841×594 mm frame at the origin.
            var nb = new FilteredElementCollector(_doc, sh.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfType<FamilyInstance>().FirstOrDefault();
            var bb = nb?.get_BoundingBox(sh);
            if (bb is not null && (bb.Max.X - bb.Min.X) > 0.3)
            { x0 = bb.Min.X; y0 = bb.Min.Y; w = bb.Max.X - bb.Min.X; h = bb.Max.Y - bb.Min.Y; }
            // Both are in feet, like every sheet coordinate here.
            double margin = 25.0 / 304.8, gap = 12.0 / 304.8;
            // чизмалар учун чап колонна; спецификация ўнг томонга сиғса — шу ерда
            double bodyW = w * 0.55;
            double svcW = 0, svcH = 0;
            if (spec is not null) Measure(sh, spec, out svcW, out svcH);
            // tall holds only when the measured schedule fits right of the drawing column; on the
            // default 841 mm sheet bodyW is about 463 mm, so the schedule may be at most about 316
            // mm wide.
            bool tall = spec is not null && svcW > 0 && svcW <= w - 2 * margin - bodyW - gap;
            // спецификация ўнгга сиғмаса — чизмалар бутун кенгликни эгаллайди
            if (!tall) bodyW = w - 2 * margin;
            // чизмалар чап юқори бурчакдан қатор-қатор жойлаштирилади
            double cx = x0 + margin, cy = y0 + h - margin, maxPH = 0;
            // Viewports go left to right from the top-left corner, wrapping to a new row below the
            // tallest view of the current row; a view that cannot be placed is skipped.
            foreach (var v in views)
            {
                Viewport vp;
                try
                {
                    vp = Viewport.Create(_doc, sh.Id, v.Id, new XYZ(cx, cy, 0));
                }
                catch { continue; }
                _doc.Regenerate();   // outline ўлчами аниқ бўлиши учун
                var ov = vp.GetBoxOutline();
                double pw = ov.MaximumPoint.X - ov.MinimumPoint.X;
                double ph = ov.MaximumPoint.Y - ov.MinimumPoint.Y;
                // колоннадан чиқиб кетса — янги қаторга
                double lim = x0 + margin + bodyW;
                // The second test keeps a view wider than the column from wrapping when it already
                // starts the row, which would only leave an empty row.
                if (cx + pw > lim && cx > x0 + margin + 1e-6)
                { cx = x0 + margin; cy -= maxPH + gap; maxPH = 0; }
                // The box centre can differ from the outline centre, so their offset is added back
                // when moving the viewport.
                var c = vp.GetBoxCenter();
                // видни чап юқори бурчаги (cx, cy) га тўғри келадиган қилиб суриш
                vp.SetBoxCenter(new XYZ(cx + pw / 2, cy - ph / 2, 0)
                    + (c - (ov.MinimumPoint + ov.MaximumPoint) / 2));
                cx += pw + gap; maxPH = Math.Max(maxPH, ph);
            }
            // спецификация: ўнг колоннага ёки кейинги варақларга
            if (spec is not null)
                try { PlaceSpec(sh, tb, spec, x0, y0, w, h, margin, gap, x0 + margin + bodyW + gap, onFirst: tall, svcW, svcH); } catch { }
            // Returned even if schedule placement failed, since that error is swallowed.
            return sh;
        }
        catch { return null; }
    }

    /// <summary>
    /// Names compare as lowercase "family type" strings. Types containing "титул" or "обложк" are
    /// excluded unless nothing else exists; then the order is a main-inscription or stamp type with
    /// "форма 3", any main-inscription or stamp type, any A1 type with Cyrillic or Latin a, then
    /// the first left. An empty list yields null.
    /// </summary>
    private static FamilySymbol? PickTitleBlock(List<FamilySymbol> tbs)
    {
        static string nm(FamilySymbol x) => (x.FamilyName + " " + x.Name).ToLowerInvariant();
        // титул/обложка варақлари чизмага ЯРАМАЙДИ
        var allowed = tbs.Where(x => !nm(x).Contains("титул") && !nm(x).Contains("обложк")).ToList();
        if (allowed.Count == 0) allowed = tbs;
        bool isMain(FamilySymbol x) => nm(x).Contains("основнаянадпись") || nm(x).Contains("основная надпись")
                                       || nm(x).Contains("штамп");
        return allowed.FirstOrDefault(x => isMain(x) && nm(x).Contains("форма 3"))
            ?? allowed.FirstOrDefault(isMain)
            ?? allowed.FirstOrDefault(x => nm(x).Contains("а1") || nm(x).Contains("a1"))
            ?? allowed.FirstOrDefault();
    }

    /// <summary>Спецификациянинг варақдаги ўлчами: сегментлари бирлаштирилиб,
    /// вақтинча жойлаштирилиб ўлчанади.</summary>
    private void Measure(ViewSheet sh, ViewSchedule spec, out double sw, out double H)
    {
        // Zero outputs mean the size is unknown; PlaceSpec then assumes a 200 mm width.
        sw = 0; H = 0;
        // Segments are merged pairwise until one remains so the schedule is measured at full
        // length.
        try { while (spec.IsSplit() && spec.GetSegmentCount() > 1) spec.MergeSegments(0, 1); } catch { }
        try
        {
            // A temporary instance at the origin is measured from its sheet bounding box and then
            // deleted.
            var m = ScheduleSheetInstance.Create(_doc, sh.Id, spec.Id, XYZ.Zero);
            _doc.Regenerate();
            var b = m.get_BoundingBox(sh);
            if (b is not null) { sw = b.Max.X - b.Min.X; H = b.Max.Y - b.Min.Y; }
            _doc.Delete(m.Id);
        }
        catch { }
    }

    private void PlaceSpec(ViewSheet sh, FamilySymbol? tb, ViewSchedule spec,
        double x0, double y0, double w, double h, double margin, double gap,
        double sx, bool onFirst, double sw, double H)
    {
        // sy, one margin below the sheet top, is the y used for every segment; rh is the usable
        // height between margins.
        double sy = y0 + h - margin, rh = h - 2 * margin;
        int segCount = 1;
        if (H > rh)   // жадвал варақ баландлигига сиғмайди — сегментларга бўлинади
        {
            // Each segment gets the usable height less 15 mm, and the list handed to Split holds
            // those heights. Example in mm: per 529 and a 1200 mm schedule add bounds at k=0 and
            // k=529, then stop since 1587 is not below 1160, giving three segments.
            double per = rh - 15.0 / 304.8;
            var bounds = new List<double>();
            for (double k = 0; k + per < H - 40.0 / 304.8; k += per) bounds.Add(per);
            if (bounds.Count > 0) { try { spec.Split(bounds); segCount = spec.GetSegmentCount(); } catch { segCount = 1; } }
        }
        if (sw <= 0) sw = 200.0 / 304.8;   // ўлчанмаса — шартли эн 200 мм
        // firstRow counts segments that fit right of the drawings, at least one; it is 0 when the
        // schedule did not fit there, which sends the first segment straight to a new sheet.
        // nextRow counts columns on a full continuation sheet, e.g. 300 mm segments give 2 on 841
        // mm.
        int firstRow = onFirst ? Math.Max(1, (int)Math.Floor((x0 + w - margin - sx + gap) / (sw + gap))) : 0;
        int nextRow = Math.Max(1, (int)Math.Floor((w - 2 * margin + gap) / (sw + gap)));
        var target = sh;
        int inSheet = 0, sheetIdx = 1;
        double x = sx;
        for (int si = 0; si < segCount; si++)
        {
            int row = (sheetIdx == 1 ? firstRow : nextRow);
            if (inSheet >= row)
            {
                target = ViewSheet.Create(_doc, tb?.Id ?? ElementId.InvalidElementId);
                sheetIdx++;
                // давом варағи — шу ном, кейинги рақам
                try { target.Name = SheetName; } catch { }
                try { target.SheetNumber = "АР-СП-" + sheetIdx; } catch { }
                inSheet = 0; x = x0 + margin;
            }
            // A split schedule needs the segment index; an unsplit one is placed whole.
            if (segCount > 1)
                ScheduleSheetInstance.Create(_doc, target.Id, spec.Id, new XYZ(x, sy, 0), si);
            else
                ScheduleSheetInstance.Create(_doc, target.Id, spec.Id, new XYZ(x, sy, 0));
            x += sw + gap; inSheet++;
        }
        // Lets Create report how many continuation sheets were added.
        _sheets = sheetIdx;
    }

}
