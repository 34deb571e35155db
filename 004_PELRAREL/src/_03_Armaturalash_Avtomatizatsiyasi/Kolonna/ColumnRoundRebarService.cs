/*
 * Builds round-column reinforcement: a ring of longitudinal bars plus circular hoops, returning
 * the created Rebar elements and collecting messages in Notes. With AutoJoin on, Create asks
 * ColumnStackService and ColumnGeometryService about a round column above to decide whether bars
 * crank inward and lap into it. CreateHoop tries a circular RebarShape before a 24-sided polygon,
 * and Distribute spreads that one hoop over the tie heights from ColumnTieService. PolygonUsed and
 * ShapeUsed report the hoop outcome.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Думалоқ колоннага арматура — бир неча бўйлама стерженни
    /// айлана бўйича тенг масофада жойлаштириб, уларни доиравий хомутлар билан
    /// боғлаймиз.
    ///
    /// <para>
    /// Бўйлама стерженлар сони = <b>камида 6</b> ёки
    /// 4 + 2·AsCountX + 2·AsCountY — қайси катта бўлса.
    /// Стержен маркази R = Ø/2 − SideCover − d/2 радиусда,
    /// 45° дан бошлаб 360° / N қадамда жойлаштирилади.
    /// </para>
    /// </summary>
    public class ColumnRoundRebarService
    {
        private readonly Document _doc;
        private readonly FamilyInstance _column;

        /// <summary>
        /// Problems with the column above and hoop failures are added here instead of thrown. The
        /// list keeps growing across calls to Create.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        public ColumnRoundRebarService(Document doc, FamilyInstance column)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _column = column ?? throw new ArgumentNullException(nameof(column));
        }

        /// <summary>
        /// A RoundBarCount of 4 or more is used as given; anything below 4 falls to the automatic
        /// rule. Example: with As enabled with a type, AsCountX 2 and AsCountY 1, the count is 4 +
        /// 4 + 2 = 10. With As off it is 4, raised to the minimum of 6.
        /// </summary>
        public static int BarCount(ColumnRebarSettings s)
        {
            if (s.RoundBarCount >= 4) return s.RoundBarCount;
            int n = 4;
            if (s.CreateAs && s.AsBarTypeId != ElementId.InvalidElementId)
                n += 2 * Math.Max(0, s.AsCountX) + 2 * Math.Max(0, s.AsCountY);
            return Math.Max(6, n);
        }

        /// <summary>
        /// Longitudinal bars need a resolvable Au or As type, and hoops need ties on with a valid
        /// tie type. Either block runs without the other. Only the radius check throws out of this
        /// method.
        /// </summary>
        public List<Rebar> Create(ColumnGeometryResult g, ColumnRebarSettings s)
        {
            var created = new List<Rebar>();
            double radius = g.Width / 2.0;

            var tieType = s.CreateTies ? _doc.GetElement(s.TieBarTypeId) as RebarBarType : null;
            double tieDia = tieType?.BarNominalDiameter ?? 0;

            // Бўйлама стерженлар — устун ўқи бўйлаб.
            ElementId longType = s.CreateAu && s.AuBarTypeId != ElementId.InvalidElementId
                ? s.AuBarTypeId
                : (s.CreateAs && s.AsBarTypeId != ElementId.InvalidElementId
                    ? s.AsBarTypeId
                    : ElementId.InvalidElementId);
            // If neither type is chosen, the Id is InvalidElementId and its lookup yields null.
            // The whole longitudinal block is then skipped and hubR stays 0.
            var longBarType = _doc.GetElement(longType) as RebarBarType;
            double hubR = 0;                 // стержен марказлари айланасининг радиуси
            if (longBarType != null)
            {
                double longDia = longBarType.BarNominalDiameter;
                // Example: a Ø500 mm column with 40 mm cover and 20 mm bars gives a centre circle
                // of 250 - 40 - 10 = 200 mm.
                hubR = radius - s.SideCover - longDia / 2.0;
                // The centre circle must be larger than one bar diameter. Thinner columns or
                // thicker cover stop the whole run.
                if (hubR <= longDia)
                    throw new InvalidOperationException(
                        "Думалоқ колонна диаметри ва ҳимоя қатлами мос эмас.");
                int count = BarCount(s);
                double zBottom = g.WorkingBottomZ;
                double zTop = g.WorkingTopZ;

                // Устидаги думалоқ колонна билан нахлест.
                double zStart = 0;          // устидаги колонна туби
                double cR = hubR;            // нахлест қисмидаги стерженлар радиуси
                bool joined = false;
                if (s.AutoJoin)
                {
                    try
                    {
                        FamilyInstance above = ColumnStackService.FindAbove(_doc, _column, g);
                        // The column above is measured with the same settings. If no column is
                        // found, gAbove is null and no note is added.
                        var gAbove = above != null ? new ColumnGeometryService(_doc, above).GetGeometry(s) : null;
                        if (gAbove != null && gAbove.IsRound)
                        {
                            double zAbove = gAbove.BottomZ;
                            double rAbove = gAbove.Width / 2.0 - s.SideCover - longDia / 2.0;
                            // The lap radius sits one bar diameter inside the bar circle the
                            // column above would get. Example: above Ø400 gives rAbove 150, so cR
                            // = min(200, 130) = 130 mm.
                            cR = Math.Min(hubR, rAbove - longDia);
                            zStart = zAbove;
                            // The join is accepted when the lap circle still exceeds a bar
                            // diameter and the inward shift is within MaxCrankOffset plus one
                            // diameter. Example: 70 mm against 75 + 20 = 95 mm passes.
                            if (cR > longDia && hubR - cR <= s.MaxCrankOffset + longDia + 1e-6)
                            {
                                joined = true;
                                double bend = hubR - cR;
                                Notes.Add($"Думалоқ колонна: устидаги колонна (ID {above.Id.Value}, Ø{gAbove.Width * 304.8:0}) билан нахлест {s.LapLength * 304.8:0} мм" + (bend > 1.0 / 304.8 ? $", отгиб {bend * 304.8:0} мм (1:6)." : "."));
                            }
                            else
                                Notes.Add("Думалоқ колонна: устидаги колонна кесими жуда кичик — нахлест автоматик қилинмади.");
                        }
                        else if (gAbove != null)
                            Notes.Add("Думалоқ колонна: устидаги колонна думалоқ эмас — уланиш автоматик қилинмади.");
                    }
                    catch (Exception ex)
                    {
                        // An error while probing the column above only adds a note. Bar creation
                        // continues, with straight bars unless the join was already accepted.
                        Notes.Add("Думалоқ колонна: устидаги колонна билан уланиш — " + ex.Message);
                    }
                }

                // Odd-indexed bars reach further so splices are staggered. Example: with a 600 mm
                // lap, even bars stop 600 mm and odd bars 1500 mm above the upper column's bottom.
                double extra = 1.5 * s.LapLength;     // тоқ стерженлар нахлестининг қўшимча узайиши
                for (int i = 0; i < count; i++)
                {
                    // 45° дан бошлаб тенг бурчак қадамида.
                    double ang = 2 * Math.PI * i / count + (Math.PI / 4);
                    var pu = Point(g, hubR * Math.Cos(ang), hubR * Math.Sin(ang), 0);
                    var outBas = (g.BasisX * Math.Cos(ang) + g.BasisY * Math.Sin(ang)).Normalize();
                    // Each bar, including its crank, lies in the vertical plane through the axis
                    // and its radial direction. The tangent is that plane's normal.
                    XYZ hookDir = g.BasisZ.CrossProduct(outBas).Normalize();   // стержен текислигининг нормали — айланага уринма

                    var segs = new List<Curve>();
                    Rebar longBar;
                    if (joined)
                    {
                        var pA = Point(g, cR * Math.Cos(ang), cR * Math.Sin(ang), 0);
                        double topA = zStart + s.LapLength + (i % 2 == 1 ? extra : 0);   // нахлест юқори четининг Z
                        double bend = hubR - cR;
                        if (bend > 1.0 / 304.8)
                        {
                            // 1:6 отгиб; бошланиши колонна тубидан камида 2d юқорида.
                            double apexZ = Math.Max(zBottom + 2.0 * longDia, zStart - 6.0 * bend);
                            // The bar has three legs: vertical at hubR, a crank rising six times
                            // the offset, then vertical at cR through the lap. Example: a 70 mm
                            // offset starts the crank 420 mm below zStart, but never lower than
                            // two diameters above zBottom.
                            segs.Add(Line.CreateBound(new XYZ(pu.X, pu.Y, zBottom), new XYZ(pu.X, pu.Y, apexZ)));
                            segs.Add(Line.CreateBound(new XYZ(pu.X, pu.Y, apexZ), new XYZ(pA.X, pA.Y, zStart)));
                            segs.Add(Line.CreateBound(new XYZ(pA.X, pA.Y, zStart), new XYZ(pA.X, pA.Y, topA)));
                        }
                        else
                        {
                            segs.Add(Line.CreateBound(new XYZ(pu.X, pu.Y, zBottom), new XYZ(pu.X, pu.Y, topA)));
                        }
                    }
                    else
                    {
                        segs.Add(Line.CreateBound(new XYZ(pu.X, pu.Y, zBottom), new XYZ(pu.X, pu.Y, zTop)));
                    }
                    // No hook types are passed. A null result is skipped, so the list can hold
                    // fewer bars than count.
                    longBar = RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, longBarType, null, null, _column,
                        hookDir, segs, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
                    if (longBar != null)
                        created.Add(longBar);
                }
                Notes.Add($"Думалоқ колонна: Ø{g.Width * 304.8:0} мм, бўйлама стерженлар {count} та айлана бўйлаб (R = {hubR * 304.8:0} мм).");
            }

            // Хомутлар — ёпиқ доиравий шакл.
            if (tieType != null)
            {
                // The hoop centreline wraps the outside of the longitudinal bars. Example: hubR
                // 200 with 20 mm bars and 8 mm ties gives 200 + 10 + 4 = 214 mm. Without bars it
                // is taken from the cover line.
                double hoopR = longBarType != null
                    ? hubR + longBarType.BarNominalDiameter / 2.0 + tieDia / 2.0
                    : radius - s.SideCover + tieDia / 2.0;
                var centers = ColumnTieService.ComputeTieCenters(g, s);
                if (centers.Count > 0)
                {
                    // One hoop is built at the lowest centre, and Distribute turns it into a set
                    // over all centres. A single centre leaves a single hoop.
                    var hoop = CreateHoop(g, tieType, hoopR, centers[0]);
                    if (hoop != null)
                    {
                        Distribute(g, hoop, centers);
                        created.Add(hoop);
                        Notes.Add($"Думалоқ колонна: доиравий хомутлар {centers.Count} та"
                            + (PolygonUsed ? " (лойиҳада «О_75» айлана шакли топилмади — 24 қиррали ёпиқ хомут)." : $" («{ShapeUsed}» шакли)."));
                    }
                    else
                        Notes.Add("Думалоқ колонна: доиравий хомутни яратиб бўлмади.");
                }
            }

            return created;
        }

        /// <summary>
        /// Хомут — лойиҳадаги «О_75» айлана шаклидан (RebarShape) яратилади;
        /// шакл топилмаса ёки яратиб бўлмаса — 24 қиррали ёпиқ кўпбурчак.
        /// </summary>
        private Rebar CreateHoop(ColumnGeometryResult g, RebarBarType type, double r, double z)
        {
            XYZ center = Point(g, 0, 0, 0);
            center = new XYZ(center.X, center.Y, z);
            var shape = FindCircleShape();
            // Attempts run in order and the first non-null hoop wins: the circular shape if one
            // was found, then the polygon.
            var attempts = new List<Func<Rebar>>();
            if (shape != null)
                attempts.Add(() => FromCircleShape(shape, type, g, center, r));
            attempts.Add(() =>
            {
                PolygonUsed = true;
                return Create(RebarStyle.StirrupTie, type, null, g, Polygon(g, center, r, 24));
            });
            // PolygonUsed is reset before trying, because only the polygon attempt sets it true.
            // It is cleared again after total failure.
            string lastError = null; PolygonUsed = false;
            foreach (var attempt in attempts)
            {
                try
                {
                    var h = attempt();
                    if (h != null) return h;
                }
                catch (Exception ex) { lastError = ex.Message; }
            }
            if (lastError != null) Notes.Add("Доиравий хомут: " + lastError);
            PolygonUsed = false;
            return null;
        }

        public string ShapeUsed { get; private set; }

        /// <summary>
        /// An exact name match returns at once; otherwise the first shape whose parameter reads 75
        /// is kept. Any scanning failure returns null, so CreateHoop goes straight to the polygon.
        /// </summary>
        private RebarShape FindCircleShape()
        {
            try
            {
                // 1) номи «О_75»; 2) акс ҳолда «ADSK_Форма арматуры» = 75 бўлган шакл.
                RebarShape byFormula = null;
                foreach (RebarShape sh in new FilteredElementCollector(_doc).OfClass(typeof(RebarShape)))
                {
                    string n = (sh.Name ?? string.Empty).Trim();
                    if (n == "О_75" || n == "O_75") return sh;
                    if (byFormula == null)
                    {
                        var formula = sh.LookupParameter("ADSK_Форма арматуры");
                        if (formula != null && formula.HasValue
                            && (formula.AsValueString() ?? formula.AsString() ?? string.Empty).Trim() == "75")
                            byFormula = sh;
                    }
                }
                return byFormula;
            }
            catch { return null; }
        }

        private Rebar FromCircleShape(RebarShape shape, RebarBarType type,
            ColumnGeometryResult g, XYZ center, double r)
        {
            // Шакл ўз жойида яратилади, кейин марказини керакли нуқтага кўчирамиз.
            Rebar rb = Rebar.CreateFromRebarShape(_doc, shape, type, _column, center, g.BasisX, g.BasisY);
            if (rb == null) return null;
            // Радиус ва диаметр (A = 2r) параметрлари.
            SetLength(rb, new[] { "ADSK_R", "R" }, r);
            SetLength(rb, new[] { "ADSK_A", "A" }, 2 * r);
            // Regeneration makes the new size reach the geometry before the centreline curves are
            // read below.
            _doc.Regenerate();
            // Шаклнинг ҳақиқий маркази — биринчи ёйнинг маркази.
            XYZ shapeCenter = null;
            try
            {
                // The first arc found gives the circle centre. If there is none, or reading fails,
                // the bar stays where it was placed.
                foreach (var c in rb.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0))
                    if (c is Arc arc) { shapeCenter = arc.Center; break; }
            }
            catch { }
            if (shapeCenter != null)
            {
                // Moving by this difference puts the arc centre on the axis at hoop height. Shifts
                // under 1e-6 ft are ignored.
                var shift = new XYZ(center.X - shapeCenter.X, center.Y - shapeCenter.Y, center.Z - shapeCenter.Z);
                if (shift.GetLength() > 1e-6)
                    ElementTransformUtils.MoveElement(_doc, rb.Id, shift);
            }
            ShapeUsed = shape.Name;
            return rb;
        }

        /// <summary>
        /// Sets the first writable double parameter among the names, in order. A failed Set moves
        /// on to the next name, and no match leaves the bar unchanged.
        /// </summary>
        private static void SetLength(Rebar bar, string[] names, double value)
        {
            foreach (var name in names)
            {
                var p = bar.LookupParameter(name);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                try { p.Set(value); break; } catch { }
            }
        }

        /// <summary>Эгрилар бўйича битта стержен яратади.</summary>
        private Rebar Create(RebarStyle style, RebarBarType type, RebarHookType hook,
            ColumnGeometryResult g, System.Collections.Generic.IList<Curve> curves)
        {
            return RebarCompat.CreateFromCurves(_doc, style, type, hook, hook, _column,
                g.BasisZ, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
        }

        /// <summary>gapAngle оралиқли очиқ айлана — икки ёй.</summary>
        private static System.Collections.Generic.IList<Curve> OpenArc(ColumnGeometryResult g,
            XYZ center, double r, double gapAngle)
        {
            // The gap is centred on BasisX. Example: a gapAngle of 0.2 gives arcs from 0.1 to π
            // and from π to 2π - 0.1.
            double a1 = gapAngle / 2.0;
            double a2 = 2 * Math.PI - gapAngle / 2.0;
            double mid = (a1 + a2) / 2.0;
            return new System.Collections.Generic.List<Curve>
            {
                Arc.Create(center, r, a1, mid, g.BasisX, g.BasisY),
                Arc.Create(center, r, mid, a2, g.BasisX, g.BasisY),
            };
        }

        public bool PolygonUsed { get; private set; }

        /// <summary>n томонли ёпиқ кўпбурчак.</summary>
        private static System.Collections.Generic.IList<Curve> Polygon(ColumnGeometryResult g,
            XYZ center, double r, int n)
        {
            // Vertices start on BasisX and step 2π/n toward BasisY. Because r reaches the
            // vertices, the flat sides lie slightly inside r.
            var pts = new System.Collections.Generic.List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                double ang = 2 * Math.PI * i / n;
                pts.Add(center + g.BasisX * (r * Math.Cos(ang)) + g.BasisY * (r * Math.Sin(ang)));
            }
            var curves = new System.Collections.Generic.List<Curve>();
            for (int i = 0; i < n; i++)
                curves.Add(Line.CreateBound(pts[i], pts[(i + 1) % n]));
            return curves;
        }

        /// <summary>Ёпиқ айлана — икки ярим ёй.</summary>
        private static System.Collections.Generic.IList<Curve> ClosedCircle(ColumnGeometryResult g,
            XYZ center, double r)
        {
            XYZ east = center + g.BasisX * r, north = center + g.BasisY * r;
            XYZ west = center - g.BasisX * r, south = center - g.BasisY * r;
            return new System.Collections.Generic.List<Curve>
            {
                Arc.Create(east, west, north),
                Arc.Create(west, east, south),
            };
        }

        /// <summary>Берилган услуб ва бурчакдаги илгак тури.</summary>
        private RebarHookType FindHook(RebarStyle style, double degrees)
        {
            try
            {
                // HookAngle is in radians, so degrees are converted and matched within 0.02 rad.
                // Returns the first match, or null when none is found or an error occurs.
                foreach (RebarHookType h in new FilteredElementCollector(_doc).OfClass(typeof(RebarHookType)))
                    if (h.Style == style && Math.Abs(h.HookAngle - degrees * Math.PI / 180.0) < 0.02)
                        return h;
            }
            catch { }
            return null;
        }

        /// <summary>Хомутлар тўплами — берилган марказлар бўйича пастдан юқорига.</summary>
        private static void Distribute(ColumnGeometryResult g, Rebar hoop, System.Collections.Generic.List<double> centers)
        {
            int n = centers.Count;
            if (n < 2) return;
            double span = centers[n - 1] - centers[0];
            if (span <= 0) return;
            // Spaces n bars evenly over span, with both ends included, starting from the hoop's
            // own height.
            hoop.GetShapeDrivenAccessor()
                .SetLayoutAsFixedNumber(n, span, true, true, true);
            double step = span / (n - 1);
            for (int i = 0; i < n; i++)
            {
                // Each bar then shifts along the axis to its real centre. Example: centres 0, 0.5
                // and 1.5 give a step of 0.75, so bar 1 moves by -0.25.
                double expected = centers[0] + step * i;
                double delta = centers[i] - expected;
                if (Math.Abs(delta) > 1e-9)
                    hoop.MoveBarInSet(i, Transform.CreateTranslation(g.BasisZ * delta));
            }
        }

        /// <summary>
        /// X and Y are measured along BasisX and BasisY from the origin, and Z comes from the
        /// argument rather than from Origin.
        /// </summary>
        private static XYZ Point(ColumnGeometryResult g, double x, double y, double z) =>
            new XYZ(g.Origin.X, g.Origin.Y, z) + g.BasisX * x + g.BasisY * y;
    }
}
