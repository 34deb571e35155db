using Autodesk.Revit.DB;

namespace PelraRel._07_ModelTekshiruvi.ModelChecker;

/// <summary>Муаммо даражаси; тартиб — жиддийлик бўйича (хато биринчи).</summary>
public enum IssueLevel
{
    Error,
    Warning,
    Info
}

/// <summary>Текширувда топилган битта муаммо ва унга тегишли элементлар.</summary>
public sealed class ModelIssue
{
    public IssueLevel Level { get; set; }
    public string Check { get; set; } = "";
    public string Text { get; set; } = "";
    public List<ElementId> Elements { get; set; } = new();
}
