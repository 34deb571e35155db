/*
 * Writes the new sheet numbers to the Revit document in one transaction, using two passes. In the
 * first pass every sheet gets a unique temporary number; in the second it gets its final
 * NewNumber. Revit keeps sheet numbers unique, so clearing every old number first lets swaps such
 * as "1" to "2" and "2" to "1" go through. Without that pass, a sheet would be asked to take a
 * number another sheet still holds.
 */
using Autodesk.Revit.DB;

using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System;
using System.Collections.Generic;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class ApplyRenumberService
    {
        private readonly Document _document;

        public ApplyRenumberService(Document document)
        {
            _document = document;
        }

        public void Apply(List<SheetInfo> sheets)
        {
            using Transaction tx = new Transaction(_document, "PelraRel - Sheet Renumber");

            tx.Start();

            ApplyTemporaryNumbers(sheets);
            ApplyFinalNumbers(sheets);

            tx.Commit();
        }

        private void ApplyTemporaryNumbers(List<SheetInfo> sheets)
        {
            foreach (SheetInfo sheet in sheets)
            {
                string tempName =
                    $"__BELMEZA_{Guid.NewGuid():N}";

                SetSheetNumber(sheet, tempName);
            }
        }

        private void ApplyFinalNumbers(List<SheetInfo> sheets)
        {
            foreach (SheetInfo sheet in sheets)
            {
                SetSheetNumber(sheet, sheet.NewNumber);
            }
        }

        /// <summary>
        /// Skips null entries and entries with no Revit sheet. It also skips sheets that already
        /// carry the requested number, so an unchanged value is not written again.
        /// </summary>
        private void SetSheetNumber(SheetInfo sheet, string number)
        {
            if (sheet == null)
                return;

            if (sheet.Sheet == null)
                return;

            if (sheet.Sheet.SheetNumber == number)
                return;
            
            sheet.Sheet.SheetNumber = number;
        }
    }
}
