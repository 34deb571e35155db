/*
 * Checks the proposed numbers and names in a sheet list and marks the sheets that fail. Validate
 * first clears every sheet's error flag and message, then runs the empty-number, duplicate-number
 * and empty-name checks, and returns false if any check flagged a sheet. Each check overwrites
 * ErrorMessage, so a sheet that fails several checks keeps the message of the last one that ran.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;
using System.Linq;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public  sealed class SheetValidationService
    {
        public bool Validate(
            IList<SheetInfo> sheets)
        {
            bool valid = true;

            foreach (SheetInfo sheet in sheets)
            {
                sheet.HasError = false;

                sheet.ErrorMessage =
                    string.Empty;
            }

            // Clearing must come before the checks, or errors from an earlier run would stay on
            // sheets that are now valid.
            ValidateEmptyNumbers(
                sheets,
                ref valid);

            ValidateDuplicateNumbers(
                sheets,
                ref valid);

            ValidateEmptyNames(
                sheets,
                ref valid);

            return valid;
        }

        private void ValidateEmptyNumbers(
            IList<SheetInfo> sheets,
            ref bool valid)
        {
            foreach (SheetInfo sheet in sheets)
            {
                if (string.IsNullOrWhiteSpace(
                    sheet.NewNumber))
                {
                    sheet.HasError = true;

                    sheet.ErrorMessage =
                        "Sheet number is empty.";

                    valid = false;
                }
            }
        }

        private void ValidateDuplicateNumbers(
            IList<SheetInfo> sheets,
            ref bool valid)
        {
            // Grouping uses exact, case-sensitive string equality, and null numbers are left out.
            // Two sheets with the number "" still form a group, so their empty-number message is
            // replaced by a duplicate message. Example: numbers "A1", "A1" and "B1" mark the first
            // two with "Duplicate sheet number: A1".
            var duplicates =
                sheets
                    .GroupBy(x => x.NewNumber)
                    .Where(x =>
                        x.Key != null &&
                        x.Count() >= 2);

            foreach (var group in duplicates)
            {
                foreach (SheetInfo sheet in group)
                {
                    sheet.HasError = true;

                    sheet.ErrorMessage =
                        "Duplicate sheet number: " +
                        group.Key;

                    valid = false;
                }
            }
        }

        private void ValidateEmptyNames(
            IList<SheetInfo> sheets,
            ref bool valid)
        {
            foreach (SheetInfo sheet in sheets)
            {
                if (string.IsNullOrWhiteSpace(
                    sheet.NewName))
                {
                    sheet.HasError = true;

                    sheet.ErrorMessage =
                        "Sheet name is empty.";

                    valid = false;
                }
            }
        }
    }
}
