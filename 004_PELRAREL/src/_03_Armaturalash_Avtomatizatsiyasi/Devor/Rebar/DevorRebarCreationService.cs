using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Geometry;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Horizontal;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Vertical;
using DbRebar = Autodesk.Revit.DB.Structure.Rebar;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Rebar
{
    /// <summary>
    /// Turns the computed bar layouts of one wall into Revit rebar: vertical sets (long and short
    /// bars in turn), horizontal bars cut to stock length with laps, S-ties between the two meshes
    /// and dowels from the foundation below. Runs inside the caller's transaction.
    /// </summary>
    public class DevorRebarCreationService
    {
        private const double Tolerance = 1e-6;

        private readonly Document _doc;
        private readonly Wall _wall;
        private readonly DevorSettings _settings;
        private readonly Line _line;
        private readonly XYZ _dir;
        private readonly XYZ _orientation;
        private readonly int _concreteClass;
        private bool _dowelsWanted;
        private Element _foundation;

        public List<string> Notes { get; } = new List<string>();

        public int DowelBarCount { get; private set; }

        public DevorRebarCreationService(Document doc, Wall wall, DevorSettings settings)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _wall = wall ?? throw new ArgumentNullException(nameof(wall));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _line = (wall.Location as LocationCurve)?.Curve as Line
                    ?? throw new InvalidOperationException("Деворнинг LocationCurve Line турида эмас.");
            // Along-wall offsets are measured from the line's start point toward its end.
            _dir = (_line.GetEndPoint(1) - _line.GetEndPoint(0)).Normalize();
            _orientation = wall.Orientation.Normalize();
            // B25 is assumed when the wall's material names no class, as the settings form does.
            int cls = RebarNormsRevit.DetectConcreteClass(wall);
            _concreteClass = cls > 0 ? cls : 25;
        }

        private static double Ft(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        // ------------------------------------------------------------------ vertical bars

        /// <summary>
        /// With a short layer present, the long bars take the even positions of the step grid and
        /// the short bars the odd ones, so each set is laid out at twice the step.
        /// </summary>
        public List<DbRebar> CreateVerticalRebars(List<DevorVerticalBarData> data, RebarBarType barType)
        {
            var result = new List<DbRebar>();
            if (data == null || barType == null)
                return result;

            // One short layer anywhere makes every layer of this wall use the staggered grid.
            bool staggered = data.Any(d => d.IsShortArray);
            double step = _settings.VerticalStepFt;
            // Dowels are made only when no release goes up. The foundation is looked up once per
            // call.
            _dowelsWanted = _settings.FoundationDowels && !_settings.VerticalReleaseEnabled;
            if (_dowelsWanted)
                _foundation = FindFoundation();

            foreach (DevorVerticalBarData d in data)
            {
                // Bar centres stay at least cover + d/2 from both wall ends.
                double first = _settings.CoverFt + d.DiameterFt / 2.0;
                double last = _line.Length - _settings.CoverFt - d.DiameterFt / 2.0;
                var grid = new List<int>();
                // The tolerance lets a bar sit exactly on the last position. For example, a 3000
                // mm wall with 25 mm cover, Ø12 and a 200 mm step: first at 31, last allowed 2969,
                // giving i = 0…14, 15 positions.
                for (int i = 0; first + i * step <= last + Tolerance; i++)
                {
                    // In staggered mode long bars take the even indices and short bars the odd
                    // ones.
                    if (staggered && (i % 2 == 1) != d.IsShortArray)
                        continue;
                    // Positions whose plan point falls inside a column box are skipped. This
                    // splits the run there.
                    if (_settings.SkipVerticalsInColumns && InColumn(d.StartPoint + _dir * (first + i * step)))
                        continue;
                    grid.Add(i);
                }

                int stride = staggered ? 2 : 1;
                // Short bars start at their own start Z. Long bars are raised by the cover.
                double bottom = d.IsShortArray ? d.StartPoint.Z : d.StartPoint.Z + _settings.CoverFt;
                // Each unbroken run becomes one set, because a Revit set needs equal spacing.
                foreach (List<int> run in Runs(grid, stride))
                {
                    XYZ at = d.StartPoint + _dir * (first + run[0] * step);
                    List<Curve> curves = VerticalCurves(new XYZ(at.X, at.Y, bottom), d.EndPoint.Z, d.IsInside, barType);
                    DbRebar bar = CreateSet(barType, _wall, _dir, curves, run.Count, step * stride);
                    if (bar != null)
                        result.Add(bar);

                    if (_dowelsWanted && _foundation != null)
                        CreateDowels(at, d, barType, run.Count, step * stride);
                }
            }

            return result;
        }

        /// <summary>
        /// The top end: a release above the wall, an L-bend (into the slab above, or inward), or
        /// a plain end under the top cover.
        /// </summary>
        private List<Curve> VerticalCurves(XYZ bottom, double topZ, bool inside, RebarBarType barType)
        {
            // own is this layer's face normal. The default leg points away from it.
            XYZ own = inside ? _orientation.Negate() : _orientation;
            double top = topZ - _settings.CoverFt;
            double leg = 0;
            XYZ legDir = own.Negate();

            if (_settings.VerticalReleaseEnabled)
            {
                // With a release, a top wall cap with no wall above bends the bar under the cover
                // instead. Otherwise the bar rises VerticalReleaseFt above the wall top.
                if (_settings.TopWallCapEnabled && !HasWallAbove())
                    leg = _settings.VerticalTopHookFt;
                else
                    top = topZ + _settings.VerticalReleaseFt;
            }
            else if (_settings.VerticalTopHookEnabled)
            {
                leg = _settings.VerticalTopHookFt;
                if (_settings.VerticalTopHookOutward)
                {
                    legDir = own;
                    // An outward bend is anchored into the slab above: the given length, else the
                    // normative anchorage.
                    leg = _settings.VerticalTopAnchorMm > 0
                        ? Ft(_settings.VerticalTopAnchorMm)
                        : RebarNormsRevit.AnchorageLengthFt(barType, _concreteClass);
                }
            }

            XYZ head = new XYZ(bottom.X, bottom.Y, top);
            var curves = new List<Curve> { Line.CreateBound(bottom, head) };
            // A zero leg leaves a straight bar.
            if (leg > Tolerance)
                curves.Add(Line.CreateBound(head, head + legDir * leg));
            return curves;
        }

        // ------------------------------------------------------------------ horizontal bars

        /// <summary>
        /// Each row becomes one bar, or stock-length pieces with laps (odd rows staggered against
        /// even ones); ends at a corner get an L-leg along the adjoining wall.
        /// </summary>
        public List<DbRebar> CreateHorizontalRebars(List<DevorHorizontalBarData> data, RebarBarType barType)
        {
            var result = new List<DbRebar>();
            if (data == null || barType == null)
                return result;

            double lap = RebarNormsRevit.LapLengthFt(barType, _concreteClass);
            // A corner lap of 0 falls back to the normative lap.
            double cornerLap = _settings.CornerLapMm > 0 ? Ft(_settings.CornerLapMm) : lap;
            XYZ startLeg = _settings.CornerJoinEnabled ? CornerLeg(0) : null;
            XYZ endLeg = _settings.CornerJoinEnabled ? CornerLeg(1) : null;
            double startExtra = _settings.JoinHorizontalsThroughColumns ? ColumnExtension(0, lap) : 0;
            double endExtra = _settings.JoinHorizontalsThroughColumns ? ColumnExtension(1, lap) : 0;

            foreach (DevorHorizontalBarData h in data)
            {
                // Through-column extensions push both ends outward, so the pieces and legs below
                // work on the longer length.
                XYZ a = h.StartPoint - h.LayoutDirection * startExtra;
                XYZ b = h.EndPoint + h.LayoutDirection * endExtra;
                double length = a.DistanceTo(b);
                double hookA = startLeg != null ? cornerLap : 0;
                double hookB = endLeg != null ? cornerLap : 0;

                var pieces = new List<double[]>();
                // Only rows longer than the stock, counting the corner legs, are cut into pieces.
                if (DevorHorizontalSplit.NeedsSplit(length, hookA, hookB, _settings.StockLengthFt))
                {
                    var plan = DevorHorizontalSplit.Plan(length, hookA, hookB, _settings.StockLengthFt, lap,
                        1.3 * lap, Ft(DevorHorizontalSplit.MinPieceMm), h.RowIndex % 2 == 1);
                    foreach (var p in plan.Pieces)
                        pieces.Add(new[] { p.Start, p.End });
                    foreach (string w in plan.Warnings)
                        if (!Notes.Contains(w)) Notes.Add(w);
                }
                else
                {
                    pieces.Add(new[] { 0.0, length });
                }

                foreach (double[] p in pieces)
                {
                    XYZ s = a + h.LayoutDirection * p[0];
                    XYZ e = a + h.LayoutDirection * p[1];
                    var curves = new List<Curve>();
                    // Legs go only on the pieces that touch the row's ends. The start leg is drawn
                    // toward s so the curves chain in one direction.
                    if (startLeg != null && p[0] <= Tolerance)
                        curves.Add(Line.CreateBound(s + startLeg * hookA, s));
                    curves.Add(Line.CreateBound(s, e));
                    if (endLeg != null && p[1] >= length - Tolerance)
                        curves.Add(Line.CreateBound(e, e + endLeg * hookB));
                    // Each piece is one bar with the vertical as its normal.
                    DbRebar bar = CreateSet(barType, _wall, XYZ.BasisZ, curves, 1, 0);
                    if (bar != null)
                        result.Add(bar);
                }
            }

            return result;
        }

        /// <summary>
        /// The direction along an adjoining, non-parallel wall that ends at this wall's end, or
        /// null when no wall meets it there.
        /// </summary>
        private XYZ CornerLeg(int end)
        {
            XYZ p = _line.GetEndPoint(end);
            foreach (Wall other in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (other.Id == _wall.Id || !((other.Location as LocationCurve)?.Curve is Line ol))
                    continue;
                XYZ od = (ol.GetEndPoint(1) - ol.GetEndPoint(0)).Normalize();
                // Walls within about 8° of parallel (|cos| > 0.99) are continuations, not corners.
                if (Math.Abs(od.DotProduct(_dir)) > 0.99)
                    continue;
                // A meeting end is looked for within the larger of the two wall widths, in plan.
                double reach = Math.Max(_wall.Width, other.Width);
                for (int k = 0; k < 2; k++)
                {
                    XYZ q = ol.GetEndPoint(k);
                    if (new XYZ(q.X - p.X, q.Y - p.Y, 0).GetLength() <= reach)
                        return k == 0 ? od : od.Negate();
                }
            }

            return null;
        }

        /// <summary>
        /// How far bars run past this end: through a structural column standing at the end and a
        /// lap into the wall on its far side; 0 without such a column.
        /// </summary>
        private double ColumnExtension(int end, double lap)
        {
            XYZ p = _line.GetEndPoint(end);
            BoundingBoxXYZ box = Columns().FirstOrDefault(b => Contains(b, p));
            if (box == null)
                return 0;
            XYZ outward = end == 0 ? _dir.Negate() : _dir;
            // This is the farthest column-box corner beyond the wall end, plus a lap. For example,
            // a wall end at the centre of a 400 mm column gives 200 mm + lap.
            double far = new[] { box.Min.X, box.Max.X }
                .SelectMany(x => new[] { box.Min.Y, box.Max.Y }.Select(y => (new XYZ(x, y, p.Z) - p).DotProduct(outward)))
                .Max();
            return Math.Max(0, far) + lap;
        }

        // ------------------------------------------------------------------ ties

        /// <summary>
        /// S-ties across the wall between the two meshes: rows every TieStepY, TieStepX apart in a
        /// row, every other row shifted half a step (chequerwise).
        /// </summary>
        public List<DbRebar> CreateTies(DevorGeometryService geometry)
        {
            var result = new List<DbRebar>();
            if (!_settings.TieEnabled || _settings.TieBarType == null || geometry == null)
                return result;
            if (!_settings.ReinforceInside || !_settings.ReinforceOutside)
            {
                Notes.Add("S-боғловчи: иккала сетка керак — қўйилмади.");
                return result;
            }

            RebarShape shape = _doc.GetElement(_settings.TieShapeId) as RebarShape;
            // A tie spans from cover to cover across the wall.
            double half = geometry.GetWallThickness() / 2.0 - _settings.CoverFt;
            if (half <= Tolerance)
                return result;
            XYZ center = _line.GetEndPoint(0) + _orientation * geometry.GetCenterOffset();
            double stepX = _settings.TieStepXFt, stepY = _settings.TieStepYFt;
            // The first and last ties sit one vertical diameter inside the cover from each wall
            // end.
            double first = _settings.CoverFt + _settings.VerticalDiameterFt;
            double usable = _line.Length - 2 * first;
            // The first row is half a vertical step above the bottom cover.
            double bottom = geometry.GetBottomZ() + _settings.CoverFt + stepY / 2.0;
            double top = geometry.GetTopZ() - _settings.CoverFt;
            if (usable <= Tolerance || stepX <= Tolerance || stepY <= Tolerance)
                return result;

            for (int row = 0; bottom + row * stepY <= top + Tolerance; row++)
            {
                double shift = row % 2 == 1 ? stepX / 2.0 : 0;
                // Ties per row: floor((usable − shift) / stepX) + 1. For example, 2000 mm usable
                // at 500 mm gives 5 on even rows, and floor(3.5) + 1 = 4 on shifted rows.
                int count = (int)Math.Floor((usable - shift) / stepX + Tolerance) + 1;
                if (count < 1)
                    continue;
                XYZ at = center + _dir * (first + shift);
                at = new XYZ(at.X, at.Y, bottom + row * stepY);
                var curves = new List<Curve> { Line.CreateBound(at + _orientation * half, at - _orientation * half) };
                // This is not inside a try, so a Revit refusal here propagates to the caller
                // instead of becoming a note.
                DbRebar tie = shape != null
                    ? RebarCompat.CreateFromCurvesAndShape(_doc, shape, _settings.TieBarType, null, null, _wall, _dir, curves,
                        RebarTerminationOrientation.Left, RebarTerminationOrientation.Right)
                    : RebarCompat.CreateFromCurves(_doc, RebarStyle.StirrupTie, _settings.TieBarType, null, null, _wall, _dir, curves,
                        RebarTerminationOrientation.Left, RebarTerminationOrientation.Right, true, true);
                if (tie == null)
                    continue;
                if (count > 1)
                    tie.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, stepX, true, true, true);
                result.Add(tie);
            }

            return result;
        }

        // ------------------------------------------------------------------ dowels

        /// <summary>
        /// One dowel beside each vertical of the run, of the same bar type: down into the
        /// foundation (with a foot unless straight) and up by the lap (plus the stagger for the
        /// short bars). Longitudinal bars and S-pins in the foundation tie the feet.
        /// </summary>
        private void CreateDowels(XYZ at, DevorVerticalBarData d, RebarBarType barType, int count, double spacing)
        {
            BoundingBoxXYZ fb = _foundation.get_BoundingBox(null);
            double lap = _settings.DowelLapMm > 0 ? Ft(_settings.DowelLapMm) : RebarNormsRevit.LapLengthFt(barType, _concreteClass);
            // For short bars the shortening is taken off here and added back to the top. Either
            // way the dowel ends a lap above its bar's start Z.
            double wallBottom = d.IsShortArray ? d.StartPoint.Z - _settings.VerticalShortenFt : d.StartPoint.Z;
            // The foot never goes below the foundation bottom plus cover. A straight dowel goes
            // down one anchorage length; a bent one (MinValue) always goes to that floor.
            double foot = Math.Max(fb.Min.Z + _settings.CoverFt,
                _settings.FoundationDowelStraight ? wallBottom - RebarNormsRevit.AnchorageLengthFt(barType, _concreteClass) : double.MinValue);
            double top = wallBottom + lap + (d.IsShortArray ? _settings.VerticalShortenFt : 0);
            // The dowel is offset one bar diameter along the wall, so it lies beside the vertical
            // and not inside it.
            XYZ p = at + _dir * d.DiameterFt;
            XYZ low = new XYZ(p.X, p.Y, foot);
            var curves = new List<Curve>();
            if (!_settings.FoundationDowelStraight)
            {
                // The foot points into the wall's width, ten bar diameters long.
                XYZ inward = d.IsInside ? _orientation : _orientation.Negate();
                // The foot is drawn from its tip to the corner, so the curves chain into the
                // upright.
                curves.Add(Line.CreateBound(low + inward * (10 * d.DiameterFt), low));
            }
            curves.Add(Line.CreateBound(low, new XYZ(p.X, p.Y, top)));
            DbRebar bar = CreateSet(barType, _foundation, _dir, curves, count, spacing);
            if (bar != null)
                DowelBarCount += count;

            // Longitudinal bars and pins are added only for long-bar runs, not for the short ones.
            if (d.IsShortArray)
                return;
            // along is the length of the run from its first dowel to its last.
            double along = count > 1 ? spacing * (count - 1) : 0;
            double z = foot + d.DiameterFt;
            XYZ startLong = new XYZ(p.X, p.Y, z);
            if (_settings.DowelLongitudinal && _settings.DowelLongBarType != null && along > Tolerance)
            {
                XYZ side = d.IsInside ? _orientation : _orientation.Negate();
                XYZ s = startLong + side * d.DiameterFt;
                double stepUp = Ft(_settings.DowelLongStepMm);
                // Longitudinal rows go from one diameter above the foot up to the foundation top
                // minus cover.
                int rows = stepUp > Tolerance ? (int)Math.Floor((fb.Max.Z - _settings.CoverFt - z) / stepUp + Tolerance) + 1 : 1;
                DbRebar longBar = CreateSet(_settings.DowelLongBarType, _foundation, _dir,
                    new List<Curve> { Line.CreateBound(s, s + _dir * along) }, 1, 0);
                if (longBar != null && rows > 1)
                    longBar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(rows, stepUp, true, true, true);
                if (longBar != null)
                    DowelBarCount += Math.Max(1, rows);
            }
            // Pins are made only from the outer layer, so each pair of meshes gets one line of
            // pins.
            if (_settings.DowelShpilka && _settings.DowelShpilkaBarType != null && !d.IsInside)
            {
                double half = _wall.Width / 2.0 - _settings.CoverFt;
                XYZ c = startLong - _orientation * (_wall.Width / 2.0 - _settings.CoverFt - d.DiameterFt / 2.0);
                double stepPin = Ft(_settings.DowelShpilkaStepMm);
                // Pins along the run: floor(along / step) + 1.
                int pins = stepPin > Tolerance ? (int)Math.Floor(along / stepPin + Tolerance) + 1 : 1;
                if (half > Tolerance)
                {
                    DbRebar pin = CreateSet(_settings.DowelShpilkaBarType, _foundation, _dir,
                        new List<Curve> { Line.CreateBound(c + _orientation * half, c - _orientation * half) }, pins, stepPin);
                    if (pin != null)
                        DowelBarCount += pins;
                }
            }
        }

        /// <summary>Adds the dowel summary to Notes once all verticals are made.</summary>
        public void FinishDowelNotes()
        {
            // A note is added only when dowels were wanted. No note is added when a foundation was
            // found but no dowel was made.
            if (!_dowelsWanted)
                return;
            if (_foundation == null)
                Notes.Add("Девор остида фундамент топилмади — выпуск қўйилмади.");
            else if (DowelBarCount > 0)
                Notes.Add("Фундаментдан выпуск: " + DowelBarCount + " та стержень (ID " + _foundation.Id.Value + ").");
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// One bar from the curves, laid out count times at the spacing along the normal. Revit's
        /// refusal becomes a note and null.
        /// </summary>
        private DbRebar CreateSet(RebarBarType barType, Element host, XYZ normal, IList<Curve> curves, int count, double spacing)
        {
            try
            {
                DbRebar bar = RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, barType, null, null, host, normal, curves,
                    RebarTerminationOrientation.Left, RebarTerminationOrientation.Right, true, true);
                if (bar != null && count > 1)
                    bar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, true, true, true);
                return bar;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                if (!Notes.Contains(ex.Message)) Notes.Add(ex.Message);
                return null;
            }
        }

        /// <summary>Splits grid indices into runs whose neighbours are exactly stride apart.</summary>
        private static List<List<int>> Runs(List<int> grid, int stride)
        {
            var runs = new List<List<int>>();
            foreach (int i in grid)
            {
                // A new run starts whenever the gap differs from stride. For example, [0,2,4,8,10]
                // with stride 2 gives [0,2,4] and [8,10].
                if (runs.Count == 0 || i - runs[runs.Count - 1].Last() != stride)
                    runs.Add(new List<int>());
                runs[runs.Count - 1].Add(i);
            }
            return runs;
        }

        /// <summary>
        /// Column boxes are collected once per service, which means once per wall, and reused for
        /// every check.
        /// </summary>
        private List<BoundingBoxXYZ> _columns;

        private List<BoundingBoxXYZ> Columns()
        {
            return _columns ?? (_columns = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Select(c => c.get_BoundingBox(null))
                .Where(b => b != null)
                .ToList());
        }

        private bool InColumn(XYZ p) => Columns().Any(b => Contains(b, p));

        /// <summary>
        /// Only plan X/Y is compared; height is ignored.
        /// </summary>
        private static bool Contains(BoundingBoxXYZ b, XYZ p) =>
            p.X >= b.Min.X - Tolerance && p.X <= b.Max.X + Tolerance &&
            p.Y >= b.Min.Y - Tolerance && p.Y <= b.Max.Y + Tolerance;

        /// <summary>Another wall standing on this wall's top, over the middle of its length.</summary>
        private bool HasWallAbove()
        {
            BoundingBoxXYZ own = _wall.get_BoundingBox(null);
            if (own == null)
                return false;
            XYZ mid = _line.Evaluate(0.5, true);
            return new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => w.Id != _wall.Id)
                .Select(w => w.get_BoundingBox(null))
                .Any(b => b != null && Math.Abs(b.Min.Z - own.Max.Z) < Ft(10) && Contains(b, mid));
        }

        /// <summary>A structural foundation whose top meets the wall's bottom under the wall's middle.</summary>
        private Element FindFoundation()
        {
            BoundingBoxXYZ own = _wall.get_BoundingBox(null);
            if (own == null)
                return null;
            XYZ mid = _line.Evaluate(0.5, true);
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .FirstOrDefault(f =>
                {
                    BoundingBoxXYZ b = f.get_BoundingBox(null);
                    // The first foundation whose top is within 10 mm of the wall bottom and which
                    // covers the mid point in plan is taken.
                    return b != null && Math.Abs(b.Max.Z - own.Min.Z) < Ft(10) && Contains(b, mid);
                });
        }
    }
}
