/*
 * Plain data holder for a group of column instances that share a key, with their mark, section
 * text, height in millimetres and rebar summary.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar
{
    public class ColumnGroup
    {
        public string Key;
        public string Mark;
        public string Section;                   // 300×600
        public double HeightMm;
        public string RebarSummary;              // 12Ø18А500С × 5
        public List<FamilyInstance> Columns = new List<FamilyInstance>();
    }
}
