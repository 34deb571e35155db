/*
 * Computes the bar curves and hoops for the extra reinforcement of one wall opening and returns
 * them as a ProemGeometryResult. GetGeometry checks its inputs, picks the door or window settings
 * and builds a Frame on the straight wall's location line. It asks WallRebarLayerService for layer
 * offsets and cover, then places the opening in that frame. AddJamb, AddLintel and AddDiagonals
 * each append to that same result. LastError records why the last call returned null.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services
{
    /// <summary>
    /// Places the extra bars of one wall opening: jamb (Left/Right) and lintel/sill (Top/Bottom)
    /// bars on both wall faces, corner diagonals and the hoops around the jamb and lintel bars.
    /// All values are in feet; bars that fall outside the wall are counted in ClippedOutCount.
    /// </summary>
    public class ProemGeometryService
    {
        private readonly Document _document;

        /// <summary>Why the last GetGeometry returned null.</summary>
        public string LastError { get; private set; }

        public ProemGeometryService(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Exactly one of door and window settings is used (door when given). Returns null, with
        /// LastError set, when the wall or the opening cannot be measured.
        /// </summary>
        public ProemGeometryResult GetGeometry(ProemInfo proem, DoorSettings door, WindowSettings window)
        {
            // Cleared first so that a successful call leaves it null.
            LastError = null;
            if (proem == null || (door == null && window == null))
            {
                LastError = "проём ёки унинг созламалари йўқ.";
                return null;
            }

            var wall = _document.GetElement(proem.HostWallId) as Wall;
            // Only straight walls pass: an arc or other curve gives null here and the call fails.
            var line = (wall?.Location as LocationCurve)?.Curve as Line;
            BoundingBoxXYZ wallBox = wall?.get_BoundingBox(null);
            if (wall == null || line == null || wallBox == null)
            {
                LastError = "проём девори (тўғри чизиқли) топилмади.";
                return null;
            }

            // Sizes at or below 1e-9 ft count as unmeasured, since every bar position below is
            // derived from them.
            if (proem.BoundingBox == null || proem.Width <= 1e-9 || proem.Height <= 1e-9)
            {
                LastError = "проём ўлчамлари аниқланмади.";
                return null;
            }

            RebarParameterSettings vertical = door != null ? door.Vertical : window.Vertical;
            RebarParameterSettings top = door != null ? door.TopHorizontal : window.TopHorizontal;
            // Doors get no Bottom settings, so they never receive sill bars; the same door test
            // later limits diagonals to the upper corners.
            RebarParameterSettings bottom = door != null ? null : window.BottomHorizontal;
            RebarParameterSettings diagonal = door != null ? door.Diagonal : window.Diagonal;
            double minDistance = door != null ? door.MinDistance : window.MinDistance;

            XYZ p0 = line.GetEndPoint(0);
            XYZ dir = (line.GetEndPoint(1) - p0).Normalize();
            // Positive frame offsets go towards Orientation (the front face), negative ones to the
            // back face.
            XYZ normal = wall.Orientation.Normalize();

            // Origin is flattened to z 0 because Frame.Point sets the height explicitly;
            // WallBottom and WallTop bound every bar by the wall box.
            var m = new Frame
            {
                Origin = new XYZ(p0.X, p0.Y, 0),
                Dir = dir,
                Normal = normal,
                Length = line.Length,
                WallBottom = wallBox.Min.Z,
                WallTop = wallBox.Max.Z
            };

            double verticalDiameter = Diameter(vertical);
            // Diameter returns 0 for missing settings, so missing bottom settings leave the
            // top-bar diameter in charge.
            double horizontalDiameter = Math.Max(Diameter(top), Diameter(bottom));
            WallRebarLayerResult layers = new WallRebarLayerService(_document).GetLayers(wall, verticalDiameter, horizontalDiameter);
            // Cover is never below 25 mm, converted to internal feet, even if the layer service
            // reports less.
            m.Cover = Math.Max(layers.OtherCover, UnitUtils.ConvertToInternalUnits(25, UnitTypeId.Millimeters));

            // The opening on the wall: its centre along the wall and its sill and head heights.
            XYZ c = (proem.BoundingBox.Min + proem.BoundingBox.Max) / 2.0;
            // The centre is projected on the wall direction from its start: a centre 10 ft along
            // with Width 3 gives left 8.5 and right 11.5.
            double along = (c - m.Origin).DotProduct(dir);
            double left = along - proem.Width / 2.0;
            double right = along + proem.Width / 2.0;
            double sill = proem.BoundingBox.Min.Z;
            // The head is sill plus Height rather than the box top, so the measured height decides
            // the lintel level.
            double head = sill + proem.Height;

            var result = new ProemGeometryResult
            {
                ProemId = proem.ElementId,
                HostWallId = proem.HostWallId,
                ProemType = proem.ProemType,
                Center = m.Point(along, (sill + head) / 2.0, 0),
                Width = proem.Width,
                Height = proem.Height,
                WallDirection = dir,
                WallNormal = normal,
                VerticalDirection = XYZ.BasisZ
            };

            double front = layers.FrontVerticalOffset, back = layers.BackVerticalOffset;
            // Outward -1 moves left-jamb bars towards the wall start, and +1 moves right-jamb bars
            // towards its end.
            AddJamb(result, m, ProemSide.Left, vertical, left, -1, sill, head, minDistance, front, back, verticalDiameter);
            AddJamb(result, m, ProemSide.Right, vertical, right, 1, sill, head, minDistance, front, back, verticalDiameter);

            front = layers.FrontHorizontalOffset;
            back = layers.BackHorizontalOffset;
            // Top bars step up from the head, and bottom bars step down from the sill.
            AddLintel(result, m, ProemSide.Top, top, head, 1, left, right, minDistance, front, back, Diameter(top));
            if (bottom != null)
                AddLintel(result, m, ProemSide.Bottom, bottom, sill, -1, left, right, minDistance, front, back, Diameter(bottom));

            // Diagonals lie one bar inside the horizontal layer, at the upper corners of a door and
            // at all four corners of a window.
            double inset = (horizontalDiameter + Diameter(diagonal)) / 2.0;
            // For example, 12 mm horizontal and 10 mm diagonal bars give an inset of 11 mm. The
            // clamp at 0 stops an offset from passing the wall axis.
            AddDiagonals(result, m, diagonal, left, right, sill, head, door == null, minDistance,
                Math.Max(0, layers.FrontHorizontalOffset - inset), Math.Max(0, layers.BackHorizontalOffset - inset));

            return result;
        }

        private void AddJamb(ProemGeometryResult result, Frame m, ProemSide side, RebarParameterSettings s,
            double edge, int outward, double sill, double head, double minDistance, double front, double back, double diameter)
        {
            // No settings or a zero count adds nothing, not even to ClippedOutCount.
            if (s == null || s.Count <= 0)
                return;

            // Bars run LapLength past the sill and head, clamped to the cover inside the wall box.
            double z0 = Math.Max(m.WallBottom + m.Cover, sill - s.LapLength);
            double z1 = Math.Min(m.WallTop - m.Cover, head + s.LapLength);
            var geometry = new ProemRebarGeometry { Side = side };
            double first = 0, last = 0;
            int placed = 0;
            for (int i = 0; i < s.Count; i++)
            {
                // Bar i sits minDistance plus half a bar from the edge, then Spacing apart. With
                // edge 8.5, minDistance 0.2, diameter 0.04, Spacing 0.5 and outward -1, bar 0
                // lands at 8.28 and bar 1 at 7.78.
                double x = edge + outward * (minDistance + diameter / 2.0 + i * s.Spacing);
                // A bar outside the cover along the wall, or an empty vertical span, is counted
                // and skipped; with an empty span every bar is counted.
                if (x < m.Cover || x > m.Length - m.Cover || z1 - z0 <= 1e-6)
                {
                    result.ClippedOutCount++;
                    continue;
                }

                geometry.FrontCurves.Add(Line.CreateBound(m.Point(x, z0, front), m.Point(x, z1, front)));
                geometry.BackCurves.Add(Line.CreateBound(m.Point(x, z0, -back), m.Point(x, z1, -back)));
                if (placed++ == 0) first = x;
                last = x;
            }

            // A side with no placed bar is left out of Sides and gets no hoops.
            if (placed == 0)
                return;
            result.Sides[side] = geometry;

            // One hoop at each end of the jamb: in plan it wraps the jamb bars of both faces.
            double zFrom = Math.Max(sill, z0), zTo = Math.Min(head, z1);
            // Hoops sit at the sill and head, pulled into the bar span if clamping cut it. Their
            // width covers the placed bars plus one diameter, and their height covers both layer
            // offsets plus one diameter.
            double mid = (first + last) / 2.0;
            foreach (double z in new[] { zFrom, zTo })
            {
                result.Stirrups.Add(new ProemStirrupGeometry
                {
                    Side = side,
                    Center = m.Point(mid, z, (front - back) / 2.0),
                    XDirection = m.Dir,
                    YDirection = m.Normal,
                    Width = Math.Abs(last - first) + diameter,
                    Height = front + back + diameter
                });
            }
        }

        private void AddLintel(ProemGeometryResult result, Frame m, ProemSide side, RebarParameterSettings s,
            double edge, int outward, double left, double right, double minDistance, double front, double back, double diameter)
        {
            if (s == null || s.Count <= 0)
                return;

            // Mirrors AddJamb with the axes swapped: bars are horizontal, lapped past left and
            // right, and clamped to the cover along the wall.
            double x0 = Math.Max(m.Cover, left - s.LapLength);
            double x1 = Math.Min(m.Length - m.Cover, right + s.LapLength);
            var geometry = new ProemRebarGeometry { Side = side };
            double first = 0, last = 0;
            int placed = 0;
            for (int i = 0; i < s.Count; i++)
            {
                // Bar i steps outward from the head (Top, +1) or the sill (Bottom, -1) by
                // minDistance, half a bar and i spacings.
                double z = edge + outward * (minDistance + diameter / 2.0 + i * s.Spacing);
                if (z < m.WallBottom + m.Cover || z > m.WallTop - m.Cover || x1 - x0 <= 1e-6)
                {
                    result.ClippedOutCount++;
                    continue;
                }

                geometry.FrontCurves.Add(Line.CreateBound(m.Point(x0, z, front), m.Point(x1, z, front)));
                geometry.BackCurves.Add(Line.CreateBound(m.Point(x0, z, -back), m.Point(x1, z, -back)));
                if (placed++ == 0) first = z;
                last = z;
            }

            if (placed == 0)
                return;
            result.Sides[side] = geometry;

            // One hoop at each end of the opening span: in section it wraps the bars of both faces.
            double mid = (first + last) / 2.0;
            // Hoops sit at the opening's left and right edges, clamped into the bar span.
            // XDirection is vertical, so Width measures across the bar rows.
            foreach (double x in new[] { Math.Max(left, x0), Math.Min(right, x1) })
            {
                result.Stirrups.Add(new ProemStirrupGeometry
                {
                    Side = side,
                    Center = m.Point(x, mid, (front - back) / 2.0),
                    XDirection = XYZ.BasisZ,
                    YDirection = m.Normal,
                    Width = Math.Abs(last - first) + diameter,
                    Height = front + back + diameter
                });
            }
        }

        /// <summary>
        /// Each corner gets Count bars across its bisector (at 45°), the first MinDistance from the
        /// corner and the next ones Spacing further out; a bar whose ends leave the wall is clipped.
        /// </summary>
        private void AddDiagonals(ProemGeometryResult result, Frame m, RebarParameterSettings s,
            double left, double right, double sill, double head, bool withBottom, double minDistance, double front, double back)
        {
            if (s == null || s.Count <= 0 || s.Length <= 0)
                return;

            // Each entry holds corner x, corner z, and the horizontal and vertical signs that
            // point away from the opening.
            var corners = new List<double[]> { new[] { left, head, -1, 1 }, new[] { right, head, 1, 1 } };
            if (withBottom)
            {
                corners.Add(new[] { left, sill, -1, -1 });
                corners.Add(new[] { right, sill, 1, -1 });
            }

            // Scaling the signs by sqrt(0.5) makes the bisector a unit vector at 45 degrees.
            double r = Math.Sqrt(0.5);
            foreach (double[] k in corners)
            {
                // (bx, bz) points out of the opening along the bisector; the bar runs across it.
                double bx = k[2] * r, bz = k[3] * r;
                // A quarter turn of the bisector gives the bar direction; for the top-left corner
                // b is (-0.707, 0.707) and t is (0.707, 0.707).
                double tx = bz, tz = -bx;
                for (int i = 0; i < s.Count; i++)
                {
                    double d = minDistance + i * s.Spacing;
                    double cx = k[0] + bx * d, cz = k[1] + bz * d;
                    double ax = cx - tx * s.Length / 2.0, az = cz - tz * s.Length / 2.0;
                    double ex = cx + tx * s.Length / 2.0, ez = cz + tz * s.Length / 2.0;
                    // The allowed region is a rectangle, so testing both ends covers the whole
                    // bar.
                    if (!m.Inside(ax, az) || !m.Inside(ex, ez))
                    {
                        result.ClippedOutCount++;
                        continue;
                    }

                    result.Diagonals.Add(new ProemDiagonalGeometry
                    {
                        StartFront = m.Point(ax, az, front),
                        EndFront = m.Point(ex, ez, front),
                        StartBack = m.Point(ax, az, -back),
                        EndBack = m.Point(ex, ez, -back),
                        DistributionDirection = (m.Dir * bx + XYZ.BasisZ * bz).Normalize()
                    });
                }
            }
        }

        private double Diameter(RebarParameterSettings s)
        {
            // Missing settings or a missing bar type give 0 instead of failing, which shrinks
            // offsets and hoop sizes.
            if (s == null || s.BarTypeId == null || s.BarTypeId == ElementId.InvalidElementId)
                return 0;
            return (_document.GetElement(s.BarTypeId) as RebarBarType)?.BarModelDiameter ?? 0;
        }

        /// <summary>Wall coordinates: along the location line, height, and offset from the wall axis.</summary>
        private sealed class Frame
        {
            public XYZ Origin, Dir, Normal;
            public double Length, WallBottom, WallTop, Cover;

            public XYZ Point(double along, double z, double offset)
            {
                // The height is replaced by z, whatever height Origin, Dir or Normal carry.
                XYZ p = Origin + Dir * along + Normal * offset;
                return new XYZ(p.X, p.Y, z);
            }

            /// <summary>
            /// The 1e-9 tolerance keeps bars that land exactly on the cover line.
            /// </summary>
            public bool Inside(double along, double z) =>
                along >= Cover - 1e-9 && along <= Length - Cover + 1e-9 &&
                z >= WallBottom + Cover - 1e-9 && z <= WallTop - Cover + 1e-9;
        }
    }
}
