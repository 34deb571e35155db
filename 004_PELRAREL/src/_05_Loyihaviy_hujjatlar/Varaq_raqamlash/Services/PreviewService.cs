/*
 * Picks a renumbering strategy from the settings flags and lets it generate values for the given
 * sheets. Advanced renumbering wins when both flags are set, and the method does nothing when
 * neither is set.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Strategies;

using System.Collections.Generic;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class PreviewService
    {
        public void BuildPreview(
            IList<SheetInfo> sheets,
            RenumberSettings settings)
        {
            IRenumberStrategy strategy;

            if (settings.UseAdvancedRenumbering)
            {
                strategy =
                    new AdvancedStrategy();
            }
            else if (settings.UseSimpleRenumbering)
            {
                strategy =
                    new SimpleStrategy();
            }
            else
            {
                return;
            }

            strategy.Generate(
                sheets,
                settings);
        }
    }
}
