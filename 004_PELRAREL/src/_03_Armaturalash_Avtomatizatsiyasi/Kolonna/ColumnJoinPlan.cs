/*
 * Holds, in public mutable fields, the planned joint between a column and another family instance.
 * It carries a mode, a joint elevation, target coordinate arrays with long-bar flags, coupler
 * choice and type, dowels and a note.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Юқори қават колоннасига уланиш — режалаштириш натижалари.
    /// </summary>
    public class ColumnJoinPlan
    {
        public ColumnJoinMode Mode;
        public double JointZ;
        public FamilyInstance Other;
        public System.Collections.Generic.List<double[]> Targets = new System.Collections.Generic.List<double[]>();
        public System.Collections.Generic.List<bool> TargetIsLong = new System.Collections.Generic.List<bool>();
        public bool Coupler;
        /// <summary>
        /// Stays InvalidElementId, and Note stays an empty string rather than null, until a planner
        /// assigns them.
        /// </summary>
        public ElementId CouplerTypeId = ElementId.InvalidElementId;
        public List<ColumnDowel> Dowels = new List<ColumnDowel>();
        public string Note = string.Empty;
    }

    public class ColumnDowel
    {
        public double LocalX;
        public double LocalY;
        public ElementId BarTypeId;
        public bool IsLong;
    }
}
