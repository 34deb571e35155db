using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel
{
    /// <summary>
    /// One place for the rebar calls whose form changes between Revit versions (hook orientation
    /// became termination orientation); the rebar tools call these instead of Rebar directly.
    /// </summary>
    public static class RebarCompat
    {
        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarTerminationOrientation startHookOrient, RebarTerminationOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape)
        {
            return Rebar.CreateFromCurves(doc, style, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient,
                useExistingShapeIfPossible, createNewShape);
        }

        public static Rebar CreateFromCurvesAndShape(Document doc, RebarShape shape, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarTerminationOrientation startHookOrient, RebarTerminationOrientation endHookOrient)
        {
            return Rebar.CreateFromCurvesAndShape(doc, shape, barType, startHook, endHook, host, norm, curves, startHookOrient, endHookOrient);
        }

        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves, out RebarFreeFormValidationResult error)
        {
            return Rebar.CreateFreeForm(doc, barType, host, curves, out error);
        }

        /// <summary>The shape's default hook angle in degrees at end 0 (start) or 1 (end).</summary>
        public static int GetDefaultHookAngle(RebarShape shape, int end) => shape.GetDefaultHookAngle(end);

        public static RebarTerminationOrientation GetHookOrientation(Rebar rebar, int end) => rebar.GetTerminationOrientation(end);

        public static void SetHookOrientation(Rebar rebar, int end, RebarTerminationOrientation orientation) => rebar.SetTerminationOrientation(end, orientation);
    }
}
