/*
 * Joins up to three configured number parts into one string. Unused parts are skipped, and a
 * separator goes before the second or third part only when that separator is enabled and some text
 * has already been written.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;
using System.Linq;
using System.Text;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class AdvancedNumberBuilder
    {
        public string Build(RenumberSettings settings)
        {
            StringBuilder sb = new StringBuilder();

            AppendPart(
                sb,
                settings.Part1,
                false,
                string.Empty);

            AppendPart(
                sb,
                settings.Part2,
                settings.EnableFirstSeparator,
                settings.FirstSeparator);

            AppendPart(
                sb,
                settings.Part3,
                settings.EnableSecondSeparator,
                settings.SecondSeparator);

            return sb.ToString();
        }

        private void AppendPart(
            StringBuilder sb,
            NumberPartSettings part,
            bool useSeparator,
            string separator)
        {

            if (!part.Used)
                return;

            // Because sb.Length is checked, no separator leads the string: with Part1 unused,
            // Part2 starts the result bare. Part3 always uses the second separator, even when
            // Part2 was skipped.
            if (sb.Length > 0 && useSeparator)
            {
                sb.Append(separator);
            }

            sb.Append(part.GetCurrentValue());
        }
    }
}
