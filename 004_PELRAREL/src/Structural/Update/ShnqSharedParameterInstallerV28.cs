/*
 * Checks whether the document binds each required PELRAREL shared parameter to its categories:
 * five to structural columns and six to rebar. ValidateBindings only reads ParameterBindings and
 * sorts every name into Present or Missing. HasBinding finds the first binding whose definition
 * name matches, ignoring case, and requires every listed category to exist in the document and
 * appear in that binding.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Update;

public sealed class ShnqSharedParameterDefinitionV28
{
    public string Name { get; set; } = "";
    public BuiltInCategory[] Categories { get; set; }
}

public sealed class ShnqSharedParameterInstallReportV28
{
    public List<string> Present { get; set; } = new();
    public List<string> Missing { get; set; } = new();
    /// <summary>
    /// Unlike the V27 health report, Passed here is derived from Missing, so the report passes only
    /// when all 11 required names were found.
    /// </summary>
    public bool Passed => Missing.Count == 0;
    public string Message => Passed ? "PASS" : $"Missing shared parameters: {string.Join(", ", Missing)}";
}

public static class ShnqSharedParameterInstallerV28
{
    public static readonly ShnqSharedParameterDefinitionV28[] Required =
    {
        new() { Name = "PELRAREL_N_DESIGN_KN", Categories = new[] { BuiltInCategory.OST_StructuralColumns } },
        new() { Name = "PELRAREL_MX_DESIGN_KNM", Categories = new[] { BuiltInCategory.OST_StructuralColumns } },
        new() { Name = "PELRAREL_MY_DESIGN_KNM", Categories = new[] { BuiltInCategory.OST_StructuralColumns } },
        new() { Name = "PELRAREL_M_LONGTERM_KNM", Categories = new[] { BuiltInCategory.OST_StructuralColumns } },
        new() { Name = "PELRAREL_L0_M", Categories = new[] { BuiltInCategory.OST_StructuralColumns } },
        new() { Name = "PELRAREL_STRUCTURAL_GENERATED", Categories = new[] { BuiltInCategory.OST_Rebar } },
        new() { Name = "PELRAREL_STRUCTURAL_HOST_ID", Categories = new[] { BuiltInCategory.OST_Rebar } },
        new() { Name = "PELRAREL_STRUCTURAL_REBAR_VERSION", Categories = new[] { BuiltInCategory.OST_Rebar } },
        new() { Name = "PELRAREL_STRUCTURAL_KIND", Categories = new[] { BuiltInCategory.OST_Rebar } },
        new() { Name = "PELRAREL_REBAR_STATUS", Categories = new[] { BuiltInCategory.OST_Rebar } },
        new() { Name = "PELRAREL_STRUCTURAL_FINGERPRINT", Categories = new[] { BuiltInCategory.OST_Rebar } }
    };

    public static ShnqSharedParameterInstallReportV28 ValidateBindings(Document doc)
    {
        var report = new ShnqSharedParameterInstallReportV28();
        foreach (var def in Required)
        {
            if (HasBinding(doc, def.Name, def.Categories))
                report.Present.Add(def.Name);
            else
                report.Missing.Add(def.Name);
        }
        return report;
    }

    static bool HasBinding(Document doc, string parameterName, BuiltInCategory[] categories)
    {
        // The binding map is walked from the start because it is looked up by definition name, not
        // by key object.
        var iterator = doc.ParameterBindings.ForwardIterator();
        iterator.Reset();
        while (iterator.MoveNext())
        {
            // The name match ignores case, and entries whose key is not a Definition are skipped.
            if (iterator.Key is not Definition def || !string.Equals(def.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                continue;
            // The first name match decides the result. A later binding with the same name is never
            // examined.
            if (iterator.Current is not ElementBinding binding)
                return false;
            foreach (var builtInCategory in categories)
            {
                // A category that cannot be resolved in this document counts as not bound, so one
                // absent category fails the whole parameter.
                var category = Category.GetCategory(doc, builtInCategory);
                if (category == null || !binding.Categories.Contains(category))
                    return false;
            }
            return true;
        }
        // If no binding has a matching name, the parameter is reported as missing.
        return false;
    }
}
