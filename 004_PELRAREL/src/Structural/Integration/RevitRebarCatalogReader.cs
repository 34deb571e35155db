using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PELRAREL.Structural.Integration
{
    /// <summary>
    /// Lists the document's rebar bar types as candidates, with the diameter converted from Revit's
    /// internal length units to millimetres.
    /// </summary>
    public sealed class RevitRebarCatalogReader
    {
        private readonly Document _doc;
        public RevitRebarCatalogReader(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

        public IReadOnlyList<RebarCandidate> Read()
        {
            // Types with a zero diameter are dropped, and the list is sorted by diameter, smallest
            // first.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .Select(x => new RebarCandidate
                {
                    RebarTypeIdValue = x.Id.Value,
                    Name = x.Name,
                    DiameterMm = UnitUtils.ConvertFromInternalUnits(x.BarNominalDiameter, UnitTypeId.Millimeters)
                })
                .Where(x => x.DiameterMm > 0)
                .OrderBy(x => x.DiameterMm)
                .ToList();
        }
    }
}
