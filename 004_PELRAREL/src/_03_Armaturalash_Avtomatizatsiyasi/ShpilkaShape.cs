/*
 * Finds a named rebar shape and matching hook types in a Revit document, and creates a tie bar
 * between two centre points c0 and c1. CreateTie drives the flow. It looks up the shape through
 * Find and a 135° hook through Find135Hook. It then tries a five-segment loop built by CreateLoop
 * when IsLoop accepts the shape, then a single straight line through Create, and last plain curves
 * with no shape. Create picks each end's hook through HookFor and retries four end orientations,
 * and every shape creation goes through RebarCompat. Name matching uses Normalize everywhere, so
 * look-alike spellings compare equal.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi
{
    /// <summary>
    /// «Х_22» — proekt shpilkasi shakli (5 segmentli): shaklni topish, ilgak tanlash va shpilka yaratish.
    /// </summary>
    public static class ShpilkaShape
    {
        /// <summary>
        /// Shape name that Find uses when it is given a null or empty name; it is only ever
        /// compared in normalized form.
        /// </summary>
        public const string DefaultName = "Х_22";

        /// <summary>Lotin X va kirill Х bir xil — nomni normalizatsiya qilib solishtiramiz.</summary>
        public static string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Maps Latin X, Latin x and Cyrillic lower-case х to Cyrillic capital Х, removes space
            // characters, turns hyphens into underscores and upper-cases the result. For example,
            // " x-22 " becomes "Х_22". Null or empty input gives an empty string.
            return name.Trim()
                .Replace('X', 'Х').Replace('x', 'Х').Replace('х', 'Х')
                .Replace(" ", string.Empty).Replace('-', '_')
                .ToUpperInvariant();
        }

        /// <summary>
        /// Returns false for a null shape; otherwise both names go through Normalize, so Latin and
        /// Cyrillic spellings match.
        /// </summary>
        public static bool IsNamed(RebarShape shape, string name)
            => shape != null && Normalize(shape.Name) == Normalize(name);

        public static RebarShape Find(Document doc, string name = DefaultName)
        {
            string key = Normalize(string.IsNullOrEmpty(name) ? DefaultName : name);
            // Scans every RebarShape in the document and returns the first whose normalized name
            // equals the key, or null when none matches; if several match, collector order
            // decides.
            return new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
                .Cast<RebarShape>()
                .FirstOrDefault(s => Normalize(s.Name) == key);
        }

        /// <summary>
        /// Shakl uchining standart ilgak burchagiga eng mos ilgak turini topamiz (shakl uslubida).
        /// Burchak 0 bo‘lsa — ilgaksiz (null); mos topilmasa — preferred.
        /// </summary>
        public static RebarHookType HookFor(Document doc, RebarShape shape, int end,
            RebarHookType preferred)
        {
            int wantDeg;
            // Any exception while reading this end's default angle falls back to the caller's
            // preferred hook instead of failing.
            try { wantDeg = RebarCompat.GetDefaultHookAngle(shape, end); }
            catch { return preferred; }
            // A zero or negative default angle means this shape end carries no hook, so null is
            // returned even when a preferred hook was given.
            if (wantDeg <= 0) return null;
            double want = wantDeg * System.Math.PI / 180.0;

            var style = shape.RebarStyle;
            // Shortcut: the preferred hook is kept when it has the shape's style and lies within
            // 0.5° of the wanted angle, which skips the scan.
            if (preferred != null && preferred.Style == style
                && System.Math.Abs(preferred.HookAngle - want) < 0.5 * System.Math.PI / 180.0)
                return preferred;

            RebarHookType best = null;
            double bestErr = double.MaxValue;
            // Keeps the nearest hook angle among hook types of the same style; on equal error the
            // first one found stays, because the comparison is strict.
            foreach (RebarHookType h in new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)))
            {
                if (h.Style != style) continue;
                double err = System.Math.Abs(h.HookAngle - want);
                if (err < bestErr) { bestErr = err; best = h; }
            }
            // A best match more than 1° away is rejected in favour of preferred. For example,
            // wanting 135° when that style only has 90° and 180° types returns preferred.
            return bestErr < 1.0 * System.Math.PI / 180.0 ? best : preferred;
        }

        /// <summary>Shakl ilgaksiz 5 segmentli halqa bo‘ladimi?</summary>
        public static bool IsLoop(RebarShape shape)
        {
            if (shape == null) return false;
            try
            {
                // A hook at either end rules the shape out as a loop.
                if (RebarCompat.GetDefaultHookAngle(shape, 0) > 0
                    || RebarCompat.GetDefaultHookAngle(shape, 1) > 0)
                    return false;
                RebarShapeDefinitionBySegments def =
                    shape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
                // Only a segment-based definition with exactly five segments counts; other
                // definition kinds give null from the cast and therefore false.
                return def != null && def.NumberOfSegments == 5;     // «Х_22»
            }
            catch { return false; }
        }

        /// <summary>
        /// Halqa radiusi = o‘ralgan arma radiusi + shpilka radiusi, lekin shpilkaning
        /// bukish radiusidan (o‘qi bo‘yicha) kam emas.
        /// </summary>
        public static double LoopRadius(RebarBarType shpilka, double wrappedBarRadius)
        {
            // The radius is measured on the tie's axis. For example, tie diameter 8 and bend
            // diameter 32 give barR 4 and bendR 20; with wrappedBarRadius 10 the sum is 14, so the
            // result is 20. If reading the bend diameter throws, bendR stays 0 and only the sum
            // counts.
            double barR = shpilka.BarNominalDiameter / 2.0;
            double bendR = 0.0;
            try { bendR = shpilka.StirrupTieBendDiameter / 2.0 + barR; } catch { }
            return System.Math.Max(wrappedBarRadius + barR, bendR);
        }

        /// <summary>
        /// Shpilkani 5 segmentli halqa shaklida yaratadi: elka, chap egilish, kenglik,
        /// o‘ng egilish, elka. Tekislik normali ikki yo‘nalishda sinab ko‘riladi.
        /// </summary>
        public static Rebar CreateLoop(Document doc, RebarShape shape, RebarBarType barType,
            Element host, XYZ c0, XYZ c1, XYZ side, double radius, double leg, XYZ norm,
            out string error)
        {
            error = null;
            // c0 and c1 must differ, since the axis is their normalized difference. side sets
            // where the legs lie, and it needs a component across the axis or the arc points
            // become collinear.
            XYZ axis = (c1 - c0).Normalize();        // c0 → c1 o‘qi
            side = side.Normalize();                 // egilishlar tomoni
            XYZ startStraight = c0 + side * radius + axis * leg;   // elkaning boshi
            XYZ a0 = c0 + side * radius;             // chap egilish boshi
            XYZ b0 = c0 - side * radius;             // chap egilish oxiri
            XYZ a1 = c1 - side * radius;             // o‘ng egilish boshi
            XYZ b1 = c1 + side * radius;             // o‘ng egilish oxiri
            XYZ endStraight = c1 + side * radius - axis * leg;     // elkaning oxiri
            // The curves form one continuous chain, each starting where the previous one ends. The
            // first leg runs back to a0; the first arc passes behind c0 through c0-axis*radius to
            // the other side; the span crosses to c1; the second arc passes beyond c1 and back;
            // the last leg runs leg toward c0. The list is built outside any try, so a geometry
            // exception reaches the caller instead of error.
            var curves = new System.Collections.Generic.List<Curve>
            {
                Line.CreateBound(startStraight, a0),                     // 1) elka
                Arc.Create(a0, b0, c0 - axis * radius),                  // 2) chap egilish
                Line.CreateBound(b0, a1),                                // 3) kenglik
                Arc.Create(a1, b1, c1 + axis * radius),                  // 4) o‘ng egilish
                Line.CreateBound(b1, endStraight)
            };
            System.Exception se = null;
            // The normal is tried as given and then reversed, and the first non-null rebar wins;
            // both attempts use no hooks and Left at both ends.
            foreach (var plane in new[] { norm, norm.Negate() })
            {
                try
                {
                    Rebar loop = RebarCompat.CreateFromCurvesAndShape(doc, shape, barType,
                        null, null, host, plane, curves,
                        RebarTerminationOrientation.Left, RebarTerminationOrientation.Left);
                    if (loop != null) return loop;
                }
                catch (System.Exception e) { se = e; }
            }
            // Only the last caught exception is reported; when both attempts return null without
            // throwing, a fixed message is used.
            error = se == null ? "шакл чизиқларга мос келмади" : se.Message;
            return null;
        }

        /// <summary>
        /// 135° ga eng yaqin ilgak turi (farqi 0,02 rad gacha); StirrupTie uslubidagisi afzal.
        /// </summary>
        public static RebarHookType Find135Hook(Document doc)
        {
            // Unlike HookFor, this ignores any shape and accepts hook types of every style within
            // 0.02 rad of 3π/4.
            double want = System.Math.PI * 3.0 / 4.0;   // 135°
            RebarHookType best = null;
            double bestErr = double.MaxValue;
            bool bestIsStirrup = false;
            foreach (RebarHookType h in new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)))
            {
                double err = System.Math.Abs(h.HookAngle - want);
                if (err > 0.02) continue;                       // ~1° qo‘pollik
                bool isStirrup = h.Style == RebarStyle.StirrupTie;
                // A StirrupTie candidate replaces a non-StirrupTie best even when its error is
                // larger; within the same class the smaller error wins. Null is returned when
                // nothing is within tolerance.
                if (best == null || (isStirrup && !bestIsStirrup)
                    || (isStirrup == bestIsStirrup && err < bestErr))
                { best = h; bestErr = err; bestIsStirrup = isStirrup; }
            }
            return best;
        }

        public static Rebar CreateTie(Document doc, Element host, RebarBarType tieBar,
            XYZ c0, XYZ c1, XYZ side, XYZ norm, double wrappedBarRadius, out string warning)
        {
            warning = null;

            RebarShape marker = Find(doc);          // «Х_22» shakli
            RebarHookType pref = Find135Hook(doc);  // 135° ilgak
            // The leg length in feet is the larger of 60 mm and six bar diameters. A 12 mm bar
            // gives 72 mm, or 72/304.8 ft; an 8 mm bar gives 48 mm, so 60 mm is used.
            double leg = System.Math.Max(60.0 / 304.8, 6.0 * tieBar.BarNominalDiameter);

            // 1) Halqa shakli
            if (marker != null && IsLoop(marker))
            {
                // This is the loop step; its failure only records a warning and falls through to
                // the next step.
                double r = LoopRadius(tieBar, wrappedBarRadius);
                Rebar loop = CreateLoop(doc, marker, tieBar, host, c0, c1, side, r, leg, norm,
                    out string se);
                if (loop != null) return loop;
                warning = "Шпилька «" + marker.Name + "» ҳалқа шакли билан яратилмади (" + se + ")";
            }

            // 2) Proekt shakli (Х_22) — bitta chiziq bo‘yicha
            if (marker != null)
            {
                var curves = new System.Collections.Generic.List<Curve>
                    { Line.CreateBound(c0, c1) };
                // This step runs whenever the shape exists, including after a failed loop attempt,
                // and its warning replaces the loop warning.
                Rebar r = Create(doc, marker, tieBar, pref, host, norm, curves,
                    RebarTerminationOrientation.Left, out string err);
                if (r != null) return r;
                warning = "Шпилька «" + marker.Name + "» шакли билан яратилмади (" + err + ")";
            }

            // 3) Chekinish (fallback): oddiy egri
            var zig = new System.Collections.Generic.List<Curve>
                { Line.CreateBound(c0, c1) };
            // Fallback with no shape: it uses the 135° hook's style and puts that hook at both
            // ends when one was found, else StirrupTie with no hooks. A warning from the earlier
            // steps stays set even when this succeeds, so a caller can get a rebar together with a
            // warning.
            RebarStyle style = pref != null ? pref.Style : RebarStyle.StirrupTie;
            try
            {
                return RebarCompat.CreateFromCurves(doc, style, tieBar, pref, pref, host,
                    norm, zig, RebarTerminationOrientation.Left,
                    RebarTerminationOrientation.Left, true, true);
            }
            catch
            {
                try
                {
                    // Second fallback after any failure of the first call, whose exception is
                    // discarded: Standard style with no hooks. Only this call's failure is
                    // reported.
                    return RebarCompat.CreateFromCurves(doc, RebarStyle.Standard, tieBar,
                        null, null, host, norm, zig,
                        RebarTerminationOrientation.Left, RebarTerminationOrientation.Left,
                        true, true);
                }
                catch (System.Exception e)
                {
                    warning = "Шпилька яратилмади: " + e.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Rebar.CreateFromCurvesAndShape wrapper — uchlar yo‘nalishining to‘rt variantini sinaydi.
        /// </summary>
        public static Rebar Create(Document doc, RebarShape shape, RebarBarType barType,
            RebarHookType preferredHook, Element host, XYZ norm, System.Collections.Generic.IList<Curve> curves,
            RebarTerminationOrientation orientation, out string error)
        {
            error = null;
            if (shape == null) { error = "шакл йўқ"; return null; }
            // Hooks are chosen per end from the shape's own default angles, so the preferred hook
            // may be swapped or dropped at either end.
            RebarHookType hook0 = HookFor(doc, shape, 0, preferredHook);
            RebarHookType hook1 = HookFor(doc, shape, 1, preferredHook);
            RebarTerminationOrientation Flip(RebarTerminationOrientation o) =>
                o == RebarTerminationOrientation.Left
                    ? RebarTerminationOrientation.Right
                    : RebarTerminationOrientation.Left;

            // The pairs are tried in this order and the first non-null rebar is returned. For
            // Left, the order is (Left, Left), (Left, Right), (Right, Left), (Right, Right).
            foreach (var tried in new[]
            {
                new[] { orientation, orientation },      // boshi va oxiri bir tomonga
                new[] { orientation, Flip(orientation) },
                new[] { Flip(orientation), orientation },
                new[] { Flip(orientation), Flip(orientation) }
            })
            {
                try
                {
                    Rebar r = RebarCompat.CreateFromCurvesAndShape(
                        doc, shape, barType, hook0, hook1, host, norm, curves,
                        tried[0], tried[1]);
                    if (r != null) return r;
                }
                catch (System.Exception e) { error = e.Message; }
            }
            // error holds the last exception message and can stay set from an earlier failed pair
            // even when a later pair succeeds; the fixed text is used only when no pair threw.
            if (error == null) error = "шакл чизиқларга мос келмади";
            return null;
        }
    }
}
