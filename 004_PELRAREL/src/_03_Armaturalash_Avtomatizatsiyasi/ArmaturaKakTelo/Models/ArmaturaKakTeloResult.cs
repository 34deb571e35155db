/*
 * Holds the counts and error messages of one run and turns them into a multi-line text report. The
 * run sets Total, Processed, Skipped and Failed and appends to Errors. GetSummary then reads them
 * in a fixed order: a heading, a blank line, the four labelled counts, and the recorded errors if
 * there are any.
 */
using System.Collections.Generic;
using System.Text;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models
{
    public class ArmaturaKakTeloResult
    {
        public int Total { get; set; }
        public int Processed { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }

        public List<string> Errors { get; }
            = new List<string>();

        public string GetSummary()
        {
            StringBuilder sb =
                new StringBuilder();

            sb.AppendLine(
                "АРМАТУРАЛАРНИ КЎРСАТИШ");

            sb.AppendLine();

            sb.AppendLine(
                "Жами: " +
                Total);

            sb.AppendLine(
                "Қайта ишланди: " +
                Processed);

            sb.AppendLine(
                "Ўтказиб юборилди: " +
                Skipped);

            sb.AppendLine(
                "Хатолар: " +
                Failed);

            // The error block, with its blank separator and heading, is written only when at least
            // one message exists. For example, two recorded messages print as two lines under the
            // heading, in the order they were added.
            if (Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("ХАТОЛАР:");

                foreach (string error
                         in Errors)
                {
                    sb.AppendLine(error);
                }
            }

            return sb.ToString();
        }
    }
}
