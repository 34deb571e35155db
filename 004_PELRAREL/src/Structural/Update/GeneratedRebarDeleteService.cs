/*
 * Deletes the rebar elements a snapshot records against one host id and returns how many ids it
 * passed to Document.Delete, which in Revit needs an open transaction. A null snapshot or no
 * matching record returns 0 and leaves the document untouched.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PELRAREL.Structural.Update;

public sealed class GeneratedRebarDeleteService
{
    private readonly Document _doc;

    public GeneratedRebarDeleteService(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public int DeleteForHost(
        int hostElementId,
        GeneratedRebarSnapshot snapshot)
    {
        var ids = snapshot?
            .Records
            .Where(x => x.HostElementId == hostElementId)
            .Select(x => new ElementId(x.RebarElementIdValue))
            .ToList()
            ?? new List<ElementId>();

        if (ids.Count == 0)
            return 0;

        _doc.Delete(ids);

        return ids.Count;
    }
}
