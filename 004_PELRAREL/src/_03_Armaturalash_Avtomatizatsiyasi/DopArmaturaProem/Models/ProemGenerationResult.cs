/*
 * Collects the totals, a summary message and the per-opening ProemResult entries for a batch run;
 * Results is created empty and is read-only, so entries are added to the existing list.
 */
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    public class ProemGenerationResult
    {
        public bool Success { get; set; }

        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }

        public int CreatedRebarCount { get; set; }

        public string Message { get; set; }

        public List<ProemResult> Results { get; } = new List<ProemResult>();
    }
}
