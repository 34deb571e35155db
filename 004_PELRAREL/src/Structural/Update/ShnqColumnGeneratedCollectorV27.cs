/*
 * Finds one host's generated SHNQ column rebars by scanning every Rebar in the document. It keeps
 * those whose tags read GENERATED "1", KIND "Column_SHNQ" and a HOST_ID equal to the host id.
 * Collect returns their ids in collector order, and each call rescans the whole document. Tags are
 * read as text whatever their storage type, so the comparison also works for integer- or
 * number-stored parameters.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PELRAREL.Structural.Update;

public sealed class ShnqGeneratedSnapshotV27
{
    public int HostId { get; set; }
    public List<ElementId> RebarIds { get; set; } = new();

    public int Count => RebarIds.Count;
}

public static class ShnqColumnGeneratedCollectorV27
{
    public static ShnqGeneratedSnapshotV27 Collect(
        Document doc,
        int hostId)
    {
        var snapshot = new ShnqGeneratedSnapshotV27
        {
            HostId = hostId
        };

        foreach (Rebar r in new FilteredElementCollector(doc)
                     .OfClass(typeof(Rebar))
                     .Cast<Rebar>())
        {
            if (IsOwnedBy(r, hostId))
                snapshot.RebarIds.Add(r.Id);
        }

        return snapshot;
    }

    // PELRAREL_STRUCTURAL_HOST_ID / GENERATED / KIND are the programmatic update
    // contract. Display-only mark or comments must never become the identity source.
    public static bool IsOwnedBy(Element e, int hostId)
    {
        if (e == null)
            return false;

        string generated = Read(e, "PELRAREL_STRUCTURAL_GENERATED");
        string kind = Read(e, "PELRAREL_STRUCTURAL_KIND");
        string host = Read(e, "PELRAREL_STRUCTURAL_HOST_ID");

        // GENERATED must be exactly "1", with no "true" as GeneratedRebarSnapshotReader allows,
        // while KIND ignores case; host 123 matches only the text "123".
        return generated == "1"
               && string.Equals(kind, "Column_SHNQ", StringComparison.OrdinalIgnoreCase)
               && host == hostId.ToString();
    }

    private static string Read(Element e, string name)
    {
        Parameter p = e.LookupParameter(name);

        if (p == null)
            return "";

        // A double-stored host value of 123.0 prints as "123" in invariant culture and so still
        // matches.
        return p.StorageType switch
        {
            StorageType.String => p.AsString() ?? "",
            StorageType.Integer => p.AsInteger().ToString(),
            StorageType.Double => p.AsDouble().ToString(CultureInfo.InvariantCulture),
            StorageType.ElementId => p.AsElementId()?.Value.ToString() ?? "",
            _ => ""
        };
    }
}
