/*
 * Element source that yields every supported reinforcement element visible in the stored view, by
 * delegating to the shared reinforcement collector.
 */
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Processing
{
    public class AllElementsProcessor : ElementsProcessor
    {
        public AllElementsProcessor(
            Document doc,
            View view,
            ReinforcementCollectorService collector)
            : base(doc, view, collector)
        {
        }

        /// <summary>
        /// The list comes back deduplicated by element id and ordered by reinforcement class, as
        /// GetAllReinforcementOnView builds it.
        /// </summary>
        public override IList<Element> GetElements()
        {
            return Collector
                .GetAllReinforcementOnView(View);
        }
    }
}
