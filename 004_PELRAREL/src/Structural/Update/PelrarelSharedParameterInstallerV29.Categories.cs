namespace PELRAREL.Structural.Update;

using Autodesk.Revit.DB;

public sealed partial class PelrarelSharedParameterInstallerV29
{
    /// <summary>
    /// The Revit categories a catalog target binds to; AllHosts is every structural host the
    /// calculation writes results to.
    /// </summary>
    private static BuiltInCategory[] CategoriesFor(PelrarelParameterTargetV29 target) => target switch
    {
        PelrarelParameterTargetV29.StructuralColumn => new[] { BuiltInCategory.OST_StructuralColumns },
        PelrarelParameterTargetV29.Beam => new[] { BuiltInCategory.OST_StructuralFraming },
        PelrarelParameterTargetV29.Wall => new[] { BuiltInCategory.OST_Walls },
        PelrarelParameterTargetV29.SlabAndFoundation => new[] { BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation },
        PelrarelParameterTargetV29.Foundation => new[] { BuiltInCategory.OST_StructuralFoundation },
        PelrarelParameterTargetV29.Rebar => new[] { BuiltInCategory.OST_Rebar },
        _ => new[]
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation
        }
    };
}
