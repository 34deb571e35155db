/*
 * Generates the vertical bars of a Revit column, plus optional dowels, ties, couplers and anchor
 * plates. GetPositions lays out corner and side bar points in the column's local plan. Create then
 * works out each bar's bottom and top elevation from the bottom and top join plans, builds a
 * polyline with cranks, bends or extensions, and creates the Rebar elements. If no bottom plan is
 * given, Create reuses dowels already in the foundation below or, when FoundationHost is set,
 * places new dowels and ties there. Couplers and anchor plates are added only after the bars
 * exist, from lists filled during bar creation. Per-run state (_positionIndex, _crankMaxShift,
 * _maxBarD) is reset at the start of Create, while the coupler shape cache is static and shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;
using PelraRel.Core.Services;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Revit колонна хостига (4 бурчак + деворлар) вертикал стерженлар ярата олади.
    /// </summary>
    public class ColumnLongitudinalBarService
    {
        /// <summary>
        /// Revit lengths are in feet, so this is 30 mm. It is how far a foundation top may sit
        /// above the column base before FindFoundationBelow treats the column as embedded and
        /// rejects the foundation.
        /// </summary>
        private const double FoundationTopTolerance = 0.09842519685039369;
        /// <summary>
        /// 50 mm. It sets the gap between the foundation top and the first foundation tie. It is
        /// also the maximum bar-to-dowel match distance in MatchExistingDowels and the minimum rise
        /// above the column base in FindExistingDowels.
        /// </summary>
        private const double FoundationTieFirstOffset = 0.16404199475065617;
        /// <summary>
        /// 100 mm. This is the vertical pitch of the foundation tie set, used both to count the
        /// ties and to lay them out.
        /// </summary>
        private const double FoundationTieSpacing = 0.32808398950131235;
        /// <summary>
        /// 40 mm. It is used as the foundation bottom cover whenever no positive cover distance can
        /// be read from the foundation's bottom cover type.
        /// </summary>
        private const double DefaultFoundationCover = 0.13123359580052493;
        /// <summary>
        /// Converts internal feet to millimetres, but only for numbers shown in notes.
        /// </summary>
        private const double MmPerFt = 304.8;
        /// <summary>
        /// 15 mm. It is the clearance between an in-column anchor plate and the column face.
        /// SnapToLowerBarEnds reuses it as the largest distance a bar may be moved onto a lower bar
        /// end.
        /// </summary>
        private const double PlateEdgeClearance = 0.049212598425196846;

        private readonly Document _doc;
        private readonly FamilyInstance _column;
        /// <summary>
        /// Counter read and advanced by IsLongBar to alternate long and short bars. Create resets
        /// it to 1, so the first bar in angle order is long, the second short, and so on.
        /// </summary>
        private int _positionIndex;
        /// <summary>
        /// Largest plan distance between any bar and its crank target in the upper column. Every
        /// cranked bar uses it for its 6:1 bend height, so all bends start at the same level.
        /// </summary>
        private double _crankMaxShift;
        /// <summary>
        /// Largest nominal diameter among the configured corner, side and Y-side bar types.
        /// CouplerStagger uses it as a lower bound, so mixed diameters still get one common
        /// stagger.
        /// </summary>
        private double _maxBarD;
        /// <summary>
        /// Created on first use through CouplerLib. FlushCouplerNotes does nothing while it is
        /// still null.
        /// </summary>
        private RebarCouplerLibrary _couplerLib;
        /// <summary>
        /// Bars that need a plate at their lower end, queued by CreateBar and
        /// CreateFoundationDowels. CreateAnchorPlates consumes and clears the queue after all bars
        /// exist.
        /// </summary>
        private readonly List<PlateRequest> _plateRequests = new List<PlateRequest>();

        /// <summary>
        /// Static cache shared across all instances and runs. The key is the document hash code
        /// plus the segment count; the value is the shape id that an earlier coupler-ready bar got,
        /// so later bars of the same form can reuse it.
        /// </summary>
        private static readonly Dictionary<string, ElementId> _couplerShapes = new Dictionary<string, ElementId>();

        /// <summary>
        /// Foundation that receives new dowels and ties. It is used only when there is no usable
        /// bottom join plan and no existing dowels were matched. MatchExistingDowels also searches
        /// it for existing dowels.
        /// </summary>
        public Element FoundationHost { get; set; }

        /// <summary>
        /// Join with the column above. If its mode needs per-bar targets, Create ignores it when
        /// the target count differs from the number of bars.
        /// </summary>
        public ColumnJoinPlan TopPlan { get; set; }

        /// <summary>
        /// Join with the column below. A plan whose mode is None is treated the same as no plan.
        /// </summary>
        public ColumnJoinPlan BottomPlan { get; set; }

        /// <summary>
        /// Running total of anchor plates placed; CreateAnchorPlates adds to it each time it runs.
        /// </summary>
        public int AnchorPlates { get; private set; }

        /// <summary>
        /// Dowels and ties placed in the foundation. They are not part of Create's returned list.
        /// </summary>
        public List<Rebar> FoundationRebars { get; } = new List<Rebar>();

        /// <summary>
        /// User-facing messages gathered during the run, including notes forwarded from the coupler
        /// library.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        public ColumnLongitudinalBarService(Document doc, FamilyInstance column)
        {
            _doc = doc ?? throw new ArgumentNullException("doc");
            _column = column ?? throw new ArgumentNullException("column");
        }

        /// <summary>
        /// Probes a small box just below the column base: 20 mm either side of the origin in plan,
        /// reaching from 30 mm below to 10 mm above the base. It collects structural foundation
        /// instances whose bounding box intersects this box. On failure it returns null with a note
        /// explaining why.
        /// </summary>
        public static Element FindFoundationBelow(Document doc, ColumnGeometryResult geometry, out string note)
        {
            note = string.Empty;
            if (doc == null || geometry == null)
                return null;

            double probeZ = geometry.BottomZ - 0.03280839895013123;
            double half = 0.06561679790026247;
            Outline outline = new Outline(
                new XYZ(geometry.Origin.X - half, geometry.Origin.Y - half, probeZ - half),
                new XYZ(geometry.Origin.X + half, geometry.Origin.Y + half, probeZ + half));

            List<Element> candidates = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline))
                .ToList();

            if (candidates.Count == 0)
            {
                note = "Фундаментга выпуск: колонна остида фундамент топилмади — выпуск қўйилмади.";
                return null;
            }

            // Candidates without a bounding box are dropped. The remaining one whose top is
            // closest to the column base, above or below, is chosen.
            Element found = candidates
                .Select(x => new { Element = x, Box = x.get_BoundingBox(null) })
                .Where(x => x.Box != null)
                .OrderBy(x => Math.Abs(x.Box.Max.Z - geometry.BottomZ))
                .Select(x => x.Element)
                .FirstOrDefault();

            BoundingBoxXYZ box = found?.get_BoundingBox(null);
            if (box == null)
                return null;

            // A top below the base gives a negative difference and passes. With the 30 mm
            // tolerance, a top 25 mm above the base passes, while one 40 mm above is taken as the
            // column sitting inside the foundation and is rejected.
            if (box.Max.Z - geometry.BottomZ > FoundationTopTolerance)
            {
                note = "Фундаментга выпуск: колонна фундамент ичига ботирилган (стакан?) — выпуск қўйилмади.";
                return null;
            }

            return found;
        }

        /// <summary>
        /// Moves each planned bar onto the nearest free dowel within 50 mm in plan and records that
        /// dowel's top elevation. The returned tops array runs parallel to positions, with NaN
        /// where nothing matched. tops stays null when there is no foundation or no dowels, and
        /// Create uses that null to decide whether to create new dowels.
        /// </summary>
        private List<ColumnBarPoint> MatchExistingDowels(ColumnGeometryResult geometry, ColumnRebarSettings settings, List<ColumnBarPoint> positions, out double[] tops)
        {
            tops = null;
            // An explicit FoundationHost takes priority. Otherwise the foundation is searched, and
            // the search note is discarded here.
            Element foundation = FoundationHost ?? FindFoundationBelow(_doc, geometry, out string _);
            if (foundation == null)
                return positions;

            List<ExistingDowel> dowels = FindExistingDowels(foundation, geometry);
            if (dowels.Count == 0)
                return positions;

            double maxDistance = FoundationTieFirstOffset;
            double[] dowelTops = new double[positions.Count];
            List<ColumnBarPoint> result = new List<ColumnBarPoint>();
            // Each dowel can be claimed only once. Matching is greedy in the angle order of
            // positions, so an earlier bar can take a dowel that a later bar would have been
            // closer to.
            HashSet<ExistingDowel> used = new HashSet<ExistingDowel>();
            int matched = 0;
            int diameterMismatch = 0;
            int shortDowels = 0;

            for (int index = 0; index < positions.Count; index++)
            {
                ColumnBarPoint position = positions[index];
                // Distance is measured in the column's local plan, from the dowel's top point to
                // the bar position.
                ExistingDowel nearest = dowels
                    .Where(x => !used.Contains(x))
                    .OrderBy(x => Math.Sqrt(Math.Pow(x.LocalX - position.LocalX, 2.0) + Math.Pow(x.LocalY - position.LocalY, 2.0)))
                    .FirstOrDefault();

                if (nearest == null
                    || Math.Sqrt(Math.Pow(nearest.LocalX - position.LocalX, 2.0) + Math.Pow(nearest.LocalY - position.LocalY, 2.0)) > maxDistance)
                {
                    dowelTops[index] = double.NaN;
                    result.Add(position);
                }
                else
                {
                    used.Add(nearest);
                    matched++;
                    dowelTops[index] = nearest.TopZ;
                    // The bar keeps its own bar type but takes the dowel's plan coordinates, so
                    // its lap starts exactly over the dowel.
                    result.Add(new ColumnBarPoint(position.BarTypeId, nearest.LocalX, nearest.LocalY));
                    // The bar diameter is compared with the dowel's nominal diameter with a 0.5 mm
                    // tolerance. A mismatch is only counted and reported; the match is kept.
                    if (Math.Abs(2.0 * GetBarRadius(position.BarTypeId) - nearest.Diameter) > 0.0016404199475065617)
                        diameterMismatch++;
                    // A dowel is short when a full lap below its top would start below the column
                    // base. For example, a top 600 mm above the base with an 800 mm lap counts as
                    // short.
                    if (nearest.TopZ - settings.LapLength < geometry.BottomZ - 1e-06)
                        shortDowels++;
                }
            }

            // All dowels found but none matched: tops is still returned, filled with NaN. Create
            // therefore treats existing dowels as present, keeps the positions unchanged and
            // creates no new dowels, as the note states.
            if (matched == 0)
            {
                Notes.Add("Мавжуд выпусклар: " + dowels.Count + " та топилди, лекин колонна стерженларидан 50 мм дан узоқда — уланмади. Янги выпуск ҳам яратилмади.");
                tops = dowelTops;
                return positions;
            }

            tops = dowelTops;
            Notes.Add("Мавжуд выпусклар: " + matched + " та стержень уланди, янги выпуск яратилмади.");
            if (matched < positions.Count)
                Notes.Add("Мавжуд выпусклар: " + (positions.Count - matched) + " та стерженга выпуск топилмади.");
            if (dowels.Count > matched)
                Notes.Add("Мавжуд выпусклар: " + (dowels.Count - matched) + " та выпускка колонна стержени тўғри келмади.");
            if (diameterMismatch > 0)
                Notes.Add("Мавжуд выпусклар: " + diameterMismatch + " та жойда диаметр колонна стерженидан фарқ қилади — текширинг.");
            if (shortDowels > 0)
                Notes.Add("Мавжуд выпусклар: " + shortDowels + " та выпуск перепуск узунлигидан калта — нахлест етмайди, текширинг.");
            // Reused dowels always use a lap join (Create sets a LapSame plan), so a coupler join
            // setting is only reported as not applied.
            if (settings.JoinType == ColumnJoinType.Coupler)
                Notes.Add("Мавжуд выпусклар нахлест билан уланди: муфта бу ҳолатда қўлланмайди.");

            return result;
        }

        /// <summary>
        /// Collects, for every existing bar position in rebars hosted by the foundation, the upper
        /// end of bars that rise at least 50 mm above the column base. The segment at that upper
        /// end must be a straight line whose ends differ by no more than 5 mm in X and Y. The upper
        /// end must also lie within the column's plan rectangle; it is returned in column-local
        /// coordinates.
        /// </summary>
        private List<ExistingDowel> FindExistingDowels(Element foundation, ColumnGeometryResult geometry)
        {
            List<ExistingDowel> result = new List<ExistingDowel>();
            double minRise = FoundationTieFirstOffset;
            double verticalTolerance = 0.016404199475065617;

            foreach (Rebar rebar in RebarsIn(foundation))
            {
                RebarBarType barType = _doc.GetElement(rebar.GetTypeId()) as RebarBarType;
                if (barType == null)
                    continue;

                for (int position = 0; position < rebar.NumberOfBarPositions; position++)
                {
                    if (!rebar.DoesBarExistAtPosition(position))
                        continue;

                    // Hooks and bend radii are suppressed, so the curves are straight segments
                    // with sharp corners and the end points are the bar's straight ends.
                    IList<Curve> curves = rebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, position);
                    if (curves == null || curves.Count == 0)
                        continue;

                    XYZ low = curves[0].GetEndPoint(0);
                    XYZ high = curves[curves.Count - 1].GetEndPoint(1);
                    Curve topCurve = curves[curves.Count - 1];
                    // The bar may be drawn top-down. Swapping makes high the upper end and
                    // topCurve the segment that touches it.
                    if (low.Z > high.Z)
                    {
                        XYZ swap = low;
                        low = high;
                        high = swap;
                        topCurve = curves[0];
                    }

                    if (high.Z < geometry.BottomZ + minRise)
                        continue;

                    XYZ start = topCurve.GetEndPoint(0);
                    XYZ end = topCurve.GetEndPoint(1);
                    if (!(topCurve is Line)
                        || Math.Abs(start.X - end.X) > verticalTolerance
                        || Math.Abs(start.Y - end.Y) > verticalTolerance)
                        continue;

                    // The plan offset is projected onto the column axes. Height is dropped because
                    // only the plan position is compared.
                    XYZ offset = new XYZ(high.X - geometry.Origin.X, high.Y - geometry.Origin.Y, 0.0);
                    double localX = offset.DotProduct(geometry.BasisX);
                    double localY = offset.DotProduct(geometry.BasisY);
                    // Only dowels inside the column's outer rectangle are kept; those that merely
                    // sit in the same foundation are ignored.
                    if (Math.Abs(localX) > geometry.Width / 2.0 || Math.Abs(localY) > geometry.Depth / 2.0)
                        continue;

                    result.Add(new ExistingDowel
                    {
                        LocalX = localX,
                        LocalY = localY,
                        TopZ = high.Z,
                        Diameter = barType.BarNominalDiameter
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Creates one dowel in FoundationHost under each column bar. With couplers, the dowel's
        /// top meets the bar's bottom end to end and a coupler is added; with laps, the dowel runs
        /// a lap length up beside the bar. It then adds foundation ties and a summary note.
        /// barBottoms and columnBars must be index-aligned with positions.
        /// </summary>
        private void CreateFoundationDowels(ColumnGeometryResult geometry, ColumnRebarSettings settings, List<ColumnBarPoint> positions, List<double> barBottoms, List<Rebar> columnBars, bool coupler)
        {
            Element host = FoundationHost;
            BoundingBoxXYZ box = host?.get_BoundingBox(null);
            if (box == null || positions == null || positions.Count == 0)
                return;

            double columnBottom = geometry.BottomZ;
            double foundationBottom = box.Min.Z;
            // Cover comes from the foundation's bottom cover type, or defaults to 40 mm.
            double bottomCover = GetFoundationBottomCover(host);
            bool straight = settings.FoundationDowelStraight;
            int coupledCount = 0;
            int failedCouplers = 0;
            bool couplerAvailable = coupler;
            // Concrete class falls back to 25 when it cannot be detected from the foundation. The
            // anchorage length depends on this class.
            int concreteClass = RebarNormsRevit.DetectConcreteClass(host);
            if (concreteClass <= 0)
                concreteClass = 25;

            // May be InvalidElementId when no matching key schedule value exists. SetRebarTypeKey
            // then skips the parameter and a note says so.
            ElementId typeKey = FindRebarTypeKey("6. Выпуски");
            int created = 0;
            bool shortAnchorage = false;
            double maxRadius = 0.0;
            double lowestZ = columnBottom;

            for (int index = 0; index < positions.Count; index++)
            {
                ColumnBarPoint position = positions[index];
                RebarBarType barType = _doc.GetElement(position.BarTypeId) as RebarBarType;
                if (barType == null)
                    continue;

                double barD = barType.BarNominalDiameter;
                // barBottoms comes from Create and already includes the lap stagger for short
                // bars. The column base is used if the list is shorter than positions.
                double barBottom = index < barBottoms.Count ? barBottoms[index] : columnBottom;
                // With a coupler the dowel stops at the bar's bottom end. With a lap it rises one
                // lap length above the higher of the bar bottom and the base. For example, a short
                // bar starting 1.2 m above the base with an 0.8 m lap gets a dowel top 2.0 m above
                // the base.
                double dowelTop = coupler ? barBottom : Math.Max(barBottom, columnBottom) + settings.LapLength;
                // The lowest allowed point is cover plus 2.5 bar diameters above the foundation
                // bottom. For a 20 mm bar with 40 mm cover, that is 90 mm above the foundation
                // bottom.
                double minBottom = foundationBottom + bottomCover + 2.0 * barD + barD / 2.0;
                // The dowel is skipped when its lowest point would not be at least five diameters
                // below the column base, meaning the foundation is too thin for it.
                if (minBottom > columnBottom - 5.0 * barD)
                    continue;

                double anchorage = RebarNormsRevit.AnchorageLengthFt(barType, concreteClass);
                // A straight dowel goes down one anchorage length but never below minBottom. A
                // hooked dowel always goes down to minBottom.
                double dowelBottom = straight ? Math.Max(columnBottom - anchorage, minBottom) : minBottom;
                // Flags that at least one dowel reaches less than its full anchorage below the
                // base. This only affects the final note.
                if (columnBottom - dowelBottom < anchorage - 1e-06)
                    shortAnchorage = true;

                GetOutwardDirection(geometry, position.LocalX, position.LocalY, out double outX, out double outY);
                double side = settings.BottomAnchorOutward ? 1.0 : -1.0;
                // Leg length comes from the settings when it exceeds two diameters; otherwise it
                // is 15 diameters, for example 300 mm for a 20 mm bar.
                double legLength = settings.BottomAnchorLength > 2.0 * barD ? settings.BottomAnchorLength : 15.0 * barD;
                // The bottom leg points toward the nearest column face, or the opposite way when
                // BottomAnchorOutward is false.
                XYZ legEnd = GetPoint(geometry, position.LocalX + outX * legLength * side, position.LocalY + outY * legLength * side, dowelBottom);
                XYZ bottomPoint = GetPoint(geometry, position.LocalX, position.LocalY, dowelBottom);
                XYZ topPoint = GetPoint(geometry, position.LocalX, position.LocalY, dowelTop);

                List<Curve> curves;
                // Hooked form: a horizontal leg into the bottom corner, then the vertical shaft.
                // The straight form is the shaft alone.
                if (!straight)
                {
                    curves = new List<Curve>();
                    curves.Add(Line.CreateBound(legEnd, bottomPoint));
                    curves.Add(Line.CreateBound(bottomPoint, topPoint));
                }
                else
                {
                    curves = new List<Curve>();
                    curves.Add(Line.CreateBound(bottomPoint, topPoint));
                }

                // Horizontal vector perpendicular to the outward direction, so the L-shaped dowel
                // lies in the vertical plane that contains its leg.
                XYZ normal = geometry.BasisX.Multiply(outX).Add(geometry.BasisY.Multiply(outY)).Normalize().CrossProduct(XYZ.BasisZ).Normalize();
                Rebar dowel = null;
                // For coupler joins a free-form bar is tried first. The standard curve-based bar
                // is the fallback when that throws or returns null.
                if (coupler)
                {
                    try
                    {
                        dowel = RebarCompat.CreateFreeForm(_doc, barType, host, new List<IList<Curve>> { curves }, out RebarFreeFormValidationResult _);
                    }
                    catch
                    {
                        dowel = null;
                    }
                }

                if (dowel == null)
                {
                    try
                    {
                        dowel = RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, host, normal, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
                    }
                    catch
                    {
                        dowel = null;
                    }
                }

                if (dowel == null)
                    continue;

                SetRebarTypeKey(dowel, typeKey);
                Parameter comments = dowel.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly)
                    comments.Set("Колонна: фундаментдан выпуск");

                FoundationRebars.Add(dowel);
                created++;

                // Plates are requested only for straight dowels. InColumn false means
                // CreateAnchorPlates does not shrink them to column face clearance.
                if (straight && settings.BottomAnchorPlate)
                    _plateRequests.Add(new PlateRequest { Bar = dowel, Point = bottomPoint, D = barD, InColumn = false });

                if (coupler)
                {
                    // columnBars keeps nulls for bars that failed, so the same index still points
                    // at the bar directly above this dowel.
                    Rebar columnBar = columnBars != null && index < columnBars.Count ? columnBars[index] : null;
                    // Joins the dowel's upper end to the bar's lower end (logical ends: 1 upper, 0
                    // lower), which RealEnd maps to the actual drawn ends.
                    if (couplerAvailable && columnBar != null && TryCoupler(settings.CouplerTypeId, dowel.Id, 1, columnBar.Id, 0))
                        coupledCount++;
                    else
                        failedCouplers++;
                }

                // Largest radius and lowest dowel bottom set how wide the foundation ties are and
                // how far down they go.
                maxRadius = Math.Max(maxRadius, barD / 2.0);
                lowestZ = Math.Min(lowestZ, dowelBottom);
            }

            if (created == 0)
            {
                Notes.Add("Фундаментга выпуск: выпусклар яратилмади (фундамент юпқа ёки стержень турлари топилмади).");
                return;
            }

            // Copies coupler library messages into Notes before the summary note is added.
            FlushCouplerNotes();
            // Ties run from the column base down to one dowel diameter above the lowest dowel
            // bottom.
            int tieCount = CreateFoundationTies(geometry, settings, positions, maxRadius, columnBottom, lowestZ + 2.0 * maxRadius);

            string note = "Фундаментга выпуск: " + created + " та выпуск"
                + (tieCount > 0 ? " ва " + tieCount + " та хомут" : string.Empty)
                + " фундаментга қўйилди; "
                + (coupler
                    ? "колонна стерженлари выпуск билан учма-уч, муфта: " + coupledCount + " та."
                    : "колонна стерженлари выпуск ёнида нахлест, отгиб билан ўқига қайтади.");

            // A coupler join was requested but couplerAvailable is false, so bars stay end to end
            // without a coupler.
            if (coupler && !couplerAvailable)
                note += " Муфта тури танланмаган («Соединитель арматуры» оиласи юкланмаган бўлиши мумкин) — стерженлар учма-уч, муфтасиз.";
            else if (coupler && failedCouplers > 0)
                note += " " + failedCouplers + " жойда муфта қўйиб бўлмади (диаметр ёки уч мос эмас).";

            // Hooked dowels never get plates, because only the straight branch queues plate
            // requests.
            if (settings.BottomAnchorPlate && !straight)
                note += " Анкер пластина лапкали выпускка қўйилмайди — пластина учун «Тўғри стержень»ни танланг.";

            // The anchorage warning depends on the dowel form: a plate or hook is named as the
            // anchor, while a plain straight dowel gets a warning.
            if (shortAnchorage && straight && settings.BottomAnchorPlate)
                note += " Эслатма: фундамент баландлиги СП 63 анкеровкасидан кам — анкеровка пластина ҳисобига.";
            else if (shortAnchorage)
                note += straight
                    ? " Диққат: фундамент баландлиги СП 63 анкеровкасидан кам — тўғри выпуск етарли эмас, «Лапкали» танланг."
                    : " Эслатма: фундамент баландлиги СП 63 анкеровкасидан кам — анкеровка лапка ҳисобига.";

            if (typeKey == ElementId.InvalidElementId)
                note += " «Тип арматуры = 6. Выпуски» калит қиймати топилмади.";

            Notes.Add(note);
        }

        /// <summary>
        /// Builds one closed rectangular tie in the foundation around all dowels, 50 mm below the
        /// foundation top, then turns it into a set at 100 mm pitch down to lowestZ. It returns the
        /// number of ties, or 0 when ties are off, no tie type exists, there is no room, or
        /// creation fails.
        /// </summary>
        private int CreateFoundationTies(ColumnGeometryResult geometry, ColumnRebarSettings settings, List<ColumnBarPoint> positions, double dowelRadius, double foundationTop, double lowestZ)
        {
            if (!settings.CreateTies)
                return 0;

            RebarBarType tieType = _doc.GetElement(settings.TieBarTypeId) as RebarBarType;
            if (tieType == null)
                return 0;

            double tieRadius = tieType.BarNominalDiameter / 2.0;
            // Half sizes reach from the centre to the farthest dowel centre plus dowel radius plus
            // tie radius, so the tie centreline wraps the outside of the dowels.
            double halfX = positions.Max(p => Math.Abs(p.LocalX)) + dowelRadius + tieRadius;
            double halfY = positions.Max(p => Math.Abs(p.LocalY)) + dowelRadius + tieRadius;
            double topTieZ = foundationTop - FoundationTieFirstOffset;
            if (topTieZ <= lowestZ)
                return 0;

            // For example, with topTieZ 450 mm above lowestZ: 450/100 = 4.5, floored to 4, plus
            // the top tie, gives 5 ties. The 1e-06 stops an exact multiple such as 4.0 from
            // flooring to 3.
            int count = (int)Math.Floor((topTieZ - lowestZ) / FoundationTieSpacing + 1e-06) + 1;
            if (count < 1)
                return 0;

            List<Curve> loop = new List<Curve>
            {
                Line.CreateBound(GetPoint(geometry, -halfX, -halfY, topTieZ), GetPoint(geometry, halfX, -halfY, topTieZ)),
                Line.CreateBound(GetPoint(geometry, halfX, -halfY, topTieZ), GetPoint(geometry, halfX, halfY, topTieZ)),
                Line.CreateBound(GetPoint(geometry, halfX, halfY, topTieZ), GetPoint(geometry, -halfX, halfY, topTieZ)),
                Line.CreateBound(GetPoint(geometry, -halfX, halfY, topTieZ), GetPoint(geometry, -halfX, -halfY, topTieZ))
            };

            Rebar tie = null;
            // The named stirrup shape and its hooks are tried first. A stirrup-style bar without a
            // preset shape is the fallback.
            RebarShape shape = ShpilkaShape.Find(_doc, "Х_52");
            if (shape != null)
            {
                try
                {
                    tie = RebarCompat.CreateFromCurvesAndShape(_doc, shape, tieType, ShpilkaShape.HookFor(_doc, shape, 0, null), ShpilkaShape.HookFor(_doc, shape, 1, null), FoundationHost, geometry.BasisZ, loop, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left);
                }
                catch
                {
                    tie = null;
                }
            }

            if (tie == null)
            {
                try
                {
                    tie = RebarCompat.CreateFromCurves(_doc, RebarStyle.StirrupTie, tieType, null, null, FoundationHost, geometry.BasisZ, loop, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
                }
                catch
                {
                    return 0;
                }
            }

            if (tie == null)
                return 0;

            if (count > 1)
            {
                try
                {
                    RebarShapeDrivenAccessor accessor = tie.GetShapeDrivenAccessor();
                    // The flip flag depends on whether the tie's normal points downward. The
                    // intent is for the set to run from topTieZ down toward lowestZ whichever way
                    // Revit oriented the normal.
                    bool flip = accessor.Normal.DotProduct(XYZ.BasisZ.Negate()) >= 0.0;
                    accessor.SetLayoutAsNumberWithSpacing(count, FoundationTieSpacing, flip, true, true);
                }
                catch
                {
                    // If the layout cannot be applied, the single tie is kept and reported as one.
                    count = 1;
                }
            }

            FoundationRebars.Add(tie);
            return count;
        }

        /// <summary>
        /// Reads the foundation's bottom cover parameter as a cover type element and uses its
        /// distance when positive. It falls back to 40 mm when the parameter is missing, of another
        /// storage type, or throws.
        /// </summary>
        private double GetFoundationBottomCover(Element foundation)
        {
            try
            {
                Parameter parameter = foundation.get_Parameter(BuiltInParameter.CLEAR_COVER_BOTTOM);
                if (parameter != null && parameter.StorageType == StorageType.ElementId)
                {
                    RebarCoverType coverType = _doc.GetElement(parameter.AsElementId()) as RebarCoverType;
                    if (coverType != null && coverType.CoverDistance > 0.0)
                        return coverType.CoverDistance;
                }
            }
            catch
            {
            }

            return DefaultFoundationCover;
        }

        /// <summary>
        /// Finds the first non-template key schedule for the parameter "Тип арматуры". It then
        /// returns the id of the element in that schedule's view whose name equals keyName,
        /// ignoring case. Any failure gives InvalidElementId.
        /// </summary>
        private ElementId FindRebarTypeKey(string keyName)
        {
            try
            {
                ViewSchedule schedule = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .FirstOrDefault(x => !x.IsTemplate
                        && x.Definition != null
                        && x.Definition.IsKeySchedule
                        && x.KeyScheduleParameterName == "Тип арматуры");
                if (schedule == null)
                    return ElementId.InvalidElementId;

                Element key = new FilteredElementCollector(_doc, schedule.Id)
                    .FirstOrDefault(x => string.Equals(x.Name, keyName, StringComparison.OrdinalIgnoreCase));
                return key != null ? key.Id : ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Writes the key only into a writable ElementId parameter of that name. An invalid key, a
        /// missing parameter or an exception leaves the bar unchanged.
        /// </summary>
        private static void SetRebarTypeKey(Rebar rebar, ElementId keyId)
        {
            if (rebar == null || keyId == null || keyId == ElementId.InvalidElementId)
                return;

            try
            {
                Parameter parameter = rebar.LookupParameter("Тип арматуры");
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.ElementId)
                    parameter.Set(keyId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Corner bars come first, then side bars, and the combined list is sorted by polar angle
        /// from local +X, counter-clockwise. Create, MatchExistingDowels and the join plan targets
        /// all depend on this order being stable and index-aligned.
        /// </summary>
        public List<ColumnBarPoint> GetPositions(ColumnGeometryResult geometry, ColumnRebarSettings settings)
        {
            List<ColumnBarPoint> positions = new List<ColumnBarPoint>();
            if (settings.CreateAu && settings.AuBarTypeId != ElementId.InvalidElementId)
                positions.AddRange(CreateAuPositions(geometry, settings));
            if (settings.CreateAs && settings.AsBarTypeId != ElementId.InvalidElementId)
                positions.AddRange(CreateAsPositions(geometry, settings));

            return positions.OrderBy(x => GetPositionAngle(x.LocalX, x.LocalY)).ToList();
        }

        /// <summary>
        /// Order matters: positions, then the join plans, then bars, then upper dowels, foundation
        /// dowels, couplers and plates. Each later step relies on elements created earlier.
        /// </summary>
        public List<Rebar> Create(ColumnGeometryResult geometry, ColumnRebarSettings settings)
        {
            if (geometry == null)
                throw new ArgumentNullException("geometry");
            if (settings == null)
                throw new ArgumentNullException("settings");

            List<Rebar> result = new List<Rebar>();
            _positionIndex = 1;
            List<ColumnBarPoint> positions = GetPositions(geometry, settings);
            InitMaxBarDiameter(settings);

            // BendDowel, CouplerSame and LapSame do not rely on per-bar targets. Other modes (for
            // example Crank) need exactly one target per bar.
            bool topUsable = TopPlan != null
                && TopPlan.Mode != ColumnJoinMode.None
                && (TopPlan.Mode == ColumnJoinMode.BendDowel
                    || TopPlan.Mode == ColumnJoinMode.CouplerSame
                    || TopPlan.Mode == ColumnJoinMode.LapSame
                    || TopPlan.Targets.Count == positions.Count);
            ColumnJoinPlan top = topUsable ? TopPlan : null;
            if (TopPlan != null && TopPlan.Mode != ColumnJoinMode.None && !topUsable)
            {
                Notes.Add("Устидаги колонна билан уланиш: режадаги стерженлар сони (" + TopPlan.Targets.Count + ") бу колоннадагидан (" + positions.Count + ") фарқ қилади — нахлест/отгиб қилинмади.");
            }

            ColumnJoinPlan bottom = BottomPlan != null && BottomPlan.Mode != ColumnJoinMode.None ? BottomPlan : null;
            double[] existingTops = null;
            // Existing foundation dowels are considered only when there is no lower column join.
            if (bottom == null)
                positions = MatchExistingDowels(geometry, settings, positions, out existingTops);

            bool useExisting = existingTops != null;
            // New dowels are made only when a foundation is set and neither a lower column plan
            // nor existing dowels apply.
            bool makeFoundationDowels = FoundationHost != null && bottom == null && !useExisting;
            if (useExisting)
            {
                // Existing dowels become a lap join at the column base with no lower element, so
                // CreateBar shifts bars inward beside them.
                bottom = new ColumnJoinPlan { Mode = ColumnJoinMode.LapSame, JointZ = geometry.BottomZ };
            }
            if (makeFoundationDowels)
            {
                // Built-in plan for new dowels: a coupler or lap at the base, with Other left null
                // so bar snapping and lower-bar coupler matching are skipped.
                bottom = new ColumnJoinPlan
                {
                    Mode = settings.JoinType == ColumnJoinType.Coupler ? ColumnJoinMode.CouplerSame : ColumnJoinMode.LapSame,
                    JointZ = geometry.BottomZ,
                    CouplerTypeId = settings.CouplerTypeId
                };
            }

            // The largest target shift is computed once here so every cranked bar uses the same
            // bend height.
            _crankMaxShift = 0.0;
            if (top != null && top.Mode == ColumnJoinMode.Crank)
            {
                for (int index = 0; index < positions.Count && index < top.Targets.Count; index++)
                {
                    double dx = top.Targets[index][0] - positions[index].LocalX;
                    double dy = top.Targets[index][1] - positions[index].LocalY;
                    _crankMaxShift = Math.Max(_crankMaxShift, Math.Sqrt(dx * dx + dy * dy));
                }
            }

            // Coupler joins to a real lower column snap bar positions onto that column's bar ends
            // so the couplers line up.
            if (IsCouplerJoin(bottom) && bottom.Other != null && !makeFoundationDowels)
                positions = SnapToLowerBarEnds(geometry, positions, bottom);

            List<bool> longFlags = new List<bool>();
            List<double> barBottoms = new List<double>();
            List<Rebar> createdBars = new List<Rebar>();
            List<Rebar> topCouplerBars = new List<Rebar>();
            List<Rebar> bottomCouplerBars = new List<Rebar>();

            for (int index = 0; index < positions.Count; index++)
            {
                ColumnBarPoint position = positions[index];
                // With _positionIndex starting at 1, bars alternate long, short, long, and so on
                // in angle order.
                bool isLong = IsLongBar(ref _positionIndex);
                longFlags.Add(isLong);
                // When an upper plan exists, the upper column's long/short flag decides this bar's
                // top stagger, so both sides of the joint match.
                bool targetIsLong = top != null && index < top.TargetIsLong.Count ? top.TargetIsLong[index] : isLong;

                double bottomZ = GetBottomZForBar(geometry, settings, position.BarTypeId, isLong, bottom);
                // Over a reused dowel the bar starts one lap below that dowel's top, but not below
                // the base. For example, a top 900 mm above the base with an 800 mm lap gives a
                // bottom 100 mm above the base.
                if (useExisting && !double.IsNaN(existingTops[index]))
                    bottomZ = Math.Max(geometry.BottomZ, existingTops[index] - settings.LapLength);
                barBottoms.Add(bottomZ);

                double topZ = GetTopZForBar(geometry, settings, position.BarTypeId, top != null ? targetIsLong : isLong, top);
                double[] target = top != null && top.Mode == ColumnJoinMode.Crank && index < top.Targets.Count ? top.Targets[index] : null;

                Rebar bar = CreateBar(geometry, settings, position, bottomZ, topZ, top, bottom, target);
                // Nulls are kept so createdBars stays index-aligned with positions for
                // CreateFoundationDowels.
                createdBars.Add(bar);
                if (bar == null)
                    continue;

                result.Add(bar);
                if (top != null)
                {
                    // Bars whose top ends meet the upper column through a coupler.
                    if (top.Mode == ColumnJoinMode.CouplerSame || (top.Mode == ColumnJoinMode.Crank && top.Coupler))
                        topCouplerBars.Add(bar);
                }
                // With foundation dowels, bottom couplers are placed by CreateFoundationDowels
                // rather than by CreateCouplers.
                if (bottom != null && IsCouplerJoin(bottom) && !makeFoundationDowels)
                    bottomCouplerBars.Add(bar);
            }

            // The bars bend into the slab at the top, and separate dowels carry the reinforcement
            // up into the smaller column above.
            if (top != null && top.Mode == ColumnJoinMode.BendDowel)
            {
                List<Rebar> dowels = CreateDowels(geometry, settings, top);
                result.AddRange(dowels);
                if (top.Coupler)
                    topCouplerBars.AddRange(dowels);
            }

            // Runs after the column bars exist, because coupler joins need the column bar ids.
            if (makeFoundationDowels)
                CreateFoundationDowels(geometry, settings, positions, barBottoms, createdBars, bottom.Mode == ColumnJoinMode.CouplerSame);

            if (topCouplerBars.Count > 0 || bottomCouplerBars.Count > 0)
                CreateCouplers(settings, topCouplerBars, bottomCouplerBars, bottom, top);

            // Plates come last, once every queued bar exists.
            if (settings.BottomAnchorPlate)
                CreateAnchorPlates(geometry, settings, positions);

            return result;
        }

        /// <summary>
        /// Moves each planned position onto the nearest upper end of a bar in the lower column,
        /// when that end is within 15 mm and not already at the position. Lower bar ends far from
        /// the joint elevation are ignored.
        /// </summary>
        private List<ColumnBarPoint> SnapToLowerBarEnds(ColumnGeometryResult geometry, List<ColumnBarPoint> positions, ColumnJoinPlan bottom)
        {
            List<double[]> lowerEnds = new List<double[]>();
            foreach (Rebar lower in RebarsIn(bottom.Other))
            {
                XYZ end = EndPoint(lower, 1);
                // The height window is twice the coupler stagger plus one foot, so the lower
                // column's long and short bars are both caught. For example, with 25 mm bars the
                // stagger is 875 mm.
                if (end == null || Math.Abs(end.Z - bottom.JointZ) > 2.0 * CouplerStagger(0.0) + 1.0)
                    continue;

                // The end point is kept at its own Z, so the offset is purely horizontal before it
                // is projected onto the local axes.
                XYZ offset = end - new XYZ(geometry.Origin.X, geometry.Origin.Y, end.Z);
                lowerEnds.Add(new[] { offset.DotProduct(geometry.BasisX), offset.DotProduct(geometry.BasisY) });
            }

            if (lowerEnds.Count == 0)
                return positions;

            double maxSnap = PlateEdgeClearance;
            double largestShift = 0.0;
            int snapped = 0;
            List<ColumnBarPoint> result = new List<ColumnBarPoint>();

            foreach (ColumnBarPoint position in positions)
            {
                double[] nearest = null;
                double nearestDistance = double.MaxValue;
                foreach (double[] end in lowerEnds)
                {
                    double dx = end[0] - position.LocalX;
                    double dy = end[1] - position.LocalY;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = end;
                    }
                }

                // Ends closer than 1e-06 are treated as already aligned and left as they are.
                if (nearest != null && nearestDistance < maxSnap && nearestDistance > 1e-06)
                {
                    result.Add(new ColumnBarPoint(position.BarTypeId, nearest[0], nearest[1]));
                    largestShift = Math.Max(largestShift, nearestDistance);
                    snapped++;
                }
                else
                {
                    result.Add(position);
                }
            }

            // The note is written only if some shift exceeds 0.5 mm; smaller corrections pass
            // silently.
            if (snapped > 0 && largestShift > 0.0016404199475065617)
            {
                Notes.Add("Муфта: " + snapped + " та стержень пастки стержень учига тўғриланди (энг катта фарқ " + Math.Round(largestShift * MmPerFt, 1) + " мм).");
            }

            return result;
        }

        /// <summary>
        /// Places an anchor plate under each queued bar end and then clears the queue. Plate size
        /// comes from the settings, or automatically from the bar diameter, clamped to bar spacing
        /// and, for in-column plates, to face clearance.
        /// </summary>
        private void CreateAnchorPlates(ColumnGeometryResult geometry, ColumnRebarSettings settings, List<ColumnBarPoint> positions)
        {
            if (_plateRequests.Count == 0)
                return;

            // Smallest plan distance between any two bar positions. Automatic plates are kept 5 mm
            // narrower than it so neighbouring plates do not touch.
            double minSpacing = double.MaxValue;
            for (int first = 0; first < positions.Count; first++)
            {
                for (int second = first + 1; second < positions.Count; second++)
                {
                    double dx = positions[first].LocalX - positions[second].LocalX;
                    double dy = positions[first].LocalY - positions[second].LocalY;
                    minSpacing = Math.Min(minSpacing, Math.Sqrt(dx * dx + dy * dy));
                }
            }

            int created = 0;
            string plateText = null;
            foreach (PlateRequest request in _plateRequests)
            {
                double barD = request.D;
                double plateSide = settings.AnchorPlateSide > 0.0 ? settings.AnchorPlateSide : RebarSteelParts.AutoPlateSide(barD);
                double plateThickness = PlateThickness(settings, barD);
                // This clamp applies only to automatic sizing: the plate stays between 2d and
                // spacing minus 5 mm. For example, a 20 mm bar with an 80 mm automatic plate and
                // 70 mm spacing gets a 65 mm plate.
                if (settings.AnchorPlateSide <= 0.0 && minSpacing < double.MaxValue)
                    plateSide = Math.Max(2.0 * barD, Math.Min(plateSide, minSpacing - 0.016404199475065617));

                XYZ point = request.Point;
                XYZ direction = XYZ.BasisZ.Negate();
                // The real lower end of the bar and the direction pointing away from the bar are
                // preferred over the queued point and straight down.
                if (TryGetBottomEnd(request.Bar, out XYZ end, out XYZ intoBar))
                {
                    point = end;
                    direction = intoBar.Negate();
                }

                // Plates inside the column are limited to twice the distance to the nearest face
                // minus 15 mm, but never below 1.5d. For example, a bar 60 mm from the face allows
                // a 90 mm plate.
                if (request.InColumn)
                {
                    double[] local = ColumnStackService.ToLocal(geometry, point);
                    double edgeDistance = Math.Min(geometry.Width / 2.0 - Math.Abs(local[0]), geometry.Depth / 2.0 - Math.Abs(local[1]));
                    double maxSide = 2.0 * (edgeDistance - PlateEdgeClearance);
                    if (maxSide > 0.0 && plateSide > maxSide)
                        plateSide = Math.Max(maxSide, 1.5 * barD);
                }

                ElementId plateId = RebarSteelParts.CreatePlate(_doc, request.Bar, point, direction, geometry.BasisX, plateSide, plateThickness,
                    "Анкер пластина " + RebarSteelParts.PlateText(plateSide, plateThickness) + " (колонна стержени учи)", Notes);
                if (plateId != ElementId.InvalidElementId)
                {
                    created++;
                    if (plateText == null)
                        plateText = RebarSteelParts.PlateText(plateSide, plateThickness);
                }
            }

            // The queue is cleared so a later call cannot place plates on the same bars twice.
            AnchorPlates += created;
            _plateRequests.Clear();
            if (created > 0)
                Notes.Add("Анкер пластиналар (шайба): " + created + " та, " + plateText + ".");
        }

        /// <summary>
        /// A non-positive or NaN setting falls back to automatic thickness, because the test is
        /// !(value &gt; 0).
        /// </summary>
        private static double PlateThickness(ColumnRebarSettings settings, double d)
        {
            if (!(settings.AnchorPlateThickness > 0.0))
                return RebarSteelParts.AutoPlateThickness(d);
            return settings.AnchorPlateThickness;
        }

        /// <summary>
        /// Finds a bar's lower end and the unit direction from that end along its first segment.
        /// Hooks and bend radii are suppressed, and bar position 0 is used. It returns false for a
        /// null bar, no curves, a degenerate segment or an exception.
        /// </summary>
        private static bool TryGetBottomEnd(Rebar bar, out XYZ end, out XYZ intoBar)
        {
            end = null;
            intoBar = null;
            if (bar == null)
                return false;

            try
            {
                IList<Curve> curves = bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                if (curves == null || curves.Count == 0)
                    return false;

                Curve first = curves[0];
                Curve last = curves[curves.Count - 1];
                XYZ start = first.GetEndPoint(0);
                XYZ finish = last.GetEndPoint(1);
                bool startIsBottom = start.Z <= finish.Z;
                Curve bottomCurve = startIsBottom ? first : last;
                end = startIsBottom ? start : finish;
                // Runs from the bottom end toward the other end of the segment that touches it,
                // whichever way the bar was drawn.
                XYZ along = (startIsBottom ? bottomCurve.GetEndPoint(1) : bottomCurve.GetEndPoint(0)) - end;
                if (along.GetLength() < 1e-09)
                    return false;

                intoBar = along.Normalize();
                return true;
            }
            catch
            {
                end = null;
                intoBar = null;
                return false;
            }
        }

        /// <summary>
        /// Four corner bars sit inside cover plus bar radius from each face, symmetric about the
        /// column centre.
        /// </summary>
        private List<ColumnBarPoint> CreateAuPositions(ColumnGeometryResult geometry, ColumnRebarSettings settings)
        {
            List<ColumnBarPoint> positions = new List<ColumnBarPoint>();
            double offsetX = GetBarCenterOffset(geometry.Width, settings.SideCover, settings.AuBarTypeId);
            double offsetY = GetBarCenterOffset(geometry.Depth, settings.SideCover, settings.AuBarTypeId);
            positions.Add(new ColumnBarPoint(settings.AuBarTypeId, offsetX, offsetY));
            positions.Add(new ColumnBarPoint(settings.AuBarTypeId, -offsetX, offsetY));
            positions.Add(new ColumnBarPoint(settings.AuBarTypeId, -offsetX, -offsetY));
            positions.Add(new ColumnBarPoint(settings.AuBarTypeId, offsetX, -offsetY));
            return positions;
        }

        /// <summary>
        /// Side bars are spread evenly along each face between the corners at i/(n+1) of the corner
        /// span. For example, with the corners at ±200 mm and AsCountX = 2, the bars are at -66.7
        /// and +66.7 mm on both the bottom and top faces.
        /// </summary>
        private List<ColumnBarPoint> CreateAsPositions(ColumnGeometryResult geometry, ColumnRebarSettings settings)
        {
            List<ColumnBarPoint> positions = new List<ColumnBarPoint>();
            double offsetX = GetBarCenterOffset(geometry.Width, settings.SideCover, settings.AsBarTypeId);
            double offsetY = GetBarCenterOffset(geometry.Depth, settings.SideCover, settings.AsBarTypeId);

            if (settings.AsCountX > 0)
            {
                for (int i = 1; i <= settings.AsCountX; i++)
                {
                    double x = -offsetX + 2.0 * offsetX * i / (settings.AsCountX + 1);
                    positions.Add(new ColumnBarPoint(settings.AsBarTypeId, x, -offsetY));
                    positions.Add(new ColumnBarPoint(settings.AsBarTypeId, x, offsetY));
                }
            }

            if (settings.AsCountY > 0)
            {
                // Bars on the Y faces may use their own type. Their X offset uses that type's
                // radius, while their Y spacing uses the As-type offsetY.
                ElementId asYTypeId = GetAsYBarTypeId(settings);
                double offsetYBarX = GetBarCenterOffset(geometry.Width, settings.SideCover, asYTypeId);
                for (int i = 1; i <= settings.AsCountY; i++)
                {
                    double y = -offsetY + 2.0 * offsetY * i / (settings.AsCountY + 1);
                    positions.Add(new ColumnBarPoint(asYTypeId, -offsetYBarX, y));
                    positions.Add(new ColumnBarPoint(asYTypeId, offsetYBarX, y));
                }
            }

            return positions;
        }

        /// <summary>
        /// Distance from the centre to a bar centre is half the size minus cover minus radius. For
        /// example, 400 mm width, 30 mm cover and a 20 mm bar give 160 mm. It throws when the bar
        /// would not fit.
        /// </summary>
        private double GetBarCenterOffset(double dimension, double sideCover, ElementId barTypeId)
        {
            double radius = GetBarRadius(barTypeId);
            double offset = dimension / 2.0 - sideCover - radius;
            if (offset <= 0.0)
                throw new InvalidOperationException("Колонна кесими ва вертикал стержень учун ён ҳимоя қатлами мос эмас.");
            return offset;
        }

        /// <summary>
        /// Throws when the id is not a bar type, which stops the whole Create run.
        /// </summary>
        private double GetBarRadius(ElementId barTypeId)
        {
            RebarBarType barType = _doc.GetElement(barTypeId) as RebarBarType;
            if (barType == null)
                throw new InvalidOperationException("Вертикал арматура диаметри аниқланмади.");
            return barType.BarNominalDiameter / 2.0;
        }

        /// <summary>
        /// Returns whether the current counter is odd, then advances the counter for the next bar.
        /// </summary>
        private bool IsLongBar(ref int index)
        {
            bool isLong = index % 2 == 1;
            index = index + 1;
            return isLong;
        }

        /// <summary>
        /// BottomOffset is reused as the coupler gap above the joint, with negative values clamped
        /// to zero.
        /// </summary>
        private static double CouplerJointOffset(ColumnRebarSettings settings)
        {
            return Math.Max(0.0, settings.BottomOffset);
        }

        /// <summary>
        /// Short bars start or end one and a half lap lengths further along than long bars. For
        /// example, an 800 mm lap gives a 1200 mm stagger.
        /// </summary>
        private static double LapStagger(ColumnRebarSettings settings)
        {
            return 1.5 * settings.LapLength;
        }

        /// <summary>
        /// A plan counts as a coupler join when its mode is CouplerSame or its Coupler flag is set,
        /// as in a Crank with couplers.
        /// </summary>
        private static bool IsCouplerJoin(ColumnJoinPlan plan)
        {
            return plan != null && (plan.Mode == ColumnJoinMode.CouplerSame || plan.Coupler);
        }

        /// <summary>
        /// 35 times the larger of d and _maxBarD, at least 1.64 ft (500 mm). For example, 25 mm
        /// bars give 875 mm, while 12 mm bars give 420 mm, which is raised to 500 mm.
        /// </summary>
        private double CouplerStagger(double d)
        {
            return Math.Max(35.0 * Math.Max(d, _maxBarD), 1.6404199475065617);
        }

        private void InitMaxBarDiameter(ColumnRebarSettings settings)
        {
            _maxBarD = 0.0;
            foreach (ElementId typeId in new[] { settings.AuBarTypeId, settings.AsBarTypeId, settings.AsYBarTypeId })
            {
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    continue;

                RebarBarType barType = _doc.GetElement(typeId) as RebarBarType;
                if (barType != null)
                    _maxBarD = Math.Max(_maxBarD, barType.BarNominalDiameter);
            }
        }

        /// <summary>
        /// For coupler joins, a long bar starts at the joint plus the coupler offset and a short
        /// bar one coupler stagger higher. Otherwise the start is the base plus BottomOffset, or
        /// the joint when a lower column element exists, and short bars are then raised by the lap
        /// stagger.
        /// </summary>
        private double GetBottomZForBar(ColumnGeometryResult geometry, ColumnRebarSettings settings, ElementId barTypeId, bool isLong, ColumnJoinPlan bottom)
        {
            double barD = 2.0 * GetBarRadius(barTypeId);
            if (IsCouplerJoin(bottom))
                return bottom.JointZ + CouplerJointOffset(settings) + (isLong ? 0.0 : CouplerStagger(barD));

            double bottomZ = geometry.BottomZ + settings.BottomOffset;
            if (bottom != null && bottom.Other != null && bottom.Mode != ColumnJoinMode.None)
                bottomZ = bottom.JointZ;

            if (!isLong && (bottom == null || bottom.Mode != ColumnJoinMode.None))
                bottomZ += LapStagger(settings);

            return bottomZ;
        }

        /// <summary>
        /// The top comes from the upper join: lap joins run one lap past the joint and coupler
        /// joins stop at the joint plus the offset, with short bars staggered higher. BendDowel
        /// stops under the top cover. With no upper plan, an extension termination projects above
        /// the column; otherwise the bar ends under the top cover.
        /// </summary>
        private double GetTopZForBar(ColumnGeometryResult geometry, ColumnRebarSettings settings, ElementId barTypeId, bool isLong, ColumnJoinPlan top)
        {
            double radius = GetBarRadius(barTypeId);
            if (top != null)
            {
                switch (top.Mode)
                {
                    case ColumnJoinMode.LapSame:
                        return top.JointZ + settings.LapLength + (isLong ? 0.0 : LapStagger(settings));
                    case ColumnJoinMode.Crank:
                        if (!top.Coupler)
                            return top.JointZ + settings.LapLength + (isLong ? 0.0 : LapStagger(settings));
                        return top.JointZ + CouplerJointOffset(settings) + (isLong ? 0.0 : CouplerStagger(2.0 * radius));
                    case ColumnJoinMode.CouplerSame:
                        return top.JointZ + CouplerJointOffset(settings) + (isLong ? 0.0 : CouplerStagger(2.0 * radius));
                    case ColumnJoinMode.BendDowel:
                        return geometry.TopZ - settings.TopCover - radius;
                }
            }

            if (settings.TopTerminationType == ColumnRebarTerminationType.Extension)
            {
                double topZ = geometry.TopZ + settings.TopExtensionLength;
                if (!isLong)
                    topZ += LapStagger(settings);
                return topZ;
            }

            return geometry.TopZ - settings.TopCover - radius;
        }

        /// <summary>
        /// Falls back to the As type when the Y-side type is unset or does not resolve to a bar
        /// type.
        /// </summary>
        private ElementId GetAsYBarTypeId(ColumnRebarSettings settings)
        {
            if (settings.AsYBarTypeId != null
                && settings.AsYBarTypeId != ElementId.InvalidElementId
                && _doc.GetElement(settings.AsYBarTypeId) is RebarBarType)
                return settings.AsYBarTypeId;
            return settings.AsBarTypeId;
        }

        /// <summary>
        /// Builds one bar as a list of local (x, y, z) points, bottom to top. It optionally adds an
        /// anchor leg or plate at the base, a lap crank above the join below, a 6:1 offset toward
        /// the upper column's target, and a top crank, slab bend or extension. The points are
        /// turned into a free-form, vertical or curve-based Rebar, and a plate request is queued
        /// when needed. It returns null when fewer than two distinct points remain or creation
        /// fails.
        /// </summary>
        private Rebar CreateBar(ColumnGeometryResult geometry, ColumnRebarSettings settings, ColumnBarPoint position, double bottomZ, double topZ, ColumnJoinPlan top, ColumnJoinPlan bottom, double[] target)
        {
            RebarBarType barType = _doc.GetElement(position.BarTypeId) as RebarBarType;
            if (barType == null)
                return null;

            double barD = barType.BarNominalDiameter;
            double x = position.LocalX;
            double y = position.LocalY;
            GetOutwardDirection(geometry, x, y, out double outX, out double outY);

            // A lap join below means the bar must step aside from the lower bar or dowel, either
            // by cranking or by shifting sideways.
            bool lapBelow = bottom != null && !IsCouplerJoin(bottom);
            double lapTopZ = bottomZ + settings.LapLength;
            // The lap crank finishes six diameters above the top of the lap, which is a 1:6 slope
            // for a one-diameter offset.
            double crankEndZ = lapTopZ + 6.0 * barD;

            double shiftX = 0.0;
            double shiftY = 0.0;
            double shift = 0.0;
            if (target != null)
            {
                shiftX = target[0] - x;
                shiftY = target[1] - y;
                shift = Math.Sqrt(shiftX * shiftX + shiftY * shiftY);
            }

            bool roomAbove = true;
            // Only for a real crank target (shift above 1 mm): the upper bend zone, using the
            // shared largest shift, must start at least 2d above the lower crank end. Otherwise
            // there is no room for the lower crank.
            if (target != null && top != null && shift > 0.0032808398950131233)
            {
                double upperBendZ = IsCouplerJoin(top) ? top.JointZ - Math.Max(0.9842519685039369, 12.0 * barD) : top.JointZ;
                roomAbove = upperBendZ - 6.0 * Math.Max(shift, _crankMaxShift) > crankEndZ + 2.0 * barD;
            }

            // The lower crank also needs at least 8d of straight bar above its end before the top.
            bool crankBottom = lapBelow && roomAbove && topZ > crankEndZ + 8.0 * barD;
            double crankDirX = -outX;
            double crankDirY = -outY;
            // When the bar must move toward an upper target anyway, the lap crank points the same
            // way, so the bar bends only one way along its length.
            if (crankBottom && target != null && shift > 0.0032808398950131233)
            {
                crankDirX = shiftX / shift;
                crankDirY = shiftY / shift;
            }

            // Without a lower column element (dowels in the foundation) and without a crank, the
            // whole bar moves one diameter inward from the face so it sits beside the dowel.
            if (lapBelow && bottom.Other == null && !crankBottom)
            {
                x -= outX * barD;
                y -= outY * barD;
            }
            else if (lapBelow && !crankBottom)
            {
                // Next to a lower column bar, the bar instead slides one diameter along its face
                // toward the face centre. For example, on the +X face at y = +0.5 ft, y drops by
                // d.
                if (outX != 0.0)
                    y += (y > 1e-09 ? -1 : 1) * barD;
                else
                    x += (x > 1e-09 ? -1 : 1) * barD;
            }

            // With a lap below and a same-position join above, the target is set back to the
            // original position, so the bar shifts back onto its axis before reaching the upper
            // joint.
            if (target == null && lapBelow && top != null)
            {
                if (top.Mode == ColumnJoinMode.LapSame || top.Mode == ColumnJoinMode.CouplerSame)
                    target = new[] { position.LocalX, position.LocalY };
            }

            double topDx = 0.0;
            double topDy = 0.0;
            double topShift = 0.0;
            if (target != null)
            {
                topDx = target[0] - x;
                topDy = target[1] - y;
                topShift = Math.Sqrt(topDx * topDx + topDy * topDy);
            }

            bool hasTopShift = topShift > 0.0032808398950131233;
            List<double[]> points = new List<double[]>();
            // True when the bar starts at the column base rather than at a staggered or joined
            // height.
            bool atColumnBottom = bottomZ <= geometry.BottomZ + settings.BottomOffset + 1e-06;
            double anchorX = outX;
            double anchorY = outY;
            // The bottom anchor leg points away from the top shift, so leg and crank do not bend
            // the same way.
            if (hasTopShift)
            {
                anchorX = -topDx / topShift;
                anchorY = -topDy / topShift;
            }

            // A plate is used only with no bottom plan and a bar at the base. The bar is raised by
            // the plate thickness, but it is never placed lower than the base plus the bottom
            // cover.
            bool usePlate = settings.BottomAnchorPlate && bottom == null && atColumnBottom;
            if (usePlate)
                bottomZ = Math.Max(bottomZ + PlateThickness(settings, barD), geometry.BottomZ + settings.BottomCover);

            // The anchor leg is added only when no plate is used and its length exceeds two
            // diameters.
            if (settings.BottomAnchor && !usePlate && bottom == null && atColumnBottom && settings.BottomAnchorLength > 2.0 * barD)
            {
                double side = settings.BottomAnchorOutward ? 1.0 : -1.0;
                double anchorLength = settings.BottomAnchorLength * side;
                points.Add(new[] { x + anchorX * anchorLength, y + anchorY * anchorLength, bottomZ });
            }

            // Lap part offset by one diameter from the crank direction, then a sloped segment back
            // to the bar axis at crankEndZ.
            if (crankBottom)
            {
                double lapX = x + crankDirX * barD;
                double lapY = y + crankDirY * barD;
                points.Add(new[] { lapX, lapY, bottomZ });
                points.Add(new[] { lapX, lapY, lapTopZ });
                points.Add(new[] { x, y, crankEndZ });
            }
            else
            {
                points.Add(new[] { x, y, bottomZ });
            }

            bool extension = settings.TopTerminationType == ColumnRebarTerminationType.Extension;
            if (top != null)
            {
                if (hasTopShift)
                {
                    // With couplers above, the offset must finish max(300 mm, 12d) below the joint
                    // so a straight length is left for the coupler. With laps it finishes at the
                    // joint. The slope is 1:6 using the shared largest shift.
                    double bendTopZ = IsCouplerJoin(top) ? top.JointZ - Math.Max(0.9842519685039369, 12.0 * barD) : top.JointZ;
                    double bendStartZ = bendTopZ - 6.0 * Math.Max(topShift, _crankMaxShift);
                    double lowestStraightZ = crankBottom ? crankEndZ : bottomZ;
                    // When there is too little straight bar below, or the top does not rise past
                    // the bend, the offset is dropped and the bar stays straight.
                    if (bendStartZ > lowestStraightZ + 2.0 * barD && topZ > bendTopZ + 0.001)
                    {
                        points.Add(new[] { x, y, bendStartZ });
                        points.Add(new[] { x + topDx, y + topDy, bendTopZ });
                        points.Add(new[] { x + topDx, y + topDy, topZ });
                    }
                    else
                    {
                        points.Add(new[] { x, y, topZ });
                    }
                }
                else if (top.Mode == ColumnJoinMode.BendDowel)
                {
                    // The horizontal leg runs inward across the column. It uses the slab bend
                    // length when that exceeds 2d, otherwise 300 mm, and is capped by the span
                    // minus both covers and one diameter.
                    double span = outX != 0.0 ? geometry.Width : geometry.Depth;
                    double bendLength = Math.Min(settings.TopSlabBendLength > 2.0 * barD ? settings.TopSlabBendLength : 0.9842519685039369, span - 2.0 * settings.SideCover - barD);
                    points.Add(new[] { x, y, topZ });
                    if (bendLength > 2.0 * barD)
                        points.Add(new[] { x - outX * bendLength, y - outY * bendLength, topZ });
                }
                else
                {
                    points.Add(new[] { x, y, topZ });
                }
            }
            else
            {
                // Without an upper column, an extension can crank inward by one diameter over the
                // last six diameters of the column, so bars above the top stay inside the next
                // section.
                double crankOffset = barD;
                double columnTopZ = geometry.TopZ;
                double crankStartZ = columnTopZ - 6.0 * crankOffset;
                bool cranked = false;
                if (extension && settings.TopCrank
                    && crankStartZ > (crankBottom ? crankEndZ : bottomZ) + 2.0 * barD
                    && topZ > columnTopZ + 2.0 * barD)
                {
                    double crankX = x - outX * crankOffset;
                    double crankY = y - outY * crankOffset;
                    points.Add(new[] { x, y, crankStartZ });
                    points.Add(new[] { crankX, crankY, columnTopZ });
                    points.Add(new[] { crankX, crankY, topZ });
                    cranked = true;
                }

                if (!cranked)
                {
                    // A slab bend applies only to non-extension tops with a bend length above 2d,
                    // using the same span cap as BendDowel.
                    if (!extension && settings.TopSlabBend && settings.TopSlabBendLength > 2.0 * barD)
                    {
                        double span = outX != 0.0 ? geometry.Width : geometry.Depth;
                        double bendLength = Math.Min(settings.TopSlabBendLength, span - 2.0 * settings.SideCover - barD);
                        points.Add(new[] { x, y, topZ });
                        if (bendLength > 2.0 * barD)
                            points.Add(new[] { x - outX * bendLength, y - outY * bendLength, topZ });
                    }
                    else
                    {
                        points.Add(new[] { x, y, topZ });
                    }
                }
            }

            // Drops any point within 2 mm of the one before it. Walking backward keeps the
            // remaining indexes valid while removing.
            for (int i = points.Count - 1; i > 0; i--)
            {
                double dx = points[i][0] - points[i - 1][0];
                double dy = points[i][1] - points[i - 1][1];
                double dz = points[i][2] - points[i - 1][2];
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 0.006561679790026247)
                    points.RemoveAt(i);
            }

            if (points.Count < 2)
                return null;

            // The plate point is taken after any point removal, so it matches the bar's actual
            // first point.
            XYZ platePoint = usePlate ? GetPoint(geometry, points[0][0], points[0][1], points[0][2]) : null;

            // For coupler joins a free-form bar is tried first. When it fails, the code falls
            // through to the straight or shaped bar paths below.
            if (IsCouplerJoin(top) || IsCouplerJoin(bottom))
            {
                List<Curve> freeFormCurves = new List<Curve>();
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    freeFormCurves.Add(Line.CreateBound(
                        GetPoint(geometry, points[i][0], points[i][1], points[i][2]),
                        GetPoint(geometry, points[i + 1][0], points[i + 1][1], points[i + 1][2])));
                }

                Rebar freeForm = CreateFreeFormBar(barType, freeFormCurves);
                if (freeForm != null)
                {
                    if (platePoint != null)
                        _plateRequests.Add(new PlateRequest { Bar = freeForm, Point = platePoint, D = barD, InColumn = true });
                    return freeForm;
                }
            }

            // A two-point bar is a plain vertical or straight bar without a shape normal.
            if (points.Count == 2)
            {
                Rebar vertical = CreateVerticalBar(position.BarTypeId,
                    GetPoint(geometry, points[0][0], points[0][1], points[0][2]),
                    GetPoint(geometry, points[1][0], points[1][1], points[1][2]));
                if (vertical != null && platePoint != null)
                    _plateRequests.Add(new PlateRequest { Bar = vertical, Point = platePoint, D = barD, InColumn = true });
                return vertical;
            }

            List<Curve> curves = new List<Curve>();
            for (int i = 0; i + 1 < points.Count; i++)
            {
                curves.Add(Line.CreateBound(
                    GetPoint(geometry, points[i][0], points[i][1], points[i][2]),
                    GetPoint(geometry, points[i + 1][0], points[i + 1][1], points[i + 1][2])));
            }

            // The bar plane normal is horizontal and perpendicular to the crank/anchor direction,
            // or to the outward direction when there is no top shift, so all bends lie in one
            // vertical plane.
            double normalX = hasTopShift ? anchorX : outX;
            double normalY = hasTopShift ? anchorY : outY;
            XYZ normal = geometry.BasisX.Multiply(normalX).Add(geometry.BasisY.Multiply(normalY)).Normalize().CrossProduct(XYZ.BasisZ).Normalize();

            Rebar rebar = IsCouplerJoin(top) || IsCouplerJoin(bottom)
                ? CreateCouplerFriendlyBar(barType, normal, curves)
                : RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, _column, normal, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);

            if (rebar != null && platePoint != null)
                _plateRequests.Add(new PlateRequest { Bar = rebar, Point = platePoint, D = barD, InColumn = true });

            return rebar;
        }

        /// <summary>
        /// Free-form bar hosted by the column; any exception becomes null so callers can fall back.
        /// </summary>
        private Rebar CreateFreeFormBar(RebarBarType barType, List<Curve> curves)
        {
            try
            {
                return RebarCompat.CreateFreeForm(_doc, barType, _column, new List<IList<Curve>> { curves }, out RebarFreeFormValidationResult _);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For coupler joins, reuses a cached shape for the same document and segment count when
        /// one exists. Otherwise it creates a curve-based bar, first passing false then true as the
        /// first boolean flag, and caches the resulting shape id for later bars.
        /// </summary>
        private Rebar CreateCouplerFriendlyBar(RebarBarType barType, XYZ norm, List<Curve> curves)
        {
            string key = _doc.GetHashCode() + "|" + curves.Count;
            if (_couplerShapes.TryGetValue(key, out ElementId shapeId))
            {
                RebarShape shape = _doc.GetElement(shapeId) as RebarShape;
                if (shape != null)
                {
                    try
                    {
                        Rebar byShape = RebarCompat.CreateFromCurvesAndShape(_doc, shape, barType, null, null, _column, norm, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left);
                        if (byShape != null)
                            return byShape;
                    }
                    catch
                    {
                    }
                }
            }

            Rebar rebar = null;
            try
            {
                // Exceptions here are swallowed so the second attempt below can run. That second
                // attempt is not wrapped, so its exceptions reach the caller.
                rebar = RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, _column, norm, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, false, true);
            }
            catch
            {
            }

            if (rebar == null)
                return RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, _column, norm, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);

            // Cached only when the first attempt succeeded; results of the fallback attempt are
            // not cached.
            _couplerShapes[key] = rebar.GetShapeId();
            return rebar;
        }

        /// <summary>
        /// Places straight dowels from the upper plan's dowel list when the lower bars end in a
        /// slab bend. Each dowel is anchored down into this column and runs up to a lap or coupler
        /// height matching the upper bar stagger.
        /// </summary>
        private List<Rebar> CreateDowels(ColumnGeometryResult geometry, ColumnRebarSettings settings, ColumnJoinPlan top)
        {
            List<Rebar> result = new List<Rebar>();
            int concreteClass = RebarNormsRevit.DetectConcreteClass(_column);
            if (concreteClass <= 0)
                concreteClass = 25;

            foreach (ColumnDowel dowel in top.Dowels)
            {
                RebarBarType barType = _doc.GetElement(dowel.BarTypeId) as RebarBarType;
                if (barType == null)
                    continue;

                double anchorage = RebarNormsRevit.AnchorageLengthFt(barType, concreteClass);
                // Reaches one anchorage length below the joint, but stays at least bottom cover
                // plus one diameter above the column base.
                double bottomZ = Math.Max(top.JointZ - anchorage, geometry.BottomZ + settings.BottomCover + barType.BarNominalDiameter);
                // Same top rule as GetTopZForBar: coupler offset plus stagger, or lap plus lap
                // stagger, with short dowels higher.
                double topZ = top.Coupler
                    ? top.JointZ + CouplerJointOffset(settings) + (dowel.IsLong ? 0.0 : CouplerStagger(barType.BarNominalDiameter))
                    : top.JointZ + settings.LapLength + (dowel.IsLong ? 0.0 : LapStagger(settings));

                Rebar rebar = top.Coupler
                    ? CreateFreeFormBar(barType, new List<Curve>
                    {
                        Line.CreateBound(GetPoint(geometry, dowel.LocalX, dowel.LocalY, bottomZ), GetPoint(geometry, dowel.LocalX, dowel.LocalY, topZ))
                    })
                    : null;
                if (rebar == null)
                    rebar = CreateVerticalBar(dowel.BarTypeId, GetPoint(geometry, dowel.LocalX, dowel.LocalY, bottomZ), GetPoint(geometry, dowel.LocalX, dowel.LocalY, topZ));

                if (rebar == null)
                    continue;

                Parameter comments = rebar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly)
                    comments.Set("Колонна: юқори колонна учун выпуск");
                result.Add(rebar);
            }

            if (result.Count > 0)
                Notes.Add("Устидаги колонна кесими анча кичик — пастки стерженлар загиб билан тугади, " + result.Count + " та выпуск қўйилди.");

            return result;
        }

        /// <summary>
        /// For each bar ending at the upper joint, finds the upper column bar starting within 3 mm
        /// and places a coupler between them, or a coupler on the free end when none is found. The
        /// same is done at the lower joint with the lower column's bars. Existing couplers at those
        /// ends are deleted first, and counts go to Notes.
        /// </summary>
        private void CreateCouplers(ColumnRebarSettings settings, List<Rebar> topBars, List<Rebar> bottomBars, ColumnJoinPlan bottom, ColumnJoinPlan top)
        {
            ElementId couplerTypeId = settings.CouplerTypeId;
            // A type id that does not resolve to a family symbol is passed to the library as
            // InvalidElementId instead.
            if (couplerTypeId != null && couplerTypeId != ElementId.InvalidElementId && !(_doc.GetElement(couplerTypeId) is FamilySymbol))
                couplerTypeId = ElementId.InvalidElementId;

            int placed = 0;
            int failed = 0;
            List<Rebar> upperBars = top != null && top.Other != null ? RebarsIn(top.Other) : new List<Rebar>();

            foreach (Rebar bar in topBars)
            {
                XYZ end = EndPoint(bar, 1);
                // The upper bar is matched by its lower end lying within 3 mm of this bar's upper
                // end, so snapped or cranked bars still match.
                Rebar upper = end == null ? null : upperBars.FirstOrDefault(ub =>
                {
                    XYZ start = EndPoint(ub, 0);
                    return start != null && start.DistanceTo(end) < 0.00984251968503937;
                });

                // Any coupler already attached at these ends is removed first, so only the newly
                // placed one remains.
                DeleteCouplersAt(bar.Id, 1);
                if (upper != null)
                    DeleteCouplersAt(upper.Id, 0);

                if (TryCoupler(couplerTypeId, bar.Id, 1, upper?.Id, 0))
                    placed++;
                else
                    failed++;
            }

            if (bottomBars.Count > 0 && bottom != null && bottom.Other != null)
            {
                List<Rebar> lowerBars = RebarsIn(bottom.Other);
                foreach (Rebar bar in bottomBars)
                {
                    XYZ start = EndPoint(bar, 0);
                    Rebar lower = start == null ? null : lowerBars.FirstOrDefault(lb =>
                    {
                        XYZ end = EndPoint(lb, 1);
                        return end != null && end.DistanceTo(start) < 0.00984251968503937;
                    });

                    if (lower == null)
                    {
                        // No lower bar lines up, so the coupler goes on this bar's free lower end
                        // alone.
                        if (TryCoupler(couplerTypeId, bar.Id, 0, null, 0))
                            placed++;
                        else
                            failed++;
                    }
                    else
                    {
                        DeleteCouplersAt(lower.Id, 1);
                        DeleteCouplersAt(bar.Id, 0);
                        if (TryCoupler(couplerTypeId, lower.Id, 1, bar.Id, 0))
                            placed++;
                        else
                            failed++;
                    }
                }
            }

            if (placed > 0)
                Notes.Add("Муфталар (Соединитель арматуры): " + placed + " та.");
            if (failed > 0)
                Notes.Add("Муфта қўйиб бўлмади: " + failed + " та (муфта тури стержень диаметрига мос эмас бўлиши мумкин).");

            FlushCouplerNotes();
        }

        private RebarCouplerLibrary CouplerLib
        {
            // The library is created only on first access, which lets FlushCouplerNotes tell
            // whether any coupler work happened.
            get { return _couplerLib ?? (_couplerLib = new RebarCouplerLibrary(_doc)); }
        }

        /// <summary>
        /// Copies library notes into Notes without duplicates, then clears the library's list so
        /// they are not copied twice.
        /// </summary>
        private void FlushCouplerNotes()
        {
            if (_couplerLib == null)
                return;

            foreach (string note in _couplerLib.Notes)
            {
                if (!Notes.Contains(note))
                    Notes.Add(note);
            }
            _couplerLib.Notes.Clear();
        }

        /// <summary>
        /// Ends are logical (0 lower, 1 upper) and are converted to drawn ends before calling the
        /// library. It returns false when the first bar cannot be found.
        /// </summary>
        private bool TryCoupler(ElementId typeId, ElementId firstBar, int firstEnd, ElementId secondBar, int secondEnd)
        {
            Rebar first = _doc.GetElement(firstBar) as Rebar;
            Rebar second = secondBar != null ? _doc.GetElement(secondBar) as Rebar : null;
            if (first == null)
                return false;

            return CouplerLib.Connect(first, RealEnd(first, firstEnd), second, second != null ? RealEnd(second, secondEnd) : 0, typeId);
        }

        /// <summary>
        /// Scans every coupler in the document and deletes those attached to this bar at this end,
        /// after mapping the logical end to the drawn end. Couplers whose data cannot be read are
        /// skipped.
        /// </summary>
        private void DeleteCouplersAt(ElementId barId, int end)
        {
            Rebar bar = _doc.GetElement(barId) as Rebar;
            if (bar != null)
                end = RealEnd(bar, end);

            List<ElementId> toDelete = new List<ElementId>();
            foreach (RebarCoupler coupler in new FilteredElementCollector(_doc).OfClass(typeof(RebarCoupler)).Cast<RebarCoupler>())
            {
                try
                {
                    IList<ReinforcementData> data = coupler.GetCoupledReinforcementData();
                    if (data == null)
                        continue;

                    if (data.OfType<RebarReinforcementData>().Any(r => r.RebarId == barId && r.End == end))
                        toDelete.Add(coupler.Id);
                }
                catch
                {
                }
            }

            if (toDelete.Count > 0)
                _doc.Delete(toDelete);
        }

        /// <summary>
        /// Returns the rebars hosted by an element, or an empty list when the element has no host
        /// data or the call throws.
        /// </summary>
        private List<Rebar> RebarsIn(Element host)
        {
            List<Rebar> result = new List<Rebar>();
            try
            {
                RebarHostData hostData = RebarHostData.GetRebarHostData(host);
                if (hostData == null)
                    return result;

                foreach (Rebar rebar in hostData.GetRebarsInHost())
                    result.Add(rebar);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Logical end 0 means the lower end. If the bar was drawn top-down (raw start higher by
        /// more than 1e-06), the end index is swapped.
        /// </summary>
        private static int RealEnd(Rebar bar, int logical)
        {
            XYZ start = RawEnd(bar, 0);
            XYZ end = RawEnd(bar, 1);
            if (start != null && end != null && start.Z > end.Z + 1e-06)
                return 1 - logical;
            return logical;
        }

        private static XYZ EndPoint(Rebar bar, int end)
        {
            return RawEnd(bar, RealEnd(bar, end));
        }

        /// <summary>
        /// Uses the full centreline including hooks and bends at bar position 0, and returns the
        /// first curve's start or the last curve's end. Null on failure.
        /// </summary>
        private static XYZ RawEnd(Rebar bar, int end)
        {
            try
            {
                IList<Curve> curves = bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                if (curves == null || curves.Count == 0)
                    return null;
                return end == 0 ? curves[0].GetEndPoint(0) : curves[curves.Count - 1].GetEndPoint(1);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks the face nearest the point by comparing |x|/halfWidth with |y|/halfDepth and
        /// returns that face's outward unit axis. Ties go to the X face. For example, (0.5, 0.5) in
        /// a 1.2 × 1.6 section gives 0.83 against 0.63, so (1, 0). The centre point gets +X.
        /// </summary>
        private static void GetOutwardDirection(ColumnGeometryResult geometry, double lx, double ly, out double ox, out double oy)
        {
            double halfWidth = geometry.Width / 2.0;
            double halfDepth = geometry.Depth / 2.0;
            if (Math.Abs(lx) / halfWidth >= Math.Abs(ly) / halfDepth)
            {
                ox = Math.Sign(lx);
                oy = 0.0;
            }
            else
            {
                ox = 0.0;
                oy = Math.Sign(ly);
            }

            if (ox == 0.0 && oy == 0.0)
                ox = 1.0;
        }

        /// <summary>
        /// Single straight bar hosted by the column. It returns null for a missing type or a length
        /// under 2 mm. BasisX is passed as the normal.
        /// </summary>
        private Rebar CreateVerticalBar(ElementId barTypeId, XYZ bottomPoint, XYZ topPoint)
        {
            RebarBarType barType = _doc.GetElement(barTypeId) as RebarBarType;
            if (barType == null)
                return null;
            if (bottomPoint.DistanceTo(topPoint) < 0.006561679790026247)
                return null;

            Curve line = Line.CreateBound(bottomPoint, topPoint);
            List<Curve> curves = new List<Curve> { line };
            return RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, _column, XYZ.BasisX, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
        }

        private XYZ GetPoint(ColumnGeometryResult geometry, double localX, double localY, double z)
        {
            // Converts column-local plan coordinates plus an absolute Z into a model point.
            return new XYZ(geometry.Origin.X, geometry.Origin.Y, z) + geometry.BasisX.Multiply(localX) + geometry.BasisY.Multiply(localY);
        }

        private double GetPositionAngle(double x, double y)
        {
            // Atan2 gives an angle in (-π, π]. Negative values are shifted by 2π, so sorting runs
            // counter-clockwise from +X over [0, 2π).
            double angle = Math.Atan2(y, x);
            if (!(angle < 0.0))
                return angle;
            return angle + 6.283185307179586;
        }

        /// <summary>
        /// Upper end of a dowel found in the foundation: column-local plan position, top elevation
        /// and nominal diameter.
        /// </summary>
        private sealed class ExistingDowel
        {
            public double LocalX;
            public double LocalY;
            public double TopZ;
            public double Diameter;
        }

        /// <summary>
        /// Queued plate: the bar, its fallback point, its diameter, and whether it sits in the
        /// column, which controls the face clearance clamp.
        /// </summary>
        private sealed class PlateRequest
        {
            public Rebar Bar;
            public XYZ Point;
            public double D;
            public bool InColumn;
        }
    }
}
