/*
 * Plain holder that pairs a Revit point list with one boolean flag; both fields start unset.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{
    public class BarChain
    {
        public List<XYZ> Points;
        public bool AllSloped;
    }
}
