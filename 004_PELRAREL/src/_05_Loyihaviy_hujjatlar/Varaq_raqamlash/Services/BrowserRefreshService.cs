/*
 * Creates a sheet with no title block and deletes it at once, which changes the document without
 * leaving a sheet behind. It needs an open transaction.
 */
using Autodesk.Revit.DB;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class BrowserRefreshService
    {
        public void Refresh(Document doc)
        {
            ViewSheet tempSheet =
                ViewSheet.Create(
                    doc,
                    ElementId.InvalidElementId);

            doc.Delete(tempSheet.Id);
        }
    }
}
