using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    /// <summary>One straight flight of risers. Heights are absolute Revit Z.</summary>
    public sealed class ZinapoyaFlight
    {
        public int Index;                 // from the bottom, 1-based
        public XYZ Start;                 // plan start, z = flight start Z
        public XYZ Run;                   // unit, horizontal
        public XYZ Left;                  // unit, horizontal (width direction)
        public List<double> Risers;       // actual heights, bottom-up (ft)
        public double Tread;              // run distance of one tread (ft)
        public double Width;              // ft
        /// <summary>Intercept of the tread line: the lowest z - M * s over the inner corners (ft).</summary>
        public double C;
        public double M;                  // tread rise per foot of run = MiddleRiser / Tread
        public double S0;                 // run distance where the soffit starts
        public double S1;                 // run distance where the soffit ends
        public double ZStart => Start.Z;
        public double ZEnd => Start.Z + Risers.Sum();
        public int RiserCount => Risers.Count;
        /// <summary>Run distance of the last riser.</summary>
        public double LastRiserS => (Risers.Count - 1) * Tread;
        /// <summary>
        /// Run distance and absolute Z of inner corner j: s = j * Tread, z = start Z plus
        /// the first j risers.
        /// </summary>
        public void InnerCorner(int j, out double s, out double z)
        {
            s = j * Tread;
            z = Start.Z;
            for (int i = 0; i < j; i++) z += Risers[i];
        }
        /// <summary>Top Z of the landing at the upper end, or NaN (set by <see cref="ZinapoyaGeometry.FinishSlabs"/>).</summary>
        public double TopCap = double.NaN;

        /// <summary>Plan point at run distance s and lateral offset along Left, height z.</summary>
        public XYZ PlanPoint(double s, double lateral, double z)
        {
            XYZ p = Start + Run * s + Left * lateral;
            return new XYZ(p.X, p.Y, z);
        }
    }

    /// <summary>A landing slab: a horizontal rectangle in plan, <see cref="Thickness"/> thick,
    /// its TOP at <see cref="TopZ"/>.</summary>
    public sealed class ZinapoyaLanding
    {
        public int Index;
        public XYZ Origin;        // the corner AT the top level (z = level height, plan position)
        public XYZ DirX, DirY;    // unit directions of the two sides (horizontal)
        public double SizeX, SizeY;       // ft, along DirX / DirY
        public double Thickness;  // ft
        public bool IsFloor;
        public double TopZ => Origin.Z;

        public bool ContainsPlan(XYZ p, double tol)
        {
            XYZ v = new XYZ(p.X - Origin.X, p.Y - Origin.Y, 0);
            double x = v.DotProduct(DirX), y = v.DotProduct(DirY);
            return x >= -tol && x <= SizeX + tol && y >= -tol && y <= SizeY + tol;
        }
        /// <summary>The four plan corners at height z, starting from Origin.</summary>
        public XYZ[] Corners(double z)
        {
            XYZ a = new XYZ(Origin.X, Origin.Y, z);
            return new[] { a, a + DirX * SizeX, a + DirX * SizeX + DirY * SizeY, a + DirY * SizeY };
        }
    }

    public sealed class ZinapoyaModel
    {
        public Level BaseLevel;
        public double BaseZ, TopZ;                 // ft
        public double WaistThickness;              // ft
        public List<double> Risers = new List<double>();   // ALL risers, bottom-up (ft)
        public List<ZinapoyaFlight> Flights = new List<ZinapoyaFlight>();
        public List<ZinapoyaLanding> Landings = new List<ZinapoyaLanding>();
        public string Label = string.Empty;
        public double TotalHeight => TopZ - BaseZ;
    }

    public static class ZinapoyaGeometry
    {
        /// <summary>First riser, then middle risers of one size, then the last riser.</summary>
        public static List<double> CalculateRisersMm(double totalMm, double firstMm,
            double middleMm, double lastMm)
        {
            if (totalMm <= 0) throw new InvalidOperationException(ZinapoyaText.L(
                "Юқори сатҳ пастки сатҳдан баланд бўлиши керак.",
                "Верхний уровень должен быть выше нижнего."));
            if (firstMm <= 0 || middleMm <= 0 || lastMm <= 0) throw new InvalidOperationException(ZinapoyaText.L(
                "Поғона баландликлари 0 дан катта бўлиши керак.",
                "Высоты ступеней должны быть больше 0."));
            double rest = totalMm - firstMm - lastMm;
            // A small negative tolerance lets first plus last equal the total exactly despite
            // floating error.
            if (rest < -1e-6) throw new InvalidOperationException(ZinapoyaText.L(
                "Умумий баландлик 1- ва охирги поғона йиғиндисидан кичик.",
                "Общая высота меньше суммы первой и последней ступеней."));
            List<double> r = new List<double> { firstMm };
            // When first and last already fill the height (rest within 1e-6 of zero), only those
            // two risers are returned.
            if (rest > 1e-6)
            {
                // Rounding picks the count of equal middle risers closest to the requested size;
                // at least one is kept. Example: rest 2600 mm with middle 170 gives round(15.29) =
                // 15 risers of 173.33 mm each.
                int middle = Math.Max(1, (int)Math.Round(rest / middleMm));
                double step = rest / middle;
                for (int i = 0; i < middle; i++) r.Add(step);
            }
            r.Add(lastMm);
            return r;
        }

        /// <summary>Splits the risers into equal runs (±1), at least 3 per flight.</summary>
        public static List<int> SplitRisers(int riserCount, int flights)
        {
            if (riserCount < flights * 3)
                throw new InvalidOperationException(ZinapoyaText.L(
                    "Поғоналар сони (" + riserCount + ") " + flights + " та марш учун етарли эмас " +
                    "(ҳар маршга камида 3 та).",
                    "Количества ступеней (" + riserCount + ") недостаточно для маршей: " +
                    flights + " (минимум 3 на марш)."));
            List<int> result = new List<int>();
            // The first riserCount % flights flights take one extra riser. Example: 17 risers in 3
            // flights gives 6, 6, 5.
            int baseCount = riserCount / flights, extra = riserCount % flights;
            for (int i = 0; i < flights; i++) result.Add(baseCount + (i < extra ? 1 : 0));
            return result;
        }

        /// <summary>Builds the whole staircase from a start point and a first run direction.
        /// Flights turn to the side given by <see cref="ZinapoyaSettings.TurnLeft"/>.</summary>
        public static ZinapoyaModel Build(double baseZ, double topZ, XYZ start, XYZ direction,
            ZinapoyaSettings s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            ZinapoyaModel model = new ZinapoyaModel
            {
                BaseZ = baseZ, TopZ = topZ,
                WaistThickness = ZinapoyaSettings.Ft(s.WaistThicknessMm)
            };
            // Revit internal units are feet; 304.8 converts to millimetres, so the riser math runs
            // in mm and is converted back afterwards.
            var riserMm = CalculateRisersMm((topZ - baseZ) * 304.8,
                s.FirstRiserMm, s.MiddleRiserMm, s.LastRiserMm);
            model.Risers = riserMm.Select(ZinapoyaSettings.Ft).ToList();
            List<int> counts = SplitRisers(model.Risers.Count, s.FlightCount);

            XYZ dir = new XYZ(direction.X, direction.Y, 0);
            if (dir.GetLength() < 1e-6) throw new InvalidOperationException(ZinapoyaText.L(
                "Йўналиш нуқтаси бошланиш нуқтасига жуда яқин.",
                "Точка направления слишком близко к начальной точке."));
            dir = dir.Normalize();

            double tread = ZinapoyaSettings.Ft(s.TreadMm);
            double width = ZinapoyaSettings.Ft(s.WidthMm);
            // A turning landing is never shorter than the stair width, so the next flight, which
            // runs across it, fits.
            double landingLength = ZinapoyaSettings.Ft(Math.Max(s.LandingLengthMm, s.WidthMm));
            double landingGap = ZinapoyaSettings.Ft(Math.Max(0, s.FlightGapMm));
            double landingThickness = ZinapoyaSettings.Ft(s.LandingThicknessMm);
            // The middle riser sets the slope of every flight; with two or fewer risers there is
            // no middle one, so the first is used.
            double winderRiser = model.Risers.Count > 2 ? model.Risers[1] : model.Risers[0];

            XYZ flightStart = new XYZ(start.X, start.Y, baseZ);
            XYZ flightDir = dir;
            int doneRisers = 0;
            for (int f = 0; f < counts.Count; f++)
            {
                List<double> flightRisers = model.Risers.GetRange(doneRisers, counts[f]);
                doneRisers += counts[f];
                // The flight's own Left is always LeftOf(run) inside MakeFlight; this local side
                // only decides where the landing and next flight go.
                XYZ left = s.TurnLeft ? LeftOf(flightDir) : RightOf(flightDir);
                ZinapoyaFlight flight = MakeFlight(f + 1, flightStart, flightDir,
                    flightRisers, tread, width, winderRiser);
                model.Flights.Add(flight);
                // No landing follows the last flight; the top floor landing is added separately
                // after the loop.
                if (f == counts.Count - 1) break;

                XYZ endPlan = flight.PlanPoint(flight.LastRiserS, 0, 0);
                double z = flight.ZEnd;
                bool uShape = s.Layout == ZinapoyaLayout.UShape;
                // a U-shape landing spans both flights and the gap between them
                double along = uShape ? ZinapoyaSettings.Ft(Math.Max(s.LandingLengthMm, 300)) : landingLength;
                double penetration = uShape ? 2 * width + landingGap : width;
                ZinapoyaLanding landing = new ZinapoyaLanding
                {
                    Index = f + 1,
                    Origin = new XYZ(endPlan.X, endPlan.Y, z) - left * (width / 2),
                    DirX = flightDir, DirY = left,
                    SizeX = along, SizeY = penetration, Thickness = landingThickness
                };
                // Reassigns Z because subtracting the horizontal offset keeps z anyway; this pins
                // the landing top to the flight's end height.
                landing.Origin = new XYZ(landing.Origin.X, landing.Origin.Y, z);
                model.Landings.Add(landing);
                if (uShape)
                {
                    // the next flight runs back beside this one
                    XYZ nextStart = endPlan + left * (width + landingGap);
                    flightStart = new XYZ(nextStart.X, nextStart.Y, z);
                    flightDir = flightDir.Negate();
                }
                else
                {
                    // For a turn, the next flight starts at the far side of the landing, half a
                    // width back, and shifted half a width sideways so it runs along Left from the
                    // landing edge.
                    XYZ nextStart = endPlan + flightDir * (along - width / 2) + left * (width / 2);
                    flightStart = new XYZ(nextStart.X, nextStart.Y, z);
                    flightDir = left;
                }
            }
            // Must run before FinishSlabs so the last flight finds the top landing and gets its
            // soffit end and TopCap.
            AddTopLanding(model, s, start, dir);
            FinishSlabs(model);
            return model;
        }

        /// <summary>Adds a floor landing at the top end of the last flight, laid out towards
        /// the first flight. It is added BEFORE <see cref="FinishSlabs"/> so the last flight
        /// sees it.</summary>
        private static void AddTopLanding(ZinapoyaModel model, ZinapoyaSettings s,
            XYZ firstStart, XYZ firstDir)
        {
            if (!s.TopLanding || model.Flights.Count == 0) return;
            ZinapoyaFlight flight = model.Flights[model.Flights.Count - 1];
            double width = flight.Width;
            double depth = ZinapoyaSettings.Ft(Math.Max(s.TopLandingLengthMm, 300));
            XYZ plan = flight.PlanPoint(flight.LastRiserS, 0, 0);

            // rectangle between the end of the last flight and the first flight
            ZinapoyaLanding extension = LandingBetween(plan, flight.Run, firstStart, firstDir,
                width, depth);
            // the landing must not start before the last riser
            double overlap = (extension.Origin - plan).DotProduct(flight.Run);
            // A negative overlap means the rectangle begins below the last riser; it is moved
            // forward and shortened by the same amount.
            if (overlap < 0)
            {
                extension.Origin = extension.Origin - flight.Run * overlap;
                extension.SizeX = Math.Max(0, extension.SizeX + overlap);
            }
            // keep at least the requested depth, and sit it on the top of the last flight
            if (extension.SizeX < depth) extension.SizeX = depth;
            extension.Index = model.Landings.Count + 1;
            extension.Origin = new XYZ(extension.Origin.X, extension.Origin.Y, flight.ZEnd);
            extension.Thickness = ZinapoyaSettings.Ft(s.LandingThicknessMm);
            extension.IsFloor = true;
            model.Landings.Add(extension);
        }

        /// <summary>Floor landing at the bottom of the first flight, unless the previous model
        /// or this one already has one there.</summary>
        public static void AddBottomFloorLanding(ZinapoyaModel model, ZinapoyaModel previous,
            ZinapoyaSettings s)
        {
            if (!s.TopLanding || model.Flights.Count == 0) return;
            ZinapoyaFlight first = model.Flights[0];
            // Probe point 50 mm before the first riser, the same offset FindLandingAtStart uses,
            // so both checks test the same spot.
            XYZ firstPt = first.PlanPoint(-50 / 304.8, 0, 0);
            if (previous != null)
                foreach (ZinapoyaLanding prev in previous.Landings)
                    if (prev.IsFloor && Math.Abs(prev.TopZ - first.ZStart) < 1 / 304.8
                        && prev.ContainsPlan(firstPt, 1 / 304.8)) return;
            if (FindLandingAtStart(model, first, true) != null) return;
            double depth = ZinapoyaSettings.Ft(Math.Max(s.TopLandingLengthMm, 300));
            XYZ left = LeftOf(first.Run);
            XYZ origin = first.PlanPoint(-depth, -first.Width / 2, first.ZStart);
            model.Landings.Add(new ZinapoyaLanding
            {
                Index = model.Landings.Count + 1, Origin = origin, DirX = first.Run, DirY = left,
                SizeX = depth, SizeY = first.Width,
                Thickness = ZinapoyaSettings.Ft(s.LandingThicknessMm), IsFloor = true
            });
            // Rerun so the first flight's soffit start reflects the new bottom landing.
            FinishSlabs(model);
        }

        internal static ZinapoyaFlight MakeFlight(int index, XYZ start, XYZ run, List<double> risers,
            double T, double W, double middleRiser)
        {
            ZinapoyaFlight f = new ZinapoyaFlight
                { Index = index, Start = start, Run = run, Left = LeftOf(run), Risers = risers, Tread = T, Width = W };
            // M is the slope from the middle riser over one tread; every flight uses the same
            // value even if its own risers differ.
            f.M = middleRiser / T;
            // C: the lowest intercept of the tread line over the inner corners
            double c = double.MaxValue;
            for (int j = 0; j < risers.Count; j++)
            {
                double s, z;
                f.InnerCorner(j, out s, out z);
                // The minimum over all inner corners makes the sloped line z = M*s + C touch the
                // lowest corner and stay under every other one, so the waist never cuts into a
                // step.
                c = Math.Min(c, z - f.M * s);
            }
            f.C = c;
            return f;
        }

        /// <summary>Builds a staircase from drawn runs (horizontal <see cref="Run.Dir"/>);
        /// landings connect consecutive runs.</summary>
        public static ZinapoyaModel BuildFromRuns(double baseZ, double topZ, IList<Run> runs,
            ZinapoyaSettings s)
        {
            if (runs == null || runs.Count == 0) throw new InvalidOperationException(
                ZinapoyaText.L("Марш чизилмади.", "Марш не начерчен."));
            ZinapoyaModel model = new ZinapoyaModel
            {
                BaseZ = baseZ, TopZ = topZ,
                WaistThickness = ZinapoyaSettings.Ft(s.WaistThicknessMm)
            };
            var riserMm = CalculateRisersMm((topZ - baseZ) * 304.8,
                s.FirstRiserMm, s.MiddleRiserMm, s.LastRiserMm);
            model.Risers = riserMm.Select(ZinapoyaSettings.Ft).ToList();
            // Drawn counts seldom match the computed riser count, so they are scaled to it before
            // the risers are sliced per run.
            List<int> counts = Rescale(runs.Select(r => r.Risers).ToList(), model.Risers.Count);

            double tread = ZinapoyaSettings.Ft(s.TreadMm);
            double width = ZinapoyaSettings.Ft(s.WidthMm);
            double landingDepth = ZinapoyaSettings.Ft(Math.Max(s.LandingLengthMm, 300));
            double landingThickness = ZinapoyaSettings.Ft(s.LandingThicknessMm);
            double winderRiser = model.Risers.Count > 2 ? model.Risers[1] : model.Risers[0];

            double levelZ = baseZ;
            int doneRisers = 0;
            for (int f = 0; f < runs.Count; f++)
            {
                List<double> flightRisers = model.Risers.GetRange(doneRisers, counts[f]);
                doneRisers += counts[f];
                // A drawn direction with no horizontal length cannot be normalised here; nothing
                // in this method checks for it.
                XYZ dir = new XYZ(runs[f].Dir.X, runs[f].Dir.Y, 0).Normalize();
                ZinapoyaFlight flight = MakeFlight(f + 1, new XYZ(runs[f].Start.X, runs[f].Start.Y, levelZ),
                    dir, flightRisers, tread, width, winderRiser);
                model.Flights.Add(flight);
                levelZ = flight.ZEnd;
                if (f == runs.Count - 1) break;

                XYZ end = flight.PlanPoint(flight.LastRiserS, 0, 0);
                ZinapoyaLanding landing = LandingBetween(end, dir, runs[f + 1].Start,
                    runs[f + 1].Dir, width, landingDepth);
                landing.Index = f + 1;
                // Landing top is set to the end height of the flight just placed, which is also
                // the next flight's start.
                landing.Origin = new XYZ(landing.Origin.X, landing.Origin.Y, levelZ);
                landing.Thickness = landingThickness;
                model.Landings.Add(landing);
            }
            AddTopLanding(model, s, runs[0].Start, runs[0].Dir);
            FinishSlabs(model);
            return model;
        }

        /// <summary>Redistributes the drawn riser counts proportionally to the model riser count
        /// (at least 2 per run).</summary>
        public static List<int> Rescale(List<int> drawn, int total)
        {
            int n = drawn.Count;
            if (total < 2 * n) throw new InvalidOperationException(
                ZinapoyaText.L("Поғоналар сони (" + total + ") " + n + " та марш учун етарли эмас.",
                    "Количества ступеней (" + total + ") недостаточно для маршей: " + n + "."));
            int sum = drawn.Sum();
            List<int> result = new List<int>();
            // An exact match returns the drawn counts unchanged, even ones below 2.
            if (sum == total) return new List<int>(drawn);
            int acc = 0;
            for (int i = 0; i < n; i++)
            {
                // The last run takes whatever remains, so the result always sums to total. Max(1,
                // sum) guards against all-zero drawn counts.
                int c = i == n - 1 ? total - acc : (int)Math.Round(drawn[i] * (double)total / Math.Max(1, sum));
                // at least 2, leaving 2 for each remaining run
                c = Math.Max(2, Math.Min(c, total - acc - 2 * (n - 1 - i)));
                result.Add(c);
                acc += c;
            }
            return result;
        }

        /// <summary>Minimal landing rectangle between the end of one run and the start of the next.</summary>
        public static ZinapoyaLanding LandingBetween(XYZ end1, XYZ dir1, XYZ start2, XYZ dir2,
            double width, double depth)
        {
            XYZ d1 = new XYZ(dir1.X, dir1.Y, 0).Normalize();
            XYZ left1 = LeftOf(d1);
            XYZ d2 = new XYZ(dir2.X, dir2.Y, 0).Normalize();
            XYZ left2 = LeftOf(d2);
            XYZ end = new XYZ(end1.X, end1.Y, 0);
            XYZ next = new XYZ(start2.X, start2.Y, 0);
            // four corners: end of the first flight and start of the next, across their widths
            XYZ[] corners = { end + left1 * (width / 2), end - left1 * (width / 2),
                              next + left2 * (width / 2), next - left2 * (width / 2) };
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (XYZ p in corners)
            {
                // Corners are expressed in the first run's frame: x along d1, y along its left,
                // with the first run's end as origin.
                double x = (p - end).DotProduct(d1), y = (p - end).DotProduct(left1);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            // Including 0 makes the landing always reach back to the end of the first run.
            minX = Math.Min(minX, 0);
            // a flight turning back needs the full landing depth
            if (d2.DotProduct(d1) < -0.5) maxX = Math.Max(maxX, minX + depth);
            maxX = Math.Max(maxX, minX + 100 / 304.8); // never thinner than 100 mm
            return new ZinapoyaLanding
            {
                Origin = end + d1 * minX + left1 * minY, DirX = d1, DirY = left1,
                SizeX = maxX - minX, SizeY = maxY - minY
            };
        }

        /// <summary>Sets each flight's soffit extent (<see cref="ZinapoyaFlight.S0"/>/<see cref="ZinapoyaFlight.S1"/>)
        /// and <see cref="ZinapoyaFlight.TopCap"/> from the landings at its ends.</summary>
        public static void FinishSlabs(ZinapoyaModel model)
        {
            foreach (ZinapoyaFlight f in model.Flights)
            {
                // vertical depth of the waist measured along the slope
                double scale = 1 / Math.Sqrt(1 + f.M * f.M);
                // The waist thickness is measured square to the slope; dividing by cos of the
                // slope angle gives its vertical depth. Example: M = 0.5 gives about 1.118 times
                // the thickness.
                double vDrop = model.WaistThickness / scale;
                f.S0 = 0; f.S1 = f.LastRiserS; f.TopCap = double.NaN;
                // a landing at the top end extends the soffit to meet its underside
                ZinapoyaLanding top = FindLandingAtStart(model, f, false);
                if (top != null)
                {
                    // Solves M*s + C - vDrop = landing underside for s: where the soffit line
                    // meets the landing bottom.
                    double s = (top.TopZ - top.Thickness + vDrop - f.C) / f.M;
                    // The top end is only ever extended past the last riser, never shortened.
                    f.S1 = Math.Max(f.S1, s);
                    f.TopCap = top.TopZ;
                }
                ZinapoyaLanding bottom = FindLandingAtStart(model, f, true);
                if (bottom != null)
                {
                    double s = (bottom.TopZ - bottom.Thickness + vDrop - f.C) / f.M;
                    // The bottom end only ever moves back before the first riser, never forward.
                    f.S0 = Math.Min(0, s);
                }
            }
        }

        public static ZinapoyaLanding FindLandingAtStart(ZinapoyaModel model, ZinapoyaFlight f, bool atStart)
        {
            double ext = 50 / 304.8;
            // Probes 50 mm beyond the flight's end along its centre line, at the flight's start or
            // end height, within 1 mm.
            XYZ p = atStart ? f.PlanPoint(-ext, 0, 0)
                : f.PlanPoint(f.LastRiserS + ext, 0, 0);
            double h = atStart ? f.ZStart : f.ZEnd;
            foreach (ZinapoyaLanding l in model.Landings)
                if (Math.Abs(l.TopZ - h) <= 1 / 304.8 && l.ContainsPlan(p, 1 / 304.8)) return l;
            return null;
        }

        public static XYZ LeftOf(XYZ v) { return new XYZ(-v.Y, v.X, 0).Normalize(); }
        public static XYZ RightOf(XYZ v) { return new XYZ(v.Y, -v.X, 0).Normalize(); }

        /// <summary>One drawn run: plan start, direction and riser count.</summary>
        public sealed class Run
        {
            public XYZ Start;
            public XYZ Dir;
            public int Risers;
        }
    }
}
