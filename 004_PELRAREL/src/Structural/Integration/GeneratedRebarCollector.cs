/*
 * Finds Rebar elements added between two points in time. SnapshotIds records the ids of every
 * Rebar in the document, and CollectNew later returns each Rebar whose id was not recorded, in
 * collector order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PELRAREL.Structural.Integration;

public static class GeneratedRebarCollector
{
    public static IReadOnlyList<Rebar> CollectNew(
        Document doc,
        ISet<long> beforeIds,
        int hostElementId)
    {
        // A Rebar deleted after the snapshot is simply absent; only ids missing from beforeIds
        // count as new.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Rebar))
            .Cast<Rebar>()
            .Where(x => !beforeIds.Contains(x.Id.Value))
            .ToList();
    }

    public static HashSet<long> SnapshotIds(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Rebar))
            .Cast<Rebar>()
            .Select(x => x.Id.Value)
            .ToHashSet();
    }
}
