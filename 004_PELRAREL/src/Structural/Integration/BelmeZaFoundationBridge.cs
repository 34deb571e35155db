/*
 * Places foundation reinforcement from per-metre area demands. It checks the host's category,
 * reads the document's rebar bar types and picks a bottom grid and a top grid with
 * FoundationGridSelector. It then finds a straight standard shape and creates the bars in one
 * transaction through FoundationReinforcementService. The returned summary records the chosen
 * diameters and spacings and the counts created per direction and layer.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Umumiy;

namespace PELRAREL.Structural.Integration
{
    /// <summary>
    /// Required areas are in mm² per metre for each direction and face; the element id is a Revit
    /// id value.
    /// </summary>
    public sealed class FoundationReinforcementDemand
    {
        public int RevitElementId { get; set; }
        public double AsXBottomMm2PerM { get; set; }
        public double AsYBottomMm2PerM { get; set; }
        public double AsXTopMm2PerM { get; set; }
        public double AsYTopMm2PerM { get; set; }
        public bool PunchingWarning { get; set; }
    }

    public sealed class BelmeZaFoundationBridge
    {
        private readonly Document _doc;
        /// <summary>
        /// Covers are in millimetres and can be changed before Generate is called.
        /// </summary>
        public double BottomCoverMm { get; set; } = 50;
        public double TopCoverMm { get; set; } = 40;
        public double SideCoverMm { get; set; } = 50;

        public BelmeZaFoundationBridge(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

        public StructuralReinforcementRouteResult Generate(FoundationReinforcementDemand demand)
        {
            var host = _doc.GetElement(new ElementId(demand.RevitElementId));
            if (host == null) throw new InvalidOperationException("Foundation host topilmadi.");
            // The host category id must equal one of two fixed values; any other category, or no
            // category, throws before anything is created.
            if (host.Category == null || (host.Category.Id.Value != -2001300 && host.Category.Id.Value != -2000032)) throw new InvalidOperationException("Host Foundation/Floor emas.");

            var candidates = new RevitRebarCatalogReader(_doc).Read();
            // Each layer uses one grid in both directions, sized for the larger direction; for
            // example X=600 and Y=450 size the bottom grid for 600.
            double controllingBottom = Math.Max(demand.AsXBottomMm2PerM, demand.AsYBottomMm2PerM);
            double controllingTop = Math.Max(demand.AsXTopMm2PerM, demand.AsYTopMm2PerM);
            var bottom = FoundationGridSelector.Select(controllingBottom, candidates, 100, 300, 10);
            // A top demand of zero is raised to 1, so a top grid is always selected and created.
            var top = FoundationGridSelector.Select(Math.Max(1, controllingTop), candidates, 100, 300, 10);

            var bottomType = _doc.GetElement(new ElementId(bottom.RebarTypeIdValue)) as RebarBarType;
            var topType = _doc.GetElement(new ElementId(top.RebarTypeIdValue)) as RebarBarType;
            // The first standard, straight-line shape in name order is used, so the choice stays
            // the same between runs.
            var shape = new FilteredElementCollector(_doc).OfClass(typeof(RebarShape)).Cast<RebarShape>()
                .Where(x => x.RebarStyle == RebarStyle.Standard && x.SimpleLine)
                .OrderBy(x => x.Name)
                .FirstOrDefault();
            // All three must resolve; otherwise nothing is created.
            if (bottomType == null || topType == null || shape == null) throw new InvalidOperationException("Foundation учун RebarBarType/RebarShape тайёр эмас.");

            FoundationReinforcementResult result;
            using (var tx = new Transaction(_doc, "PELRAREL Structural → BelmeZa Foundation"))
            {
                tx.Start();
                var service = new FoundationReinforcementService(_doc);
                // If Create throws, Commit is skipped and the exception leaves Generate.
                result = service.Create(host, bottomType, topType, bottom.SpacingMm, top.SpacingMm, BottomCoverMm, TopCoverMm, SideCoverMm, shape);
                tx.Commit();
            }

            // The status comes only from the punching flag, not from how many bars were created.
            return new StructuralReinforcementRouteResult
            {
                RevitElementId = demand.RevitElementId,
                Kind = "Foundation"
                , Status = demand.PunchingWarning ? "WARNING" : "PASS"
                , Message = $"Bottom Ø{bottom.DiameterMm:0} @{bottom.SpacingMm:0}; Top Ø{top.DiameterMm:0} @{top.SpacingMm:0}; Created sets/bars: BX={result.BottomX}, BY={result.BottomY}, TX={result.TopX}, TY={result.TopY}; Punching={(demand.PunchingWarning ? "CHECK" : "OK")}"
            };
        }
    }
}
