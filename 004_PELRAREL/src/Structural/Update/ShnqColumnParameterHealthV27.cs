/*
 * Checks a sample column, and optionally a sample rebar, for required PELRAREL parameters by name.
 * Each absent name goes into the report prefixed with "Column:" or "Rebar:".
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Update;

public static class ShnqColumnParameterHealthV27
{
    static readonly string[] RequiredHostDemand =
    {
        "PELRAREL_N_DESIGN_KN",
        "PELRAREL_MX_DESIGN_KNM",
        "PELRAREL_MY_DESIGN_KNM"
    };

    static readonly string[] RequiredRebarText =
    {
        "PELRAREL_STRUCTURAL_GENERATED",
        "PELRAREL_STRUCTURAL_HOST_ID",
        "PELRAREL_STRUCTURAL_REBAR_VERSION",
        "PELRAREL_STRUCTURAL_KIND",
        "PELRAREL_REBAR_STATUS"
    };

    public static ShnqParameterHealthReportV27 Check(
        Document doc,
        Element sampleColumn,
        Element? sampleRebar = null)
    {
        var r = new ShnqParameterHealthReportV27();
        // A null sample skips its group entirely, so calling with both samples null yields Passed
        // with an empty Missing list.
        if (sampleColumn != null)
            foreach (var name in RequiredHostDemand)
                if (sampleColumn.LookupParameter(name) == null)
                    r.Missing.Add($"Column:{name}");

        if (sampleRebar != null)
            foreach (var name in RequiredRebarText)
                if (sampleRebar.LookupParameter(name) == null)
                    r.Missing.Add($"Rebar:{name}");

        // Passed is set here from Missing. The report type does not compute it itself.
        r.Passed = r.Missing.Count == 0;
        return r;
    }
}
