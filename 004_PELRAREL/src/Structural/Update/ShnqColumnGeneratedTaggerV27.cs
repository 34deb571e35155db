/*
 * Stamps each element found for the given ids with the values IsOwnedBy in
 * ShnqColumnGeneratedCollectorV27 checks (GENERATED "1", the host id, KIND "Column_SHNQ"). It also
 * writes version "2.7" and a status text. SetText throws on a missing, read-only or non-text
 * parameter. A failure can therefore leave earlier parameters and elements written until the
 * caller's transaction commits or rolls back.
 */
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Update;

public static class ShnqColumnGeneratedTaggerV27
{
    public static void Tag(
        Document doc,
        IEnumerable<ElementId> ids,
        int hostId,
        string status)
    {
        foreach (ElementId id in ids)
        {
            Element e = doc.GetElement(id);

            if (e == null)
                continue;

            SetText(e, "PELRAREL_STRUCTURAL_GENERATED", "1");
            SetText(e, "PELRAREL_STRUCTURAL_HOST_ID", hostId.ToString());
            SetText(e, "PELRAREL_STRUCTURAL_REBAR_VERSION", "2.7");
            SetText(e, "PELRAREL_STRUCTURAL_KIND", "Column_SHNQ");
            // A null status is written as "" by SetText.
            SetText(e, "PELRAREL_REBAR_STATUS", status);
        }
    }

    private static void SetText(Element e, string name, string value)
    {
        Parameter p =
            e.LookupParameter(name);

        if (p == null)
        {
            throw new InvalidOperationException(
                "Required PELRAREL parameter '"
                + name
                + "' is not bound to Rebar.");
        }

        if (p.IsReadOnly)
        {
            throw new InvalidOperationException(
                "PELRAREL parameter '"
                + name
                + "' is read-only.");
        }

        if (p.StorageType != StorageType.String)
        {
            throw new InvalidOperationException(
                "PELRAREL parameter '"
                + name
                + "' must be Text/String.");
        }

        p.Set(value ?? "");
    }
}
