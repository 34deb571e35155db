/*
 * Holds integer tallies per reinforcement category, plus Revit element id lists and warning text,
 * so that the results of several runs can be merged into one total. Add folds another result into
 * this one by summing each counter and appending each list, while TotalBars derives a sum over
 * part of the counters.
 */
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    public class FundamentArmaturaResult
    {
        public int BottomX { get; set; }
        public int BottomY { get; set; }
        public int TopX { get; set; }
        public int TopY { get; set; }
        public int Skoba { get; set; }
        public int ColumnTop { get; set; }
        public int MidspanBottom { get; set; }
        public int Frame { get; set; }
        public int Karkas { get; set; }
        public int SlabShpilka { get; set; }
        public int Fixator { get; set; }
        public List<Autodesk.Revit.DB.ElementId> FixatorIds { get; private set; }
        public int Splices { get; set; }
        public int YonV { get; set; }
        public int YonH { get; set; }
        public int YonShpilka { get; set; }
        public int ColumnVipusk { get; set; }
        public int RebarElements { get; set; }
        public List<Autodesk.Revit.DB.ElementId> RebarIds { get; private set; }
        public List<string> Warnings { get; private set; }

        public FundamentArmaturaResult()
        {
            // The three lists are created here so Add and callers can append to them at once
            // without null checks.
            Warnings = new List<string>();
            RebarIds = new List<Autodesk.Revit.DB.ElementId>();
            FixatorIds = new List<Autodesk.Revit.DB.ElementId>();
        }

        public int TotalBars
        {
            get
            {
                // Sums fourteen of the counters and leaves out Fixator, Splices and RebarElements,
                // so Fixator = 5 with every other counter zero gives 0.
                return BottomX + BottomY + TopX + TopY + Skoba + ColumnTop +
                       MidspanBottom + Frame + Karkas + SlabShpilka +
                       YonV + YonH + YonShpilka + ColumnVipusk;
            }
        }

        /// <summary>
        /// Counters are summed and lists appended without removing duplicates, so merging the same
        /// result twice doubles its counts and repeats its ids; a null argument throws on the first
        /// read.
        /// </summary>
        public void Add(FundamentArmaturaResult other)
        {
            BottomX += other.BottomX;
            BottomY += other.BottomY;
            TopX += other.TopX;
            TopY += other.TopY;
            Skoba += other.Skoba;
            ColumnTop += other.ColumnTop;
            MidspanBottom += other.MidspanBottom;
            Frame += other.Frame;
            Karkas += other.Karkas;
            SlabShpilka += other.SlabShpilka;
            Fixator += other.Fixator;
            FixatorIds.AddRange(other.FixatorIds);
            YonV += other.YonV;
            YonH += other.YonH;
            YonShpilka += other.YonShpilka;
            ColumnVipusk += other.ColumnVipusk;
            Splices += other.Splices;
            RebarElements += other.RebarElements;
            RebarIds.AddRange(other.RebarIds);
            Warnings.AddRange(other.Warnings);
        }
    }
}
