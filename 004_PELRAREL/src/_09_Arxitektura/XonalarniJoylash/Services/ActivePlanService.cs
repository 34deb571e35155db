using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Services
{
    public static class ActivePlanService
    {
        /// <summary>
        /// The phase the plan shows (its «Phase» parameter); a plan without one falls back to the
        /// project's last phase, where new rooms are placed by default. Null when the project has
        /// no phase.
        /// </summary>
        public static Phase GetViewPhase(Document doc, View view)
        {
            Parameter p = view?.get_Parameter(BuiltInParameter.VIEW_PHASE);
            if (p != null && p.HasValue && doc.GetElement(p.AsElementId()) is Phase phase)
                return phase;
            return doc.Phases.Size > 0 ? doc.Phases.Cast<Phase>().Last() : null;
        }
    }
}
