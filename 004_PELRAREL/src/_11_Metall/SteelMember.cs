using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._11_Metall
{
    /// <summary>
    /// Metall konstruktsiya elementi haqidagi tahlil natijasi:
    /// o‘q (yo‘nalish), qattiq jismlar (kesmalarni o‘lchash uchun).
    /// </summary>
    internal sealed class SteelMember
    {
        public Element Element;
        public SteelMemberKind Kind;
        public XYZ P0, P1; // o‘qning boshi/oxiri
        public List<Solid> Solids;

        /// <summary>
        /// Length is in feet, like P0 and P1.
        /// </summary>
        public double Length => P0.DistanceTo(P1);

        /// <summary>Yo‘nalish vektori (normalized, P0→P1).</summary>
        public XYZ Dir
        {
            // A zero-length axis returns BasisZ instead of failing on Normalize, so such a member
            // counts as vertical.
            get
            {
                var v = P1 - P0;
                return v.GetLength() < 1e-9 ? XYZ.BasisZ : v.Normalize();
            }
        }

        /// <summary>
        /// 0.985 is roughly cos 10 degrees, so axes within about 10 degrees of vertical count as
        /// vertical.
        /// </summary>
        public bool IsVertical => System.Math.Abs(Dir.Z) > 0.985;
    }

    /// <summary>To‘sin kesimining o‘lchamlari (futlarda).</summary>
    internal sealed class SteelSection
    {
        /// <summary>
        /// Both values are absolute Z levels, so H and Zc are in feet.
        /// </summary>
        public double ZBot, ZTop; // to‘sin o‘q nuqtasining pastki / yuqori sathi
        public double B;          // polka kengligi (eni)
        public double Tw;         // devor qalinligi
        public double Tf;         // polka qalinligi
        public bool IsI;          // qo‘shtavr kesim

        public double H => ZTop - ZBot;
        public double Zc => (ZTop + ZBot) / 2.0;
    }

    /// <summary>Yonbosh ustunning chekka qirrasi (to‘sin o‘qidan masofa).</summary>
    internal sealed class SteelFace
    {
        public bool Found;
        public double F;          // yonbosh ustun chekkasi (ф)
        public double Thickness;  // yonbosh ustun qalinligi
        public bool IsWeb;        // o‘q ustun devori ichidan o‘tadi
        public bool IsHollow;     // труба — qirra yonbosh turibdi
    }

    /// <summary>
    /// An interval along a ray measured from its origin; Len is negative if A is greater than B,
    /// which Segments never produces.
    /// </summary>
    internal struct Seg
    {
        public double A, B;
        public Seg(double a, double b) { A = a; B = b; }
        public double Len => B - A;
    }
}
