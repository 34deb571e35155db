/*
 * Builds a sheet name with the original name always in the middle. The current values of the
 * prefix and suffix parts from the renumber settings are added only when their Used flag is set.
 * For example, prefix "P_" with an unused suffix turns "Plan" into "P_Plan".
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

using System.Text;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Builders
{
    public sealed class SheetNameBuilder
    {
        public string Build(
            SheetInfo sheet,
            RenumberSettings settings)
        {
            StringBuilder sb = new StringBuilder();

            if (settings.SheetNamePrefix.Used)
            {
                sb.Append(
                    settings.SheetNamePrefix
                        .GetCurrentValue());
            }

            sb.Append(sheet.OriginalName);

            if (settings.SheetNameSuffix.Used)
            {
                sb.Append(
                    settings.SheetNameSuffix
                        .GetCurrentValue());
            }

            return sb.ToString();
        }
    }
}
