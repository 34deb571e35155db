using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.RevitAdapter;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PELRAREL.Structural.Workflow;

public sealed class ShnqColumnExecutionSummaryV26
{
    public int Success { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }
    public List<string> Messages { get; set; } = new();
}

/// <summary>
/// Creates rebar without deleting existing bars, so running it twice on a column adds a second set.
/// </summary>
public sealed class ShnqColumnExecutionCoordinatorV26
{
    private readonly Document _doc;
    public ShnqColumnExecutionCoordinatorV26(Document doc) { _doc = doc; }

    public ShnqColumnExecutionSummaryV26 Execute(IReadOnlyList<ShnqColumnDesignRowV26> rows, ColumnRebarSettings template)
    {
        var summary = new ShnqColumnExecutionSummaryV26();
        foreach (var row in rows)
        {
            if (row.Status != "READY_TO_DETAIL" || row.Uniaxial?.Best == null)
            {
                summary.Skipped++;
                continue;
            }

            var element = _doc.GetElement(new ElementId(row.Demand.RevitElementId)) as FamilyInstance;
            // A missing or non-FamilyInstance element counts as an error but adds no message.
            if (element == null) { summary.Errors++; continue; }
            try
            {
                var barType = FindBarType(row.Uniaxial.Best.BarDiameterMm) ?? throw new InvalidOperationException("Required longitudinal RebarBarType not found.");
                var settings = new BelmeZaColumnSettingsMapperV26().Map(row.Uniaxial.Best, barType, template);
                // Geometry is read before the transaction starts, so a geometry failure leaves the
                // document unchanged.
                var geometry = new ColumnGeometryService(_doc, element).GetGeometry(settings);
                var created = new List<Rebar>();
                using (var tx = new Transaction(_doc, "PELRAREL SHNQ Column v2.6"))
                {
                    tx.Start();
                    if (settings.CreateAu || settings.CreateAs)
                    {
                        var rebars = new ColumnLongitudinalBarService(_doc, element).Create(geometry, settings);
                        if (rebars != null) created.AddRange(rebars.Where(x => x != null));
                    }
                    if (settings.CreateTies)
                    {
                        var rebars = new ColumnTieService(_doc, element).Create(geometry, settings);
                        if (rebars != null) created.AddRange(rebars.Where(x => x != null));
                    }
                    if (settings.CreateAdditionalTies)
                    {
                        var rebars = new ColumnAdditionalTieService(_doc, element).Create(geometry, settings);
                        if (rebars != null) created.AddRange(rebars.Where(x => x != null));
                    }
                    // Commits even if nothing was created; Success is still counted with a count
                    // of 0 Rebar.
                    tx.Commit();
                }
                summary.Success++;
                summary.Messages.Add($"Element {row.Demand.RevitElementId}: {created.Count} Rebar.");
            }
            catch (Exception ex)
            {
                summary.Errors++;
                summary.Messages.Add($"Element {row.Demand.RevitElementId}: {ex.Message}");
            }
        }
        return summary;
    }

    private RebarBarType? FindBarType(double diameterMm)
        => new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .OrderBy(x => Math.Abs(x.BarNominalDiameter * 304.8 - diameterMm))
            .FirstOrDefault(x => Math.Abs(x.BarNominalDiameter * 304.8 - diameterMm) <= 0.6);
}
