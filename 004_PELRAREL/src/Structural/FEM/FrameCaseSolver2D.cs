/*
 * Solves each load case, and each factored combination of cases, as its own Frame2DSolver run on a
 * fresh copy of the base model. The per-run member end forces are then reduced to an
 * absolute-value envelope. The copy carries geometry, supports, sections and releases but no nodal
 * loads or member uniform load, so each run sees only the loads of the case or cases applied to
 * it. Results are keyed by case or combination name.
 */
using System.Linq;

namespace PELRAREL.Structural.FEM;

public sealed class FrameCaseSolver2D {
    public System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D> SolveCases(FrameModel2D baseModel, System.Collections.Generic.IReadOnlyList<FrameLoadCase2D> cases) {
        var outp = new System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D>();
        foreach (var c in cases) {
            var model = CloneModel(baseModel);
            ApplyCase(model, c);
            // A repeated case name replaces the earlier result under that key.
            outp[c.Name] = new Frame2DSolver().Solve(model);
        }
        return outp;
    }

    public System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D> SolveCombinations(
        FrameModel2D baseModel,
        System.Collections.Generic.IReadOnlyDictionary<string, FrameLoadCase2D> cases,
        System.Collections.Generic.IReadOnlyList<FrameLoadCombination2D> combinations) {
        var outp = new System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D>();
        foreach (var cmb in combinations) {
            var model = CloneModel(baseModel);
            // Factored loads add up: factor 1.2 on a case with FyKN −10 and 1.6 on one with FyKN
            // −5 at the same node give −20.
            foreach (var kv in cmb.Factors) {
                // A factor naming an unknown case aborts the whole call, with no results returned
                // for earlier combinations.
                if (!cases.TryGetValue(kv.Key, out var lc))
                    throw new System.InvalidOperationException($"Load case '{kv.Key}' topilmadi.");
                ApplyCase(model, lc, kv.Value);
            }
            outp[cmb.Name] = new Frame2DSolver().Solve(model);
        }
        return outp;
    }

    public FrameEnvelopeResult2D BuildEnvelope(System.Collections.Generic.IReadOnlyDictionary<string, FrameAnalysisResult2D> results) {
        var env = new FrameEnvelopeResult2D();
        var memberIds = results.Values.SelectMany(x => x.Members).Select(x => x.MemberId).Distinct().OrderBy(x => x);
        foreach (int id in memberIds) {
            // Starting at −1 lets the first case holding the member win even at zero force; the
            // strict comparisons keep the earlier case on ties.
            double nMax = -1, vMax = -1, mMax = -1;
            string nCase = "", vCase = "", mCase = "";
            foreach (var kv in results) {
                var m = kv.Value.Members.FirstOrDefault(x => x.MemberId == id);
                if (m == null) continue;
                // Each case contributes the larger end magnitude: N1 −30 and N2 20 give 30.
                double n = System.Math.Max(System.Math.Abs(m.N1KN), System.Math.Abs(m.N2KN));
                double v = System.Math.Max(System.Math.Abs(m.V1KN), System.Math.Abs(m.V2KN));
                double b = System.Math.Max(System.Math.Abs(m.M1KNm), System.Math.Abs(m.M2KNm));
                if (n > nMax) { nMax = n; nCase = kv.Key; }
                if (v > vMax) { vMax = v; vCase = kv.Key; }
                if (b > mMax) { mMax = b; mCase = kv.Key; }
            }
            env.Members.Add(new MemberEnvelope2D {
                MemberId = id,
                NAbsMaxKN = System.Math.Max(0, nMax),
                VAbsMaxKN = System.Math.Max(0, vMax),
                MAbsMaxKNm = System.Math.Max(0, mMax),
                GoverningCaseN = nCase, GoverningCaseV = vCase, GoverningCaseM = mCase
            });
        }
        return env;
    }

    /// <summary>
    /// Values are added to what the model already holds, scaled by factor; Ids absent from the case
    /// are left unchanged.
    /// </summary>
    private static void ApplyCase(FrameModel2D model, FrameLoadCase2D c, double factor = 1.0) {
        foreach (var n in model.Nodes) {
            if (c.NodeFxKN.TryGetValue(n.Id, out var fx)) n.FxKN += fx * factor;
            if (c.NodeFyKN.TryGetValue(n.Id, out var fy)) n.FyKN += fy * factor;
            if (c.NodeMzKNm.TryGetValue(n.Id, out var mz)) n.MzKNm += mz * factor;
        }
        foreach (var m in model.Members)
            if (c.MemberUniformLocalYKNPerM.TryGetValue(m.Id, out var w)) m.UniformLoadLocalYKNPerM += w * factor;
    }

    private static FrameModel2D CloneModel(FrameModel2D src) {
        var dst = new FrameModel2D();
        foreach (var n in src.Nodes) dst.Nodes.Add(new FrameNode2D { Id = n.Id, X = n.X, Y = n.Y, FixUx = n.FixUx, FixUy = n.FixUy, FixRz = n.FixRz });
        foreach (var m in src.Members) dst.Members.Add(new FrameMember2D { Id = m.Id, StartNodeId = m.StartNodeId, EndNodeId = m.EndNodeId, AreaM2 = m.AreaM2, InertiaM4 = m.InertiaM4, ElasticModulusKPa = m.ElasticModulusKPa, ReleaseStartRz = m.ReleaseStartRz, ReleaseEndRz = m.ReleaseEndRz });
        return dst;
    }
}
