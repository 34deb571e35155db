/*
 * Decides whether a view can be worked on and gives the reason when it cannot. A null view, a view
 * template, and schedule, sheet, legend or report views are refused. Every other view type,
 * including 3D, plan and section views, passes.
 */
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class RebarValidationService
    {
        public bool CanProcessView(
            View view,
            out string error)
        {
            // error is null whenever the method returns true.
            error = null;

            if (view == null)
            {
                error = "Актив кўриниш топилмади.";
                return false;
            }

            // Templates are refused before the view type is checked, so a template of an otherwise
            // allowed type still fails.
            if (view.IsTemplate)
            {
                error =
                    "Кўриниш шаблонини ўзгартириб бўлмайди.";

                return false;
            }

            if (
                view.ViewType == ViewType.Schedule ||
                view.ViewType == ViewType.DrawingSheet ||
                view.ViewType == ViewType.Legend ||
                view.ViewType == ViewType.Report)
            {
                error =
                    "Мазкур кўриниш тури қўллаб " +
                    "қувватланмайди.";

                return false;
            }

            return true;
        }
    }
}
