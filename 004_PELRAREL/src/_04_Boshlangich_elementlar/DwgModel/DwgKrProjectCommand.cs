using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core;
using PelraRel.Core.Licensing;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>
/// Альбом КР (DWG) бўйича статик КР моделини қуриш. Қуриш — <see cref="DwgProjectCommand.RunUi"/>да (умумий).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DwgKrProjectCommand : IExternalCommand {
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
        // The license check runs before the active document is read, so a denied license cancels
        // even when no document is open.
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        var uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null) return Result.Cancelled;
        // All model building is shared with the general DWG command; this command only supplies
        // the active document.
        return DwgProjectCommand.RunUi(uidoc);
    }
}
