using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel
{
    /// <summary>
    /// Exports the sheets selected in the Project Browser (all sheets when none is selected) to one
    /// DWG through ModelSpaceDwgExporter, into a "DWG" folder beside the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DwgExportCommand : IExternalCommand
    {
        private const string Title = "PelraRel — DWG экспорт";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null)
                    return Result.Cancelled;
                Document doc = uidoc.Document;

                var selected = HujjatRevitHelper.SelectedSheetIds(uidoc);
                var settings = new DwgExportSettings
                {
                    OutputFolder = Path.Combine((!string.IsNullOrEmpty(doc.PathName)
                        ? Path.GetDirectoryName(doc.PathName) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)) ?? "", "DWG"),
                    SheetNumbers = selected.Select(id => ((ViewSheet)doc.GetElement(id)).SheetNumber).ToList(),
                    FileName = doc.Title,
                    DimTextHeight = DwgDimTextPref.Load()
                };

                string result = new ModelSpaceDwgExporter().Export(doc, settings);
                LTaskDialog.Show(Title, result);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }
    }
}
