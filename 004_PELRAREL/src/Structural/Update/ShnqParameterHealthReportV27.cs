/*
 * Message is "PASS" when Passed is true and otherwise lists Missing comma-separated. Passed is set
 * separately and is not derived from Missing.
 */
using System.Collections.Generic;

namespace PELRAREL.Structural.Update;

public sealed class ShnqParameterHealthReportV27
{
    public bool Passed { get; set; }
    public string Message => Passed ? "PASS" : $"Missing: {string.Join(", ",Missing)}";
    public List<string> Missing { get; set; } = new();
}
