/*
 * Finds exact bending moment and shear extremes along a uniformly loaded member from its start-end
 * forces, using M(x) = M1 + V1·x + w·x²/2 and V(x) = V1 + w·x. The moment is checked at both ends
 * and, when shear changes sign inside the span, at the zero-shear point.
 */
namespace PELRAREL.Structural.FEM;

public sealed class FrameMemberExtrema2D {
    public int MemberId { get; set; }
    public double MMinKNm { get; set; }
    public double MMaxKNm { get; set; }
    public double XAtMMinM { get; set; }
    public double XAtMMaxM { get; set; }
    public double VMinKN { get; set; }
    public double VMaxKN { get; set; }
    public double XAtZeroShearM { get; set; }
    public bool HasInternalMomentExtremum { get; set; }
}

public static class FrameAnalyticalExtrema {
    public static FrameMemberExtrema2D Calculate(FrameMember2D member, MemberEndForces2D forces, double lengthM) {
        if (member == null) throw new System.ArgumentNullException(nameof(member));
        if (forces == null) throw new System.ArgumentNullException(nameof(forces));
        if (lengthM <= 0) throw new System.ArgumentOutOfRangeException(nameof(lengthM));

        double w = member.UniformLoadLocalYKNPerM;
        double V1 = forces.V1KN;
        double M1 = forces.M1KNm;
        // Example: M1 0, V1 10, w −4 and L 5 give mEnd 0 and vEnd −10.
        double mEnd = M1 + V1 * lengthM + 0.5 * w * lengthM * lengthM;
        double vEnd = V1 + w * lengthM;

        var candidates = new System.Collections.Generic.List<(double X, double M)> {
            (0, M1), (lengthM, mEnd)
        };
        bool hasInternal = false;
        double xZero = double.NaN;
        // With w near zero the moment is linear, so only the ends count and XAtZeroShearM stays
        // NaN.
        if (System.Math.Abs(w) > 1e-12) {
            // M'(x) = V1 + w*x = 0
            double x = -V1 / w;
            if (x > 0 && x < lengthM) {
                double mx = M1 + V1 * x + 0.5 * w * x * x;
                candidates.Add((x, mx));
                hasInternal = true;
                xZero = x;
            }
        }
        double mMin = candidates[0].M, mMax = candidates[0].M;
        double xMin = candidates[0].X, xMax = candidates[0].X;
        foreach (var c in candidates) {
            if (c.M < mMin) { mMin = c.M; xMin = c.X; }
            if (c.M > mMax) { mMax = c.M; xMax = c.X; }
        }
        return new FrameMemberExtrema2D {
            MemberId = member.Id,
            MMinKNm = mMin, MMaxKNm = mMax,
            XAtMMinM = xMin, XAtMMaxM = xMax,
            VMinKN = System.Math.Min(V1, vEnd), VMaxKN = System.Math.Max(V1, vEnd),
            XAtZeroShearM = xZero,
            HasInternalMomentExtremum = hasInternal
        };
    }
}
