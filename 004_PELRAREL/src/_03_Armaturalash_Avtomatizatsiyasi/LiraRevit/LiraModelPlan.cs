/*
 * Holds the input for building a Revit model from LIRA data. LiraModelOptions turns each element
 * kind on or off and holds the column and beam type ids. LiraModelPlan collects levels, linear
 * members with section size and end points, and slab, wall and foundation shells.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    public sealed class LiraModelOptions
    {
        public bool Levels = true, Columns = true, Beams = true,
                    Slabs = true, Walls = true, Foundations = true;
        /// <summary>
        /// Both type ids start as InvalidElementId until a caller sets them.
        /// </summary>
        public ElementId ColumnSymbolId = ElementId.InvalidElementId;
        public ElementId BeamSymbolId = ElementId.InvalidElementId;
    }

    public sealed class LiraModelPlan
    {
        public sealed class Member
        {
            public string Name;
            public double B, H;                     // мм (кўндаланг кесим)
            /// <summary>
            /// A and C are the two end points of the member.
            /// </summary>
            public XYZ A, C;                        // Revit фути
        }
        public sealed class Shell
        {
            public string Name;
            public double T;                        // қалинлик, мм (плита / девор)
            public List<List<XYZ>> Loops = new List<List<XYZ>>(); // [0]=ташқи, қолганлари тешиклар
        }

        public List<double> LevelsM = new List<double>();
        public List<Member> Columns = new List<Member>();
        public List<Member> Beams = new List<Member>();
        public List<Shell> Slabs = new List<Shell>();
        public List<Shell> Walls = new List<Shell>();
        public List<Shell> Foundations = new List<Shell>();

        public List<string> Skipped = new List<string>();
    }
}
