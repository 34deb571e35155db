/*
 * Marks a rebar element as generated by writing three text parameters: a "1" flag, the host
 * element id as decimal text, and a version string.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PELRAREL.Structural.Integration;

public static class PelrarelStructuralRebarTagger
{
    public const string GeneratedParameter = "PELRAREL_STRUCTURAL_GENERATED";
    public const string HostParameter = "PELRAREL_STRUCTURAL_HOST_ID";
    public const string VersionParameter = "PELRAREL_STRUCTURAL_REBAR_VERSION";

    public static void Tag(Element rebar, int hostElementId, string version)
    {
        if (rebar is null) return;
        SetText(rebar, GeneratedParameter, "1");
        SetText(rebar, HostParameter, hostElementId.ToString());
        SetText(rebar, VersionParameter, version ?? "");
    }

    /// <summary>
    /// Parameters that are missing, read-only or not text-typed are skipped silently, so a project
    /// without these parameters leaves the element unchanged. A null value is written as an empty
    /// string.
    /// </summary>
    private static void SetText(Element e, string name, string value)
    {
        var p = e.LookupParameter(name);
        if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) return;
        p.Set(value ?? "");
    }
}
