using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;

namespace PELRAREL.Structural.Integration;

public sealed class BelmeZaColumnSettingsMapperV25
{
    /// <summary>
    /// The template is copied, so the caller's settings are never changed; only the longitudinal
    /// bar fields are overwritten.
    /// </summary>
    public ColumnRebarSettings Map(
        ColumnReinforcementCandidateV24 candidate,
        RebarBarType longitudinalBarType,
        ColumnRebarSettings template)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        if (longitudinalBarType is null) throw new ArgumentNullException(nameof(longitudinalBarType));
        if (template is null) throw new ArgumentNullException(nameof(template));

        var s = CloneTemplate(template);

        s.CreateAu = true;
        s.AuBarTypeId = longitudinalBarType.Id;

        // The first 4 bars are taken as the corner bars; intermediate bars are enabled only above
        // 4.
        s.CreateAs = candidate.TotalBars > 4;
        s.AsBarTypeId = longitudinalBarType.Id;

        // For example, 10 bars leave 6, which gives 3 pairs, so AsCountX = 1 and AsCountY = 2. An
        // odd leftover bar is dropped by integer division.
        var remainingBars = Math.Max(0, candidate.TotalBars - 4);
        var perSidePairs = remainingBars / 2;

        s.AsCountX = perSidePairs / 2;
        s.AsCountY = perSidePairs - s.AsCountX;

        return s;
    }

    private static ColumnRebarSettings CloneTemplate(ColumnRebarSettings s)
    {
        return new ColumnRebarSettings
        {
            CreateAu = s.CreateAu,
            AuBarTypeId = s.AuBarTypeId,
            CreateAs = s.CreateAs,
            AsBarTypeId = s.AsBarTypeId,
            AsCountX = s.AsCountX,
            AsCountY = s.AsCountY,

            BottomOffset = s.BottomOffset,
            LapLength = s.LapLength,
            BottomCover = s.BottomCover,
            TopCover = s.TopCover,
            SideCover = s.SideCover,

            TopTerminationType = s.TopTerminationType,
            TopExtensionLength = s.TopExtensionLength,

            CreateTies = s.CreateTies,
            TieBarTypeId = s.TieBarTypeId,
            TieShapeId = s.TieShapeId,
            TieSpacing = s.TieSpacing,
            TopZoneLength = s.TopZoneLength,
            TopZoneSpacing = s.TopZoneSpacing,
            BottomZoneLength = s.BottomZoneLength,
            BottomZoneSpacing = s.BottomZoneSpacing,
            BottomTieStartOffset = s.BottomTieStartOffset,
            TopTieEndOffset = s.TopTieEndOffset,

            CreateAdditionalTies = s.CreateAdditionalTies,
            AdditionalTieBarTypeId = s.AdditionalTieBarTypeId,
            AdditionalTieShapeId = s.AdditionalTieShapeId,
            AdditionalTieSpacing = s.AdditionalTieSpacing,
            AdditionalTieStartOffset = s.AdditionalTieStartOffset,
            AdditionalTieEndOffset = s.AdditionalTieEndOffset,

            ConnectionType = s.ConnectionType,
            BottomAnchor = s.BottomAnchor,
            BottomAnchorPlate = s.BottomAnchorPlate,
            BottomAnchorLength = s.BottomAnchorLength,
            BottomAnchorOutward = s.BottomAnchorOutward,
            AnchorPlateSide = s.AnchorPlateSide,
            AnchorPlateThickness = s.AnchorPlateThickness,
            SplitByStories = s.SplitByStories,

            TopCrank = s.TopCrank,
            TopSlabBend = s.TopSlabBend,
            TopSlabBendLength = s.TopSlabBendLength,

            CoverToTie = s.CoverToTie,
            AdditionalTieType = s.AdditionalTieType,
            AdditionalTieFlipHooks = s.AdditionalTieFlipHooks,

            AutoJoin = s.AutoJoin,
            JoinType = s.JoinType,
            FoundationDowels = s.FoundationDowels,
            FoundationDowelStraight = s.FoundationDowelStraight,
            CouplerTypeId = s.CouplerTypeId,
            MaxCrankOffset = s.MaxCrankOffset,

            WeightNote = s.WeightNote,
            WeightNoteCount = s.WeightNoteCount,
            CreateDocumentation = s.CreateDocumentation
        };
    }
}
