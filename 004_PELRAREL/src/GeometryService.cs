/*
 * Extracts solids from a Revit element's geometry and measures how much of one set of solids lies
 * inside another. GetSolids walks the geometry, goes down into nested instances and keeps solids
 * with nonzero volume. GetSolid unions those solids into one, and GetIntersectionVolume intersects
 * them pairwise with a host's solids and adds up the volumes. The single Options object built in
 * the constructor is shared by every geometry query.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel;

/// <summary>Элемент геометрияси: солидлар ва кесишма ҳажми.</summary>
public class GeometryService
{
    readonly Options _options;

    public GeometryService()
    {
        // Non-visible objects are included and detail is Fine. References are not computed because
        // the solids are only measured.
        _options = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = true,
            DetailLevel = ViewDetailLevel.Fine
        };
    }

    public BoundingBoxXYZ GetBoundingBox(Element element)
    {
        if (element == null) return null;
        // Passing a null view asks Revit for the model bounding box rather than the box for a
        // particular view.
        return element.get_BoundingBox(null);
    }

    public IList<Solid> GetSolids(Element element)
    {
        List<Solid> solids = new();
        if (element == null) return solids;

        GeometryElement geometry = element.get_Geometry(_options);
        if (geometry == null) return solids;

        CollectSolids(geometry, solids);
        return solids;
    }

    public Solid GetSolid(Element element)
    {
        IList<Solid> solids = GetSolids(element);
        if (solids.Count == 0) return null;

        Solid result = solids[0];
        // A union that throws is skipped, so the result may leave out some pieces. A single piece
        // is returned as is.
        for (int i = 1; i < solids.Count; i++)
        {
            try
            {
                result = BooleanOperationsUtils.ExecuteBooleanOperation(result, solids[i], BooleanOperationsType.Union);
            }
            catch
            {
            }
        }

        return result;
    }

    public double GetIntersectionVolume(Solid rebarSolid, Element host)
    {
        if (rebarSolid == null || host == null) return 0.0;

        IList<Solid> hostSolids = GetSolids(host);
        return GetIntersectionVolume(new List<Solid> { rebarSolid }, hostSolids);
    }

    /// <summary>
    /// Each rebar solid is intersected with each host solid and the volumes are added up, in
    /// Revit's internal cubic feet. Empty lists give 0.
    /// </summary>
    public double GetIntersectionVolume(IList<Solid> rebarSolids, IList<Solid> hostSolids)
    {
        double volume = 0.0;
        foreach (Solid rebarSolid in rebarSolids)
        {
            if (rebarSolid == null || rebarSolid.Volume <= 1e-9) continue;

            foreach (Solid hostSolid in hostSolids)
            {
                if (hostSolid == null || hostSolid.Volume <= 1e-9) continue;

                try
                {
                    Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(rebarSolid, hostSolid, BooleanOperationsType.Intersect);
                    if (intersection != null)
                        volume += intersection.Volume;
                }
                catch
                {
                }
            }
        }

        return volume;
    }

    void CollectSolids(GeometryElement geometry, IList<Solid> solids)
    {
        foreach (GeometryObject obj in geometry)
        {
            if (obj is Solid solid)
            {
                if (solid.Volume > 1e-9)
                    solids.Add(solid);
            }
            else if (obj is GeometryInstance instance)
            {
                GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                    CollectSolids(instanceGeometry, solids);
            }
        }
    }
}
