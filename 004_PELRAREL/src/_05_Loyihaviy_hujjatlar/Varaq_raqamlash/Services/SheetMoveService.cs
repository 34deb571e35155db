/*
 * Moves the selected sheets one step up or down inside an ordered list, changing the list in
 * place. The selected sheets are taken in list order, removed, and put back as one contiguous
 * block, so a scattered selection closes up at the new position. Both methods return false and
 * leave the list unchanged when nothing is selected or the block already touches the end it would
 * move toward. Every selected sheet must be present in the list.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;
using System.Linq;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class SheetMoveService
    {
        public bool MoveUp(
            IList<SheetInfo> sheets,
            IList<SheetInfo> selectedSheets)
        {
            if (selectedSheets == null ||
                selectedSheets.Count == 0)
            {
                return false;
            }

            List<int> indices =
                selectedSheets
                    .Select(x => sheets.IndexOf(x))
                    .OrderBy(x => x)
                    .ToList();

            if (indices.First() == 0)
                return false;

            // Example: in [A,B,C,D] with C and D selected, the indices are 2 and 3 and the block
            // is inserted at 1, giving [A,C,D,B]. Selecting B and D gives [B,D,A,C].
            int insertIndex =
                indices.First() - 1;

            List<SheetInfo> selected =
                indices
                    .Select(i => sheets[i])
                    .ToList();

            foreach (SheetInfo sheet in selected)
            {
                sheets.Remove(sheet);
            }
            sheets.Insert(
                insertIndex,
                selected[0]);

            for (int i = 1; i < selected.Count; i++)
            {
                sheets.Insert(
                    insertIndex + i,
                    selected[i]);
            }

            return true;
        }

        public bool MoveDown(
            IList<SheetInfo> sheets,
            IList<SheetInfo> selectedSheets)
        {
            if (selectedSheets == null ||
                selectedSheets.Count == 0)
            {
                return false;
            }

            List<int> indices =
                selectedSheets
                    .Select(x => sheets.IndexOf(x))
                    .OrderByDescending(x => x)
                    .ToList();

            if (indices.First() == sheets.Count - 1)
                return false;

            int insertIndex =
                indices.First() + 1;

            List<SheetInfo> selected =
                indices
                    .OrderBy(x => x)
                    .Select(i => sheets[i])
                    .ToList();

            foreach (SheetInfo sheet in selected)
            {
                sheets.Remove(sheet);
            }

            // The target was computed before removal. Subtracting the removed count and adding one
            // turns it into an index in the shortened list. Example: in [A,B,C,D] with A and B
            // selected, the target is 2, the list shrinks to [C,D], and insertion at 1 gives
            // [C,A,B,D].
            insertIndex = insertIndex - selected.Count + 1;

            if (insertIndex < 0)
                insertIndex = 0;

            for (int i = 0; i < selected.Count; i++)
            {
                sheets.Insert(
                    insertIndex + i,
                    selected[i]);
            }

            return true;
        }
    }
}
