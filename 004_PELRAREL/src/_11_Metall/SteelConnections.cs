/*
 * Generates beam-to-support connection parts and adds them through the shared SteelBuild context.
 * SteelEndPlate measures the beam section near the support end and locates the support face. It
 * then either builds an end plate with a bolt grid, welds and optional column stiffeners, or hands
 * off to SteelFinPlate when an I-beam meets a column web. Each part goes to c.W with a label and
 * KM data, and any fallbacks are recorded in c.Notes. SteelGrid supplies the evenly spaced offsets
 * for every bolt pattern.
 */
#pragma warning disable CS8602, CS8604
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._11_Metall
{
    // ============ ТУТАШУВЛАР ============
    internal static class SteelGrid
    {
        // count нуқтани span оралиғида марказга нисбатан бир хил қадам билан жойлаштиради.
        public static List<double> Line(int count, double span)
        {
            // Count 3 over span 100 gives -50, 0, 50; a count of 0 or 1 gives the single centre
            // offset 0.
            var outval = new List<double>();
            if (count <= 1) { outval.Add(0); return outval; }
            for (int i = 0; i < count; i++)
                outval.Add(-span / 2.0 + span * i / (count - 1));
            return outval;
        }
    }

    internal static class SteelEndPlate
    {
        public static void Build(SteelBuild c, SteelMember beam, SteelMember support)
        {
            double tB, tS;
            // For a vertical support the distance is measured horizontally to its axis; otherwise
            // it is measured to the support segment. The end with the smaller distance is the one
            // connected, and a tie picks P0.
            double dB = support.IsVertical ? SteelGeom.HorizontalDistToAxis(support, beam.P0) : SteelGeom.DistToSegment(support, beam.P0, out tB);
            double dF = support.IsVertical ? SteelGeom.HorizontalDistToAxis(support, beam.P1) : SteelGeom.DistToSegment(support, beam.P1, out tS);
            XYZ near = dB <= dF ? beam.P0 : beam.P1;
            XYZ far = dB <= dF ? beam.P1 : beam.P0;
            // A null horizontal direction means the beam has no horizontal run, so no end plate
            // can be oriented and the build throws.
            XYZ horiz = SteelGeom.Horizontal(far - near);
            if (horiz == null)
                throw new InvalidOperationException(PelraRel.Core.Localization.Lang.Pick("Балка тик жойлашган — торцевая пластина қўйиб бўлмайди.", "Балка вертикальная — торцевую пластину установить нельзя."));
            // w is the horizontal direction across the beam, perpendicular to horiz, used as the
            // plate's width axis and the bolt-gauge axis.
            XYZ w = XYZ.BasisZ.CrossProduct(horiz).Normalize();
            XYZ along = (far - near).Normalize();
            // The section is sampled 40% along the beam, capped at 600 mm from the near end, so
            // the measurement is taken on the beam body rather than at the end.
            XYZ sectionPt = near + along * Math.Min(beam.Length * 0.4, Mm.ToFt(600));
            var sec = SteelGeom.MeasureBeam(beam, sectionPt, w);
            XYZ supp = SteelGeom.ProjectToAxis(support, near);
            // The support point is lifted to the section's centre height Zc, so the face search
            // runs at beam depth.
            supp = new XYZ(supp.X, supp.Y, sec.Zc);
            SteelFace face = SteelGeom.Face(support, supp, horiz);
            if (!face.Found)
            {
                c.Notes.Add(PelraRel.Core.Localization.Lang.Pick("Таянч юзаси топилмади (кесим баландлигида таянч геометрияси йўқ) — пластина таянч ўқида қўйилди.", "Грань опоры не найдена (на высоте сечения нет геометрии опоры) — пластина установлена по оси опоры."));
                // The fallback puts the plate on the support axis and assumes a 12 mm support
                // thickness, which only feeds the bolt length.
                face.F = 0;
                face.Thickness = Mm.ToFt(12);
            }
            // I-кесимли балка колонна стенкасига уланса, торцевая пластина ўрнига
            // стенкага пластина қўйилади.
            if (face.Found && face.IsWeb && sec.IsI && support.Kind == SteelMemberKind.Column)
            { SteelFinPlate.Build(c, beam, near, supp, horiz, w, face, sec); return; }
            XYZ faceP = supp + horiz * face.F;
            double t = c.T;
            double margin = Mm.ToFt(c.S.PlateMarginMm);
            // With auto size, B 200 mm and a 20 mm margin give a 240 mm width; narrow sections are
            // raised to 120 mm.
            double pw = c.S.AutoPlateSize ? Math.Max(sec.B + 2 * margin, Mm.ToFt(120)) : Mm.ToFt(c.S.PlateWidthMm);
            double ph = c.S.AutoPlateSize ? sec.H + 2 * margin : Mm.ToFt(c.S.PlateHeightMm);
            var holes = HoleGrid(c, sec, pw, ph, faceP, w);
            var plate = SteelSolids.Plate(SteelSolids.Rect(faceP, w, XYZ.BasisZ, pw, ph), horiz, t, holes, c.HoleDia, c.Notes);
            c.W.Add(SteelPartKind.Plate, new GeometryObject[] { plate }, c.PlateText(t, pw, ph), markProduct: true, SteelKmInfo.Plate(c.S.PlateThicknessMm, Mm.FromFt(Math.Max(pw, ph)), c.S.SteelGrade));
            foreach (XYZ bp in holes)
            {
                double bl;
                // Bolt length comes back through bl from the plate thickness plus the support face
                // thickness.
                var bolt = SteelSolids.Bolt(bp, horiz, c.D, t, face.Thickness, out bl);
                c.W.Add(SteelPartKind.Bolt, bolt, "Болт M" + Mm.F(c.S.BoltDiameterMm) + "×" + Mm.F(bl) + " кл. " + c.S.BoltClass,
                    markProduct: true, SteelKmInfo.Bolt(c.S.BoltDiameterMm, bl, c.S.BoltClass));
            }
            // Welds sit on the plate's beam-side face, one plate thickness out from the support
            // face.
            if (c.S.CreateWelds) SteelWelds.BeamToPlate(c, faceP + horiz * t, horiz, w, sec);
            // The end-length parameter is chosen by which beam end is connected. It is raised to
            // the plate thickness only when it is writable and currently shorter.
            var lenP = beam.Element.get_Parameter(near.IsAlmostEqualTo(beam.P0) ? SteelBip.STEEL_ELEM_LENGTH__SKELETON : SteelBip.STEEL_ELEM_LENGTH__ANALYTICAL);
            if (lenP != null && !lenP.IsReadOnly && lenP.AsDouble() < t - SteelGeom.Tol) lenP.Set(t);
            if (c.S.CreateStiffeners && support.Kind == SteelMemberKind.Column)
                ColumnStiffeners(c, support, supp, horiz, w, face, sec);
        }

        /// <summary>
        /// Returns bolt positions centred on p: columns run along s and rows run vertically. In
        /// auto mode h is not used; rows are fitted to the section's clear depth between flanges
        /// instead.
        /// </summary>
        internal static List<XYZ> HoleGrid(SteelBuild c, SteelSection sec, double w, double h, XYZ p, XYZ s)
        {
            double d = c.D;
            int nCols, nRows; double gx, gy;
            if (c.S.AutoBoltLayout)
            {
                nCols = 2;
                // Auto gauge is at least web thickness plus four diameters, then clipped so holes
                // keep the edge distance inside the plate width.
                gx = Math.Max(0.55 * sec.B, sec.Tw + 4 * d);
                gx = Math.Min(gx, w - 2 * c.Edge);
                double Hmm = Mm.FromFt(sec.H);
                // Rows grow with section depth: up to 300 mm gives 2, up to 450 mm 3, up to 650 mm
                // 4, otherwise 5.
                nRows = Hmm <= 300 ? 2 : Hmm <= 450 ? 3 : Hmm <= 650 ? 4 : 5;
                gy = sec.H - 2 * sec.Tf - 3 * d;
                while (nRows > 2 && gy / (nRows - 1) < 3 * d) nRows--;
                // When even the clear depth is under three diameters, a single row is placed at
                // the centre.
                if (gy < 3 * d) { nRows = 1; gy = 0; }
            }
            else
            {
                nCols = Math.Max(1, c.S.BoltColumns);
                nRows = Math.Max(1, c.S.BoltRows);
                gx = Math.Max(0, w - 2 * c.Edge);
                gy = Math.Max(0, h - 2 * c.Edge);
            }
            // A negative gauge, from a plate narrower than two edge distances, collapses to one
            // centred column.
            if (gx < 0) { nCols = 1; gx = 0; }
            var outval = new List<XYZ>();
            foreach (double gv in SteelGrid.Line(nRows, gy))
                foreach (double gu in SteelGrid.Line(nCols, gx))
                    outval.Add(p + s * gu + XYZ.BasisZ * gv);
            return outval;
        }

        // Балка колонна полкасига уланганда балка полкалари сатҳида колонна стенкасининг
        // иккала томонига қовурғалар қўйилади.
        private static void ColumnStiffeners(SteelBuild c, SteelMember col, XYZ a, XYZ n, XYZ s, SteelFace face, SteelSection beam)
        {
            // Web or hollow faces, and faces closer than 40 mm to the axis, get no stiffeners.
            if (face.IsWeb || face.IsHollow || face.F < Mm.ToFt(40)) return;
            // The solid run along s that contains the axis point is taken as the web.
            var solid = SteelGeom.SegmentsBoth(col.Solids, a, s, 5).FirstOrDefault(x => x.A <= SteelGeom.Tol && x.B >= -SteelGeom.Tol);
            if (solid.Len <= SteelGeom.Tol) return;
            // Probing 2 mm inside the face gives the flange extents zb and zu on the two sides of
            // the axis.
            var z = SteelGeom.SegmentsBoth(col.Solids, a + n * (face.F - Mm.ToFt(2)), s, 5);
            if (z.Count == 0) return;
            double zb = z.Max(x => x.B), zu = -z.Min(x => x.A);
            // If that run is wider than half the flange width, the column is not treated as having
            // a thin web and the method stops.
            if (solid.Len > 0.5 * (zb + zu)) return;
            double half = (solid.B + zb) / 2;
            // The probe along n is placed halfway between the web edge and the flange edge. The
            // inner ends of the outermost runs on each side bound the stiffener length, which must
            // be at least 50 mm.
            var solidPanels = SteelGeom.SegmentsBoth(col.Solids, a + s * half, n, 5);
            var right = solidPanels.Where(x => x.B > 0).OrderByDescending(x => x.B).FirstOrDefault();
            var left = solidPanels.Where(x => x.A < 0).OrderBy(x => x.A).FirstOrDefault();
            if (right.Len <= SteelGeom.Tol || left.Len <= SteelGeom.Tol) return;
            double xRight = right.A, xLeft = left.B;
            if (xRight - xLeft < Mm.ToFt(50)) return;
            double t = Mm.ToFt(c.S.StiffenerThicknessMm), g = Mm.ToFt(2);
            foreach (double mid in new[] { beam.ZTop - beam.Tf / 2, beam.ZBot + beam.Tf / 2 })
            {
                foreach (int side in new[] { 1, -1 })
                {
                    // Each stiffener spans from the web edge to 2 mm short of the flange edge;
                    // sides with less than 30 mm of room are skipped.
                    double vert = side > 0 ? solid.B : -solid.A;
                    double usable = (side > 0 ? zb : zu) - g;
                    if (usable - vert < Mm.ToFt(30)) continue;
                    // The prism starts half a thickness below the beam flange mid-plane and is
                    // extruded upward, so it is centred on that flange.
                    XYZ o = new XYZ(a.X, a.Y, mid - t / 2);
                    var pts = new List<XYZ>
                    {
                        o + n * xLeft + s * (side * vert),
                        o + n * xRight + s * (side * vert),
                        o + n * xRight + s * (side * usable),
                        o + n * xLeft + s * (side * usable),
                    };
                    var prism = SteelSolids.Prism(pts, XYZ.BasisZ, t);
                    c.W.Add(SteelPartKind.Stiffener, new GeometryObject[] { prism }, "Қовурға " + Mm.F(c.S.StiffenerThicknessMm) + "×" + Mm.F(Mm.FromFt(usable - vert)) + "×" + Mm.F(Mm.FromFt(xRight - xLeft)) + c.Grade,
                        markProduct: true, SteelKmInfo.Plate(c.S.StiffenerThicknessMm, Mm.FromFt(Math.Max(usable - vert, xRight - xLeft)), c.S.SteelGrade));
                }
            }
        }
    }

    // Балка колонна стенкасига уланганда: колонна стенкасига пайвандланадиган ва
    // балка стенкасига болтланадиган пластина.
    internal static class SteelFinPlate
    {
        /// <summary>
        /// Builds a plate welded to the column web and bolted to one side of the beam web. n points
        /// along the beam from the face, and s is the across-beam direction in which the plate is
        /// extruded. The beam's end length parameter is raised to the gap dx.
        /// </summary>
        public static void Build(SteelBuild c, SteelMember beam, XYZ beamEnd, XYZ p, XYZ n, XYZ s,
            SteelFace face, SteelSection sec)
        {
            XYZ zAxis = XYZ.BasisZ;
            XYZ faceP = p + n * face.F;
            double t = c.T, d = c.D, edge = c.Edge;
            double dx = Mm.ToFt(15);
            double g = 3 * d;
            double clear = sec.H - 2 * sec.Tf;
            // Auto height is the clear web depth minus 20 mm; H 200 and Tf 10 mm give 160 mm.
            // Heights under 60 mm fall back to at least 60 mm.
            double pHeight = c.S.AutoPlateSize ? clear - Mm.ToFt(20) : Math.Min(Mm.ToFt(c.S.PlateHeightMm), clear - Mm.ToFt(10));
            if (pHeight < Mm.ToFt(60)) pHeight = Math.Max(Mm.ToFt(60), clear - Mm.ToFt(6));
            int rows;
            if (c.S.AutoBoltLayout)
            {
                double rowSpan = pHeight - 2 * edge;
                // Auto rows fill the span between edges at a three-diameter pitch, limited to 2–6.
                // A 160 mm plate with 24 mm edges and d 20 mm gives floor(112/60)+1 = 2 rows.
                rows = rowSpan < 2 * d ? 1 : Math.Max(2, Math.Min(6, (int)Math.Floor(rowSpan / g + 1e-6) + 1));
            }
            else rows = Math.Max(1, c.S.BoltRows);
            // Sections deeper than 400 mm get two auto bolt columns; manual columns are held to
            // 1–3.
            int cols = c.S.AutoBoltLayout ? (Mm.FromFt(sec.H) > 400 ? 2 : 1) : Math.Max(1, Math.Min(3, c.S.BoltColumns));
            double gy = rows > 1 ? Math.Max(0, pHeight - 2 * edge) : 0;
            // The plate starts at the support face and runs along n; auto width is the 15 mm gap
            // plus two edges plus the column gauges, so 63 mm for one column of 20 mm bolts.
            double pWidth = c.S.AutoPlateSize ? dx + 2 * edge + (cols - 1) * g : Math.Max(Mm.ToFt(c.S.PlateWidthMm), dx + 2 * edge + (cols - 1) * g);
            // The plate's reference point is shifted half a web thickness sideways so it lies
            // against one face of the beam web.
            XYZ wc = faceP + s * (sec.Tw / 2);
            var tabPts = SteelSolids.Rect(wc + n * (pWidth / 2), n, zAxis, pWidth, pHeight);
            var holes = new List<XYZ>();
            foreach (double yoff in SteelGrid.Line(rows, gy))
                for (int i = 0; i < cols; i++)
                    holes.Add(wc + n * (dx + edge + i * g) + zAxis * yoff);
            var solid = SteelSolids.Plate(tabPts, s, t, holes, c.HoleDia, c.Notes);
            c.W.Add(SteelPartKind.Plate, new GeometryObject[] { solid }, c.PlateText(t, pWidth, pHeight), markProduct: true, SteelKmInfo.Plate(c.S.PlateThicknessMm, Mm.FromFt(Math.Max(pWidth, pHeight)), c.S.SteelGrade));
            foreach (XYZ bp in holes)
            {
                double bl;
                var bolt = SteelSolids.Bolt(bp, s, d, t, sec.Tw, out bl);
                c.W.Add(SteelPartKind.Bolt, bolt, "Болт M" + Mm.F(c.S.BoltDiameterMm) + "×" + Mm.F(bl) + " кл. " + c.S.BoltClass,
                    markProduct: true, SteelKmInfo.Bolt(c.S.BoltDiameterMm, bl, c.S.BoltClass));
            }
            if (c.S.CreateWelds)
            {
                double lw = c.Weld;
                // Two fillets run up the plate's full height from its bottom edge, one on each
                // face where it meets the column web. The label's length is therefore twice the
                // plate height.
                XYZ col = wc - zAxis * (pHeight / 2);
                var joints = new List<GeometryObject>
                {
                    SteelSolids.Fillet(col, -s, n, lw, zAxis, pHeight),
                    SteelSolids.Fillet(col + s * t, s, n, lw, zAxis, pHeight),
                };
                c.W.Add(SteelPartKind.Weld, joints, "Пайванд k" + Mm.F(c.S.WeldSizeMm) + ", L=" + Mm.F(2 * Mm.FromFt(pHeight)) + " мм", false, null);
            }
            var lenP = beam.Element.get_Parameter(beamEnd.IsAlmostEqualTo(beam.P0) ? SteelBip.STEEL_ELEM_LENGTH__SKELETON : SteelBip.STEEL_ELEM_LENGTH__ANALYTICAL);
            // The beam's end length is raised to the 15 mm gap only when the parameter is writable
            // and currently shorter.
            if (lenP != null && !lenP.IsReadOnly && lenP.AsDouble() < dx - SteelGeom.Tol) lenP.Set(dx);
            // The note records the plate size and bolt count so the dialog shows the substitution
            // for the end plate.
            c.Notes.Add(PelraRel.Core.Localization.Lang.Pick("Балка колонна стенкасига уланди — торцевая пластина ўрнига балка стенкасига пластина ", "Балка примыкает к стенке колонны — вместо торцевой пластины пластина к стенке балки ") + Mm.F(Mm.FromFt(t)) + "×" + Mm.F(Mm.FromFt(pWidth)) + "×" + Mm.F(Mm.FromFt(pHeight)) + " (" + holes.Count + PelraRel.Core.Localization.Lang.Pick(" болт).", " болт.)."));
        }
    }
}
