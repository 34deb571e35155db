/*
 * Stateless type checks on a view. Elevations are ViewSection instances, so IsSection is also true
 * for an elevation, and IsElevation narrows the test by view type.
 */
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class RebarViewService
    {
        public bool Is3D(
            View view)
        {
            return view is View3D;
        }

        public bool IsPlan(
            View view)
        {
            return view is ViewPlan;
        }

        public bool IsSection(
            View view)
        {
            return view is ViewSection;
        }

        /// <summary>
        /// This returns false for null or any non-section view, because the cast yields null before
        /// ViewType is read.
        /// </summary>
        public bool IsElevation(
            View view)
        {
            ViewSection section =
                view as ViewSection;

            return section != null &&
                   section.ViewType ==
                   ViewType.Elevation;
        }

        /// <summary>
        /// Only 3D views, floor, ceiling and engineering plans, sections, elevations and detail
        /// views return true, and a null view returns false.
        /// </summary>
        public bool SupportsUnobscured(
            View view)
        {
            if (view == null)
            {
                return false;
            }

            return view.ViewType == ViewType.ThreeD ||
                   view.ViewType == ViewType.FloorPlan ||
                   view.ViewType == ViewType.CeilingPlan ||
                   view.ViewType == ViewType.EngineeringPlan ||
                   view.ViewType == ViewType.Section ||
                   view.ViewType == ViewType.Elevation ||
                   view.ViewType == ViewType.Detail;
        }
    }
}
