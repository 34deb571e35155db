/*
 * Wraps BelmeZaColumnBridge so that the rebar it creates is also tagged. It snapshots the ids of
 * every Rebar in the document and then runs generation, which commits its own transaction. Next it
 * collects the Rebar elements whose ids are new and tags them in a second transaction. The outcome
 * is a route result whose message carries the generated and tagged counts and the required and
 * provided areas.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Update;
using System.Linq;

namespace PELRAREL.Structural.Integration;

public sealed class BelmeZaColumnBridgeV11
{
    private readonly Document _doc;
    private readonly IBelmeZaColumnTemplateProvider _templateProvider;

    public BelmeZaColumnBridgeV11(
        Document doc,
        IBelmeZaColumnTemplateProvider templateProvider)
    {
        _doc = doc;
        _templateProvider = templateProvider;
    }

    public StructuralReinforcementRouteResult GenerateAndTag(
        FrameRcMemberDesignResult demand)
    {
        // The snapshot must be taken before Generate; taken after, it would already contain the
        // new bars and nothing would be collected for tagging.
        var before = GeneratedRebarCollector.SnapshotIds(_doc);

        var bridge = new BelmeZaColumnBridge(_doc, _templateProvider);
        var result = bridge.Generate(demand);

        // The difference holds every Rebar added since the snapshot, not only the bars belonging
        // to this column.
        var created = GeneratedRebarCollector.CollectNew(
            _doc,
            before,
            demand.RevitElementId);

        using var tr = new Transaction(_doc, "PELRAREL tag generated Column Rebar");
        tr.Start();

        // The version text "1.1" is passed along with the demand's required longitudinal and
        // transverse area values.
        new GeneratedRebarTagService().Tag(
            created.Cast<Element>(),
            demand.RevitElementId,
            "Column",
            demand.RequiredLongitudinalAsMm2,
            demand.RequiredAswPerSmm2PerMm,
            "1.1");

        tr.Commit();

        // Tagged reports how many collected bars were handed to the tag service.
        return new StructuralReinforcementRouteResult
        {
            RevitElementId = demand.RevitElementId,
            Kind = "Column",
            Status = result.Status,
            Message = $"Generated={result.CreatedRebarCount}; Tagged={created.Count}; " +
                      $"As req={result.RequiredAsMm2:0.#}; As prov={result.ProvidedAsMm2:0.#}"
        };
    }
}
