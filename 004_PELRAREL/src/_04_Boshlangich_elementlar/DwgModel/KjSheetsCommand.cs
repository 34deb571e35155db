using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>
/// КЖ листлари (моделдан): тайёр моделда КЖ альбоми (DWG) варақлари тартибида листлар; моделни қайта қурмайди.
/// Листлар <see cref="KjAlbumCommand"/>нинг альбом қисмида яратилади.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class KjSheetsCommand : IExternalCommand
{
    static string Title => Lang.Pick("PelraRel — КЖ листлари", "PelraRel — Листы КЖ");

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        var uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null) return Result.Cancelled;
        try
        {
            var file = DwgTextSource.Ask();
            if (file == null) return Result.Cancelled;
            return Run(uidoc, file);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>The sheets from the chosen DWG/DXF, after the licence check and the file dialog.</summary>
    internal static Result Run(UIDocument uidoc, string file)
    {
        var dxf = DwgTextSource.Load(file, out var why);
        if (dxf == null) { LTaskDialog.Show(Title, why); return Result.Failed; }
        string report;
        using (var tg = new TransactionGroup(uidoc.Document, Title))
        {
            tg.Start();
            report = KjAlbumCommand.Sheets(uidoc.Document, KjDwgRecognizer.Recognize(dxf), new List<ElementId>());
            tg.Assimilate();
        }
        LTaskDialog.Show(Title, report);
        return Result.Succeeded;
    }
}
