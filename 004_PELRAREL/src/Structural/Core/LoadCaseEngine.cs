/*
 * Represents load cases whose design value is Value x Gamma x Psi, and combinations whose total is
 * the sum of their cases; an empty combination totals zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRAREL.Structural.Core
{
    public sealed class LoadCase
    {
        public string Name { get; set; } = "";
        public LoadCaseType Type { get; set; }
        public double Value { get; set; }
        public double Gamma { get; set; } = 1.0;
        public double Psi { get; set; } = 1.0;
        public double DesignValue => Value * Gamma * Psi;
    }

    public sealed class LoadCombination
    {
        public string Name { get; set; } = "";
        public List<LoadCase> Cases { get; set; } = new();
        public double Total => Cases.Sum(x => x.DesignValue);
    }

    public static class LoadCaseEngine
    {
        public static LoadCombination Build(string name, IEnumerable<LoadCase> cases)
        {
            if (cases is null) throw new ArgumentNullException(nameof(cases));
            // ToList copies the cases into a new list, and a null name becomes empty. Example: 10
            // at Gamma 1.1 plus 5 at Gamma 1.3 and Psi 0.7 totals 15.55.
            return new LoadCombination { Name = name ?? "", Cases = cases.ToList() };
        }
    }
}
