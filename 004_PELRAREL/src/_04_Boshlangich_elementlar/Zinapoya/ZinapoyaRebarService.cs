/*
 * Builds Revit rebar sets for a staircase model from the settings. For each flight it makes bottom
 * and optional top longitudinal bars that bend horizontally into the adjacent landings,
 * distribution and top transverse bars laid down the slope, and optional L-shaped step frames. For
 * each landing it makes a two-layer bottom mesh and an optional top mesh. Create resolves every
 * bar type first, then walks flights and landings, matching them by index to the host slabs in the
 * elements argument. Each set goes through AddSet, or CopyBar for repeated step heights, which
 * writes the tag and label prefix into the bar comment and appends the bar to the shared created
 * list read by AllBars and BarCount; failures of single sets become Warnings entries instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    /// <summary>
    /// Зинапоя арматурасини ҳисоблайди ва яратади: марш ва майдонча стерженлари, поғона рамалари.
    /// </summary>
    public sealed class ZinapoyaRebarService
    {
        /// <summary>
        /// The document that receives the bars, the settings (in millimetres, converted by Ft) and
        /// the tag written into every bar comment.
        /// </summary>
        private readonly Document _doc;
        private readonly ZinapoyaSettings _s;
        private readonly string _tag;

        /// <summary>
        /// Pairs each created bar with its role text, which already carries the label prefix.
        /// </summary>
        private sealed class Created
        {
            public Rebar Bar;
            public string Role;
        }
        /// <summary>
        /// Kept in creation order; copies made by CopyBar are appended too, so AllBars and BarCount
        /// include them.
        /// </summary>
        private readonly List<Created> _created = new List<Created>();
        /// <summary>
        /// Filled on the first FindBarType call and reused afterwards; it holds only types with a
        /// positive nominal diameter.
        /// </summary>
        private List<RebarBarType> _allBarTypes;

        /// <summary>
        /// Collects one message per failed set, creation or layout, so one failure does not stop
        /// the remaining bars.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Empty until Create sets it from the model label; AddSet and CopyBar prepend it to every
        /// role.
        /// </summary>
        private string _pre = string.Empty;
        /// <summary>
        /// Keyed by diameter in tenths of a millimetre, so 12 mm gives 120; a null result is cached
        /// as well, so a failed lookup is not repeated.
        /// </summary>
        private readonly Dictionary<long, RebarBarType> _barTypes = new Dictionary<long, RebarBarType>();

        public ZinapoyaRebarService(Document doc, ZinapoyaSettings settings, string tag)
        {
            _doc = doc;
            _s = settings;
            _tag = tag;
        }

        /// <summary>
        /// Builds a new list on each call.
        /// </summary>
        public List<Rebar> AllBars => _created.Select(x => x.Bar).ToList();
        /// <summary>
        /// Counts bar positions rather than sets; a set reporting zero positions still counts as
        /// one.
        /// </summary>
        public int BarCount => _created.Sum(x => Math.Max(1, x.Bar.NumberOfBarPositions));

        /// <summary>
        /// Барча арматурани яратади: марш остки/юқори бўйлама стрингерлари, тақсимловчи
        /// ва кўндаланг стрингерлари, майдончалар арматураси, поғона ҳамда ёнбошдаги рамалар.
        /// </summary>
        public void Create(ZinapoyaModel model, ZinapoyaElements elements)
        {
            _pre = string.IsNullOrEmpty(model.Label) ? string.Empty : (model.Label + " ");
            // All five types are resolved before any bar is made, so a failure aborts with nothing
            // created. FindBarType falls back to the nearest diameter, so null arises here only
            // when the document has no bar type with a positive diameter.
            RebarBarType typeMain = BarType(_s.MainDiameterMm);
            RebarBarType typeDist = BarType(_s.DistDiameterMm);
            RebarBarType typeSup = BarType(_s.SupportDiameterMm);
            RebarBarType typeLand = BarType(_s.LandingDiameterMm);
            RebarBarType typeStep = BarType(_s.StepDiameterMm);
            if (typeMain == null || typeDist == null || typeSup == null || typeLand == null || typeStep == null)
                throw new InvalidOperationException(ZinapoyaText.L(
                    "Лойиҳада керакли диаметрдаги арматура тури (RebarBarType) топилмади.",
                    "В проекте не найден тип арматуры (RebarBarType) нужного диаметра."));

            // model.Flights and elements.FlightSlabs are read with the same index, so the host
            // list needs at least as many entries as there are flights.
            for (int i = 0; i < model.Flights.Count; i++)
            {
                ZinapoyaFlight f = model.Flights[i];
                Element host = elements.FlightSlabs[i];                  // тоқча хоста
                Frame fr = new Frame(f, model.WaistThickness);
                // Either landing may be null; the bar methods then end the bars at the flight's
                // own start or end station.
                ZinapoyaLanding pFoot = ZinapoyaGeometry.FindLandingAtStart(model, f, true);   // пастки поғона тарафида
                ZinapoyaLanding pHead = ZinapoyaGeometry.FindLandingAtStart(model, f, false);  // юқори поғона тарафида

                // Layer depths are fixed inside each method, not by call order: distribution bars
                // sit one main-bar diameter above the bottom longitudinal bars, and top transverse
                // bars sit one support diameter below the top longitudinal bars.
                FlightBottomLongitudinal(f, fr, host, typeMain, typeLand, pFoot, pHead); // остки бўйлама стрингерлар
                FlightDistribution(f, fr, host, typeMain, typeDist);                     // тақсимловчи (кўндаланг, остки)
                if (_s.SupportTopBars)
                {
                    FlightTopLongitudinal(f, fr, host, typeSup, typeLand, pFoot, pHead); // юқори бўйлама
                    FlightTopTransverse(f, fr, host, typeSup);                           // юқори кўндаланг стрингер
                }
                if (_s.StepFrames)
                    StepFrames(f, host, typeStep);                                       // поғона ва ён рамалар
            }
            // Landings are matched by index to elements.LandingSlabs in the same way.
            for (int i = 0; i < model.Landings.Count; i++)
            {
                LandingMesh(model.Landings[i], elements.LandingSlabs[i], typeLand);
                if (_s.SupportTopBars) LandingTopMesh(model.Landings[i], elements.LandingSlabs[i], typeSup);
            }
        }

        /// <summary>Майдонча арматурасини майдончага ётказиб қўйиш учун минимал яшиш узунлиги.</summary>
        private double Lap => Ft(Math.Max(_s.AnchorageMm, 100d));

        /// <summary>Майдончада арматура қатламининг бетон ичидаги tekis Z сатҳи (остки ёки юқори қатлам учун).</summary>
        private double LandingLayerZ(ZinapoyaLanding l, XYZ dir, bool bottom, double d)
        {
            double cover = Ft(_s.CoverMm);
            // A bar whose direction is closer to the landing's DirX goes in the outer layer, like
            // the X bars of LandingMesh and LandingTopMesh; otherwise it goes one diameter further
            // in, like their Y bars. Example: cover 25 mm and d 12 mm give 31 mm for an X-aligned
            // bar and 43 mm for a Y-aligned one, measured up from the landing bottom or down from
            // its top.
            bool alongX = Math.Abs(dir.DotProduct(l.DirX)) >= Math.Abs(dir.DotProduct(l.DirY));
            double dist = cover + (alongX ? d / 2d : d + d / 2d);   // қабат оралиғи ± диаметр/2
            return bottom ? l.TopZ - l.Thickness + dist : l.TopZ - dist;
        }

        /// <summary>p0 нуқтасидан (g) tekis сатҳига қадар dir йўналишида юриш.</summary>
        private static XYZ AtZ(XYZ p0, XYZ dir, double zLevel)
        {
            // A horizontal direction never reaches another level, so null is returned and callers
            // then skip the landing extension. The factor may be negative and step back along dir:
            // p0.Z 1, zLevel 0.5 and dir.Z 0.5 give -1.
            if (Math.Abs(dir.Z) < 1e-9) return null;
            return p0 + dir * ((zLevel - p0.Z) / dir.Z);
        }

        /// <summary>
        /// Майдончага (l) dir йўналишида кириб боради — лекин қоплама қатламидан
        /// нарига ўтказмайди (арматура бетон танасида қолиши керак).
        /// </summary>
        private double LegInside(ZinapoyaLanding l, XYZ p, XYZ dir, double want)
        {
            // The result can be zero or negative when p lies outside the landing or dir has no
            // plan component. Callers pass Lap as want, which is the anchorage but at least 100
            // mm, and use the leg only when it exceeds five bar diameters.
            double room = DistanceInside(l, p, dir) - Ft(_s.CoverMm);
            return Math.Min(want, room);
        }

        /// <summary>Марш остки бўйлама стрингерлари — майдончаларга кириб боради.</summary>
        private void FlightBottomLongitudinal(ZinapoyaFlight f, Frame fr, Element host, RebarBarType type, RebarBarType land,
                                              ZinapoyaLanding lBottom, ZinapoyaLanding lTop)
        {
            // Bar centres sit cover plus half a diameter above the soffit. latL places the first
            // bar that far in from one side, and span is the width over which the set spreads
            // along fr.Left. Example: width 1200 mm, cover 25 mm and d 12 mm give 1138 mm.
            double cover = Ft(_s.CoverMm), d = type.BarModelDiameter, center = cover + d / 2d;
            double latL = -(f.Width / 2d - cover - d / 2d), span = f.Width - 2d * cover - d;
            // SForPlan shifts the station so that the bar end, taken at its depth below the top
            // surface, lands cover inside the flight's plan start or end.
            XYZ tailT = fr.FromBottom(fr.SForPlan(f.S0 + cover, fr.Thickness - center), latL, center);
            XYZ headT = fr.FromBottom(fr.SForPlan(f.S1 - cover, fr.Thickness - center), latL, center);

            var pts = new List<XYZ>();
            if (lBottom != null)
            {
                // The sloped bar line is extended to the bottom layer level of the lower landing.
                // There the bar kinks and runs horizontally against the run direction into the
                // landing, and the kink replaces tailT as the start of the sloped segment.
                XYZ p = AtZ(tailT, fr.D, LandingLayerZ(lBottom, f.Run, true, d));
                double leg = p != null ? LegInside(lBottom, p, f.Run.Negate(), Lap) : 0d;
                if (p != null && leg > 5d * d)
                {
                    pts.Add(p - f.Run * leg);     // майдончага кириб боради
                    tailT = p;
                }
            }
            pts.Add(tailT);

            XYZ nb = headT, nt = null;
            if (lTop != null)
            {
                // The search starts from tailT, which may already be the lower kink but is still
                // on the same sloped line. The dot-product test keeps the upper kink ahead of the
                // tail, so the bar never folds back on itself.
                XYZ p = AtZ(tailT, fr.D, LandingLayerZ(lTop, f.Run, true, d));
                double leg = p != null ? LegInside(lTop, p, f.Run, Lap) : 0d;
                if (p != null && leg > 5d * d && (p - tailT).DotProduct(fr.D) > 0d)
                {
                    nb = p; nt = p + f.Run * leg;   // пастки бўлак охиридан юқори майдончага кириб боради
                }
            }
            // Without an upper extension the bar ends at headT.
            pts.Add(nb);
            if (nt != null) pts.Add(nt);
            AddSet(type, host, Polyline(pts), fr.Left, Ft(_s.MainSpacingMm), span, "марш " + f.Index + " пастки бўйлама");
        }

        /// <summary>Марш юқори бўйлама стрингерлари — майдончаларга кириб боради.</summary>
        private void FlightTopLongitudinal(ZinapoyaFlight f, Frame fr, Element host, RebarBarType type, RebarBarType land,
                                           ZinapoyaLanding lBottom, ZinapoyaLanding lTop)
        {
            // ld is the landing bar diameter; it is needed to clear the lower landing's bottom
            // mesh.
            double cover = Ft(_s.CoverMm), d = type.BarModelDiameter, ld = land.BarModelDiameter, center = cover + d / 2d;
            double latL = -(f.Width / 2d - cover - d / 2d), span = f.Width - 2d * cover - d;
            XYZ tailT = fr.FromTop(fr.SForPlan(f.S0 + cover, center), latL, center);
            XYZ headT = fr.FromTop(fr.SForPlan(f.S1 - cover, center), latL, center);

            var pts = new List<XYZ>();
            if (lBottom != null)
            {
                // At the lower landing the top bar drops to a level just above the two bottom
                // layers of landing bars, measured from the landing bottom. The extension is used
                // only when the found point lies inside the landing's plan outline.
                double z = lBottom.TopZ - lBottom.Thickness + cover + 2d * ld + d / 2d;
                XYZ p = AtZ(tailT, fr.D, z);
                double leg = p != null && lBottom.ContainsPlan(p, 1e-3) ? LegInside(lBottom, p, f.Run.Negate(), Lap) : 0d;
                if (p != null && leg > 5d * d)
                {
                    pts.Add(p - f.Run * leg);
                    tailT = p;
                }
            }
            pts.Add(tailT);

            XYZ nb = headT, nt = null;
            if (lTop != null)
            {
                // At the upper landing the top bar joins the top layer instead, using the same
                // orientation rule as LandingLayerZ.
                XYZ p = AtZ(tailT, fr.D, LandingLayerZ(lTop, f.Run, false, d));
                double leg = p != null ? LegInside(lTop, p, f.Run, Lap) : 0d;
                if (p != null && leg > 5d * d && (p - tailT).DotProduct(fr.D) > 0d)
                {
                    nb = p; nt = p + f.Run * leg;
                }
            }
            pts.Add(nb);
            if (nt != null) pts.Add(nt);
            AddSet(type, host, Polyline(pts), fr.Left, Ft(_s.SupportSpacingMm), span, "марш " + f.Index + " юқори бўйлама");
        }

        /// <summary>Марш юқори кўндаланг стрингерлари — охирги поғонагача марш бўйлаб тақсимланади.</summary>
        private void FlightTopTransverse(ZinapoyaFlight f, Frame fr, Element host, RebarBarType type)
        {
            double cover = Ft(_s.CoverMm), d = type.BarModelDiameter;
            // One support diameter deeper than the top longitudinal bars, which sit at cover plus
            // half a diameter.
            double center = cover + d + d / 2d;
            // The range is clipped to plan station zero at the start and to the last riser at the
            // end; if nothing remains, no set is made.
            double s0 = fr.SForPlan(Math.Max(f.S0, 0d) + cover + d / 2d, center);
            double s1 = fr.SForPlan(Math.Min(f.S1, f.LastRiserS) - cover - d / 2d, center);
            if (s1 <= s0) return;
            double half = f.Width / 2d - cover;
            // A single straight bar spans the width between covers and is repeated down the slope
            // along fr.D. The slope length is the plan difference times √(1+M²): M 0.5 and 2 ft of
            // plan give about 2.236 ft.
            AddSet(type, host, new List<Curve>
            {
                Line.CreateBound(fr.FromTop(s0, -half, center), fr.FromTop(s0, half, center))
            }, fr.D, Ft(_s.SupportSpacingMm), fr.SlopeLength(s0, s1), "марш " + f.Index + " юқори кўндаланг");
        }

        /// <summary>Поғоналар рамалари — L-шаклли каркас ва поғона бўйлаб кўндаланг стержень; бир хил баландликдаги поғоналарга нусха олинади.</summary>
        private void StepFrames(ZinapoyaFlight f, Element host, RebarBarType type)
        {
            // Step cover is never below 15 mm.
            double cover = Ft(Math.Max(_s.StepCoverMm, 15d));
            double d = type.BarModelDiameter;
            double latInner = f.Width / 2d - Ft(_s.CoverMm);     // ички стрингерлар этаги тарафидаги чегара
            double latOuter = 1.7 * f.Tread;                     // ёнбош бўйлама стержени узунлиги
            // Maps a riser height to the first step's frame set, its longitudinal set, its step
            // index and its top level, so later steps of equal height are copied rather than
            // rebuilt.
            var frames = new Dictionary<long, Tuple<Rebar, Rebar, int, double>>();
            double zTop = f.ZStart;
            // Loops over every riser except the last.
            for (int i = 0; i < f.RiserCount - 1; i++)
            {
                zTop += f.Risers[i];                             // юқори поғона сатҳи
                // Example: a riser of 0.5 ft is 152.4 mm and gives key 1524; risers that round to
                // the same tenth of a millimetre share frames.
                long key = (long)Math.Round(f.Risers[i] * 304.8 * 10);   // поғона баландлиги, 0.1 мм аниқлигида
                Tuple<Rebar, Rebar, int, double> orig;
                if (frames.TryGetValue(key, out orig))
                {
                    // Translation from the stored step: whole treads along the run, plus the
                    // difference in top level.
                    XYZ mv = f.Run * ((i - orig.Item3) * f.Tread) + XYZ.BasisZ * (zTop - orig.Item4);
                    CopyBar(orig.Item1, mv, "марш " + f.Index + " поғона " + (i + 1) + " каркас");
                    CopyBar(orig.Item2, mv, "марш " + f.Index + " поғона " + (i + 1) + " бўйлама");
                }
                else
                {
                    // The frame corner sits cover plus half a diameter in from the step's start
                    // station and below its top level.
                    double sE = i * f.Tread + cover + d / 2d;                  // юқори поғонанинг этаги
                    double zL = zTop - cover - d / 2d;                         // этак чизиғида ёпилган қисмнинг Z
                    // Vertical leg length: the riser height plus 100 mm.
                    double tread = f.Risers[i] + Ft(100d);                     // пастга давом этган қисм
                    XYZ bend = f.PlanPoint(sE, -latInner + d / 2d, zL - tread);
                    XYZ mid = f.PlanPoint(sE, -latInner + d / 2d, zL);
                    XYZ far = f.PlanPoint(sE + latOuter, -latInner + d / 2d, zL);
                    // An L-shaped bar that runs down the vertical leg and then out along the run
                    // by latOuter. It is repeated across the width along f.Left, from -latInner +
                    // d/2 over 2·latInner − d.
                    Rebar frameBar = AddSet(type, host, new List<Curve> { Line.CreateBound(bend, mid), Line.CreateBound(mid, far) },
                                            f.Left, Ft(_s.StepSpacingMm), 2d * latInner - d, "марш " + f.Index + " поғона " + (i + 1) + " каркас");
                    // A straight bar across the width, one diameter below the frames' horizontal
                    // legs and one diameter further along the run.
                    double z = zL - d;                                         // кейинги поғона чизиғида турган стрингер
                    XYZ a = f.PlanPoint(sE + d, -latInner, z), b = f.PlanPoint(sE + d, latInner, z);
                    // A spacing of half the gap over the gap length lays out three bars when the
                    // layout succeeds. The gap is at most 340 mm and stays two diameters short of
                    // the horizontal leg.
                    double strGap = Math.Min(Ft(340d), latOuter - 2d * d);
                    Rebar strBar = AddSet(type, host, new List<Curve> { Line.CreateBound(a, b) }, f.Run, strGap / 2d, strGap, "марш " + f.Index + " поғона " + (i + 1) + " бўйлама");
                    // A step is cached only when both of its sets were created; otherwise the next
                    // step of that height builds its own.
                    if (frameBar != null && strBar != null) frames[key] = Tuple.Create(frameBar, strBar, i, zTop);
                }
            }
        }

        /// <summary>Стерженнинг нусхасини янги жойга кўчириб яратади (диаметр ва шакл бир хил сақланади).</summary>
        private void CopyBar(Rebar src, XYZ move, string role)
        {
            try
            {
                // CopyElement returns the ids of the new elements; each one that is a Rebar is
                // tagged and recorded like a set from AddSet.
                foreach (ElementId id in ElementTransformUtils.CopyElement(_doc, src.Id, move))
                    if (_doc.GetElement(id) is Rebar bar)
                    {
                        role = _pre + role;
                        ZinapoyaModelService.SetComment(bar, "Зинапоя " + _tag + ": " + role);
                        _created.Add(new Created { Bar = bar, Role = role });
                    }
            }
            catch (Exception ex)
            {
                // On failure no copy is recorded, only a warning marked as a copy.
                Warnings.Add(ZinapoyaText.Role(role) + ZinapoyaText.L(" (нусха): ", " (копия): ") + ex.Message);
            }
        }

        /// <summary>Майдонча юқори арматураси — X ва Y йўналишларидаги тўғри стерженлар.</summary>
        private void LandingTopMesh(ZinapoyaLanding l, Element host, RebarBarType type)
        {
            double cover = Ft(_s.CoverMm), d = type.BarModelDiameter;
            double spacing = Ft(_s.SupportSpacingMm);
            // The origin is dropped to z zero so that plan points can take explicit levels.
            XYZ origin = new XYZ(l.Origin.X, l.Origin.Y, 0d);
            // The X bars form the outer top layer at cover plus half a diameter below the top; the
            // Y bars sit one diameter lower.
            double zTop = l.TopZ - cover - d / 2d;
            // X йўналиш бўйича
            {
                // Bars run along DirX between the covers. The set starts cover plus half a
                // diameter in along DirY and spreads over SizeY minus two covers and one diameter:
                // 1500, 25 and 12 mm give 1438 mm.
                XYZ p0 = origin + l.DirX * cover + l.DirY * (cover + d / 2d);
                XYZ p1 = origin + l.DirX * (l.SizeX - cover) + l.DirY * (cover + d / 2d);
                AddSet(type, host, new List<Curve> { Line.CreateBound(new XYZ(p0.X, p0.Y, zTop), new XYZ(p1.X, p1.Y, zTop)) },
                       l.DirY, spacing, l.SizeY - 2d * cover - d, "майдонча " + l.Index + " юқори X");
            }
            // Y йўналиш бўйича
            {
                double zTopY = l.TopZ - cover - d - d / 2d;
                XYZ p0 = origin + l.DirY * cover + l.DirX * (cover + d / 2d);
                XYZ p1 = origin + l.DirY * (l.SizeY - cover) + l.DirX * (cover + d / 2d);
                AddSet(type, host, new List<Curve> { Line.CreateBound(new XYZ(p0.X, p0.Y, zTopY), new XYZ(p1.X, p1.Y, zTopY)) },
                       l.DirX, spacing, l.SizeX - 2d * cover - d, "майдонча " + l.Index + " юқори Y");
            }
        }

        /// <summary>
        /// Joins consecutive points into straight segments.
        /// </summary>
        private static List<Curve> Polyline(List<XYZ> pts)
        {
            var curves = new List<Curve>();
            // Points closer than 1e-3 ft produce no segment, so repeated points do not create
            // degenerate lines.
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].DistanceTo(pts[i + 1]) > 1e-3) curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
            return curves;
        }

        public void Finish() { }

        /// <summary>
        /// Distribution bars rest directly on the bottom longitudinal bars and are spread down the
        /// slope along fr.D, over the slope length between the clipped start and end stations.
        /// </summary>
        private void FlightDistribution(ZinapoyaFlight f, Frame fr, Element host, RebarBarType main, RebarBarType type)
        {
            double cover = Ft(_s.CoverMm), d = type.BarModelDiameter;
            double center = cover + main.BarModelDiameter + d / 2d;          // остки бўйлама стрингерлар устига
            double s0 = fr.SForPlan(f.S0 + cover + d / 2d, fr.Thickness - center);
            double s1 = fr.SForPlan(f.S1 - cover - d / 2d, fr.Thickness - center);
            double half = f.Width / 2d - cover;
            XYZ a = fr.FromBottom(s0, -half, center), b = fr.FromBottom(s0, half, center);
            AddSet(type, host, new List<Curve> { Line.CreateBound(a, b) }, fr.D, Ft(_s.DistSpacingMm), fr.SlopeLength(s0, s1), "марш " + f.Index + " тақсимловчи");
        }

        /// <summary>
        /// Bottom mesh: the X bars form the lowest layer at cover plus half a diameter, and the Y
        /// bars lie one diameter higher on top of them, each set clipped to the landing outline
        /// less cover.
        /// </summary>
        private void LandingMesh(ZinapoyaLanding l, Element host, RebarBarType type)
        {
            double cover = Ft(_s.CoverMm), d = type.BarModelDiameter;
            double spacing = Ft(_s.LandingSpacingMm);
            XYZ origin = new XYZ(l.Origin.X, l.Origin.Y, 0d);
            double zBottom = l.TopZ - l.Thickness;
            // X йўналишдаги стерженлар (Y бўйлаб жойлашади)
            {
                double z = zBottom + cover + d / 2d;
                XYZ p0 = origin + l.DirX * cover + l.DirY * (cover + d / 2d);
                XYZ p1 = origin + l.DirX * (l.SizeX - cover) + l.DirY * (cover + d / 2d);
                AddSet(type, host, new List<Curve> { Line.CreateBound(new XYZ(p0.X, p0.Y, z), new XYZ(p1.X, p1.Y, z)) }, l.DirY, spacing, l.SizeY - 2d * cover - d, "майдонча " + l.Index + " пастки X");
            }
            // Y йўналишдаги стерженлар (X бўйлаб жойлашади)
            {
                double z = zBottom + cover + d + d / 2d;
                XYZ p0 = origin + l.DirY * cover + l.DirX * (cover + d / 2d);
                XYZ p1 = origin + l.DirY * (l.SizeY - cover) + l.DirX * (cover + d / 2d);
                AddSet(type, host, new List<Curve> { Line.CreateBound(new XYZ(p0.X, p0.Y, z), new XYZ(p1.X, p1.Y, z)) }, l.DirX, spacing, l.SizeX - 2d * cover - d, "майдонча " + l.Index + " пастки Y");
            }
        }

        /// <summary>Нуқтадан (p) dir йўналишида майдонча чегарасига қадар масофа (topилмаса 0).</summary>
        private static double DistanceInside(ZinapoyaLanding l, XYZ p, XYZ dir)
        {
            // Works in the landing's local axes. The offset of p from the origin and dir are both
            // projected onto DirX and DirY; for each axis with a non-zero component, the step to
            // the edge being approached is computed, and the nearest edge wins. Example: SizeX 10,
            // x0 4, dx 1 and dy 0 give 6.
            XYZ rel = new XYZ(p.X - l.Origin.X, p.Y - l.Origin.Y, 0d);
            double x0 = rel.DotProduct(l.DirX), y0 = rel.DotProduct(l.DirY);
            double dx = dir.DotProduct(l.DirX), dy = dir.DotProduct(l.DirY);
            double best = double.MaxValue;
            if (dx > 1e-9) best = Math.Min(best, (l.SizeX - x0) / dx);
            if (dx < -1e-9) best = Math.Min(best, (0d - x0) / dx);
            if (dy > 1e-9) best = Math.Min(best, (l.SizeY - y0) / dy);
            if (dy < -1e-9) best = Math.Min(best, (0d - y0) / dy);
            // When dir has no plan component, no edge is approached and 0 is reported.
            return best == double.MaxValue ? 0d : best;
        }

        /// <summary>
        /// Returns the created set, or null after recording a warning when creation fails or yields
        /// nothing.
        /// </summary>
        private Rebar AddSet(RebarBarType type, Element host, List<Curve> curves, XYZ layoutDir, double spacing, double arrayLength, string role)
        {
            Rebar main = null;
            try
            {
                // The layout direction becomes the rebar normal; no hooks are used.
                main = RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, type, null, null, host,
                    layoutDir.Normalize(), curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
            }
            catch (Exception ex)
            {
                Warnings.Add(ZinapoyaText.Role(role) + ": " + ex.Message);
                return null;
            }
            if (main == null)
            {
                Warnings.Add(ZinapoyaText.Role(role) + ZinapoyaText.L(": яратилмади.", ": не создано."));
                return null;
            }
            // A layout is applied only when the array is longer than half a spacing and the
            // spacing is positive; otherwise the set stays a single bar.
            if (arrayLength > spacing * 0.5 && spacing > 1e-6)
            {
                try
                {
                    RebarShapeDrivenAccessor acc = main.GetShapeDrivenAccessor();
                    // Bars go on the normal side when the normal faces layoutDir, so the set
                    // spreads from the first bar toward layoutDir.
                    bool free = acc.Normal.DotProduct(layoutDir) >= 0d;
                    acc.SetLayoutAsMaximumSpacing(spacing, arrayLength, free, true, true);
                }
                catch (Exception ex) { Warnings.Add(ZinapoyaText.Role(role) + ZinapoyaText.L(" (тақсимлаш): ", " (раскладка): ") + ex.Message); }
            }
            // A bar whose layout failed is still tagged and recorded here.
            role = _pre + role;
            ZinapoyaModelService.SetComment(main, "Зинапоя " + _tag + ": " + role);
            _created.Add(new Created { Bar = main, Role = role });
            return main;
        }

        /// <summary>Позиция рақами — геометрия ва типи бир хил стерженларга битта рақам.</summary>
        private void AssignPositions()
        {
            // Positions are numbered from 1 in creation order, one number per distinct key.
            var map = new Dictionary<string, int>();
            int next = 1;
            foreach (Created c in _created)
            {
                string k = Key(c.Bar);
                if (!map.TryGetValue(k, out int pos)) { pos = next++; map[k] = pos; }
                string text = pos.ToString(System.Globalization.CultureInfo.InvariantCulture);
                SetText(c.Bar, _s.PositionParameter, text);
            }
        }

        private string Key(Rebar bar)
        {
            double len = 0d;
            try
            {
                foreach (Curve c in bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0))
                    len += c.Length;
            }
            catch { }
            // The key joins type id, shape id and total centreline length rounded to 10 mm, so
            // 1234 mm becomes 123; if the curves cannot be read, the length part is 0.
            return bar.GetTypeId() + "|" + bar.GetShapeId() + "|" + Math.Round(len * 304.8 / 10d);
        }

        /// <summary>
        /// Returns without change on a null element, a blank name, a missing or read-only
        /// parameter, unparseable text or any exception.
        /// </summary>
        private static void SetText(Element e, string name, string value)
        {
            if (e == null || string.IsNullOrWhiteSpace(name)) return;
            try
            {
                Parameter p = e.LookupParameter(name);
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType == StorageType.String) p.Set(value);
                else if (p.StorageType == StorageType.Integer) { if (int.TryParse(value, out int i)) p.Set(i); }
                else if (p.StorageType == StorageType.Double) { if (double.TryParse(value, out double d)) p.Set(d); }
            }
            catch { }
        }

        /// <summary>
        /// Rounding to tenths of a millimetre makes requests of 12 and 12.04 mm share one cache
        /// entry.
        /// </summary>
        private RebarBarType BarType(double diameterMm)
        {
            long key = (long)Math.Round(diameterMm * 10d);
            if (_barTypes.TryGetValue(key, out RebarBarType cached)) return cached;
            RebarBarType t = FindBarType(diameterMm);
            _barTypes[key] = t;
            return t;
        }

        private RebarBarType FindBarType(double diameterMm)
        {
            var all = _allBarTypes ?? (_allBarTypes = new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>().Where(x => x.BarNominalDiameter > 0).ToList());
            if (all.Count == 0) return null;
            // Nominal diameters are converted from feet to mm and the nearest one is found. Types
            // within 0.01 mm of that best difference are ordered by BarComboFilter.ClassRank of
            // the name, then by name. Example: types of 10, 12 and 14 mm asked for 13 mm tie at 1
            // mm, so the rank decides.
            double best = all.Min(x => Math.Abs(x.BarNominalDiameter * 304.8 - diameterMm));
            return all.Where(x => Math.Abs(Math.Abs(x.BarNominalDiameter * 304.8 - diameterMm) - best) < 0.01)
                .OrderBy(x => BarComboFilter.ClassRank(x.Name)).ThenBy(x => x.Name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Revit internal lengths are feet, and one foot is 304.8 mm.
        /// </summary>
        private static double Ft(double mm) => mm / 304.8;

        /// <summary>Марш координаталари: марш қиялиги бўйлаб йўналиш ва унга тик нормал.</summary>
        private sealed class Frame
        {
            public readonly XYZ D, N, Left;
            public readonly double Thickness;
            private readonly ZinapoyaFlight _f;
            public Frame(ZinapoyaFlight f, double thickness)
            {
                _f = f;
                // D runs up the slope with f.M as the rise per unit of plan run. When Run is a
                // horizontal unit vector, N is perpendicular to D, because (Z − Run·M)·(Run + Z·M)
                // = M − M = 0, and it points up out of the top surface.
                D = (f.Run + XYZ.BasisZ * f.M).Normalize();      // марш қиялиги бўйича
                N = (XYZ.BasisZ - f.Run * f.M).Normalize();      // қияликка тик
                Left = f.Left;
                Thickness = thickness;
            }
            /// <summary>
            /// The top-surface point at plan station s has level C + M·s. FromTop goes h down along
            /// the normal; FromBottom measures h up from the soffit, which lies Thickness below the
            /// top along the normal.
            /// </summary>
            public XYZ Top(double s, double lateral) => _f.PlanPoint(s, lateral, _f.C + _f.M * s);
            public XYZ FromBottom(double s, double lateral, double h) => Top(s, lateral) - N * (Thickness - h);
            public XYZ FromTop(double s, double lateral, double h) => Top(s, lateral) - N * h;
            /// <summary>Юқори юзадан depthFromTop чуқурликдаги нуқта учун режадаги s қийматини тузатади: s = P − depth·m·cos.</summary>
            public double SForPlan(double sPlan, double depthFromTop)
            {
                // Moving a depth t along −N shifts the plan station by t·M·cos, and subtracting
                // that brings the deep point back to sPlan. Example: M 0.75 gives cos 0.8, so a
                // depth of 0.2 ft shifts the station by 0.12 ft.
                double cos = 1d / Math.Sqrt(1d + _f.M * _f.M);
                return sPlan - depthFromTop * _f.M * cos;
            }
            /// <summary>Қиялик бўйича s0→s1 оралиғи узунлиги.</summary>
            public double SlopeLength(double s0, double s1) => (s1 - s0) * Math.Sqrt(1d + _f.M * _f.M);
        }
    }
}
