/*
 * Returns the fingerprint text from the first of a host's generated SHNQ column rebars, in
 * collector order, that carries a non-blank one, or "" when none does; later rebars are not
 * compared.
 */
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Update;

public static class ShnqColumnFingerprintReaderV28
{
    public static string ReadForHost(Document doc, int hostId)
    {
        var snap = ShnqColumnGeneratedCollectorV27.Collect(doc, hostId);

        foreach (ElementId id in snap.RebarIds)
        {
            Element e = doc.GetElement(id);

            if (e == null)
                continue;

            Parameter p = e.LookupParameter(ShnqColumnFingerprintV28.ParameterName);

            if (p != null
                && p.StorageType == StorageType.String
                && !string.IsNullOrWhiteSpace(p.AsString()))
            {
                return p.AsString();
            }
        }

        return "";
    }
}
