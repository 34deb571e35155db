/*
 * Sets the unobscured state of every rebar coupler the collector finds in a view, one coupler at a
 * time, and returns how many succeeded. A failure does not stop the loop; instead it adds a
 * message containing the coupler's id to the errors list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class RebarCouplerService
    {
        private readonly ReinforcementCollectorService _collector;
        private readonly RebarVisibilityService _visibility;

        public RebarCouplerService(
            ReinforcementCollectorService collector,
            RebarVisibilityService visibility)
        {
            _collector = collector;
            _visibility = visibility;
        }

        public int Process(
            View view,
            bool unobscured,
            out List<string> errors)
        {
            // Errors is always a new list, empty when every coupler succeeds, so callers can loop
            // over it without a null check.
            errors = new List<string>();

            IList<RebarCoupler> couplers =
                _collector.GetCouplersOnView(view);

            int count = 0;

            foreach (RebarCoupler coupler in couplers)
            {
                string error;

                if (_visibility.SetCouplerUnobscured(
                        coupler,
                        view,
                        unobscured,
                        out error))
                {
                    count++;
                }
                else
                {
                    errors.Add(
                        "Боғловчи" +
                        coupler.Id.Value + ": " + error);
                }
            }

            // The returned count plus errors.Count equals the number of couplers found. For
            // example, 5 couplers with 1 failure return 4 and one message.
            return count;
        }
    }
}
