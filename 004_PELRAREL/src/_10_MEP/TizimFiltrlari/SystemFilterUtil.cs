/*
 * Builds Revit parameter filters that match pipe or duct elements on a system-type parameter, and
 * builds colour overrides for showing them in a view. FilterName makes the name from a prefix and
 * the sanitized system name. EnsureFilter then creates or updates the filter under that name and
 * limits it to the categories Revit accepts for the rule. Overrides gives the line and solid-fill
 * settings to apply to that filter in a view. Problems go into the caller's warnings list instead
 * of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using PelraRel._10_MEP.Common;

namespace PelraRel._10_MEP.TizimFiltrlari;

/// <summary>
/// «Системалар бўйича фильтрлар» инструментларининг умумий ёрдамчилари:
/// тизим тури параметри бўйича қоидалардан ясалувчи Revit фильтрлари.
/// </summary>
public static class SystemFilterUtil
{
    /// <summary>
    /// NotPrefix begins with Prefix, so an ordinal StartsWith check against Prefix matches both
    /// equals and not-equals filter names.
    /// </summary>
    public const string Prefix = "PelraRel_Система_";
    public const string NotPrefix = "PelraRel_Система_НЕ_";

    /// <summary>
    /// Category sets a filter is tried on; EnsureFilter picks one of them by the piping flag.
    /// </summary>
    public static readonly BuiltInCategory[] PipeCats =
    {
        BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FabricationPipework,
        BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeAccessory
    };
    public static readonly BuiltInCategory[] DuctCats =
    {
        BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FabricationDuctwork,
        BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_DuctAccessory
    };

    /// <summary>
    /// Null becomes empty, each listed character becomes '_', and the result is then trimmed; for
    /// example " A:B " gives "A_B".
    /// </summary>
    public static string Sanitize(string s)
    {
        s = s ?? "";
        foreach (char c in new[] { '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', ':', '\\' })
            s = s.Replace(c, '_');
        return s.Trim();
    }

    /// <summary>Модельдаги қувур тизими турлари номлари.</summary>
    public static HashSet<string> PipingNames(Document doc)
    {
        // The comparer ignores case, so a duct system "supply" collides with a piping type named
        // "Supply" and gets the suffix.
        return new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<Element>().Select(e => e.Name),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Фильтр номи: вентиляция тизими номи қувур тизими номи билан бир хил
    /// бўлса, «_вент» қўшилади.
    /// </summary>
    public static string FilterName(string systemName, bool piping, ISet<string>? pipingNames, bool notEquals)
    {
        string n = (notEquals ? NotPrefix : Prefix) + Sanitize(systemName);
        // The check uses the raw system name, not the sanitized one; for example a duct "X" with
        // piping names {"x"} gives "PelraRel_Система_X_вент".
        if (!piping && pipingNames is not null && pipingNames.Contains(systemName)) n += "_вент";
        return n;
    }

    /// <summary>
    /// Параметр бўйича фильтр қўшиш. Категориялар фильтрга мос эмаслигига қараб
    /// қисқартирилади. Муваффақиятсиз — null + огоҳлантириш.
    /// </summary>
    public static ElementId? EnsureFilter(Document doc, string filterName, bool piping, ElementId typeId,
        bool notEquals, List<string> warnings, out List<ElementId> acceptedCats)
    {
        acceptedCats = new List<ElementId>();
        // The parameter id is chosen by the piping flag, and the rule compares it with typeId.
        var param = (BuiltInParameter)(piping ? -1140334L : -1140333L);
        ElementFilter ef = new ElementParameterFilter(
            notEquals ? ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(param), typeId)
                      : ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(param), typeId));
        var ids = new List<ElementId>();
        // Each category is tested on its own; one that throws is simply left out.
        foreach (BuiltInCategory c in (piping ? PipeCats : DuctCats))
            try
            {
                var single = new ElementId(c);
                if (ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                        doc, new HashSet<ElementId> { single }, ef))
                    ids.Add(single);
            }
            catch { }
        // If the accepted categories are rejected as a group, only the first is kept rather than
        // finding a larger valid subset.
        if (ids.Count > 1 && !ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                doc, new HashSet<ElementId>(ids), ef))
            ids = ids.Take(1).ToList();
        if (ids.Count == 0)
        {
            warnings.Add(filterName + ": фильтр яратиб бўлмади (категориялар мос эмас).");
            return null;
        }
        // An existing filter is matched by exact, case-sensitive name; it is reused, and its
        // categories and rule are overwritten.
        ParameterFilterElement? pf = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>().FirstOrDefault(p => p.Name == filterName);
        try
        {
            if (pf is null) pf = ParameterFilterElement.Create(doc, filterName, ids, ef);
            else { pf.SetCategories(ids); pf.SetElementFilter(ef); }
            // acceptedCats is filled only on success; on any failure it stays empty.
            acceptedCats = ids;
            return pf!.Id;
        }
        catch (Exception ex)
        {
            warnings.Add(filterName + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Чизиқ ранги ва яхлит штрих ранги бўйича устма-устлик.</summary>
    public static OverrideGraphicSettings Overrides(Document doc, Color c, bool lines, bool fill)
    {
        var o = new OverrideGraphicSettings();
        // A null colour returns an empty settings object, which changes nothing.
        if (c is null) return o;
        if (lines)
        {
            o.SetProjectionLineColor(c);
            o.SetCutLineColor(c);
        }
        if (fill)
        {
            // If no solid fill pattern is found, the fill part is skipped silently and any line
            // colours set above still apply.
            FillPatternElement? sf = MepUtil.SolidFill(doc);
            if (sf is not null)
            {
                o.SetSurfaceForegroundPatternVisible(true);
                o.SetSurfaceForegroundPatternId(sf.Id);
                o.SetSurfaceForegroundPatternColor(c);
                o.SetCutForegroundPatternVisible(true);
                o.SetCutForegroundPatternId(sf.Id);
                o.SetCutForegroundPatternColor(c);
            }
        }
        return o;
    }

    /// <summary>
    /// For example red gives "255,0,0"; null gives an empty string.
    /// </summary>
    public static string RgbText(Color? c)
        => c is null ? "" : $"{c.Red},{c.Green},{c.Blue}";
}
