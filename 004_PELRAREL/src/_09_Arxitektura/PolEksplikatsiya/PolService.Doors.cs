using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.PolEksplikatsiya
{
    public sealed partial class PolService
    {
        /// <summary>Эшик кенглиги, фут (плинтус узунлигидан айирилади).</summary>
        private static double DoorWidth(FamilyInstance door) => ZinapoyaPol.DoorWidthFt(door);
    }
}
