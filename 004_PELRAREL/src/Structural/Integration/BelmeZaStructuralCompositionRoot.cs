/*
 * Builds the Revit-dependent demand generator from the document and a column template provider.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;
using PELRAREL.Structural.Workflow;

namespace PELRAREL.Structural.Integration
{
    /// <summary>
    /// Composition root for Revit-dependent bridges.
    /// </summary>
    public sealed class BelmeZaStructuralCompositionRoot
    {
        private readonly Document _doc;
        private readonly IBelmeZaColumnTemplateProvider _columnTemplateProvider;

        public BelmeZaStructuralCompositionRoot(Document doc, IBelmeZaColumnTemplateProvider columnTemplateProvider)
        {
            _doc = doc;
            _columnTemplateProvider = columnTemplateProvider;
        }

        /// <summary>
        /// Only a column generator is supplied here. Each column demand goes to GenerateAndTag on a
        /// single bridge instance made per call of this method.
        /// </summary>
        public IStructuralDemandGenerator BuildDemandGenerator()
        {
            var column = new BelmeZaColumnBridgeV11(_doc, _columnTemplateProvider);
            return new UnifiedDemandGenerator(
                columnGenerator: demand => column.GenerateAndTag(demand));
        }
    }
}
