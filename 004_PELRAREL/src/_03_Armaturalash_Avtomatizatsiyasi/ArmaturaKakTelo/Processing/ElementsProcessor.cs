/*
 * Abstract base for element sources. It stores the document, a view and the reinforcement
 * collector for subclasses, and each subclass decides through GetElements which elements a run
 * works on.
 */
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Processing
{
    public abstract class ElementsProcessor
    {
        protected readonly Document Doc;
        protected readonly View View;
        protected readonly ReinforcementCollectorService Collector;

        protected ElementsProcessor(
            Document doc,
            View view,
            ReinforcementCollectorService collector)
        {
            Doc = doc;
            View = view;
            Collector = collector;
        }

        /// <summary>
        /// The subclasses shown build a new list on every call, so a caller may modify the result.
        /// </summary>
        public abstract IList<Element> GetElements();
    }
}
