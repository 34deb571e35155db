/*
 * Sets IsValid and a status text on each sheet for its proposed number. Every sheet is first reset
 * to valid with the ready status. Sheets with a blank number, or with a number that another sheet
 * shares, are then marked invalid with the matching status.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;
using System.Linq;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class ValidationService
    {
        public void Validate(
            IList<SheetInfo> sheets)
        {
            foreach (SheetInfo sheet in sheets)
            {
                sheet.IsValid =
                    true;
                sheet.Status =
                    "Тайёр";
            }
            foreach (SheetInfo sheet in sheets)
            {
                if (string.IsNullOrWhiteSpace(
                    sheet.NewNumber))
                {
                    sheet.IsValid = false;

                    sheet.Status =
                        "Рақам бўш";

                    continue;
                }

                // A blank number gets only the blank status, because of the continue above.
                // Counting covers the whole list, including the sheet itself, so two sheets
                // numbered "5" each count 2 and both get the duplicate status.
                int equalCount =
                    sheets.Count(x =>
                        x.NewNumber ==
                        sheet.NewNumber);

                if (equalCount > 1)
                {
                    sheet.IsValid = false;

                    sheet.Status =
                        "Такрорланган";
                }
            }
        }
    }
}
