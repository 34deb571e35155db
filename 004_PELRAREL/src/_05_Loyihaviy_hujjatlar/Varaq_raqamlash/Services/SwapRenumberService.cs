/*
 * Copies cached numbers back onto sheets by position, so sheet i receives cachedNumbers[i]. The
 * cache needs at least as many entries as there are sheets.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Collections.Generic;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class SwapRenumberService
    {
        public void Apply(
            IList<SheetInfo> sheets,
            IList<string> cachedNumbers)
        {
            for (int i = 0; i < sheets.Count; i++)
            {
                sheets[i].NewNumber = cachedNumbers[i];
            }
        }
    }
}
