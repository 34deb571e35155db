/*
 * Checks a 2D frame model before solving and sorts findings into errors, which block solving, and
 * warnings and info, which do not. It checks that nodes and members exist and that each member
 * joins two different existing nodes. It also checks that each member has positive area, inertia
 * and modulus, and that at least one node has a fixed degree of freedom. Nodes that no member uses
 * are reported only as warnings.
 */
using System.Linq;
using PELRAREL.Structural.FEM;

namespace PELRAREL.Structural.QA;

public sealed class StructuralModelQaReport
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Info { get; } = new();
    public bool CanSolve => Errors.Count == 0;
}

public static class StructuralModelQa
{
    public static StructuralModelQaReport Check(FrameModel2D model)
    {
        var report = new StructuralModelQaReport();
        // A null model gets one error and the method returns at once, so the later checks never
        // run on null.
        if (model is null) { report.Errors.Add("Model is null."); return report; }

        if (model.Nodes.Count == 0) report.Errors.Add("Nodes yo‘q.");
        if (model.Members.Count == 0) report.Errors.Add("Members yo‘q.");

        var ids = new HashSet<int>(model.Nodes.Select(x => x.Id));
        var referenced = new HashSet<int>();

        // One member can add up to three errors. Its node ids are recorded even when they do not
        // exist, which only affects the disconnected-node warning below.
        foreach (var m in model.Members)
        {
            if (!ids.Contains(m.StartNodeId) || !ids.Contains(m.EndNodeId)) report.Errors.Add($"Member {m.Id}: node reference xato.");
            if (m.StartNodeId == m.EndNodeId) report.Errors.Add($"Member {m.Id}: zero-topology.");
            if (m.AreaM2 <= 0 || m.InertiaM4 <= 0 || m.ElasticModulusKPa <= 0) report.Errors.Add($"Member {m.Id}: A/I/E noto‘g‘ri.");
            referenced.Add(m.StartNodeId);
            referenced.Add(m.EndNodeId);
        }

        // A single fixed translation or rotation on any node is enough to pass this check.
        var hasSupport = model.Nodes.Any(n => n.FixUx || n.FixUy || n.FixRz);
        if (!hasSupport) report.Errors.Add("Boundary conditions yo‘q.");

        foreach (var n in model.Nodes)
            if (!referenced.Contains(n.Id)) report.Warnings.Add($"Node {n.Id}: disconnected.");

        report.Info.Add($"Nodes={model.Nodes.Count}; Members={model.Members.Count}");

        return report;
    }
}
