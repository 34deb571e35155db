/*
 * Collects the 2D linework of an imported DWG, grouped by layer name, with coordinates converted
 * from Revit's internal feet to millimetres. Read gets the instance geometry at fine detail, and
 * Walk recurses through nested geometry instances. Walk turns each line, polyline, arc or other
 * bound curve into a Poly2 through ToPoly and files it under the name that Layer resolves. Layer
 * names are cached per graphics style id for the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>DWG geometriyasini qatlam nomi bo'yicha o'qish, koordinatalar mm'da.</summary>
internal static class DwgGeometryReader
{
    public static Dictionary<string, List<Poly2>> Read(Document doc, ImportInstance imp)
    {
        // Keys are ordinal, so layer names that differ only in case stay separate.
        var res = new Dictionary<string, List<Poly2>>(StringComparer.Ordinal);
        var ge = imp.get_Geometry(new Options
        { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
        // With no geometry the result is an empty dictionary.
        if (ge == null) return res;
        var names = new Dictionary<ElementId, string>();
        Walk(doc, ge, res, names, 0);
        return res;
    }

    private static void Walk(Document doc, GeometryElement ge, Dictionary<string, List<Poly2>> res,
        Dictionary<ElementId, string> names, int depth)
    {
        // Instances nested deeper than 12 levels are skipped.
        if (ge == null || depth > 12) return;
        foreach (var go in ge)
        {
            // Instance geometry comes back already transformed, so nested content lands in the
            // same coordinates as top-level lines.
            if (go is GeometryInstance gi) { Walk(doc, gi.GetInstanceGeometry(), res, names, depth + 1); continue; }
            var p = ToPoly(go);
            if (p == null) continue;
            var name = Layer(doc, go.GraphicsStyleId, names);
            if (!res.TryGetValue(name, out var list)) res[name] = list = new List<Poly2>();
            list.Add(p);
        }
    }

    private static string Layer(Document doc, ElementId id, Dictionary<ElementId, string> cache)
    {
        if (id == null || id == ElementId.InvalidElementId) return "0";
        if (cache.TryGetValue(id, out var n)) return n;
        var gs = doc.GetElement(id) as GraphicsStyle;
        // The category name is preferred over the style name, and "0" is used when neither exists.
        n = gs?.GraphicsStyleCategory?.Name ?? gs?.Name ?? "0";
        cache[id] = n;
        return n;
    }

    /// <summary>
    /// Z is dropped; 1 ft × 304.8 gives 304.8 mm.
    /// </summary>
    private static P2 Mm(XYZ p) => new P2(p.X * 304.8, p.Y * 304.8);

    private static Poly2 ToPoly(GeometryObject go)
    {
        switch (go)
        {
            case Line ln when ln.IsBound:
                return new Poly2(new[] { Mm(ln.GetEndPoint(0)), Mm(ln.GetEndPoint(1)) }, false);
            case PolyLine pl when pl.GetCoordinates().Count >= 2:
                var cs = pl.GetCoordinates();
                // Counts as closed only with more than three points and ends within 1e-4 ft.
                return new Poly2(cs.Select(Mm), cs.Count > 3 && cs[0].DistanceTo(cs[cs.Count - 1]) < 1e-4);
            case Arc arc:
                var pts = arc.Tessellate();
                // Closed when the arc is unbound, a full circle, or its tessellated ends meet.
                return pts.Count >= 2 ? new Poly2(pts.Select(Mm), !arc.IsBound || pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-4) : null;
            // Arcs are handled above, so this takes other curves; unbound ones, including unbound
            // lines, give null.
            case Curve c when c.IsBound:
                var t = c.Tessellate();
                return t.Count >= 2 ? new Poly2(t.Select(Mm), false) : null;
        }
        return null;
    }
}
