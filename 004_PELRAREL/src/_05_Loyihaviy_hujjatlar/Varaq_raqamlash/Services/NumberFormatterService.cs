/*
 * Formats an integer with leading zeros up to a minimum width; a width of zero or less leaves the
 * plain number. Build is the same call.
 */
namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class NumberFormatterService
    {
        public string Format(
            int number,
            int digits)
        {
            if (digits <= 0)
                return number.ToString();

            // PadLeft never shortens the text: 5 with 3 digits gives "005", while 1234 stays
            // "1234".
            return number
                .ToString()
                .PadLeft(
                    digits,
                    '0');
        }

        public string Build(
            int number,
            int digits)
        {
            return Format(number, digits);
        }
    }
}
