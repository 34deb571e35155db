/*
 * Writes one fingerprint string onto each element found for the given ids and skips ids with no
 * element. A missing, read-only or non-text parameter throws. Elements processed earlier stay
 * written until the caller's transaction commits or rolls back.
 */
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Update;

public static class ShnqColumnFingerprintTaggerV28
{
    public static void Tag(
        Document doc,
        IEnumerable<ElementId> ids,
        string fingerprint)
    {
        foreach (ElementId id in ids)
        {
            Element e = doc.GetElement(id);

            if (e == null)
                continue;

            Parameter p =
                e.LookupParameter(ShnqColumnFingerprintV28.ParameterName);

            if (p == null)
            {
                throw new InvalidOperationException(
                    "Required parameter 'PELRAREL_STRUCTURAL_FINGERPRINT' is not bound to Rebar.");
            }

            if (p.IsReadOnly
                || p.StorageType != StorageType.String)
            {
                throw new InvalidOperationException(
                    "Parameter 'PELRAREL_STRUCTURAL_FINGERPRINT' must be writable Text.");
            }

            // A null fingerprint is stored as "".
            p.Set(fingerprint ?? "");
        }
    }
}
