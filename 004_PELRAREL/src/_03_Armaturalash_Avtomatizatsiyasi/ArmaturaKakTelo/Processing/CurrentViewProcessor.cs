/*
 * Element source for the stored view that returns every supported reinforcement element the
 * collector finds in it, the same query as the all-elements source.
 */
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Processing
{
    public class CurrentViewProcessor : ElementsProcessor
    {
        public CurrentViewProcessor(
            Document doc,
            View view,
            ReinforcementCollectorService collector)
            : base(doc, view, collector)
        {
        }

        /// <summary>
        /// Each call queries the document again, so changes made since an earlier call are
        /// reflected.
        /// </summary>
        public override IList<Element> GetElements()
        {
            return Collector
                .GetAllReinforcementOnView(View);
        }
    }
}
