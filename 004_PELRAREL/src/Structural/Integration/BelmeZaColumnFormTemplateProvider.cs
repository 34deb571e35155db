/*
 * Supplies column rebar settings by showing the BelmeZa column form as a modal dialog and, by
 * default, remembering the confirmed settings for later columns. The first confirmed dialog fills
 * a private cache, and while reuse is on, later calls skip the dialog and return a copy of that
 * cache. Each template gets its own copy made by Clone, so callers may change the settings they
 * receive without touching the cache or each other. Clone is also used by the V25 settings mapper.
 */
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using System.Windows.Forms;

namespace PELRAREL.Structural.Integration;

/// <summary>
/// Temporary bridge:
/// Revit UI'dagi mavjud BelmeZa ColumnRebarForm dan foydalanadi.
/// </summary>
public sealed class BelmeZaColumnFormTemplateProvider : IBelmeZaColumnTemplateProvider
{
    /// <summary>
    /// When false, the dialog is shown on every call, but the cache is still overwritten after each
    /// confirmed dialog.
    /// </summary>
    public bool ReuseSettingsForNextColumns { get; set; } = true;

    /// <summary>
    /// Stays null until a dialog is confirmed with non-null settings; this class never clears it.
    /// </summary>
    private ColumnRebarSettings? _cached;

    /// <summary>
    /// Returns null when the dialog closes with any result other than OK or yields no settings;
    /// BelmeZaColumnBridge turns that null into an InvalidOperationException.
    /// </summary>
    public BelmeZaColumnTemplate? GetTemplate(Document doc, FamilyInstance column)
    {
        if (ReuseSettingsForNextColumns && _cached is not null)
        {
            return new BelmeZaColumnTemplate
            {
                Settings = Clone(_cached)
            };
        }

        // The form is disposed when the method returns, so its settings are copied into the cache
        // before that happens.
        using var form = new ColumnRebarForm(doc, column);

        var result = form.ShowDialog();
        if (result != DialogResult.OK)
            return null;

        var settings = form.Settings;
        if (settings is null)
            return null;

        // The cache keeps its own copy and the caller receives a second one, so later edits to the
        // form's object or to the returned settings do not reach the cache.
        _cached = Clone(settings);

        return new BelmeZaColumnTemplate
        {
            Settings = Clone(_cached)
        };
    }

    /// <summary>
    /// This copy, which the V25 mapper also uses, leaves out AsYBarTypeId and RoundBarCount, so
    /// the selected bar type and counts decide the longitudinal bars.
    /// </summary>
    internal static ColumnRebarSettings Clone(ColumnRebarSettings s)
    {
        // A null input gives null despite the non-nullable return type.
        if (s is null) return null!;

        // Fields are copied one by one, so any ColumnRebarSettings member not listed here keeps
        // its default value in the copy.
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
