/*
 * Applies an unobscured setting to a single reinforcement element in a 3D view and reports the
 * outcome as a bool plus a message. It rejects non-3D views and null elements, then makes sure the
 * view's detail level is Fine. Next it finds the element's reinforcement class by trying casts in
 * a fixed order and calls that class's SetUnobscuredInView. Any exception raised inside the try
 * block becomes a false result with the exception text appended, so callers get a message instead
 * of an exception.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class Rebar3DRepresentationService
    {
        public bool TryShowAsBody(
            View view,
            Element element,
            bool unobscured,
            out string error)
        {
            // On success error stays null, and every false return sets a message.
            error = null;

            View3D view3D = view as View3D;

            if (view3D == null)
            {
                error = "Мазкур ойна 3D кўриниш эмас.";
                return false;
            }

            if (element == null)
            {
                error = "Арматура элементи топилмади.";
                return false;
            }

            try
            {
                // DetailLevel is written only when the view reports that it can be changed.
                // Otherwise the element fails with a message and the view is left as it is.
                if (!view3D.CanModifyDetailLevel())
                {
                    error =
                        "3D кўриниш детализация даражасини " +
                        "ўзгартириб бўлмайди.";

                    return false;
                }

                // The detail level is raised to Fine before the element's class is known, so even
                // an unsupported element leaves the view at Fine. The comparison avoids rewriting
                // the value for every element after the first.
                if (view3D.DetailLevel !=
                    ViewDetailLevel.Fine)
                {
                    view3D.DetailLevel =
                        ViewDetailLevel.Fine;
                }

                // RebarInSystem is tested first. Each match returns immediately, so an element
                // receives at most one SetUnobscuredInView call.
                RebarInSystem rebarInSystem =
                    element as RebarInSystem;

                if (rebarInSystem != null)
                {
                    rebarInSystem
                        .SetUnobscuredInView(
                            view3D,
                            unobscured);

                    return true;
                }

                Rebar rebar =
                    element as Rebar;

                if (rebar != null)
                {
                    rebar
                        .SetUnobscuredInView(
                            view3D,
                            unobscured);

                    return true;
                }

                RebarContainer container =
                    element as RebarContainer;

                if (container != null)
                {
                    container
                        .SetUnobscuredInView(
                            view3D,
                            unobscured);

                    return true;
                }

                AreaReinforcement areaReinforcement =
                    element as AreaReinforcement;

                if (areaReinforcement != null)
                {
                    areaReinforcement
                        .SetUnobscuredInView(
                            view3D,
                            unobscured);

                    return true;
                }

                PathReinforcement pathReinforcement =
                    element as PathReinforcement;

                if (pathReinforcement != null)
                {
                    pathReinforcement
                        .SetUnobscuredInView(
                            view3D,
                            unobscured);

                    return true;
                }

                FabricSheet fabricSheet =
                    element as FabricSheet;

                if (fabricSheet != null)
                {
                    fabricSheet
                        .SetUnobscuredInView(
                            view3D,
                            unobscured);

                    return true;
                }

                // This is reached for any element that belongs to none of the six classes, such as
                // a coupler or a host element.
                error =
                    "Ушбу элемент учун 3D арматура кўриниш " +
                    "режими қўллаб-қувватланмайди.";

                return false;
            }
            catch (Exception ex)
            {
                // The exception message is kept so the per-element error line shows the reason the
                // call failed.
                error =
                    "3D арматура кўринишини ўзгартиришда " +
                    "хатолик: " +
                    ex.Message;

                return false;
            }
        }
    }
}
