/*
 * Gathers the document's sheets for renumbering. It collects every ViewSheet, drops templates and
 * sheets that SheetFilterService excludes, and wraps each remaining sheet in a SheetInfo. The
 * sheets are then ordered: those whose number is a plain integer come first in numeric order, and
 * all others follow, ordered by their number text.
 */
using Autodesk.Revit.DB;

using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;
using System.Linq;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class SheetCollectorService
    {
        private readonly Document _document;

        private readonly SheetFilterService _sheetFilterService;

        public SheetCollectorService(Document document)
        {
            _document = document;

            _sheetFilterService =
                new SheetFilterService();
        }

        public List<SheetInfo> Collect()
        {
            return new FilteredElementCollector(_document)

                .OfClass(typeof(ViewSheet))

                .Cast<ViewSheet>()

                .Where(x => !x.IsTemplate)

                .Where(x =>
                    !_sheetFilterService.IsExcluded(x))

                .Select(CreateSheetInfo)

                .OrderBy(GetSortNumber)

                .ThenBy(x => x.OriginalNumber)

                .ToList();
        }
        /// <summary>
        /// Example: "2" gives 2 and "10" gives 10, so "2" comes before "10". "A1" does not parse
        /// and gets int.MaxValue, so it lands after all integer numbers, where ThenBy orders it by
        /// its text.
        /// </summary>
        private int GetSortNumber(
            SheetInfo sheet)
        {
            if (int.TryParse(
                    sheet.OriginalNumber,
                    out int number))
            {
                return number;
            }

            return int.MaxValue;
        }

        private SheetInfo CreateSheetInfo(
            ViewSheet sheet)
        {

            // NewNumber and NewName start as copies of the current values, so a sheet that later
            // steps leave alone keeps its number and name.
            return new SheetInfo
            {
                Sheet = sheet,

                Id = sheet.Id,

                AssemblyId =
                  sheet.AssociatedAssemblyInstanceId,

                SheetCollectionId =
                  ElementId.InvalidElementId,

                OriginalNumber =
                  sheet.SheetNumber,

                OriginalName =
                  sheet.Name,

                NewNumber =
                  sheet.SheetNumber,

                NewName =
                  sheet.Name
            
            };
        }
    }
}
