/*
 * Turns one column's design demand into Revit rebar. It first checks that the element is a
 * structural column and gets bar settings from a template provider. It then picks a longitudinal
 * bar type and counts from the project's rebar catalog for the required steel area, and runs the
 * longitudinal, tie and additional-tie services inside one transaction. Bar selection and geometry
 * happen before the transaction starts, and only element creation is inside it. The selection
 * figures and the number of created elements come back in a small result object.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Integration;

/// <summary>
/// Summary of one Generate call: areas are in mm², and Status is "PASS" or "ERROR" depending on
/// whether the bar selection passed.
/// </summary>
public sealed class BelmeZaColumnGenerationResult
{
    public int RevitElementId { get; set; }
    public double RequiredAsMm2 { get; set; }
    public double ProvidedAsMm2 { get; set; }
    public string BarTypeName { get; set; } = "";
    public int TotalBars { get; set; }
    /// <summary>
    /// Sum of the counts returned by the creation services, ties included, so it may differ from
    /// TotalBars.
    /// </summary>
    public int CreatedRebarCount { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// BelmeZa Column modullarini PELRAREL calculator/result pipeline bilan ulaydi.
/// Bu class UI ko‘rsatmaydi; Revit transaction ichida DLL genetor metodlarini ishlatadi.
/// </summary>
public sealed class BelmeZaColumnBridge
{
    private readonly Document _doc;
    private readonly IBelmeZaColumnTemplateProvider _templateProvider;

    public BelmeZaColumnBridge(Document doc, IBelmeZaColumnTemplateProvider templateProvider)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _templateProvider = templateProvider ?? throw new ArgumentNullException(nameof(templateProvider));
    }

    /// <summary>
    /// Throws InvalidOperationException when the element is missing or is not a structural column,
    /// or when the template is absent or unusable. Otherwise it creates bars even when the
    /// selection does not pass, and reports that case as "ERROR".
    /// </summary>
    public BelmeZaColumnGenerationResult Generate(FrameRcMemberDesignResult demand)
    {
        if (demand is null) throw new ArgumentNullException(nameof(demand));

        // The cast gives null both for a missing element and for any element that is not a
        // FamilyInstance, so both cases throw the same message as the category check below.
        var column = _doc.GetElement(new ElementId((long)demand.RevitElementId)) as FamilyInstance
            ?? throw new InvalidOperationException($"ElementId {demand.RevitElementId}: Structural Column emas.");

        if (column.Category is null || column.Category.Id.Value != (long)BuiltInCategory.OST_StructuralColumns)
            throw new InvalidOperationException($"ElementId {demand.RevitElementId}: Structural Column emas.");

        // A provider may return null, for example when its dialog is cancelled, and that aborts
        // the whole generation.
        var template = _templateProvider.GetTemplate(_doc, column)
            ?? throw new InvalidOperationException("BelmeZa Column template/settings тайёр эмас.");

        if (!template.IsUsable)
            throw new InvalidOperationException("BelmeZa Column template/settings тайёр эмас.");

        var candidates = new RevitRebarCatalogReader(_doc).Read();
        // The selector supplies the bar type id, the per-face intermediate counts, the provided
        // area, the total bar count and the pass flag used below.
        var selection = RectangularColumnRebarSelector.Select(
            demand.RequiredLongitudinalAsMm2,
            candidates,
            null);

        var barType = _doc.GetElement(new ElementId(selection.RebarTypeIdValue)) as RebarBarType
            ?? throw new InvalidOperationException("Tanlangan RebarBarType topilmadi.");

        // These writes change the template's own settings object; the form provider hands out a
        // fresh clone on each call, so its cached settings stay unchanged.
        var settings = template.Settings;
        settings.CreateAu = true;
        settings.AuBarTypeId = barType.Id;
        // Intermediate bars are requested whenever either face count is positive; for example,
        // AsCountX 0 with AsCountY 1 still enables them.
        settings.CreateAs = selection.AsCountX > 0 || selection.AsCountY > 0;
        settings.AsBarTypeId = barType.Id;
        settings.AsCountX = selection.AsCountX;
        settings.AsCountY = selection.AsCountY;

        // Geometry is read after the bar settings are final and before the transaction opens, so
        // reading it changes nothing in the model.
        var geometry = new ColumnGeometryService(_doc, column)
            .GetGeometry(settings);

        int createdCount = 0;

        using (var tr = new Transaction(_doc, "PELRAREL Structural → BelmeZa Column"))
        {
            tr.Start();

            // Always true here because CreateAu was set above, so longitudinal bars are created on
            // every call.
            if (settings.CreateAu || settings.CreateAs)
            {
                var longitudinalService = new ColumnLongitudinalBarService(_doc, column);
                var longitudinal = longitudinalService.Create(geometry, settings);
                createdCount += longitudinal?.Count ?? 0;
            }

            // Ties and additional ties follow the template's own switches; the bridge does not
            // change them.
            if (settings.CreateTies)
            {
                var tieService = new ColumnTieService(_doc, column);
                var ties = tieService.Create(geometry, settings);
                createdCount += ties?.Count ?? 0;
            }

            if (settings.CreateAdditionalTies)
            {
                var additionalService = new ColumnAdditionalTieService(_doc, column);
                var additionalTies = additionalService.Create(geometry, settings);
                createdCount += additionalTies?.Count ?? 0;
            }

            // If any service throws before Commit, the transaction is disposed uncommitted and
            // Revit rolls back everything created inside it.
            tr.Commit();
        }

        return new BelmeZaColumnGenerationResult
        {
            RevitElementId = demand.RevitElementId,
            RequiredAsMm2 = demand.RequiredLongitudinalAsMm2,
            ProvidedAsMm2 = selection.ProvidedAreaMm2,
            BarTypeName = selection.RebarTypeName,
            TotalBars = selection.TotalBarCount,
            CreatedRebarCount = createdCount,
            Status = selection.Passed ? "PASS" : "ERROR"
        };
    }
}
