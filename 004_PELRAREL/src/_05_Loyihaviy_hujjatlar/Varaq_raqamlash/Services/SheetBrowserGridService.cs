/*
 * Fills a DataGridView with one row per sheet, clearing the old rows first. Each row holds a
 * 1-based position, the original number and name, and the SheetInfo itself. Reload simply repeats
 * Load.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;
using System.Windows.Forms;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class SheetBrowserGridService
    {
        private readonly DataGridView _grid;

        public SheetBrowserGridService(
            DataGridView grid)
        {
            _grid = grid;
        }

        public void Load(
            List<SheetInfo> sheets)
        {
            _grid.Rows.Clear();

            int index = 1;

            foreach (SheetInfo sheet in sheets)
            {
                // Cells fill the grid's columns in this order; the fourth cell holds the SheetInfo
                // object, so code reading a row can recover its sheet.
                _grid.Rows.Add(
                    index,
                    sheet.OriginalNumber,
                    sheet.OriginalName,
                    sheet);

                index++;
            }
        }
        public void Reload(List<SheetInfo> sheets)
        {
            Load(sheets);
        }
    }
}
