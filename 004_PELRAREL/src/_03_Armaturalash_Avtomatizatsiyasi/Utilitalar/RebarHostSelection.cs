using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar;

/// <summary>
/// Shared pick / resolve / count helpers for the rebar command family.
/// </summary>
internal static class RebarHostSelection
{
    /// <summary>Selected elements that can host rebars; asks the user to pick if none are selected.</summary>
    public static List<Element> SelectHosts(Autodesk.Revit.UI.UIDocument uidoc, string prompt)
    {
        var doc = uidoc.Document;
        var fromSelection = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id))
            .Where(IsHost)
            .ToList();
        // A non-empty selection wins outright, so the user is never prompted when at least one
        // selected element qualifies; non-hosts in the selection are dropped silently.
        if (fromSelection.Count > 0)
            return fromSelection;

        // Passing null means nothing is excluded from picking; cancelling the pick throws out of
        // this method.
        return uidoc.Selection.PickObjects(ObjectType.Element, new HostFilter(null), prompt)
            .Select(r => doc.GetElement(r))
            .Where(e => e != null)
            .ToList();
    }

    /// <summary>All rebars hosted by the given elements, de-duplicated by id.</summary>
    public static List<Autodesk.Revit.DB.Structure.Rebar> RebarsIn(Document doc, IEnumerable<Element> hosts)
    {
        // Keyed by id so a rebar reached through two hosts is kept once; a later host overwrites
        // the same entry.
        var found = new Dictionary<ElementId, Autodesk.Revit.DB.Structure.Rebar>();
        foreach (var host in hosts)
        {
            try
            {
                var hostData = RebarHostData.GetRebarHostData(host);
                // Elements with no host data contribute nothing rather than failing the whole
                // gather.
                if (hostData == null) continue;
                foreach (var rb in hostData.GetRebarsInHost())
                    found[rb.Id] = rb;
            }
            catch { /* host without rebar API support */ }
        }
        return found.Values.ToList();
    }

    public static int SystemCount(Element host)
    {
        try
        {
            var hd = RebarHostData.GetRebarHostData(host);
            // Area and path reinforcement are summed into one figure; any API failure counts as
            // zero.
            return hd == null ? 0
                : hd.GetAreaReinforcementsInHost().Count + hd.GetPathReinforcementsInHost().Count;
        }
        catch { return 0; }
    }

    public static int FabricCount(Element host)
    {
        try
        {
            var hd = RebarHostData.GetRebarHostData(host);
            // Fabric sheets and fabric areas are summed together; a failure reads as zero.
            return hd == null ? 0 : hd.GetFabricSheetsInHost().Count + hd.GetFabricAreasInHost().Count;
        }
        catch { return 0; }
    }

    /// <summary>Elements that are valid rebar hosts, excluding reinforcement elements themselves.</summary>
    public static bool IsHost(Element e)
    {
        if (e == null) return false;
        // rebar children of another host are not themselves hosts
        if (e is Autodesk.Revit.DB.Structure.Rebar || e is RebarInSystem
            || e is AreaReinforcement || e is PathReinforcement || e is FabricSheet
            || e is FabricArea || e is RebarContainer)
            return false;
        // Some elements throw from this check instead of returning false, so an exception means
        // not a host.
        try { return RebarHostData.IsValidHost(e); }
        catch { return false; }
    }

    internal class HostFilter : ISelectionFilter
    {
        private readonly HashSet<ElementId> _exclude;
        public HostFilter(HashSet<ElementId> exclude) => _exclude = exclude;

        public bool AllowElement(Element elem)
            => IsHost(elem) && (_exclude == null || !_exclude.Contains(elem.Id));

        /// <summary>
        /// Only whole elements can be picked, never faces or edges.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Deletes warnings raised in the transaction
    /// instead of popping Revit's warning dialog mid-run.
    /// </summary>
    public static void SilenceWarnings(Transaction t)
    {
        var opts = t.GetFailureHandlingOptions();
        // Must be set before the transaction commits, or warnings reach the dialog.
        opts.SetFailuresPreprocessor(new WarningSwallower());
        t.SetFailureHandlingOptions(opts);
    }

    private class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (var f in a.GetFailureMessages())
            {
                // Errors are left alone, so they still surface or roll back as Revit decides.
                if (f.GetSeverity() == FailureSeverity.Warning)
                    a.DeleteWarning(f);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
