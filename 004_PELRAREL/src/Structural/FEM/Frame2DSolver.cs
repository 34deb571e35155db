/*
 * Runs a linear static analysis of a 2D frame with three degrees of freedom per node (ux, uy, rz),
 * numbered by each node's position in Nodes. Solve scatters each member's 6×6 global stiffness and
 * equivalent uniform-load vector from FrameElement2D into global arrays and adds nodal loads. It
 * keeps unmodified copies, pins supported DOFs and those reported by GlobalDofSanitizer, then
 * solves with DenseLinearSolver. Reactions come from the unmodified system, and member end forces
 * come from each element's LocalEndForces fed with its nodes' displacements.
 */
using System.Linq;

namespace PELRAREL.Structural.FEM;

public sealed class FrameNode2D {
    public int Id { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public bool FixUx { get; set; }
    public bool FixUy { get; set; }
    public bool FixRz { get; set; }
    public double FxKN { get; set; }
    public double FyKN { get; set; }
    public double MzKNm { get; set; }
}

public sealed class FrameMember2D {
    public int Id { get; set; }
    public int StartNodeId { get; set; }
    public int EndNodeId { get; set; }
    public double AreaM2 { get; set; }
    public double InertiaM4 { get; set; }
    public double ElasticModulusKPa { get; set; }
    public double UniformLoadLocalYKNPerM { get; set; }
    public bool ReleaseStartRz { get; set; }
    public bool ReleaseEndRz { get; set; }
}

public sealed class FrameModel2D {
    public System.Collections.Generic.List<FrameNode2D> Nodes { get; set; } = new();
    public System.Collections.Generic.List<FrameMember2D> Members { get; set; } = new();
}

public sealed class NodeResult2D {
    public int NodeId { get; set; }
    public double UxM { get; set; }
    public double UyM { get; set; }
    public double RzRad { get; set; }
    public double RxKN { get; set; }
    public double RyKN { get; set; }
    public double RmKNm { get; set; }
}

public sealed class MemberEndForces2D {
    public int MemberId { get; set; }
    public double N1KN { get; set; }
    public double V1KN { get; set; }
    public double M1KNm { get; set; }
    public double N2KN { get; set; }
    public double V2KN { get; set; }
    public double M2KNm { get; set; }
}

/// <summary>
/// Frame2DSolver.Solve fills this with Solved true and Message PASS; failures there are thrown
/// rather than reported here.
/// </summary>
public sealed class FrameAnalysisResult2D {
    public bool Solved { get; set; }
    public System.Collections.Generic.List<NodeResult2D> Nodes { get; set; } = new();
    public System.Collections.Generic.List<MemberEndForces2D> Members { get; set; } = new();
    public string Message { get; set; } = "";
}

public sealed class Frame2DSolver {
    public FrameAnalysisResult2D Solve(FrameModel2D model) {
        if (model == null) throw new System.ArgumentNullException(nameof(model));
        if (model.Nodes.Count == 0) throw new System.InvalidOperationException("Nodes yo‘q.");
        // Maps node Id to list position, which fixes the DOF block 3i..3i+2; ToDictionary throws
        // on duplicate node Ids.
        var indexById = model.Nodes.Select((n, i) => new { n.Id, i }).ToDictionary(x => x.Id, x => x.i);
        int dofCount = model.Nodes.Count * 3;
        var k = new double[dofCount, dofCount];
        var f = new double[dofCount];
        var elements = new System.Collections.Generic.List<FrameElement2D>();

        foreach (var member in model.Members) {
            if (!indexById.ContainsKey(member.StartNodeId) || !indexById.ContainsKey(member.EndNodeId))
                throw new System.InvalidOperationException($"Member {member.Id}: node reference xato.");
            var n1 = model.Nodes[indexById[member.StartNodeId]];
            var n2 = model.Nodes[indexById[member.EndNodeId]];
            var el = new FrameElement2D(member, n1, n2);
            elements.Add(el);
            // Global DOF indices for the element's six local entries, start node first: a member
            // from the node at index 0 to the one at index 2 maps to 0,1,2,6,7,8.
            var map = new[] { indexById[member.StartNodeId] * 3, indexById[member.StartNodeId] * 3 + 1, indexById[member.StartNodeId] * 3 + 2, indexById[member.EndNodeId] * 3, indexById[member.EndNodeId] * 3 + 1, indexById[member.EndNodeId] * 3 + 2 };
            var ke = el.GlobalStiffness();
            var fe = el.GlobalUniformLoadVector();
            for (int a = 0; a < 6; a++) {
                f[map[a]] += fe[a];
                for (int b = 0; b < 6; b++) k[map[a], map[b]] += ke[a, b];
            }
        }

        for (int i = 0; i < model.Nodes.Count; i++) {
            var n = model.Nodes[i];
            f[i * 3] += n.FxKN;
            f[i * 3 + 1] += n.FyKN;
            f[i * 3 + 2] += n.MzKNm;
        }

        // Copies are taken before constraining because Constrain overwrites rows, columns and
        // loads in place, and reactions need the unmodified system.
        var kOriginal = (double[,])k.Clone();
        var fOriginal = (double[])f.Clone();
        ApplySupports(model, k, f);
        // Each DOF index returned for tolerance 1e-12 is pinned exactly like a support before the
        // solve.
        foreach (var inactive in GlobalDofSanitizer.FindInactiveZeroDofs(k, f, 1e-12))
            Constrain(inactive, k, f);
        var u = DenseLinearSolver.Solve(k, f);
        var rAll = Multiply(kOriginal, u);
        // r = K·u − F on the unmodified arrays: at pinned DOFs, where u is zero, this is the
        // support reaction; at free DOFs it is only the solve's round-off residual.
        for (int i = 0; i < rAll.Length; i++) rAll[i] -= fOriginal[i];

        var result = new FrameAnalysisResult2D { Solved = true, Message = "PASS" };
        for (int i = 0; i < model.Nodes.Count; i++) {
            result.Nodes.Add(new NodeResult2D {
                NodeId = model.Nodes[i].Id,
                UxM = u[i * 3],
                UyM = u[i * 3 + 1],
                RzRad = u[i * 3 + 2],
                RxKN = rAll[i * 3],
                RyKN = rAll[i * 3 + 1],
                RmKNm = rAll[i * 3 + 2]
            });
        }
        foreach (var el in elements) {
            int a = indexById[el.Member.StartNodeId];
            int b = indexById[el.Member.EndNodeId];
            // Global displacements of the start node then the end node, in the same order as the
            // assembly map; the six returned values are read as N, V, M at each end.
            var end = el.LocalEndForces(new[] { u[a*3], u[a*3+1], u[a*3+2], u[b*3], u[b*3+1], u[b*3+2] });
            result.Members.Add(new MemberEndForces2D {
                MemberId = el.Member.Id,
                N1KN = end[0], V1KN = end[1], M1KNm = end[2],
                N2KN = end[3], V2KN = end[4], M2KNm = end[5]
            });
        }
        return result;
    }

    private static void ApplySupports(FrameModel2D model, double[,] k, double[] f) {
        for (int i = 0; i < model.Nodes.Count; i++) {
            var n = model.Nodes[i];
            if (n.FixUx) Constrain(i * 3, k, f);
            if (n.FixUy) Constrain(i * 3 + 1, k, f);
            if (n.FixRz) Constrain(i * 3 + 2, k, f);
        }
    }

    /// <summary>
    /// Zeroing row and column keeps k symmetric and, with a zero prescribed displacement, drops no
    /// load term; the unit diagonal with zero load then yields exactly zero there.
    /// </summary>
    private static void Constrain(int dof, double[,] k, double[] f) {
        int n = f.Length;
        for (int j = 0; j < n; j++) {
            k[dof, j] = 0;
            k[j, dof] = 0;
        }
        k[dof, dof] = 1;
        f[dof] = 0;
    }

    /// <summary>
    /// Plain matrix–vector product; b must have at least as many entries as a has columns.
    /// </summary>
    private static double[] Multiply(double[,] a, double[] b) {
        int r = a.GetLength(0), c = a.GetLength(1);
        var x = new double[r];
        for (int i = 0; i < r; i++) for (int j = 0; j < c; j++) x[i] += a[i, j] * b[j];
        return x;
    }
}
