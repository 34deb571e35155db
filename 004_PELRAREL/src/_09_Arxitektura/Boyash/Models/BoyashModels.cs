using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Boyash.Models
{
    /// <summary>What the dialog asks for: colour the elements by a parameter, or clear their colours.</summary>
    public enum BoyashAction
    {
        Apply,
        Clear
    }

    /// <summary>A category seen in the active view, with the parameter names of one of its elements.</summary>
    public sealed class BoyashCategoryData
    {
        public BuiltInCategory Category { get; set; }
        public string DisplayName { get; set; }
        public List<string> ParameterNames { get; set; } = new List<string>();

        public override string ToString() => DisplayName;
    }
}
