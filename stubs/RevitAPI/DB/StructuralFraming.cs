// Stand-in for Revit's API (Autodesk.Revit.DB.Structure.StructuralFramingUtils): Revit is a host program and is not rebuilt
// here. A framing member's two ends keep whether joins are allowed there.
namespace Autodesk.Revit.DB.Structure
{
    public static class StructuralFramingUtils
    {
        public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end) => !Disallowed(familyInstance)[end];
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end) => Disallowed(familyInstance)[end] = true;
        public static void AllowJoinAtEnd(FamilyInstance familyInstance, int end) => Disallowed(familyInstance)[end] = false;

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FamilyInstance, bool[]> Ends =
            new System.Runtime.CompilerServices.ConditionalWeakTable<FamilyInstance, bool[]>();
        private static bool[] Disallowed(FamilyInstance fi) => Ends.GetValue(fi, _ => new bool[2]);
    }
}
