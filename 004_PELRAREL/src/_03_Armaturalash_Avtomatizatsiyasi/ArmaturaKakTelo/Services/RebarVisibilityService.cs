/*
 * Sets the unobscured state of reinforcement and couplers in a given view, returning false with a
 * message instead of throwing. SetUnobscured checks the element and the view, then tries casts to
 * the six supported reinforcement classes in a fixed order and calls the first match's
 * SetUnobscuredInView. SetCouplerUnobscured does the same for a single coupler. The orchestrating
 * service calls both inside its open transaction, because they change the model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class RebarVisibilityService
    {
        public bool SetUnobscured(
            Element element,
            View view,
            bool value,
            out string error)
        {
            // On success error stays null, and every false return sets a message.
            error = null;

            if (element == null)
            {
                error = "Элемент не найден.";
                return false;
            }

            if (view == null)
            {
                error = "Вид не найден.";
                return false;
            }

            // Exceptions from the Revit calls become a false result carrying only the exception
            // message, so one failing element does not end the caller's loop.
            try
            {
                // Each match returns immediately, so an element receives at most one
                // SetUnobscuredInView call.
                Rebar rebar =
                    element as Rebar;

                if (rebar != null)
                {
                    rebar.SetUnobscuredInView(
                        view,
                        value);

                    return true;
                }

                RebarInSystem rebarInSystem =
                    element as RebarInSystem;

                if (rebarInSystem != null)
                {
                    rebarInSystem.SetUnobscuredInView(
                        view,
                        value);

                    return true;
                }

                RebarContainer container =
                    element as RebarContainer;

                if (container != null)
                {
                    container.SetUnobscuredInView(
                        view,
                        value);

                    return true;
                }

                AreaReinforcement areaReinforcement =
                    element as AreaReinforcement;

                if (areaReinforcement != null)
                {
                    areaReinforcement.SetUnobscuredInView(
                        view,
                        value);

                    return true;
                }

                PathReinforcement pathReinforcement =
                    element as PathReinforcement;

                if (pathReinforcement != null)
                {
                    pathReinforcement.SetUnobscuredInView(
                        view,
                        value);

                    return true;
                }

                FabricSheet fabricSheet =
                    element as FabricSheet;

                if (fabricSheet != null)
                {
                    fabricSheet.SetUnobscuredInView(
                        view,
                        value);

                    return true;
                }

                // Any element outside the six classes, for example a coupler passed here, ends
                // with this message.
                error = "Қўлланилмайдиган арматура тури.";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unlike SetUnobscured, this method does not check the view. Any exception the Revit call
        /// raises for a given view is caught and returned as the message.
        /// </summary>
        public bool SetCouplerUnobscured(
            RebarCoupler coupler,
            View view,
            bool value,
            out string error)
        {
            error = null;

            if (coupler == null)
            {
                error = "Боғловчи топилмади.";
                return false;
            }

            try
            {
                coupler.SetUnobscuredInView(
                    view,
                    value);

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
