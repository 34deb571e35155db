/*
 * Builds a member's diagram by finding the member, its end forces and its end nodes by Id. It then
 * pairs sampled stations from FrameStationForceRecovery with the exact extrema from
 * FrameAnalyticalExtrema, both using the chord length between the nodes.
 */
using System.Linq;
namespace PELRAREL.Structural.FEM;

public sealed class FrameMemberDiagram2D {
    public int MemberId { get; set; }
    public System.Collections.Generic.List<FrameStationResult2D> Stations { get; set; } = new();
    public FrameMemberExtrema2D ExactExtrema { get; set; }
}

public static class FrameDiagramService {
    public static FrameMemberDiagram2D Build(FrameModel2D model, FrameAnalysisResult2D result, int memberId, int stationCount = 41) {
        // First throws InvalidOperationException when the member, its forces or a node is missing;
        // a zero-length member makes Calculate throw.
        var member = model.Members.First(x => x.Id == memberId);
        var forces = result.Members.First(x => x.MemberId == memberId);
        var n1 = model.Nodes.First(x => x.Id == member.StartNodeId);
        var n2 = model.Nodes.First(x => x.Id == member.EndNodeId);
        double dx = n2.X - n1.X, dy = n2.Y - n1.Y;
        double l = System.Math.Sqrt(dx * dx + dy * dy);
        return new FrameMemberDiagram2D {
            MemberId = memberId,
            Stations = new System.Collections.Generic.List<FrameStationResult2D>(FrameStationForceRecovery.Sample(member, forces, l, stationCount)),
            ExactExtrema = FrameAnalyticalExtrema.Calculate(member, forces, l)
        };
    }
}
