using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.ScheduleDuplicate.Services
{
    public class ScheduleValueParser
    {
        /// <summary>
        /// Фильтр қийматлари вергул билан ажратилган бир нечта бўлиши мумкин:
        /// "d 12, d 14, d 22" → учта алоҳида нусха яратилади.
        /// </summary>
        public List<string> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();

            // Duplicates are removed ignoring case, so "d 12, D 12" yields one copy; order of
            // first appearance is kept.
            return text.Split(
                    new[] { ',' },
                    System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
