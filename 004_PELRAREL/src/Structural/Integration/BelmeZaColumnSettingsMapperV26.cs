/*
 * Builds column bar settings from a reinforcement candidate and a template. Unlike the V25 mapper,
 * it copies the template field by field here instead of calling Clone. It derives equal
 * intermediate counts on X and Y from the candidate's bars per face. The same bar type is used for
 * both corner and intermediate longitudinal bars.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;

namespace PELRAREL.Structural.Integration;

public sealed class BelmeZaColumnSettingsMapperV26
{
    /// <summary>
    /// Throws ArgumentNullException for any null argument. The template is only read, never
    /// changed, so one template can serve many columns.
    /// </summary>
    public ColumnRebarSettings Map(
        ColumnReinforcementCandidateV24 candidate,
        RebarBarType longitudinalType,
        ColumnRebarSettings template)
    {
        if (candidate is null)
            throw new ArgumentNullException(nameof(candidate));

        if (longitudinalType is null)
            throw new ArgumentNullException(nameof(longitudinalType));

        if (template is null)
            throw new ArgumentNullException(nameof(template));

        // The template's longitudinal switches, bar type ids and AsCountX/AsCountY are not taken
        // over: the first two come from the arguments and the counts from the candidate below. As
        // in Clone, any field missing from this list keeps its default.
        var s = new ColumnRebarSettings
        {
            CreateAu = true,
            AuBarTypeId = longitudinalType.Id,

            CreateAs = candidate.BarsPerFace > 2,
            AsBarTypeId = longitudinalType.Id,

            BottomOffset = template.BottomOffset,
            LapLength = template.LapLength,
            BottomCover = template.BottomCover,
            TopCover = template.TopCover,
            SideCover = template.SideCover,

            TopTerminationType = template.TopTerminationType,
            TopExtensionLength = template.TopExtensionLength,

            CreateTies = template.CreateTies,
            TieBarTypeId = template.TieBarTypeId,
            TieShapeId = template.TieShapeId,
            TieSpacing = template.TieSpacing,
            TopZoneLength = template.TopZoneLength,
            TopZoneSpacing = template.TopZoneSpacing,
            BottomZoneLength = template.BottomZoneLength,
            BottomZoneSpacing = template.BottomZoneSpacing,
            BottomTieStartOffset = template.BottomTieStartOffset,
            TopTieEndOffset = template.TopTieEndOffset,

            CreateAdditionalTies = template.CreateAdditionalTies,
            AdditionalTieBarTypeId = template.AdditionalTieBarTypeId,
            AdditionalTieShapeId = template.AdditionalTieShapeId,
            AdditionalTieSpacing = template.AdditionalTieSpacing,
            AdditionalTieStartOffset = template.AdditionalTieStartOffset,
            AdditionalTieEndOffset = template.AdditionalTieEndOffset,

            ConnectionType = template.ConnectionType,
            BottomAnchor = template.BottomAnchor,
            BottomAnchorPlate = template.BottomAnchorPlate,
            BottomAnchorLength = template.BottomAnchorLength,
            BottomAnchorOutward = template.BottomAnchorOutward,
            AnchorPlateSide = template.AnchorPlateSide,
            AnchorPlateThickness = template.AnchorPlateThickness,
            SplitByStories = template.SplitByStories,

            TopCrank = template.TopCrank,
            TopSlabBend = template.TopSlabBend,
            TopSlabBendLength = template.TopSlabBendLength,

            CoverToTie = template.CoverToTie,
            AdditionalTieType = template.AdditionalTieType,
            AdditionalTieFlipHooks = template.AdditionalTieFlipHooks,

            AutoJoin = template.AutoJoin,
            JoinType = template.JoinType,
            FoundationDowels = template.FoundationDowels,
            FoundationDowelStraight = template.FoundationDowelStraight,
            CouplerTypeId = template.CouplerTypeId,
            MaxCrankOffset = template.MaxCrankOffset,

            WeightNote = template.WeightNote,
            WeightNoteCount = template.WeightNoteCount,
            CreateDocumentation = template.CreateDocumentation
        };

        // Two bars on each face are corners and the rest are interior. For example, BarsPerFace 4
        // gives 2 on both X and Y, while BarsPerFace 2 or less gives 0, matching CreateAs false
        // above.
        var interiorPerSide = Math.Max(0, candidate.BarsPerFace - 2);

        s.AsCountX = interiorPerSide;
        s.AsCountY = interiorPerSide;

        return s;
    }
}
