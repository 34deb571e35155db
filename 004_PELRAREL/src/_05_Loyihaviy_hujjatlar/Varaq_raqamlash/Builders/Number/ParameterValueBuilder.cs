/*
 * Turns a sequence number into a parameter value by zero-padding it through NumberFormatterService
 * to the configured digit count, then wrapping it in the settings' prefix and suffix.
 */
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Builders.Number
{
    public class ParameterValueBuilder
    {
        private readonly NumberFormatterService _formatter =
            new NumberFormatterService();

        public string Build(
            int number,
            NumberPartSettings settings)
        {
            string formatted =
                _formatter.Format(
                    number,
                    settings.Digits);

            // Example: number 7 with Digits 3, Prefix "A-" and an empty Suffix gives "A-007".
            return
                settings.Prefix +
                formatted +
                settings.Suffix;
        }
    }
}
