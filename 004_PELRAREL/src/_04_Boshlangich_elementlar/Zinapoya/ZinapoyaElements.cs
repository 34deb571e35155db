/*
 * Groups the Revit elements made for one staircase into flight and landing lists. ForShape puts
 * the same single element into both lists, once per flight and once per landing of the model.
 * AllIds then yields each distinct element id once, flight ids first.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    public sealed class ZinapoyaElements
    {
        public List<Element> FlightSlabs = new List<Element>();
        public List<Element> LandingSlabs = new List<Element>();
        public string Tag;

        /// <summary>Wraps one shape element that stands for every flight and landing of the model.</summary>
        public static ZinapoyaElements ForShape(Element shape, ZinapoyaModel model, string tag)
        {
            ZinapoyaElements e = new ZinapoyaElements { Tag = tag };
            foreach (ZinapoyaFlight f in model.Flights) e.FlightSlabs.Add(shape);
            foreach (ZinapoyaLanding l in model.Landings) e.LandingSlabs.Add(shape);
            return e;
        }

        public IEnumerable<ElementId> AllIds
        {
            get
            {
                HashSet<ElementId> seen = new HashSet<ElementId>();
                // The shared set spans both loops, so repeated ids are dropped across lists too:
                // ForShape with 3 flights and 2 landings holds five entries but yields one id.
                foreach (Element e in FlightSlabs) if (seen.Add(e.Id)) yield return e.Id;
                foreach (Element e in LandingSlabs) if (seen.Add(e.Id)) yield return e.Id;
            }
        }
    }
}
