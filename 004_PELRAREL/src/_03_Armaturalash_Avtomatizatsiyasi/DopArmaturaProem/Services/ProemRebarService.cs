/*
 * Turns precomputed opening geometry into Revit rebars hosted in the opening's wall. CreateRebar
 * checks its inputs, then branches on the opening type: doors get left, right and top side bars,
 * while windows also get bottom bars; both then get diagonals and vertical and horizontal hoop
 * sets. Every creator writes into the same ProemResult, adding to its counters and to a
 * de-duplicated error list, and a failing step never stops the later ones. The final Success flag
 * and Message are derived from those counters and errors. Creating elements requires an open
 * transaction on the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings;
using System.Collections.Generic;
using System;
using System.Linq;
using RebarStyle = Autodesk.Revit.DB.Structure.RebarStyle;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services
{
    public class ProemRebarService
    {
        /// <summary>
        /// Used both to look up bar types, shapes and the host wall by id and as the document the
        /// rebars are created in.
        /// </summary>
        private readonly Document _document;

        public ProemRebarService(Document document)
        {
            _document = document;
        }

        public ProemResult CreateRebar(
            ProemInfo proem,
            ProemGeometryResult geometry,
            ProemSettings settings)
        {
            // The id falls back to InvalidElementId, so a result exists and can be reported even
            // when proem is null.
            var result = new ProemResult
            {
                ProemId = proem?.ElementId ?? ElementId.InvalidElementId,
                Success = false,
                CreatedRebarCount = 0,
                CreatedStirrupCount = 0
            };

            if (proem == null)
            {
                result.Message = "Проём топилмади.";
                return result;
            }

            if (geometry == null)
            {
                result.Message = "Проём геометрияси топилмади.";
                return result;
            }

            // The host wall comes from proem.HostWallId, not from geometry.HostWallId.
            var wall = _document.GetElement(proem.HostWallId) as Wall;

            if (wall == null)
            {
                result.Message = "Проёмнинг host Wall элементи топилмади.";
                return result;
            }

            // An opening type other than Door or Window creates nothing and ends with the "no
            // rebar created" message.
            if (proem.ProemType == ProemType.Door)
            {
                if (settings?.DoorSettings == null)
                {
                    result.Message = "DoorSettings топилмади.";
                    return result;
                }

                CreateDoorRebars(geometry, settings.DoorSettings, wall, result);
            }
            else if (proem.ProemType == ProemType.Window)
            {
                if (settings?.WindowSettings == null)
                {
                    result.Message = "WindowSettings топилмади.";
                    return result;
                }

                CreateWindowRebars(geometry, settings.WindowSettings, wall, result);
            }

            // The clipped note is added whether or not anything was created; it reaches Message
            // only on failure, because the success message does not list errors.
            if (geometry.ClippedOutCount > 0)
            {
                result.Errors.Add(PelraRel.Core.Localization.Lang.Pick(
                    $"{geometry.ClippedOutCount} та стержень девор чегарасидан ташқарида қолгани (ёки диагонал анкеровкаси девор ичига сиғмагани) учун ўтказиб юборилди",
                    $"{geometry.ClippedOutCount} стерж. пропущено: выходят за границы стены (или анкеровка диагонали не помещается в стене)"));
            }

            // At least one bar or hoop set counts as success, so partial failures still return
            // true with their reasons left in Errors.
            result.Success = result.CreatedRebarCount > 0 || result.CreatedStirrupCount > 0;

            if (result.Success)
            {
                result.Message =
                    $"Проём учун {result.CreatedRebarCount} та арматура ва {result.CreatedStirrupCount} та хомут яратилди.";
            }
            else
            {
                // For example, with errors "A" and "B" the text ends "…: A; B."; with no errors
                // the generic note says no bar came out because a count or length was zero.
                result.Message = result.Errors.Count > 0
                    ? "Арматура яратилмади: " + string.Join("; ", result.Errors) + "."
                    : "Арматура яратилмади: параметрлар бўйича битта ҳам стержень чиқмади (сони/узунлиги 0).";
            }

            return result;
        }

        /// <summary>
        /// Door openings have no bottom member, so only Left, Right and Top side bars are built
        /// before the diagonals and both hoop directions.
        /// </summary>
        private void CreateDoorRebars(
            ProemGeometryResult geometry,
            DoorSettings settings,
            Wall wall,
            ProemResult result)
        {
            // The vector passed last is the rebar plane normal: jamb bars use the wall direction,
            // and the top and bottom bars use the vertical direction.
            CreateSideRebars(
                geometry,
                ProemSide.Left,
                settings.Vertical,
                wall,
                result,
                geometry.WallDirection);

            CreateSideRebars(
                geometry,
                ProemSide.Right,
                settings.Vertical,
                wall,
                result,
                geometry.WallDirection);

            CreateSideRebars(
                geometry,
                ProemSide.Top,
                settings.TopHorizontal,
                wall,
                result,
                geometry.VerticalDirection);

            CreateDiagonalRebars(geometry, settings.Diagonal, wall, result);

            CreateStirrupsFromGeometry(
                geometry,
                settings.VerticalStirrup,
                wall,
                result,
                vertical: true);

            CreateStirrupsFromGeometry(
                geometry,
                settings.HorizontalStirrup,
                wall,
                result,
                vertical: false);
        }

        /// <summary>
        /// Same sequence as doors, plus the Bottom side bars driven by BottomHorizontal.
        /// </summary>
        private void CreateWindowRebars(
            ProemGeometryResult geometry,
            WindowSettings settings,
            Wall wall,
            ProemResult result)
        {
            CreateSideRebars(
                geometry,
                ProemSide.Left,
                settings.Vertical,
                wall,
                result,
                geometry.WallDirection);

            CreateSideRebars(
                geometry,
                ProemSide.Right,
                settings.Vertical,
                wall,
                result,
                geometry.WallDirection);

            CreateSideRebars(
                geometry,
                ProemSide.Top,
                settings.TopHorizontal,
                wall,
                result,
                geometry.VerticalDirection);

            CreateSideRebars(
                geometry,
                ProemSide.Bottom,
                settings.BottomHorizontal,
                wall,
                result,
                geometry.VerticalDirection);

            CreateDiagonalRebars(geometry, settings.Diagonal, wall, result);

            CreateStirrupsFromGeometry(
                geometry,
                settings.VerticalStirrup,
                wall,
                result,
                vertical: true);

            CreateStirrupsFromGeometry(
                geometry,
                settings.HorizontalStirrup,
                wall,
                result,
                vertical: false);
        }

        /// <summary>
        /// Length is used here only as an on/off switch (zero or less skips all diagonals, with no
        /// error); the bar geometry itself comes from geometry.Diagonals. Each diagonal can yield
        /// up to two bars, one per face.
        /// </summary>
        private void CreateDiagonalRebars(
            ProemGeometryResult geometry,
            RebarParameterSettings settings,
            Wall wall,
            ProemResult result)
        {
            if (geometry?.Diagonals == null ||
                geometry.Diagonals.Count == 0 ||
                settings == null ||
                settings.Length <= 0)
            {
                return;
            }

            // GetBarType records its own error when the type is unset or missing, so this only
            // returns.
            var barType = GetBarType(settings.BarTypeId, "Диагонал", result);

            if (barType == null)
            {
                return;
            }

            // A diagonal missing one face's pair of points still creates the bar on the other
            // face.
            foreach (var diagonal in geometry.Diagonals.Where(d => d != null))
            {
                if (diagonal.StartFront != null && diagonal.EndFront != null)
                {
                    CreateSingleDiagonal(
                        diagonal.StartFront,
                        diagonal.EndFront,
                        barType,
                        wall,
                        geometry.WallNormal,
                        result);
                }

                if (diagonal.StartBack != null && diagonal.EndBack != null)
                {
                    // The back-face bar is created with the negated wall normal, while the
                    // front-face bar uses the normal as given.
                    CreateSingleDiagonal(
                        diagonal.StartBack,
                        diagonal.EndBack,
                        barType,
                        wall,
                        -geometry.WallNormal,
                        result);
                }
            }
        }

        /// <summary>
        /// Diagonals are straight single-segment bars created straight at the end points.
        /// </summary>
        private Rebar CreateSingleDiagonal(
            XYZ start,
            XYZ end,
            RebarBarType barType,
            Wall wall,
            XYZ normal,
            ProemResult result)
        {
            // Bars shorter than 1e-9 feet, or a zero normal, are rejected before calling Revit,
            // and no error is recorded for them.
            if (start == null || end == null || barType == null ||
                wall == null || normal == null || normal.IsZeroLength() ||
                start.DistanceTo(end) <= 1e-9)
            {
                return null;
            }

            Rebar rebar;
            try
            {
                rebar = RebarCompat.CreateFromCurves(
                    _document,
                    RebarStyle.Standard,
                    barType,
                    null,
                    null,
                    wall,
                    normal.Normalize(),
                    new List<Curve> { Line.CreateBound(start, end) },
                    RebarTerminationOrientation.Left,
                    RebarTerminationOrientation.Right,
                    true,
                    true);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
            {
                // Revit's message describes the real cause (e.g. the anchorage is longer than the
                // diagonal). Surface it instead of silently dropping the bar.
                AddError(result, "Диагонал: " + exception.Message);
                // The Revit message is recorded with a "Диагонал" prefix; AddError keeps only one
                // copy when many diagonals fail for the same reason.
                return null;
            }

            if (rebar == null)
            {
                AddError(result, "Диагонал: Revit арматурани яратмади");
                return null;
            }

            // The layout is set to a single bar, so each call adds exactly one bar and one to the
            // counter.
            rebar.GetShapeDrivenAccessor().SetLayoutAsSingle();
            result.CreatedRebarCount++;

            return rebar;
        }

        /// <summary>
        /// Creates hoops (U stirrups) from the per-hoop geometry, one array per side.
        /// <paramref name="vertical"/> picks the vertical (Left/Right) hoops; otherwise the
        /// horizontal (Top/Bottom) hoops.
        /// </summary>
        private void CreateStirrupsFromGeometry(
            ProemGeometryResult geometry,
            StirrupSettings settings,
            Wall wall,
            ProemResult result,
            bool vertical)
        {
            // Runs once per direction; the hoops for the other direction are filtered out below,
            // so the same Stirrups list feeds both calls.
            if (geometry?.Stirrups == null ||
                geometry.Stirrups.Count == 0 ||
                !IsStirrupReady(settings))
            {
                return;
            }

            // IsStirrupReady has already rejected unset ids, so this branch covers ids that no
            // longer resolve to a bar type or a shape in the document.
            var barType = _document.GetElement(settings.BarTypeId) as RebarBarType;
            var shape = _document.GetElement(settings.ShapeId) as RebarShape;

            if (barType == null || shape == null)
            {
                AddError(result, "Хомут: арматура тури ёки формаси топилмади");
                return;
            }

            // Left/Right are the vertical jambs, Top/Bottom the horizontal members.
            // Build one row per side and let Revit array it.
            var rows = new Dictionary<ProemSide, List<ProemStirrupGeometry>>();

            foreach (var stirrup in geometry.Stirrups)
            {
                // The side test keeps a hoop only when "is Left or Right" equals vertical. For
                // example, a Top hoop with vertical = true gives false != true, so it is skipped,
                // and any side other than Left or Right counts as horizontal.
                if (stirrup == null ||
                    ((stirrup.Side == ProemSide.Left || stirrup.Side == ProemSide.Right) != vertical) ||
                    stirrup.Center == null ||
                    stirrup.XDirection == null ||
                    stirrup.YDirection == null ||
                    stirrup.XDirection.IsZeroLength() ||
                    stirrup.YDirection.IsZeroLength() ||
                    stirrup.Width <= 0 ||
                    stirrup.Height <= 0)
                {
                    continue;
                }

                if (!rows.ContainsKey(stirrup.Side))
                {
                    rows[stirrup.Side] = new List<ProemStirrupGeometry>();
                }

                rows[stirrup.Side].Add(stirrup);
            }

            // Each side's row becomes at most one rebar set.
            foreach (var row in rows)
            {
                CreateStirrupArray(row.Value, settings.Spacing, shape, barType, wall, result);
            }
        }

        /// <summary>
        /// Creates one side's hoops as a single shape-driven rebar scaled to the first hoop's
        /// box and laid out with SetLayoutAsNumberWithSpacing along the row.
        /// </summary>
        private void CreateStirrupArray(
            List<ProemStirrupGeometry> stirrups,
            double spacing,
            RebarShape shape,
            RebarBarType barType,
            Wall wall,
            ProemResult result)
        {
            // A row yields one rebar set whose bar count is recomputed from the row's extent and
            // the spacing; the individual hoop positions are used only to find that extent and its
            // direction.
            if (stirrups == null || stirrups.Count == 0 || spacing <= 0)
            {
                return;
            }

            var first = stirrups[0];
            // A row with a single hoop has no direction (GetArrayDirection returns null), so it is
            // skipped without an error.
            var arrayDirection = GetArrayDirection(stirrups);

            if (arrayDirection == null || arrayDirection.IsZeroLength())
            {
                return;
            }

            arrayDirection = arrayDirection.Normalize();

            // Extent of the row measured along the array direction.
            double minDirected = double.MaxValue;
            double maxDirected = double.MinValue;

            // Projecting each centre onto the array direction gives the row's span, whichever way
            // the direction points, because both the minimum and the maximum are kept.
            foreach (var stirrup in stirrups)
            {
                double directed = stirrup.Center.DotProduct(arrayDirection);

                minDirected = Math.Min(minDirected, directed);
                maxDirected = Math.Max(maxDirected, directed);
            }

            double memberExtent = maxDirected - minDirected;
            // A 50 mm margin is trimmed from each end of the row, in internal feet.
            double edgeOffset = MmToFeet(50);
            double arrayLength = memberExtent - (2 * edgeOffset);

            // A row shorter than the two margins together (under 100 mm) is dropped without an
            // error.
            if (arrayLength < 0)
            {
                return;
            }

            // Example: with projections 0 and 1000 mm, the array length is 1000 − 100 = 900 mm; at
            // 200 mm spacing, count = 1 + floor(4.5) = 5.
            int count = 1 + (int)Math.Floor(arrayLength / spacing);

            // Rows that would need more than 1002 bars are skipped, with no error recorded.
            if (count < 1 || count > 1002)
            {
                return;
            }

            // The first bar sits one margin past the lowest projection; the shift below moves the
            // first hoop's centre only along the array direction, keeping its other coordinates.
            double startDirected = minDirected + edgeOffset;
            XYZ center = first.Center + (arrayDirection * (startDirected - first.Center.DotProduct(arrayDirection)));

            XYZ x = first.XDirection.Normalize();
            XYZ y = first.YDirection.Normalize();
            // The shape is placed by its corner, so the origin is the centre minus half the width
            // along x and half the height along y.
            XYZ rebarOrigin = center - (x * (first.Width / 2)) - (y * (first.Height / 2));

            try
            {
                var rebar = Rebar.CreateFromRebarShape(
                    _document,
                    shape,
                    barType,
                    wall,
                    rebarOrigin,
                    x,
                    y);

                if (rebar == null)
                {
                    return;
                }

                var accessor = rebar.GetShapeDrivenAccessor();
                // The shape is stretched to the first hoop's box; every bar in the set takes that
                // size, even if later hoops in the row differ.
                accessor.ScaleToBox(rebarOrigin, x * first.Width, y * first.Height);

                // The layout side depends on whether the bar's normal points along the array.
                bool arrayAbove = x.CrossProduct(y).Normalize().DotProduct(arrayDirection) > 0;

                // Whether the bars go on the normal side is chosen from the sign of (x ×
                // y)·arrayDirection, so the set grows from the start point toward the rest of the
                // row; both end bars are included.
                accessor.SetLayoutAsNumberWithSpacing(count, spacing, arrayAbove, true, true);
                // Counts one per hoop set, not per bar; a set of 5 hoops adds 1.
                result.CreatedStirrupCount++;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException exception)
            {
                AddError(result, "Хомут: " + exception.Message);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException exception)
            {
                // ScaleToBox / SetLayout can legitimately decline when the bar would not fit
                // (e.g. a shape too large for the opening); surface it instead of crashing.
                AddError(result, "Хомут: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the unit vector from the first hoop's centre to its nearest neighbour. Centres
        /// that coincide with the first (within 1e-9) are ignored, and null comes back when fewer
        /// than two hoops exist or all of them coincide.
        /// </summary>
        private XYZ GetArrayDirection(List<ProemStirrupGeometry> stirrups)
        {
            if (stirrups.Count < 2)
            {
                return null;
            }

            XYZ center = stirrups[0].Center;
            double bestDistance = double.MaxValue;
            XYZ bestDirection = null;

            for (int i = 1; i < stirrups.Count; i++)
            {
                XYZ direction = stirrups[i].Center - center;
                double distance = direction.GetLength();

                if (distance > 1e-9 && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestDirection = direction.Normalize();
                }
            }

            return bestDirection;
        }

        /// <summary>
        /// Creates one hoop at the given corner origin, scaled to width × height; it adds no error
        /// text when Revit throws or returns null.
        /// </summary>
        private void CreateStirrup(
            RebarShape shape,
            RebarBarType barType,
            Wall wall,
            XYZ origin,
            XYZ xDirection,
            XYZ yDirection,
            double width,
            double height,
            ProemResult result)
        {
            if (shape == null || barType == null || wall == null ||
                xDirection == null || yDirection == null ||
                xDirection.IsZeroLength() || yDirection.IsZeroLength() ||
                width <= 0 || height <= 0)
            {
                return;
            }

            try
            {
                var rebar = Rebar.CreateFromRebarShape(
                    _document,
                    shape,
                    barType,
                    wall,
                    origin,
                    xDirection,
                    yDirection);

                if (rebar == null)
                {
                    return;
                }

                rebar.GetShapeDrivenAccessor().ScaleToBox(
                    origin,
                    xDirection * width,
                    yDirection * height);

                result.CreatedStirrupCount++;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// A hoop set needs Enabled, a bar type id, a shape id and a positive spacing; if any of
        /// these is missing, both hoop directions are skipped without an error.
        /// </summary>
        private bool IsStirrupReady(StirrupSettings settings)
        {
            return settings != null &&
                   settings.Enabled &&
                   settings.BarTypeId != null &&
                   settings.BarTypeId != ElementId.InvalidElementId &&
                   settings.ShapeId != null &&
                   settings.ShapeId != ElementId.InvalidElementId &&
                   settings.Spacing > 0;
        }

        /// <summary>
        /// Converts with Revit's unit utilities into internal units (feet).
        /// </summary>
        private double MmToFeet(double value)
        {
            return UnitUtils.ConvertToInternalUnits(
                value,
                UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Count is used here only as an on/off switch (zero or less skips the side, with no
        /// error); the number of bars comes from the side's curves. The bar type is checked before
        /// the plane normal, so an unset type is reported even when the normal is zero.
        /// </summary>
        private void CreateSideRebars(
            ProemGeometryResult geometry,
            ProemSide side,
            RebarParameterSettings settings,
            Wall wall,
            ProemResult result,
            XYZ rebarPlaneNormal)
        {
            if (settings == null || settings.Count <= 0)
            {
                return;
            }

            if (geometry.Sides == null)
            {
                return;
            }

            if (!geometry.Sides.TryGetValue(side, out var sideGeometry))
            {
                return;
            }

            if (sideGeometry == null)
            {
                return;
            }

            string sideLabel = GetSideLabel(side);

            var barType = GetBarType(
                settings.BarTypeId,
                sideLabel,
                result);

            if (barType == null)
            {
                return;
            }

            if (rebarPlaneNormal == null || rebarPlaneNormal.IsZeroLength())
            {
                return;
            }

            // Front and back curves are created with the same plane normal.
            CreateCurves(
                sideGeometry.FrontCurves,
                barType,
                wall,
                rebarPlaneNormal,
                result,
                sideLabel);

            CreateCurves(
                sideGeometry.BackCurves,
                barType,
                wall,
                rebarPlaneNormal,
                result,
                sideLabel);
        }

        /// <summary>
        /// Each curve becomes its own rebar. A failure on one curve records an error and moves on
        /// to the next, so one side can end up partly created.
        /// </summary>
        private void CreateCurves(
            List<Curve> curves,
            RebarBarType barType,
            Wall wall,
            XYZ rebarPlaneNormal,
            ProemResult result,
            string label)
        {
            if (curves == null || curves.Count == 0)
            {
                return;
            }

            foreach (var curve in curves)
            {
                if (curve == null)
                {
                    continue;
                }

                // The one-curve list is the shape of a straight single-segment bar.
                var curveLoop = new List<Curve>
                {
                    curve
                };

                Rebar rebar;
                try
                {
                    rebar = RebarCompat.CreateFromCurves(
                        _document,
                        RebarStyle.Standard,
                        barType,
                        null,
                        null,
                        wall,
                        rebarPlaneNormal,
                        curveLoop,
                        RebarTerminationOrientation.Left,
                        RebarTerminationOrientation.Right,
                        true,
                        true);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException exception)
                {
                    // Surface the actual Revit message rather than a generic note.
                    AddError(result, label + ": " + exception.Message);
                    continue;
                }

                if (rebar != null)
                {
                    result.CreatedRebarCount++;
                }
                else
                {
                    AddError(result, label + ": Revit арматурани яратмади");
                }
            }
        }

        /// <summary>
        /// Records one of two distinct errors, either no type chosen or the chosen type not found
        /// in the document, and returns null in both cases.
        /// </summary>
        private RebarBarType GetBarType(
            ElementId barTypeId,
            string label,
            ProemResult result)
        {
            if (barTypeId == null || barTypeId == ElementId.InvalidElementId)
            {
                AddError(result, label + ": арматура диаметри (тури) танланмаган");
                return null;
            }

            var barType = _document.GetElement(barTypeId) as RebarBarType;

            if (barType == null)
            {
                AddError(result, label + ": танланган арматура тури лойиҳада топилмади");
            }

            return barType;
        }

        /// <summary>
        /// Duplicate and blank messages are dropped, so a failure repeated across many curves
        /// appears once in Errors.
        /// </summary>
        private static void AddError(ProemResult result, string message)
        {
            if (result == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (!result.Errors.Contains(message))
            {
                result.Errors.Add(message);
            }
        }

        /// <summary>
        /// These labels prefix the error messages for side bars; an unexpected enum value falls
        /// back to its ToString name.
        /// </summary>
        private static string GetSideLabel(ProemSide side)
        {
            switch (side)
            {
                case ProemSide.Left:
                    return "Чап вертикал";

                case ProemSide.Right:
                    return "Ўнг вертикал";

                case ProemSide.Top:
                    return "Юқори горизонтал";

                case ProemSide.Bottom:
                    return "Пастки горизонтал";

                default:
                    return side.ToString();
            }
        }
    }
}
