using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan
{
    /// <summary>
    /// One layer of the pit between the Zb and Zt marks, given as bottom and top outlines with its
    /// own slope m.
    /// </summary>
    public class PitPart
    {
        public List<XYZ> Bottom;   // пастки айлана
        public List<XYZ> Top;      // юқориги айлана
        public double Zb, Zt;      // пастки ва юқориги отметка
        public double M;           // бу қатлам учун откос тиклиги
        public bool IsSub;         // асосий пастидан чуқур қисм (приямка)
        public bool Hull;
        public bool Follow;
        public Solid Solid;
        public double A;
        public double ZTopDraw;
    }
}
