using System.Collections.Generic;
using PELRAREL.Structural.FEM;

namespace PELRAREL.Structural.RevitAdapter
{
    public enum RevitFrameMemberKind
    {
        Unknown,
        Beam,
        Column
    }

    /// <summary>Frame planes in the order results are listed: XZ planes, YZ planes, inclined, vertical columns.</summary>
    public enum FramePlaneKind
    {
        XZ,
        YZ,
        Inclined,
        VerticalColumn
    }

    public interface IRevitFrame2DBuilder
    {
        List<RevitFrameMemberMap> MemberMap { get; }
        FrameModel2D BuildActiveFrame();
    }

    public interface IRevitFoundationReader
    {
        IReadOnlyList<RevitFoundationCalculationInput> Read();
    }

    public interface IRevitStructuralLoadReader
    {
        IReadOnlyList<RevitStructuralLoadRecord> ReadLoads();
        IReadOnlyList<RevitLoadCombinationRecord> ReadCombinations();
    }

    public interface IStructuralLoadScenarioProviderV21
    {
        StructuralLoadScenarioV21 Build(FrameModel2D model, IReadOnlyList<RevitFrameMemberMap> maps);
    }

    /// <summary>Builds the 2D model of one detected frame plane and maps its FEM members back to Revit elements.</summary>
    public interface IFramePlaneModelFactory
    {
        FrameModel2D Build(FramePlaneGroup plane);
        IReadOnlyList<RevitFrameMemberMap> GetMemberMap(FramePlaneGroup plane);
    }
}
