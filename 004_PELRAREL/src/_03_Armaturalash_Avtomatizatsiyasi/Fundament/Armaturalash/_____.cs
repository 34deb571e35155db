using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    /// <summary>Битта фундамент тури хусусиятлари (маълумотнома синфи).</summary>
    public class FundamentShape
    {
        /// <summary>Асл элемент.</summary>
        public Element Element { get; set; }
        public FundamentTuri Turi { get; set; }
        public XYZ Origin { get; set; }
        public XYZ AxisX { get; set; }
        public XYZ AxisY { get; set; }
        /// <summary>
        /// Each loop is a list of (u,v) points in the AxisX/AxisY frame relative to Origin.
        /// </summary>
        public List<List<UV>> Loops { get; set; }          // локал (u,v) контурлар
        public double BottomZ { get; set; }
        public double TopZ { get; set; }
        /// <summary>
        /// Positive only when TopZ is above BottomZ; both are in the flat frame when Slope is set.
        /// </summary>
        public double Thickness => TopZ - BottomZ;

        // --- Нишабли шаклларни текис матрицада қайта ишлаш учун трансформация ---
        /// <summary>Нишабли шаклда текис→жаҳон трансформацияси.
        /// Null бўлса шакл текис.</summary>
        public Transform Slope { get; set; }
        public bool IsSloped => Slope != null;

        /// <summary>Жаҳон фазосидаги ўқлар бирлик векторлари (нишабли шаклда
        /// трансформациядан ўтган).</summary>
        public XYZ WorldAxisX => Slope == null ? AxisX : Slope.OfVector(AxisX).Normalize();
        public XYZ WorldAxisY => Slope == null ? AxisY : Slope.OfVector(AxisY).Normalize();
        public XYZ WorldUp => Slope == null ? XYZ.BasisZ : Slope.OfVector(XYZ.BasisZ).Normalize();

        /// <summary>Жаҳон нуқтаси → текис (нишабсиз) фазодаги нуқта.</summary>
        public XYZ ToFlat(XYZ world) => Slope == null ? world : Slope.Inverse.OfPoint(world);

        /// <summary>Жаҳон нуқтасини вертикал бўйича шаклнинг ўрта текислигига
        /// проекциялаб, текис фазога ўтказади.</summary>
        public XYZ ProjectToFlat(XYZ world)
        {
            if (Slope == null) return world;
            var up = WorldUp;
            // The mid-surface plane passes through Origin at height (BottomZ + TopZ) / 2 in flat
            // space, mapped to world by Slope.
            var planeOrigin = Slope.OfPoint(new XYZ(Origin.X, Origin.Y, (BottomZ + TopZ) / 2.0));
            // The point is moved straight up or down in world Z until it meets that plane, not
            // along the plane normal. A near-vertical plane (up.Z about 0) gets no shift.
            double parA = Math.Abs(up.Z) > 1e-9 ? (planeOrigin - world).DotProduct(up) / up.Z : 0.0;
            return Slope.Inverse.OfPoint(world + XYZ.BasisZ * parA);
        }

        /// <summary>Локал жойлашув+баландик → жаҳон нуқтаси, нишаблилик инобатга олган ҳолда.</summary>
        public XYZ ToGlobal(double u, double v, double z)
        {
            // Only the X and Y components of the axes are used, so the axes are treated as
            // horizontal; z is taken as given in flat space.
            XYZ flat = new XYZ(Origin.X + AxisX.X * u + AxisY.X * v,
                               Origin.Y + AxisX.Y * u + AxisY.Y * v, z);
            return Slope == null ? flat : Slope.OfPoint(flat);
        }

        /// <summary>Жаҳон нуқтаси → локал (u,v) координаталар.</summary>
        public UV ToLocal(XYZ p)
        {
            double dx = p.X - Origin.X, dy = p.Y - Origin.Y;
            // Dot products with AxisX and AxisY give the coordinates only when the axes are
            // orthonormal. Slope is not undone here, so a world point on a sloped shape must go
            // through ToFlat first.
            return new UV(dx * AxisX.X + dy * AxisX.Y, dx * AxisY.X + dy * AxisY.Y);
        }

        /// <summary>Локал (du,dv) йўналишни жаҳон фазосидаги бирлик векторга
        /// ўтказади (нишабли шаклда трансформация билан).</summary>
        public XYZ DirToGlobal(double du, double dv)
        {
            XYZ flat = new XYZ(AxisX.X * du + AxisY.X * dv,
                               AxisX.Y * du + AxisY.Y * dv, 0.0).Normalize();
            return Slope == null ? flat : Slope.OfVector(flat).Normalize();
        }

        public static string TuriNomi(FundamentTuri turi) => turi switch
        {
            FundamentTuri.Ustunli => "Устунли фундамент",
            FundamentTuri.Plita => "Фундамент плитаси",
            FundamentTuri.Lentali => "Лентали фундамент",
            _ => "Фундамент"
        };
        /// <summary>Платадаги балкалар (контур асосида).</summary>
        public List<SlabBeam> Beams { get; set; } = new List<SlabBeam>();
        /// <summary>Вертикал таянчлар (колонна/тумба).</summary>
        public List<SlabBeam> Supports { get; set; } = new List<SlabBeam>();
    }

    /// <summary>Платадаги балка (контур асосида).</summary>
    public class SlabBeam
    {
        public List<UV> Footprint { get; set; }
        /// <summary>
        /// DirU and DirV are compared directly to a cosine, so they are expected to form a unit
        /// direction in the local frame.
        /// </summary>
        public double DirU { get; set; }
        public double DirV { get; set; }
        /// <summary>Вертикал таянч (колонна/тумба) белгиси.</summary>
        public bool IsColumn { get; set; }
        /// <summary>Йўналиш танланган ўққа 15° ичида параллелми.</summary>
        public bool IsParallel(bool alongX)
            => Math.Abs(alongX ? DirU : DirV) >= Math.Cos(15.0 * Math.PI / 180.0);
    }
}
