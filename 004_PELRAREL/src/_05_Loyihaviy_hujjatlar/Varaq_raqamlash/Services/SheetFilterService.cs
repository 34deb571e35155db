/*
 * Decides whether a sheet is left out of renumbering. Null sheets and placeholders are always
 * excluded. A sheet is also excluded when its trimmed number equals an entry of the number list,
 * or when its trimmed name contains an entry of the name list; both checks ignore case.
 */
using Autodesk.Revit.DB;

using System;
using System.Linq;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class SheetFilterService
    {
        /// <summary>
        /// Entries here match as substrings, so any name that merely contains one of them is
        /// excluded.
        /// </summary>
        private readonly string[] _excludedNames =
        {
            "титульный",
            "обложка",
            "cover",
            "title sheet",
            "лист изменений",
            "изменений",
            "начальный вид",
            "стартовый вид",
            "start view",
            "общие указания",
            "легенда",
            "Информация о проекте",
            "условные обозначения"
        };

        /// <summary>
        /// Entries here must equal the whole trimmed number, so "0" excludes " 0 " but not "01" or
        /// "10".
        /// </summary>
        private readonly string[] _excludedNumbers =
        {
            "0",
            "00",
            "000",
            "ТЛ",
            "TL",
            "COVER"
        };

        public bool IsExcluded(
            ViewSheet sheet)
        {
            if (sheet == null)
                return true;

            if (sheet.IsPlaceholder)
                return true;

            if (IsExcludedNumber(
                sheet.SheetNumber))
            {
                return true;
            }

            if (IsExcludedName(
                sheet.Name))
            {
                return true;
            }

            return false;
        }

        private bool IsExcludedNumber(
            string number)
        {
            // A blank or whitespace-only number never matches, so this check does not exclude such
            // sheets; names are handled the same way below.
            if (string.IsNullOrWhiteSpace(number))
                return false;

            number = number.Trim();

            return _excludedNumbers.Any(x =>
                number.Equals(
                    x,
                    StringComparison.OrdinalIgnoreCase));
        }

        private bool IsExcludedName(
            string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            name = name.Trim();

            return _excludedNames.Any(x =>
                name.IndexOf(
                    x,
                    StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
