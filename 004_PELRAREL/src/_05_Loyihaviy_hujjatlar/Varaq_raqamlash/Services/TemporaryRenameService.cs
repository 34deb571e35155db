/*
 * Gives each listed sheet, looked up in the document by its Id, a unique throwaway number built
 * from a new GUID. It must run inside an open transaction.
 */
using Autodesk.Revit.DB;

using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System;
using System.Collections.Generic;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class TemporaryRenameService
    {
        public void Apply(
            Document doc,
            IList<SheetInfo> sheets)
        {
            foreach (SheetInfo sheet in sheets)
            {
                ViewSheet revitSheet =
                    (ViewSheet)doc.GetElement(sheet.Id);

                revitSheet.SheetNumber =
                    $"TMP_{Guid.NewGuid():N}";
            }
        }
    }
}
