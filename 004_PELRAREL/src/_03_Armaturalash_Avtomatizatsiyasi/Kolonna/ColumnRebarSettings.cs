/*
 * Holds the user's column reinforcement options as settable properties, with lengths in Revit
 * internal feet. Defaults are written as millimetres divided by 304.8, so 600 / 304.8 is a 600 mm
 * lap. Element type choices start as InvalidElementId, which the round-column service treats as
 * nothing chosen.
 */
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    public class ColumnRebarSettings
    {
        /// <summary>
        /// When the round-column service picks a single bar type for its ring, an enabled Au type
        /// with a valid Id wins over the As type.
        /// </summary>
        public bool CreateAu { get; set; } = true;
        public ElementId AuBarTypeId { get; set; } = ElementId.InvalidElementId;
        public bool CreateAs { get; set; } = true;
        public ElementId AsBarTypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// For the automatic round-column count, AsCountX and AsCountY each add two bars when As
        /// bars are enabled with a valid type. Negative values count as zero.
        /// </summary>
        public int AsCountX { get; set; } = 1;
        public int AsCountY { get; set; } = 1;
        public double LapLength { get; set; } = 600 / 304.8;      // 600 мм
        public double BottomOffset { get; set; }

        public bool CreateTies { get; set; } = true;
        public ElementId TieBarTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId TieShapeId { get; set; } = ElementId.InvalidElementId;
        public double BottomCover { get; set; }
        public double TopCover { get; set; }
        /// <summary>
        /// In round columns, this is subtracted from the column radius together with half the bar
        /// diameter to place the bar centres.
        /// </summary>
        public double SideCover { get; set; }
        public ColumnRebarTerminationType TopTerminationType { get; set; }
        public double TopExtensionLength { get; set; }
        public ElementId AdditionalTieBarTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId AdditionalTieShapeId { get; set; } = ElementId.InvalidElementId;
        public double AdditionalTieSpacing { get; set; } = 200 / 304.8;
        public double TieSpacing { get; set; }
        public double TopZoneLength { get; set; }
        public double TopZoneSpacing { get; set; }
        public double BottomZoneLength { get; set; }
        public double BottomZoneSpacing { get; set; }
        public double BottomTieStartOffset { get; set; }
        public double TopTieEndOffset { get; set; }
        public bool CreateAdditionalTies { get; set; }
        public double AdditionalTieStartOffset { get; set; }
        public double AdditionalTieEndOffset { get; set; }

        public ColumnRebarConnectionType ConnectionType { get; set; }
        public bool BottomAnchor { get; set; }
        public bool BottomAnchorPlate { get; set; }
        public double BottomAnchorLength { get; set; } = 300 / 304.8;
        public bool BottomAnchorOutward { get; set; } = true;
        public double AnchorPlateSide { get; set; }
        public double AnchorPlateThickness { get; set; }
        public bool SplitByStories { get; set; }

        public bool TopCrank { get; set; }
        public bool TopSlabBend { get; set; }
        public double TopSlabBendLength { get; set; } = 300 / 304.8;

        public bool CoverToTie { get; set; } = true;
        public ColumnAdditionalTieType AdditionalTieType { get; set; }
        public bool AdditionalTieFlipHooks { get; set; }

        /// <summary>
        /// When on, the round-column service looks for a round column directly above and laps bars
        /// into it. When off, bars stay within the working height.
        /// </summary>
        public bool AutoJoin { get; set; } = true;
        public ColumnJoinType JoinType { get; set; }
        public bool FoundationDowels { get; set; }
        public bool FoundationDowelStraight { get; set; }
        public ElementId CouplerTypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// This is the largest inward crank, 75 mm by default, that the round-column lap accepts.
        /// The check also allows one extra bar diameter on top of it.
        /// </summary>
        public double MaxCrankOffset { get; set; } = 75 / 304.8;

        // Думалоқ колонна
        /// <summary>
        /// Думалоқ колонна: 0 = автоматик ҳисоб (камида 6),
        /// 4 ва ундан катта — аниқ бўйлама стерженлар сони (айлана бўйлаб, тенг бурчак бўйича).
        /// </summary>
        public int RoundBarCount { get; set; }

        public bool WeightNote { get; set; }
        public int WeightNoteCount { get; set; } = 1;
        public bool CreateDocumentation { get; set; } = true;
        public ElementId AsYBarTypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// MemberwiseClone gives a shallow copy. The clone shares the same ElementId objects, while
        /// its numbers and flags can be changed independently.
        /// </summary>
        public ColumnRebarSettings Clone() => (ColumnRebarSettings)MemberwiseClone();
    }
}
