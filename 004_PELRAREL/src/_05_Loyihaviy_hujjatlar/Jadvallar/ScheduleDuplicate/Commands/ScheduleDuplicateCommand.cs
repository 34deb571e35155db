/*
 * Licensed entry point for schedule duplication. After the license check it hands the command data
 * to ScheduleDuplicateService and returns that service's result, reporting any other exception
 * before rethrowing it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.ScheduleDuplicate.Services;
using PelraRel.Core.Licensing;

namespace PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.ScheduleDuplicate.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ScheduleDuplicateCommand : IExternalCommand
    {
        /// <summary>
        /// Revit's OperationCanceledException is rethrown without a crash report, so a cancellation
        /// is not logged as a failure.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
            catch (System.Exception ex)
            {
                PelraRel.Core.Feedback.CrashReporter.Report(
                    nameof(ScheduleDuplicateCommand), ex, "command", false);
                throw;
            }
        }

        private Result ExecuteCore(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var service = new ScheduleDuplicateService();

            return service.Execute(commandData);
        }
    }
}
