/*
 * Solves cases and combinations the same way as FrameCaseSolver2D, except that each run starts
 * from a copy that keeps the base model's nodal loads and member uniform loads, so case loads are
 * added on top of them. Envelopes come in two forms: a signed one built by
 * FrameSignedEnvelopeService, and an absolute one reduced from those signed entries for callers
 * that expect FrameEnvelopeResult2D.
 */
using System.Linq;

namespace PELRAREL.Structural.FEM;

public sealed class FrameCaseSolver2DV20 {
    public System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D> SolveCases(FrameModel2D baseModel, System.Collections.Generic.IReadOnlyList<FrameLoadCase2D> cases) {
        if (baseModel == null) throw new System.ArgumentNullException(nameof(baseModel));
        var outp = new System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D>();
        foreach (var c in cases) {
            // A fresh copy per case stops one case's loads from leaking into the next: base FyKN
            // −5 plus a case FyKN −10 is solved as −15.
            var model = CloneModelPreservingBaseLoads(baseModel);
            ApplyCase(model, c, 1.0);
            outp[c.Name] = new Frame2DSolver().Solve(model);
        }
        return outp;
    }

    public System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D> SolveCombinations(
        FrameModel2D baseModel,
        System.Collections.Generic.IReadOnlyDictionary<string, FrameLoadCase2D> cases,
        System.Collections.Generic.IReadOnlyList<FrameLoadCombination2D> combinations) {
        if (baseModel == null) throw new System.ArgumentNullException(nameof(baseModel));
        var outp = new System.Collections.Generic.Dictionary<string, FrameAnalysisResult2D>();
        foreach (var cmb in combinations) {
            // Base loads enter every combination once, unfactored: base −5 with 1.2×(−10) and
            // 1.4×(−4) is solved as −22.6.
            var model = CloneModelPreservingBaseLoads(baseModel);
            foreach (var kv in cmb.Factors) {
                // An unknown case name throws and discards every combination already solved.
                if (!cases.TryGetValue(kv.Key, out var lc))
                    throw new System.InvalidOperationException($"Load case '{kv.Key}' topilmadi.");
                ApplyCase(model, lc, kv.Value);
            }
            outp[cmb.Name] = new Frame2DSolver().Solve(model);
        }
        return outp;
    }

    public System.Collections.Generic.IReadOnlyList<SignedEnvelopeCaseResult> BuildSignedEnvelope(FrameModel2D baseModel,
        System.Collections.Generic.IReadOnlyDictionary<string, FrameAnalysisResult2D> results) {
        return FrameSignedEnvelopeService.Build(baseModel, results);
    }

    /// <summary>Eski AUTO/DG kodlar uchun moslik: signed natijalardan abs envelope yasaydi.</summary>
    public FrameEnvelopeResult2D BuildLegacyAbsEnvelopeFromSigned(System.Collections.Generic.IReadOnlyList<SignedEnvelopeCaseResult> signed) {
        var env = new FrameEnvelopeResult2D();
        // One envelope entry per signed entry, in the same order; nothing merges entries that
        // share a MemberId.
        foreach (var s in signed) {
            env.Members.Add(new MemberEnvelope2D {
                MemberId = s.MemberId,
                NAbsMaxKN = System.Math.Max(System.Math.Abs(s.NMinKN), System.Math.Abs(s.NMaxKN)),
                VAbsMaxKN = System.Math.Max(System.Math.Abs(s.VMinKN), System.Math.Abs(s.VMaxKN)),
                MAbsMaxKNm = System.Math.Max(System.Math.Abs(s.MMinKNm), System.Math.Abs(s.MMaxKNm)),
                GoverningCaseN = System.Math.Abs(s.NMinKN) >= System.Math.Abs(s.NMaxKN) ? s.CaseNMin : s.CaseNMax,
                GoverningCaseV = System.Math.Abs(s.VMinKN) >= System.Math.Abs(s.VMaxKN) ? s.CaseVMin : s.CaseVMax,
                GoverningCaseM = System.Math.Abs(s.MMinKNm) >= System.Math.Abs(s.MMaxKNm) ? s.CaseMMin : s.CaseMMax
            });
        }
        return env;
    }

    /// <summary>
    /// Adds scaled case values to the node and member loads; Ids missing from the case are
    /// untouched.
    /// </summary>
    private static void ApplyCase(FrameModel2D model, FrameLoadCase2D c, double factor) {
        foreach (var n in model.Nodes) {
            if (c.NodeFxKN.TryGetValue(n.Id, out var fx)) n.FxKN += fx * factor;
            if (c.NodeFyKN.TryGetValue(n.Id, out var fy)) n.FyKN += fy * factor;
            if (c.NodeMzKNm.TryGetValue(n.Id, out var mz)) n.MzKNm += mz * factor;
        }
        foreach (var m in model.Members)
            if (c.MemberUniformLocalYKNPerM.TryGetValue(m.Id, out var w)) m.UniformLoadLocalYKNPerM += w * factor;
    }

    /// <summary>
    /// Base yuklarni saqlovchi klon. Eski CloneModel'ga o'xshash, lekin
    /// FxKN/FyKN/MzKNm va UniformLoadLocalYKNPerM ni ham ko'chiradi — yuk balansi hech qachon yo'qolmaydi.
    /// </summary>
    public static FrameModel2D CloneModelPreservingBaseLoads(FrameModel2D src) {
        var dst = new FrameModel2D();
        // The new node and member objects hold only value-type properties, so ApplyCase mutating
        // the copy never changes src.
        foreach (var n in src.Nodes)
            dst.Nodes.Add(new FrameNode2D { Id = n.Id, X = n.X, Y = n.Y, FixUx = n.FixUx, FixUy = n.FixUy, FixRz = n.FixRz,
                FxKN = n.FxKN, FyKN = n.FyKN, MzKNm = n.MzKNm });
        foreach (var m in src.Members)
            dst.Members.Add(new FrameMember2D {
                Id = m.Id, StartNodeId = m.StartNodeId, EndNodeId = m.EndNodeId,
                AreaM2 = m.AreaM2, InertiaM4 = m.InertiaM4, ElasticModulusKPa = m.ElasticModulusKPa,
                ReleaseStartRz = m.ReleaseStartRz, ReleaseEndRz = m.ReleaseEndRz,
                UniformLoadLocalYKNPerM = m.UniformLoadLocalYKNPerM
            });
        return dst;
    }
}
