/*
 * A minimal application that the loader tests ship as PelraRel.dll; starting it sets an AppDomain
 * flag that they read back.
 */
using System;
using Autodesk.Revit.UI;

namespace PelraRel
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            AppDomain.CurrentDomain.SetData("PelraRel.TestApp.Started", true);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
