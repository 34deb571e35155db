/*
 * Gathers reinforcement elements either from what a view shows or from a list of selected ids, and
 * also finds couplers in a view. The view query runs one view-scoped collector per supported
 * class, appends the results in a fixed class order, then removes repeated ids. The selection path
 * keeps the selection's order and drops ids that are missing or that IsSupported rejects.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class ReinforcementCollectorService
    {
        private readonly Document _doc;

        public ReinforcementCollectorService(
            Document doc)
        {
            _doc = doc;
        }

        public IList<Element> GetAllReinforcementOnView(
            View view)
        {
            List<Element> result = new List<Element>();

            // The order of these calls sets the output order: rebars, rebar-in-system, containers,
            // area reinforcement, path reinforcement, then fabric sheets.
            AddElements<Rebar>(result, view);
            AddElements<RebarInSystem>(result, view);
            AddElements<RebarContainer>(result, view);
            AddElements<AreaReinforcement>(result, view);
            AddElements<PathReinforcement>(result, view);
            AddElements<FabricSheet>(result, view);

            // GroupBy yields groups in order of first appearance. Taking the first element of each
            // group therefore removes repeated ids while keeping the class order above.
            return result
                .GroupBy(x => x.Id.Value)
                .Select(x => x.First())
                .ToList();
        }

        public IList<RebarCoupler> GetCouplersOnView(View view)
        {
            // The view must be non-null, since its Id scopes the collector. Couplers are collected
            // here because the six-class query above does not include them.
            return new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(RebarCoupler))
                .WhereElementIsNotElementType()
                .Cast<RebarCoupler>()
                .ToList();
        }

        public IList<Element> GetSelectedReinforcement(
            ICollection<ElementId> selectedIds)
        {
            List<Element> result = new List<Element>();

            // selectedIds must not be null. No deduplication happens here, so an id listed twice
            // yields its element twice.
            foreach (ElementId id in selectedIds)
            {
                Element element = _doc.GetElement(id);

                if (element != null && IsSupported(element))
                {
                    result.Add(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Couplers are not in this list, so a selected coupler is dropped by
        /// GetSelectedReinforcement.
        /// </summary>
        public bool IsSupported(Element element)
        {
            return element is Rebar ||
                   element is RebarInSystem ||
                   element is RebarContainer ||
                   element is AreaReinforcement ||
                   element is PathReinforcement ||
                   element is FabricSheet;
        }

        private void AddElements<T>(
            List<Element> result,
            View view)
            where T : Element
        {
            // Scoping the collector by view id limits results to elements visible in that view.
            // Excluding element types keeps only placed instances.
            FilteredElementCollector collector =
                new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(T))
                    .WhereElementIsNotElementType();

            foreach (Element element in
                collector.ToElements())
            {
                result.Add(element);
            }
        }
    }
}
