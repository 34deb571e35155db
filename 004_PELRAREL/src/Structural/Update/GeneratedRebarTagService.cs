/*
 * Stamps each given element with the tags GeneratedRebarSnapshotReader reads back: GENERATED "1",
 * host id, kind, version and both required values. Parameter.Set needs a transaction the caller
 * has open.
 */
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Update;

public sealed class GeneratedRebarTagService
{
    public void Tag(
        IEnumerable<Element> rebars,
        int hostElementId,
        string kind,
        double requiredAsMm2,
        double requiredAswPerS,
        string version)
    {
        if (rebars == null) return;

        foreach (var e in rebars)
        {
            if (e == null)
                continue;

            Set(e, "PELRAREL_STRUCTURAL_GENERATED", "1");
            Set(e, "PELRAREL_STRUCTURAL_HOST_ID", hostElementId.ToString());
            Set(e, "PELRAREL_STRUCTURAL_KIND", kind ?? "");
            Set(e, "PELRAREL_STRUCTURAL_REBAR_VERSION", version ?? "");
            // "R" writes a round-trip invariant string, so the reader's invariant parse returns
            // the same double.
            Set(e, "PELRAREL_STRUCTURAL_AS_REQUIRED", requiredAsMm2.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Set(e, "PELRAREL_STRUCTURAL_ASW_REQUIRED", requiredAswPerS.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private static void Set(Element e, string name, string value)
    {
        Parameter p = e.LookupParameter(name);

        // Missing, read-only or non-text parameters are skipped silently, so an element can end up
        // partly tagged.
        if (p == null || p.IsReadOnly)
            return;

        if (p.StorageType != StorageType.String)
            return;

        p.Set(value ?? "");
    }
}
