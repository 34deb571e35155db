/*
 * Shows sheets in a preview grid, one row per sheet with its original and new number, original and
 * new name, and status. Add appends a row and ignores null; Show first clears the grid, so it
 * displays a single sheet.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Windows.Forms;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class SheetPreviewService
    {
        private readonly DataGridView _grid;

        public SheetPreviewService(DataGridView grid)
        {
            _grid = grid;
        }

        public void Clear()
        {
            _grid.Rows.Clear();
        }

        public void Add(SheetInfo sheet)
        {
            if (sheet == null)
                return;

            // Cells fill the grid's columns in this order.
            _grid.Rows.Add(
                sheet.OriginalNumber,
                sheet.NewNumber,
                sheet.OriginalName,
                sheet.NewName,
                sheet.Status);
        }
        public void Show(SheetInfo sheet)
        {
            Clear();
            Add(sheet);
        }
    }
}
