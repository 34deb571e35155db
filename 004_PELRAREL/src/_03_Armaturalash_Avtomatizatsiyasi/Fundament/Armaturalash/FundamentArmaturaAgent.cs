/*
 * Carries slab reinforcement options for an agent call and hands them, with the host elements, to
 * FundamentArmaturaCommand.RunForAgent, passing back its text result and created count unchanged.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    // Агент орқали фундамент плитасини арматуралаш параметрлари.
    public sealed class SlabAgentOptions
    {
        /// <summary>
        /// Every value-type option is nullable, and the two strings default to null, so a caller
        /// can leave any option without a value.
        /// </summary>
        public double? MeshDiameterMm;
        public double? MeshSpacingMm;
        public bool? BottomEnabled;
        public double? BottomXDiameterMm;
        public double? BottomXSpacingMm;
        public double? BottomYDiameterMm;
        public double? BottomYSpacingMm;
        public bool? TopEnabled;
        public double? TopXDiameterMm;
        public double? TopXSpacingMm;
        public double? TopYDiameterMm;
        public double? TopYSpacingMm;
        public double? BottomCoverMm;
        public double? TopCoverMm;
        public double? SideCoverMm;
        public bool? SpliceLongBars;
        public bool? LapByNorm;
        public double? LapFactorD;
        public int? ConcreteClass;
        public bool? EdgeUBars;
        public double? EdgeUDiameterMm;
        public double? EdgeUSpacingMm;
        public double? EdgeULegMm;
        public bool? CreateSheets;
        public string SheetNumber;
        public bool? ColumnBars;
        public double? ColumnBarDiameterMm;
        public double? ColumnBarLengthMm;
        public string BarClass;
    }

    internal static class FundamentArmaturaAgent
    {
        /// <summary>
        /// A thin pass-through with no checks of its own: empty hosts or a null options object go
        /// to the command as they are.
        /// </summary>
        internal static string RunForAgent(Document doc, List<Element> hosts,
            SlabAgentOptions o, out int created)
        {
            return FundamentArmaturaCommand.RunForAgent(doc, hosts, o, out created);
        }
    }
}
