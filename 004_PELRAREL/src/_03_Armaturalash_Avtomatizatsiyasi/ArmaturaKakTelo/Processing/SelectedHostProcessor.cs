/*
 * Expands a selection of host elements into the reinforcement they carry. For each selected id
 * that resolves to an element, it asks the rebar collector for rebars, rebar containers and
 * rebar-in-system elements whose host id equals that element's id. It appends each of them to one
 * shared result list. Selected ids are deduplicated by their long value before any query, and
 * results are deduplicated by element id, so repeated ids or overlapping results never produce
 * duplicate entries.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Processing
{
    public class SelectedHostProcessor
    {
        private readonly Document _doc;
        private readonly RebarCollectorService _rebarCollector;

        public SelectedHostProcessor(
            Document doc,
            RebarCollectorService rebarCollector)
        {
            _doc = doc;
            _rebarCollector = rebarCollector;
        }

        /// <summary>
        /// Null input returns an empty list. Ids that no longer resolve to an element are skipped
        /// before they are recorded as processed.
        /// </summary>
        public IList<Element> GetReinforcementFromHosts(
            ICollection<ElementId> selectedIds)
        {
            List<Element> result = new List<Element>();

            if (selectedIds == null)
            {
                return result;
            }

            HashSet<long> processedHostIds =
                new HashSet<long>();

            foreach (ElementId id in selectedIds)
            {
                Element element =
                    _doc.GetElement(id);

                if (element == null)
                {
                    continue;
                }

                // HashSet.Add returns false for an id it already holds, so a host listed twice in
                // the selection is queried only once.
                if (!processedHostIds.Add(id.Value))
                {
                    continue;
                }

                // The order of these three calls fixes the output order for each host: rebars
                // first, then containers, then rebar-in-system elements.
                AddRebars(
                    element,
                    result);

                AddContainers(
                    element,
                    result);

                AddRebarInSystem(
                    element,
                    result);
            }

            return result;
        }

        private void AddRebars(
            Element host,
            List<Element> result)
        {
            foreach (Rebar rebar in
                _rebarCollector.GetRebarsInHost(host))
            {
                AddUnique(
                    rebar,
                    result);
            }
        }

        private void AddContainers(
            Element host,
            List<Element> result)
        {
            foreach (RebarContainer container in
                _rebarCollector.GetContainersInHost(host))
            {
                AddUnique(
                    container,
                    result);
            }
        }

        private void AddRebarInSystem(
            Element host,
            List<Element> result)
        {
            foreach (RebarInSystem rebar in
                _rebarCollector.GetRebarInSystemInHost(host))
            {
                AddUnique(
                    rebar,
                    result);
            }
        }

        /// <summary>
        /// This is a linear scan of the result by id, so each insert costs time proportional to the
        /// current result size, and a whole run grows with the square of the result count.
        /// </summary>
        private void AddUnique(
            Element element,
            List<Element> result)
        {
            foreach (Element item in result)
            {
                if (item.Id == element.Id)
                {
                    return;
                }
            }

            result.Add(element);
        }
    }
}
