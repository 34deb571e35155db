/*
 * Element source limited to the ids the caller selected, keeping only ids that resolve to
 * supported reinforcement classes.
 */
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Processing
{
    public class SelectedElementsProcessor : ElementsProcessor
    {
        /// <summary>
        /// This may be null or empty, and both cases yield an empty list without reaching the
        /// collector.
        /// </summary>
        private readonly ICollection<ElementId> _selectedIds;

        public SelectedElementsProcessor(
            Document doc,
            View view,
            ReinforcementCollectorService collector,
            ICollection<ElementId> selectedIds)
            : base(doc, view, collector)
        {
            _selectedIds = selectedIds;
        }

        public override IList<Element> GetElements()
        {
            // This guard is needed because the collector loops over the collection directly, and a
            // null collection would throw there.
            if (_selectedIds == null ||
                _selectedIds.Count == 0)
            {
                return new List<Element>();
            }

            return Collector
                .GetSelectedReinforcement(_selectedIds);
        }
    }
}
