/*
 * Turns an existing Revit element into a ZinapoyaModel of straight stair flights and landings,
 * along with the elements each part's reinforcement will be hosted in. Extract picks the route: a
 * Stairs element is fitted run by run from its StairsRun and StairsLanding components, and
 * anything else is fitted as one body of solids. Both routes gather solids, merge up-facing planar
 * faces by height into tread groups, and hand them to FitFlight. FitFlight checks the line, depth
 * and rise of the treads and measures the waist from down-facing faces. The result is a Fit whose
 * host lists are index-aligned with the model's flights and landings. All lengths are in Revit
 * internal feet, and millimetre limits are written as divisions by 304.8.
 */
using System;
using System.Collections.Generic;
using PelraRel.Core.Localization;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    /// <summary>
    /// The recognition route: a stair found in the model (a Revit Stairs element or
    /// another element standing in for a flight). Treads are the up-facing planar
    /// faces of its solids; the flight must run along one straight line with equal
    /// treads, the risers come from the tread heights and the waist from the
    /// down-facing soffit faces.
    /// </summary>
    public static class ZinapoyaExisting
    {
        /// <summary>
        /// One millimetre in Revit's internal feet, used as the small tolerance when sampling the
        /// waist.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>Revit categories a stair model may sit in.</summary>
        private static readonly HashSet<long> Categories = new HashSet<long>
        {
            (long)BuiltInCategory.OST_Stairs, (long)BuiltInCategory.OST_StairsRuns,
            (long)BuiltInCategory.OST_StairsLandings, (long)BuiltInCategory.OST_Floors,
            (long)BuiltInCategory.OST_StructuralFraming,
            (long)BuiltInCategory.OST_GenericModel,
            (long)BuiltInCategory.OST_StructuralFoundation,
            (long)BuiltInCategory.OST_Mass,
        };

        /// <summary>Элемент зинапоя модели бўла оладими.</summary>
        public static bool IsCandidate(Element e)
        {
            // Any exception while reading the element or its category counts as "not a candidate".
            try
            {
                // Types, rebar, category-less and view-specific elements are rejected before the
                // category lookup.
                if (e == null || e is ElementType || e is Rebar || e.Category == null
                    || e.ViewSpecific)
                    return false;
                // Matches the numeric value of the category id against the set above.
                return Categories.Contains(e.Category.Id.Value);
            }
            catch { return false; }
        }

        /// <summary>Лестница қисми танланса — ўзининг лестницасига кўтарилади.</summary>
        public static Element Root(Element e)
        {
            try
            {
                // A run or landing is lifted to its parent Stairs so that Extract takes the
                // component route; if GetStairs yields null, the part itself is kept.
                if (e is StairsRun sr) return sr.GetStairs() ?? e;
                if (e is StairsLanding sl) return sl.GetStairs() ?? e;
            }
            catch { }
            // Any other element, or a failure above, comes back unchanged.
            return e;
        }

        /// <summary>Модел рўйхати учун қисқа тавсиф.</summary>
        public static string Describe(Element e)
        {
            // Falls back to the .NET type name when the element has no category.
            string cat = e.Category != null ? e.Category.Name : e.GetType().Name;
            return cat + " «" + e.Name + "» (ID " + e.Id.Value + ")";
        }

        /// <summary>Existing element → stair model together with the elements
        /// reinforcement is later placed into.</summary>
        public static Fit Extract(Document doc, Element e, out string reason)
        {
            // reason stays null on success; each failing route sets its own message.
            reason = null;
            try
            {
                // Stairs elements are fitted through their components, and every other element as
                // one solid body.
                var fit = e is Stairs st ? FromStairs(doc, st, out reason) : FromSolids(e, out reason);
                if (fit == null) return null;
                // Host lists are index-aligned with flights and landings, so a single null entry
                // means some part cannot carry rebar and the whole fit is refused.
                if (fit.FlightHosts.Any(h => h == null) || fit.LandingHosts.Any(h => h == null))
                {
                    reason = Lang.Pick("элемент арматура хости бўла олмайди (оилада «Может содержать арматуру» белгиланмаган ёки бу категорияда арматура қўйиб бўлмайди). Зинапояни перекрытие, балка, фундамент ёки «Обобщённая модель» (арматура хости) қилиб моделланг.", "элемент не может быть основой арматуры (в семействе не включено «Может содержать арматуру» либо категория не поддерживает арматуру). Смоделируйте лестницу перекрытием, балкой, фундаментом или «Обобщённой моделью» с возможностью армирования.");
                    return null;
                }
                return fit;
            }
            catch (Exception ex)
            {
                // Geometry exceptions become a localized reason carrying the exception message,
                // and the caller gets null.
                reason = Lang.Pick("геометрияни ўқиб бўлмади: ", "не удалось прочитать геометрию: ") + ex.Message; return null;
            }
        }

        /// <summary>May reinforcement be placed into this element? Validity is decided by
        /// Revit's own <see cref="RebarHostData"/>.</summary>
        private static bool ValidHost(Element e)
        {
            // An exception from Revit's host check counts as not a valid host.
            try { return e != null && RebarHostData.IsValidHost(e); }
            catch { return false; }
        }

        /// <summary>
        /// Fits each run as its own flight using the stair's actual riser height, orders the
        /// flights by start height, then attaches landings to them.
        /// </summary>
        private static Fit FromStairs(Document doc, Stairs stairs, out string reason)
        {
            reason = null;
            // Ids that resolve to other element types are dropped by OfType.
            var runs = stairs.GetStairsRuns().Select(id => doc.GetElement(id))
                .OfType<StairsRun>().ToList();
            var landings = stairs.GetStairsLandings().Select(id => doc.GetElement(id))
                .OfType<StairsLanding>().ToList();
            // Handed to FitFlight so that the first riser and any closing riser use this value
            // instead of an estimate from geometry.
            double riser = stairs.ActualRiserHeight;

            // fit every flight first — ALL of the stair's flights become the model
            var fits = new List<Tuple<StairsRun, FlightFit>>();
            foreach (var run in runs)
            {
                var solids = Solids(run).ToList();
                // A run with no solids is skipped, not rejected.
                if (solids.Count == 0) continue;
                string why;
                // landings is false here because landings come from StairsLanding components, not
                // from wide tread groups.
                var ff = FitFlight(solids, riser, run.EndsWithRiser, false, out why);
                if (ff == null)
                {
                    // One run that cannot be fitted fails the whole stair, and the message names
                    // that run's id.
                    reason = Lang.Pick("марш (ID ", "марш (ID ") + run.Id.Value + "): " + why; return null;
                }
                fits.Add(Tuple.Create(run, ff));
            }
            if (fits.Count == 0)
            {
                // no fittable flights as components — maybe the stair is a single
                // generic body; fall back to treating it as solids
                return FromSolids(stairs, out reason);
            }
            // Sorting by ZStart makes index 1 the lowest flight and lets BaseZ and TopZ be read
            // from the first and last entries.
            fits = fits.OrderBy(t => t.Item2.Flight.ZStart).ToList();

            var zm = new ZinapoyaModel();
            var fit = new Fit { Model = zm };
            // When the Stairs element itself can host rebar, it hosts every flight and landing;
            // otherwise each run or landing must host its own part.
            Element flightHost = ValidHost(stairs) ? stairs : null;
            for (int q = 0; q < fits.Count; q++)
            {
                var ff = fits[q].Item2;
                // Flight indexes are 1-based in height order.
                ff.Flight.Index = q + 1;
                zm.Flights.Add(ff.Flight);
                zm.Risers.AddRange(ff.Flight.Risers);
                // a host must be a real stair component — fall back to the run element
                fit.FlightHosts.Add(flightHost ?? (ValidHost(fits[q].Item1) ? fits[q].Item1 : null));
            }
            // The thinnest waist among all flights is used for the whole model.
            zm.WaistThickness = fits.Min(t => t.Item2.Waist);
            zm.BaseZ = zm.Flights[0].ZStart;
            zm.TopZ = zm.Flights[zm.Flights.Count - 1].ZEnd;

            // landings — explicit components
            foreach (var lnd in landings)
            {
                var lndSolids = Solids(lnd).ToList();
                // Landings without up-facing faces come back null and are skipped.
                var lz = LandingFrom(lndSolids, zm.Flights);
                if (lz == null) continue;
                // Landing indexes follow the order of GetStairsLandings, counting only accepted
                // landings.
                lz.Index = zm.Landings.Count + 1;
                zm.Landings.Add(lz);
                fit.LandingHosts.Add(flightHost ?? (ValidHost(lnd) ? lnd : null));
            }
            // FinishSlabs runs only after all flights and landings are in the model.
            ZinapoyaGeometry.FinishSlabs(zm);
            return fit;
        }

        /// <summary>
        /// Builds a landing rectangle on the axes of the flight whose end height matches the
        /// landing top.
        /// </summary>
        private static ZinapoyaLanding LandingFrom(List<Solid> solids, List<ZinapoyaFlight> flights)
        {
            var groups = UpGroups(solids);
            if (groups.Count == 0) return null;
            // the landing top is the highest up-facing patch
            var top = groups[groups.Count - 1];
            // A flight ending within 5 mm of the landing top supplies the axes; if none matches,
            // the lowest flight is used.
            var fl = flights.FirstOrDefault(x => Math.Abs(x.ZEnd - top.Z) < 5.0 / 304.8) ?? flights[0];
            var dir = fl.Run;
            var dirLeft = fl.Left;
            var pts = top.Points;
            // Extents are projections onto the flight axes measured from the project origin, so
            // dir*s0 + dirLeft*l0 below rebuilds the plan corner.
            double s0 = pts.Min(p => p.DotProduct(dir)), s1 = pts.Max(p => p.DotProduct(dir));
            double l0 = pts.Min(p => p.DotProduct(dirLeft)), l1 = pts.Max(p => p.DotProduct(dirLeft));
            // Thickness runs from the landing top down to the lowest edge point of the landing
            // solids, and is never less than 80 mm.
            double zMin = AllPoints(solids).Min(p => p.Z);
            var origin = dir * s0 + dirLeft * l0;
            return new ZinapoyaLanding
            {
                Origin = new XYZ(origin.X, origin.Y, top.Z),
                DirX = dir, DirY = dirLeft,
                SizeX = s1 - s0, SizeY = l1 - l0,
                Thickness = Math.Max(80.0 / 304.8, top.Z - zMin),
                IsFloor = false
            };
        }

        /// <summary>
        /// Fits one body as a single flight with landing detection on and no known riser height.
        /// </summary>
        private static Fit FromSolids(Element e, out string reason)
        {
            var solids = Solids(e).ToList();
            if (solids.Count == 0)
            {
                reason = Lang.Pick("элементда ҳажмли геометрия йўқ.", "у элемента нет объёмной геометрии."); return null;
            }
            // A null riser makes FitFlight estimate the first riser from the geometry.
            var fit = FitFlight(solids, null, false, true, out reason);
            if (fit == null) return null;
            // BaseZ is the bottom landing's top when one was found, otherwise the flight start.
            var zm = new ZinapoyaModel
            {
                BaseZ = fit.Bottom != null ? fit.Bottom.TopZ : fit.Flight.ZStart,
                TopZ = fit.Flight.ZEnd,
                WaistThickness = fit.Waist
            };
            zm.Flights.Add(fit.Flight);
            zm.Risers.AddRange(fit.Flight.Risers);
            // The single element hosts the flight and both landings; if it is not a valid host,
            // Extract rejects the fit.
            var host = ValidHost(e) ? e : null;
            var result = new Fit { Model = zm };
            result.FlightHosts.Add(host);
            // The bottom landing, when present, gets index 1 and the top landing follows it.
            foreach (var lz in new[] { fit.Bottom, fit.Top })
            {
                if (lz == null) continue;
                lz.Index = zm.Landings.Count + 1;
                zm.Landings.Add(lz);
                result.LandingHosts.Add(host);
            }
            ZinapoyaGeometry.FinishSlabs(zm);
            return result;
        }

        /// <summary>
        /// Fitted model plus hosts: FlightHosts[i] belongs to Model.Flights[i] and LandingHosts[i]
        /// to Model.Landings[i].
        /// </summary>
        public sealed class Fit
        {
            public ZinapoyaModel Model;
            public List<Element> FlightHosts = new List<Element>();
            public List<Element> LandingHosts = new List<Element>();
        }

        /// <summary>
        /// One fitted flight, the landings found at its ends (either may be null) and its waist
        /// measured perpendicular to the soffit.
        /// </summary>
        private sealed class FlightFit
        {
            public ZinapoyaFlight Flight;
            public ZinapoyaLanding Bottom, Top;
            public double Waist;
        }

        /// <summary>Core fit. From the faces of the given solids: every up-facing planar
        /// patch becomes a tread group (height Z, area). A flight's treads lie along one
        /// straight line and their depths are equal. The waist comes from the
        /// down-facing soffit of the flight, measured perpendicular to it.</summary>
        private static FlightFit FitFlight(List<Solid> solids, double? riser,
                                           bool endsWithRiser, bool landings, out string reason)
        {
            // reason stays null whenever a FlightFit is returned.
            reason = null;
            // Groups below this area threshold, given in square feet, are dropped before counting
            // treads.
            var groups = UpGroups(solids).Where(g => g.Area > 0.10763910416709722).ToList();
            // At least three distinct tread heights are needed to define a line and a rise.
            if (groups.Count < 3)
            {
                reason = Lang.Pick("поғоналар топилмади — камида 3 та турли баландликдаги горизонтал юза (поғона усти) керак.", "ступени не найдены — нужно минимум 3 горизонтальные поверхности (проступи) на разной высоте.");
                return null;
            }

            // the flight line — from the centres of the lowest and highest groups
            var c0 = groups[0].Center;
            // Groups are in ascending Z, so c0 is the lowest patch and c1 the highest; the run
            // direction is the horizontal vector between their centres.
            var c1 = groups[groups.Count - 1].Center;
            var dir = new XYZ(c1.X - c0.X, c1.Y - c0.Y, 0);
            // Less than 200 mm of horizontal travel between the lowest and highest patches gives
            // no usable direction.
            if (dir.GetLength() < 200.0 / 304.8)
            {
                reason = Lang.Pick("юриш йўналиши аниқланмади (поғоналар устма-уст).", "не определено направление подъёма (ступени друг над другом).");
                return null;
            }
            var run = dir.Normalize();
            var left = ZinapoyaGeometry.LeftOf(run);
            var origin0 = c0;
            // along and across measure plan offsets from the lowest group's centre on the run and
            // left axes.
            Func<XYZ, double> along = p => (p - origin0).DotProduct(run);
            Func<XYZ, double> across = p => (p - origin0).DotProduct(left);
            var allPts = AllPoints(solids).ToList();
            // The width is taken across every edge point of the body, not only the treads.
            double lmin = allPts.Min(across), lmax = allPts.Max(across);
            double flightWidth = lmax - lmin;
            if (flightWidth < 300.0 / 304.8)
            {
                reason = Lang.Pick("марш эни жуда кичик (< 300 мм).", "ширина марша слишком мала (< 300 мм).");
                return null;
            }

            // footprint of each group along and across the flight line
            foreach (var gr in groups)
            {
                // Each group's footprint is recorded as its along and across extents.
                gr.Sa = gr.Points.Min(along); gr.Sb = gr.Points.Max(along);
                gr.La = gr.Points.Min(across); gr.Lb = gr.Points.Max(across);
            }
            // Each group must start at least 20 mm further along than the one before and span at
            // least half the flight width; otherwise the treads do not lie on one straight line.
            for (int i = 1; i < groups.Count; i++)
                if (groups[i].Sa < groups[i - 1].Sa + 20.0 / 304.8
                    || groups[i].Lb - groups[i].La < 0.5 * flightWidth)
                {
                    reason = Lang.Pick("поғоналар битта тўғри чизиқ бўйлаб жойлашмаган. Бурилишли (Г/П) зинапояни ҳар марш алоҳида элемент қилиб моделланг ёки Revit «Лестница» дан фойдаланинг.", "ступени не расположены вдоль одной прямой. Поворотную (Г/П) лестницу моделируйте отдельными элементами на каждый марш или используйте «Лестницу» Revit.");
                    return null;
                }
            var depths = new List<double>();
            // Depths are the gaps between the start stations of consecutive groups.
            for (int i = 1; i < groups.Count; i++) depths.Add(groups[i].Sa - groups[i - 1].Sa);
            // With more than two depths, the first and last are dropped before taking the median,
            // so a long end patch does not skew the step. For example, depths 900, 280, 280, 290,
            // 600 give a step of 280.
            double step = Median(depths.Count > 2
                ? depths.Skip(1).Take(depths.Count - 2).ToList() : depths);
            if (step < 150.0 / 304.8 || step > 600.0 / 304.8)
            {
                reason = Lang.Pick("поғона чуқурлиги ", "глубина ступени ") + (step * 304.8).ToString("0", CultureInfo.InvariantCulture) + Lang.Pick(" мм — зинапояга ўхшамайди (150…600 мм).", " мм — не похоже на лестницу (150…600 мм).");
                return null;
            }

            var ff = new FlightFit();
            int ti = 0;
            // Only with landing detection on and at least four groups: a first patch longer than
            // 1.8 steps is a landing. For example, with a 280 mm step, a 600 mm patch exceeds 504
            // mm.
            if (landings && groups.Count >= 4 && groups[0].Sb - groups[0].Sa > 1.8 * step)
            {
                // a first group spanning about two treads is the bottom landing,
                // banded on the flight's own width
                ff.Bottom = LandingOf(groups[0], origin0, run, left, lmin, flightWidth, allPts, along);
                // ti makes the tread chain start after the landing group.
                ti = 1;
            }

            var levels = groups.Skip(ti).Select(x => x.Z).ToList();
            double s0 = groups[ti].Sa;

            // rises[k] is levels[k+1] - levels[k].
            var rises = levels.Skip(1).Select((z, k) => z - levels[k]).ToList();
            double dzMed = Median(rises);
            double soffit;
            // The flight base is the bottom landing top if there is one, otherwise first tread
            // minus the known riser, otherwise the lowest point at or before the first tread
            // start; a gap outside 50–450 mm falls back to the median rise.
            if (ff.Bottom != null) soffit = ff.Bottom.TopZ;
            else if (riser.HasValue && riser.Value > 1e-6) soffit = levels[0] - riser.Value;
            else
            {
                var below = allPts.Where(p => along(p) <= s0 + 5.0 / 304.8).ToList();
                soffit = below.Count > 0 ? below.Min(p => p.Z) : levels[0] - dzMed;
                if ((levels[0] - soffit) < 50.0 / 304.8 || (levels[0] - soffit) > 450.0 / 304.8)
                    soffit = levels[0] - dzMed;      // bottom platform comes out lower
            }

            // Risers are the base-to-first-tread height followed by the measured rises. For
            // example, base 0 with treads at 170, 340 and 510 gives 170, 170, 170.
            var riserHeights = new List<double> { levels[0] - soffit };
            riserHeights.AddRange(rises);
            if (endsWithRiser)
                riserHeights.Add(riser.HasValue && riser.Value > 1e-6 ? riser.Value : dzMed);
            // At least three risers are required, each between 30 and 450 mm.
            if (riserHeights.Count < 3
                || riserHeights.Any(r => r < 30.0 / 304.8 || r > 450.0 / 304.8))
            {
                reason = Lang.Pick("поғона баландликлари нотўғри (30…450 мм бўлиши керак).", "некорректная высота ступеней (должна быть 30…450 мм).");
                return null;
            }

            // stepwise-constant depths
            for (int k = ti; k < groups.Count; k++)
            {
                // Each tread start must lie within 35% of a step of its ideal station; a 280 mm
                // step allows 98 mm.
                double want = s0 + (k - ti) * step;
                if (Math.Abs(groups[k].Sa - want) > 0.35 * step)
                {
                    reason = Lang.Pick("поғоналар чуқурлиги бир хил эмас — фақат тенг поғонали тўғри марш қўллаб-қувватланади.", "глубина ступеней неодинакова — поддерживается только прямой марш с равными ступенями.");
                    return null;
                }
            }

            double cAcross = (lmin + lmax) / 2.0;
            // The flight station sits at the first tread start, centred across the body width, and
            // is placed at base height.
            var station = origin0 + run * s0 + left * cAcross;
            // The last argument to MakeFlight is the second riser height when there are more than
            // two risers, otherwise the first.
            double width = riserHeights.Count > 2 ? riserHeights[1] : riserHeights[0];
            ff.Flight = ZinapoyaGeometry.MakeFlight(
                1, new XYZ(station.X, station.Y, soffit), run, riserHeights, step,
                flightWidth, width);

            // top landing: a topmost up-face that terminates the riser chain
            if (landings && !endsWithRiser)
            {
                // A top landing is taken only when the flight does not end with a riser and the
                // last patch is longer than 50 mm along the run.
                var lastG = groups[groups.Count - 1];
                if (lastG.Sb - lastG.Sa > 50.0 / 304.8)
                    ff.Top = LandingOf(lastG, origin0, run, left, lmin, flightWidth, allPts, along);
            }

            // waist: down-faces (soffit) over the flight's station range, measured
            // perpendicular to the soffit
            var fl = ff.Flight;
            var down = new List<PlanarFace>();
            foreach (var s in solids)
                foreach (Face f in s.Faces)
                {
                    var pf = f as PlanarFace;
                    // Faces whose normals point down by more than a small margin count as
                    // undersides.
                    if (pf != null && pf.FaceNormal.Z < -0.02) down.Add(pf);
                }
            // prefer the inclined soffit over horizontal under-faces
            var downMain = down.Where(pf => pf.FaceNormal.Z > -0.995).ToList();
            // Near-horizontal undersides are discarded whenever at least one inclined face exists.
            if (downMain.Count > 0) down = downMain;
            // sample the waist at the inner tread stations
            var wMin = new List<double>();
            // Samples are taken at k*Tread for k from 1 to RiserCount-2, with at least one sample.
            for (int k = 1; k <= Math.Max(1, fl.RiserCount - 2); k++)
            {
                double sk = k * fl.Tread;
                // zFlight comes from the flight line C + M*s at station sk, and PlanPoint gives
                // the plan position.
                double zFlight = fl.C + fl.M * sk;
                var p = fl.PlanPoint(sk, 0, 0);
                double best = double.MaxValue;
                foreach (var pf in down)
                {
                    var fp = FacePoints(pf);
                    if (fp.Count == 0) continue;
                    double sMin = fp.Min(q => (q - fl.Start).DotProduct(fl.Run));
                    double sMax = fp.Max(q => (q - fl.Start).DotProduct(fl.Run));
                    // Faces whose along-range misses the station by more than 1 mm are skipped.
                    if (sk < sMin - Mm || sk > sMax + Mm) continue;
                    var n = pf.FaceNormal; var o = pf.Origin;
                    // Solves the plane equation n·(x - o) = 0 for z at the sample's plan position;
                    // inclined faces have a nonzero n.Z.
                    double zUnder = o.Z - (n.X * (p.X - o.X) + n.Y * (p.Y - o.Y)) / n.Z;
                    double thick = zFlight - zUnder;
                    // The smallest positive vertical gap over all faces is kept for this station.
                    if (thick > Mm && thick < best) best = thick;
                }
                if (best < double.MaxValue) wMin.Add(best);
            }
            if (wMin.Count == 0)
            {
                reason = Lang.Pick("марш ости (плита) аниқланмади.", "не определена нижняя поверхность марша (плита).");
                return null;
            }
            // Converts vertical thickness to perpendicular thickness for slope M. For example, M =
            // 0.6 and 233 mm vertical gives 233 / 1.166 ≈ 200 mm.
            ff.Waist = wMin.Min() / Math.Sqrt(1 + fl.M * fl.M);
            if (ff.Waist < 60.0 / 304.8)           // < 60 mm — not a structural flight
            {
                reason = Lang.Pick("марш плитаси жуда юпқа (", "плита марша слишком тонкая (") + (ff.Waist * 304.8).ToString("0", CultureInfo.InvariantCulture) + Lang.Pick(" мм).", " мм).");
                return null;
            }
            return ff;
        }

        /// <summary>
        /// Landing rectangle from the group's along range and the full flight width. Its thickness
        /// goes down to the lowest point strictly inside the range (5 mm margin), defaults to 150
        /// mm when no point qualifies, and is never less than 80 mm.
        /// </summary>
        private static ZinapoyaLanding LandingOf(Group grp, XYZ o, XYZ run, XYZ left,
                                                double lmin, double width,
                                                List<XYZ> all, Func<XYZ, double> S)
        {
            // The corner sits at the group's start along the run and at lmin across it.
            var o2 = o + run * grp.Sa + left * lmin;
            var within = all.Where(p => S(p) > grp.Sa + 5.0 / 304.8 && S(p) < grp.Sb - 5.0 / 304.8).ToList();
            double soffit = within.Count > 0 ? within.Min(p => p.Z) : grp.Z - 150.0 / 304.8;
            return new ZinapoyaLanding
            {
                Origin = new XYZ(o2.X, o2.Y, grp.Z),
                DirX = run, DirY = left,
                SizeX = grp.Sb - grp.Sa, SizeY = width,
                Thickness = Math.Max(80.0 / 304.8, grp.Z - soffit),
                IsFloor = true
            };
        }

        // ---------- geometry kernel ----------

        private sealed class Group
        {
            /// <summary>
            /// After merging, Z stays the height of the first (lowest) face, and Area is the summed
            /// area.
            /// </summary>
            public double Z, Area;
            public double Sa, Sb, La, Lb;       // along / across footprint
            /// <summary>
            /// Plan centroid of the outline points, not area-weighted, with Z set to zero.
            /// </summary>
            public XYZ Center => new XYZ(Points.Average(p => p.X), Points.Average(p => p.Y), 0);
            public List<XYZ> Points = new List<XYZ>();
        }

        /// <summary>Up-facing planar patches of the solids, merged by height.</summary>
        private static List<Group> UpGroups(List<Solid> solids)
        {
            // Only planar faces with a normal Z of at least 0.995 become patches.
            var faces = new List<Group>();
            foreach (var s in solids)
                foreach (Face f in s.Faces)
                {
                    var pf = f as PlanarFace;
                    if (pf == null || pf.FaceNormal.Z < 0.995) continue;
                    var g = new Group { Z = pf.Origin.Z, Area = f.Area };
                    g.Points.AddRange(FacePoints(pf));
                    if (g.Points.Count > 0) faces.Add(g);
                }
            var merged = new List<Group>();
            // In ascending Z, a face within 3 mm of the current group's Z joins that group. The
            // group keeps its first Z, so the chain of merges cannot drift upward.
            foreach (var f in faces.OrderBy(r => r.Z))
            {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && Math.Abs(last.Z - f.Z) < 3.0 / 304.8)
                { last.Area += f.Area; last.Points.AddRange(f.Points); }
                else merged.Add(f);
            }
            // The result is in ascending Z, which every caller relies on.
            return merged;
        }

        /// <summary>
        /// Outline points come from the tessellated edge loops; if an exception occurs, the points
        /// gathered so far are returned.
        /// </summary>
        private static List<XYZ> FacePoints(Face f)
        {
            var pts = new List<XYZ>();
            try
            {
                foreach (CurveLoop cl in f.GetEdgesAsCurveLoops())
                    foreach (Curve c in cl)
                        pts.AddRange(c.Tessellate());
            }
            catch { }
            return pts;
        }

        /// <summary>
        /// Yields points lazily, skips edges that fail to tessellate, and repeats points at shared
        /// vertices.
        /// </summary>
        private static IEnumerable<XYZ> AllPoints(IEnumerable<Solid> solids)
        {
            foreach (var s in solids)
                foreach (Edge ed in s.Edges)
                {
                    IList<XYZ> tess;
                    try { tess = ed.Tessellate(); } catch { continue; }
                    foreach (var p in tess) yield return p;
                }
        }

        private static IEnumerable<Solid> Solids(Element e)
        {
            // Geometry is read at fine detail, with visible objects only and no references.
            var opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine,
                                    IncludeNonVisibleObjects = false };
            GeometryElement ge = null;
            try { ge = e.get_Geometry(opt); } catch { }
            return Solids(ge, 0);
        }

        private static IEnumerable<Solid> Solids(GeometryElement ge, int depth)
        {
            // Recursion into nested instances stops beyond depth 4.
            if (ge == null || depth > 4) yield break;
            foreach (GeometryObject o in ge)
            {
                if (o is Solid s)
                {
                    // Solids with negligible volume or no faces are skipped.
                    if (s.Volume > 1e-6 && s.Faces.Size > 0) yield return s;
                }
                else if (o is GeometryInstance gi)
                    foreach (var x in Solids(gi.GetInstanceGeometry(), depth + 1))
                        yield return x;
            }
        }

        /// <summary>
        /// Returns 0 for empty input, and averages the two middle values for an even count, so {3,
        /// 1, 2, 4} gives 2.5.
        /// </summary>
        private static double Median(List<double> v)
        {
            if (v == null || v.Count == 0) return 0;
            var s = v.OrderBy(x => x).ToList();
            int m = s.Count / 2;
            return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2.0;
        }
    }
}
