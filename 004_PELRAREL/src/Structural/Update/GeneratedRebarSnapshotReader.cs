/*
 * Builds a snapshot by scanning every Rebar element in the document and keeping those whose
 * PELRAREL_STRUCTURAL_GENERATED text reads "1" or "true". Each kept rebar becomes a record filled
 * from the same text parameters GeneratedRebarTagService writes. All reads go through ReadString,
 * so a missing or non-text parameter yields "". That empty text becomes -1 for the host id and 0.0
 * for the required areas.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PELRAREL.Structural.Update;

public sealed class GeneratedRebarSnapshotReader
{
    private readonly Document _doc;

    public GeneratedRebarSnapshotReader(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public GeneratedRebarSnapshot Read()
    {
        var snap = new GeneratedRebarSnapshot();

        var rebars = new FilteredElementCollector(_doc)
            .OfClass(typeof(Rebar))
            .Cast<Rebar>();

        foreach (var r in rebars)
        {
            if (!IsGenerated(r)) continue;

            snap.Records.Add(new GeneratedRebarRecord
            {
                RebarElementIdValue = r.Id.Value,
                HostElementId = ReadInt(r, "PELRAREL_STRUCTURAL_HOST_ID"),
                Kind = ReadString(r, "PELRAREL_STRUCTURAL_KIND"),
                Version = ReadString(r, "PELRAREL_STRUCTURAL_REBAR_VERSION"),
                RequiredAsMm2 = ReadDoubleString(r, "PELRAREL_STRUCTURAL_AS_REQUIRED"),
                RequiredAswPerS = ReadDoubleString(r, "PELRAREL_STRUCTURAL_ASW_REQUIRED")
            });
        }

        return snap;
    }

    private static bool IsGenerated(Element e)
    {
        var v = ReadString(e, "PELRAREL_STRUCTURAL_GENERATED");

        // The comparison ignores case, so "TRUE" also counts; any other value, including "",
        // leaves the rebar out.
        return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadString(Element e, string name)
    {
        Parameter p = e.LookupParameter(name);

        if (p == null)
            return "";

        // Integer- or number-stored parameters count as absent here, unlike the Read method in
        // ShnqColumnGeneratedCollectorV27.
        if (p.StorageType != StorageType.String)
            return "";

        return p.AsString() ?? "";
    }

    private static int ReadInt(Element e, string name)
        => int.TryParse(ReadString(e, name), out var v) ? v : -1;

    /// <summary>
    /// Invariant culture matches the "R" strings the tag service writes; NumberStyles.Any allows
    /// group separators, so "1,250.5" reads as 1250.5.
    /// </summary>
    private static double ReadDoubleString(Element e, string name)
        => double.TryParse(
                ReadString(e, name),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v)
            ? v
            : 0.0;
}
