/*
 * Settings for automatic foundation reinforcement, kept as mutable objects.
 * FundamentArmaturaSettings groups the bottom mesh, top mesh, skoba, side mesh and starter bars,
 * each in its own class, alongside shared cover, splice, lap and extra-bar options. Values ending
 * in Mm are millimetres, while LapLengthFt returns Revit internal feet. Every class has a Clone,
 * and the outer Clone copies each nested settings object so edits to a copy don't reach the
 * original, though all copies still point at the same RebarBarType elements.
 */
using System;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    public class FundamentTorSettings
    {
        public bool                Enabled { get; set; }
        public RebarBarType        BarTypeX { get; set; }
        public double              StepXMm  { get; set; }
        public RebarBarType        BarTypeY { get; set; }
        public double              StepYMm  { get; set; }
        public bool                BendEnds { get; set; }
        public double              BendLengthMm { get; set; }

        /// <summary>
        /// MemberwiseClone copies the value fields and the RebarBarType references, so a clone
        /// shares bar types with its source but can change its own steps, flags and lengths.
        /// </summary>
        public FundamentTorSettings Clone() => (FundamentTorSettings)MemberwiseClone();
    }

    public class FundamentSkobaSettings
    {
        public bool         Enabled     { get; set; }
        public RebarBarType BarType     { get; set; }
        public double       StepMm      { get; set; }
        public double       LegLengthMm { get; set; }

        public FundamentSkobaSettings Clone() => (FundamentSkobaSettings)MemberwiseClone();
    }

    public class FundamentYonSetkaSettings
    {
        public bool         Enabled     { get; set; }
        public RebarBarType BarTypeV    { get; set; }
        /// <summary>
        /// Defaults are 200 mm steps both ways and 40 mm cover, and Shpilka stays false until it is
        /// set.
        /// </summary>
        public double       StepVMm     { get; set; } = 200;
        public RebarBarType BarTypeH    { get; set; }
        public double       StepHMm     { get; set; } = 200;
        public double       CoverMm     { get; set; } = 40;
        public bool         Shpilka     { get; set; }
        public RebarBarType ShpilkaBarType { get; set; }
        public double       FootLengthMm { get; set; } = 200;
        public double       ShpilkaStepMm { get; set; } = 400;

        public FundamentYonSetkaSettings Clone() => (FundamentYonSetkaSettings)MemberwiseClone();
    }

    public class FundamentVipuskSettings
    {
        public bool         Enabled      { get; set; }
        public RebarBarType BarType      { get; set; }
        public double       SpacingMm    { get; set; } = 200;
        public double       LengthMm     { get; set; } = 1000;
        public double       FootLengthMm { get; set; } = 200;
        public double       CoverMm      { get; set; } = 40;
        public double       StaggerMm    { get; set; } = 600;
        public bool         Homut        { get; set; } = true;
        public RebarBarType HomutBarType { get; set; }
        public double       HomutStepMm  { get; set; } = 200;

        public FundamentVipuskSettings Clone() => (FundamentVipuskSettings)MemberwiseClone();
    }

    public class FundamentArmaturaSettings
    {
        public FundamentRejim              Rejim        { get; set; }
        public FundamentTorSettings        Bottom       { get; set; }
        public FundamentTorSettings        Top          { get; set; }
        public FundamentSkobaSettings      Skoba        { get; set; }
        /// <summary>
        /// YonSetka and Vipusk get their defaults from these initializers, while Bottom, Top and
        /// Skoba are built in the constructor with explicit values.
        /// </summary>
        public FundamentYonSetkaSettings YonSetka { get; set; } = new();
        public FundamentVipuskSettings   Vipusk   { get; set; } = new();
        public double                    EdgeOffsetMm { get; set; } = 50;
        public bool           SpliceLongBars    { get; set; } = true;
        public double         StockLengthMm     { get; set; } = 11700;
        public bool           LapByNorm         { get; set; } = true;
        public double         LapFactor         { get; set; } = 40;
        /// <summary>
        /// Only this class, not ConcreteClass below, feeds the normative lap length in LapLengthFt.
        /// </summary>
        public int            ResolvedConcreteClass { get; set; } = 25;
        public bool           Stagger           { get; set; } = true;
        public bool                    ColumnTopBars     { get; set; }
        public RebarBarType            ColumnTopBarType  { get; set; }
        public bool                    MidspanBottomBars { get; set; }
        public RebarBarType            MidspanBottomBarType { get; set; }
        public bool SpatialFrame { get; set; }
        public RebarBarType FrameBarType { get; set; }
        public FundamentFrameKind FrameKind { get; set; }
        public bool Fixator { get; set; }
        public bool SlabShpilka { get; set; }
        public RebarBarType SlabShpilkaBarType { get; set; }
        public double ColumnTopHalfMm { get; set; } = 1200;
        public int    MidspanSpanDivider { get; set; } = 3;
        public double FrameStepMm { get; set; } = 800;
        public double FrameFootMm { get; set; } = 150;
        public double                  FixatorStepMm   { get; set; } = 1000;
        public double                  SlabShpilkaStepMm { get; set; } = 600;
        public double BottomCoverMm { get; set; }
        public double TopCoverMm    { get; set; }
        public double SideCoverMm   { get; set; }
        public bool  GroupIntoSets { get; set; }
        public int   ConcreteClass { get; set; }
        public bool  CreateSheet { get; set; } = true;

        /// <summary>
        /// A static slot shared by the whole process rather than by one settings object; nothing in
        /// this class reads or writes it.
        /// </summary>
        public static FundamentArmaturaSettings Last { get; set; }

        public FundamentArmaturaSettings()
        {
            Bottom = new FundamentTorSettings { Enabled = true, StepXMm = 200, StepYMm = 200, BendEnds = false, BendLengthMm = 300 };
            Top    = new FundamentTorSettings { Enabled = true, StepXMm = 200, StepYMm = 200, BendEnds = false, BendLengthMm = 300 };
            Skoba  = new FundamentSkobaSettings { Enabled = false, StepMm = 200, LegLengthMm = 400 };
            BottomCoverMm = 50;
            TopCoverMm    = 40;
            SideCoverMm   = 50;
            GroupIntoSets = true;
        }

        /// <summary>
        /// Returns the lap length in feet, either from the norm table for ResolvedConcreteClass or
        /// as LapFactor bar diameters. With LapFactor 40, a 12 mm bar gives 40 × 12 = 480 mm (about
        /// 1.575 ft), while a 6 mm bar gives 240 mm, which Math.Max raises to the 0.8202 ft floor.
        /// </summary>
        public double LapLengthFt(RebarBarType barType)
        {
            if (LapByNorm)
                return RebarNormsRevit.LapLengthFt(barType, ResolvedConcreteClass);
            // At least 250 mm.
            return Math.Max(LapFactor * barType.BarNominalDiameter, 0.8202099737532809);
        }

        public FundamentArmaturaSettings Clone()
        {
            // This starts as a shallow copy, so each nested settings object is replaced below;
            // Bottom, Top and Skoba are cloned without a null check and must be set.
            var copy = (FundamentArmaturaSettings)MemberwiseClone();
            copy.Bottom   = Bottom.Clone();
            copy.Top      = Top.Clone();
            copy.Skoba    = Skoba.Clone();
            // A null YonSetka or Vipusk becomes a fresh default object in the copy, so the copy
            // always has both.
            copy.YonSetka = (YonSetka ?? new FundamentYonSetkaSettings()).Clone();
            copy.Vipusk   = (Vipusk ?? new FundamentVipuskSettings()).Clone();
            return copy;
        }
    }
}
