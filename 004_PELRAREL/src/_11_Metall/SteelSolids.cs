/*
 * Builds the Revit solids that SteelShapeWriter stores as DirectShapes: prisms from point
 * outlines, cylinders, drilled plates, bolt assemblies and triangular weld fillets. Prism,
 * Cylinder and Fillet all pass through Extrude, which fixes the profile orientation before
 * extruding. Plate and Bolt compose the simpler solids, so a geometry exception from those simpler
 * solids reaches the caller, except per-hole failures, which Plate counts into the notes list.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._11_Metall
{
    /// <summary>DirectShape ёзиладиган қаттиқ жисмлар.</summary>
    internal static class SteelSolids
    {
        /// <summary>Контур нуқталаридан <paramref name="dir"/> йўналиши бўйича
        /// экструзия. Контур экструзия йўналишига нисбатан соат милига қарши
        /// йўналтирилади.</summary>
        public static Solid Prism(IList<XYZ> pts, XYZ dir, double len)
        {
            var loop = new CurveLoop();
            // The modulo closes the loop by joining the last point back to the first. Coincident
            // consecutive points make Line.CreateBound throw, so the outline needs distinct
            // neighbouring points.
            for (int i = 0; i < pts.Count; i++)
                loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            return Extrude(loop, dir, len);
        }

        private static Solid Extrude(CurveLoop loop, XYZ dir, double len)
        {
            // The direction is normalized so that len is a true length whatever the magnitude of
            // dir.
            var n = dir.Normalize();
            try
            {
                // The profile is flipped to be counterclockwise about the extrusion direction. If
                // the orientation test throws, the loop is extruded unchanged.
                if (!loop.IsCounterclockwise(n)) loop.Flip();
            }
            catch { }
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { loop }, n, len);
        }

        /// <summary>Марказ, (u,v) йўналишлари ва ўлчамлари (ft) бўйича
        /// тўртбурчак контур.</summary>
        public static List<XYZ> Rect(XYZ center, XYZ u, XYZ v, double w, double h) =>
            new List<XYZ>
            {
                center - u * (w / 2) - v * (h / 2),
                center + u * (w / 2) - v * (h / 2),
                center + u * (w / 2) + v * (h / 2),
                center - u * (w / 2) + v * (h / 2),
            };

        public static Solid Cylinder(XYZ baseCenter, XYZ axis, double radius, double len)
        {
            var n = axis.Normalize();
            // The cross-product seed is X for near-vertical axes (|Z| > 0.9) and Z otherwise, so
            // the seed is never nearly parallel to the axis and the cross product can't collapse
            // toward zero.
            var ref0 = (Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ).CrossProduct(n).Normalize();
            var ref1 = n.CrossProduct(ref0).Normalize();
            var loop = new CurveLoop();
            // Two half arcs about the same centre and frame join into one closed circle in the
            // axis-normal plane.
            loop.Append(Arc.Create(baseCenter, radius, 0, Math.PI, ref0, ref1));
            loop.Append(Arc.Create(baseCenter, radius, Math.PI, 2 * Math.PI, ref0, ref1));
            return Extrude(loop, n, len);
        }

        /// <summary>n нормали бўйича t қалинликдаги текис пластина; тешиклар
        /// holeDia диаметрида кесилади.</summary>
        public static Solid Plate(IList<XYZ> outline, XYZ n, double t,
                                  IEnumerable<XYZ> holes, double holeDia, List<string> notes)
        {
            var slab = Prism(outline, n, t);
            // A null hole list or a non-positive diameter returns the solid plate without any
            // boolean work.
            if (holes == null || holeDia <= 0) return slab;
            int bad = 0;
            foreach (var h in holes)
            {
                try
                {
                    // Тешик цилиндри пластина сиртидан 2 мм олдин бошланиб, 2 мм кейин тугайди.
                    var cyl = Cylinder(h - n * Mm.ToFt(2), n, holeDia / 2, t + Mm.ToFt(4));
                    // Holes are subtracted one at a time. A hole whose subtraction throws is
                    // skipped, and slab keeps the result from the previous successful cut.
                    slab = BooleanOperationsUtils.ExecuteBooleanOperation(slab, cyl, BooleanOperationsType.Difference);
                }
                catch { bad++; }
            }

            // The count of skipped holes goes to the caller's notes only when a list was given.
            if (bad > 0 && notes != null)
                notes.Add("Пластинада " + bad + " та тешик кесилмади (Revit геометрия хатоси).");
            return slab;
        }

        /// <summary>Болт: стержень, каллак, икки шайба ва гайка цилиндрлари.
        /// Номинал узунлик 5 мм қадам билан юқорига яхлитланади.</summary>
        public static List<GeometryObject> Bolt(XYZ p, XYZ a, double d, double gripPos, double gripNeg, out double nominalMm)
        {
            var n = a.Normalize();
            double nutH = 0.65 * d;              // каллак баландлиги
            double nutD = 0.8 * d;               // гайка баландлиги
            double headH = 0.15 * d;             // шайба қалинлиги
            double nutBaseClear = Math.Max(Mm.ToFt(3), 0.2 * d); // гайкадан чиқиб турадиган учи
            // The total shank length is both grip sides, two washers, the nut and the protruding
            // tip. For example, with a grip of 30 + 0, a d-based washer of 3, a nut of 16 and a
            // tip of 4 (all in the same length unit), used is 56.
            double used = gripPos + gripNeg + 2 * headH + nutD + nutBaseClear;
            // The length is rounded up to a 5 mm step, so a used length of 56 gives ceil(56 / 5) ×
            // 5 = 60.
            nominalMm = Math.Ceiling(Mm.FromFt(used) / 5.0) * 5.0;
            // The shank starts below the negative-side washer, nut and tip, and runs up by used,
            // ending at p + n·(gripPos + headH).
            var shankBase = p - n * (gripNeg + headH + nutD + nutBaseClear);
            var shankTop = p + n * (gripPos + headH);

            // In order, the solids are the shank, the cylinder on top of the shank, the washer on
            // the positive side, the washer on the negative side, and the cylinder below that
            // washer.
            return new List<GeometryObject>
            {
                Cylinder(shankBase, n, d / 2, used),
                Cylinder(shankTop, n, 0.85 * d, nutH),
                Cylinder(p + n * gripPos, n, d, headH),
                Cylinder(p - n * (gripNeg + headH), n, d, headH),
                Cylinder(p - n * (gripNeg + headH + nutD), n, 0.9 * d, nutD),
            };
        }

        /// <summary>Учбурчак кесимли призма: катетлар l1 ва l2 йўналишида,
        /// run бўйича len узунликда.</summary>
        public static Solid Fillet(XYZ p, XYZ l1, XYZ l2, double leg, XYZ run, double len)
            => Prism(new List<XYZ> { p, p + l1.Normalize() * leg, p + l2.Normalize() * leg }, run, len);
    }
}
