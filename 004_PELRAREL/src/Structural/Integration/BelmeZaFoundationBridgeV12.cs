/*
 * Wraps the foundation bridge so that the rebar it creates can be found and tagged. It records the
 * rebar ids before generating and collects the new ones for the host afterwards. It then tags them
 * in a second transaction and adds the tagged count to the message.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.Update;

namespace PELRAREL.Structural.Integration
{
    public sealed class BelmeZaFoundationBridgeV12
    {
        private readonly Document _doc;
        private readonly BelmeZaFoundationBridge _inner;

        public BelmeZaFoundationBridgeV12(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _inner = new BelmeZaFoundationBridge(doc);
        }

        public StructuralReinforcementRouteResult GenerateAndTag(FoundationReinforcementDemand demand)
        {
            // The snapshot must come before Generate; otherwise the new bars could not be told
            // apart from existing ones.
            var before = GeneratedRebarCollector.SnapshotIds(_doc);
            var result = _inner.Generate(demand);
            var created = GeneratedRebarCollector.CollectNew(_doc, before, demand.RevitElementId);

            using (var tx = new Transaction(_doc, "PELRAREL tag generated Foundation Rebar"))
            {
                tx.Start();
                // The tag gets the larger bottom demand and zero for the second value.
                new GeneratedRebarTagService().Tag(created.Cast<Element>(), demand.RevitElementId, "Foundation", Math.Max(demand.AsXBottomMm2PerM, demand.AsYBottomMm2PerM), 0, "1.2");
                tx.Commit();
            }

            // The count includes every new rebar collected for the host, whether or not the tag
            // service changed it.
            result.Message += $"; Tagged={created.Count}";
            return result;
        }
    }
}
