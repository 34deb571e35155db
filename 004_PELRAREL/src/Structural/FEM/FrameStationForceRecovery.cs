/*
 * Recovers axial force, shear and moment at evenly spaced points along a member from its start-end
 * forces and its uniform local load, using equilibrium of a free body cut at each point.
 * MemberStationEnvelope2D holds the envelope built from these samples by
 * FrameStationEnvelopeService.
 */
using System;
using System.Collections.Generic;

namespace PELRAREL.Structural.FEM
{
    public sealed class FrameStationResult2D
    {
        public int MemberId { get; set; }
        public double XRatio { get; set; }
        public double XM { get; set; }

        public double NKN { get; set; }
        public double VKN { get; set; }
        public double MKNm { get; set; }
    }

    /// <summary>
    /// The Min and Max fields pair with the GoverningCase strings and the XM positions set by the
    /// envelope builder.
    /// </summary>
    public sealed class MemberStationEnvelope2D
    {
        public int MemberId { get; set; }

        public double NMinKN { get; set; }
        public double NMaxKN { get; set; }

        public double VMinKN { get; set; }
        public double VMaxKN { get; set; }

        public double MMinKNm { get; set; }
        public double MMaxKNm { get; set; }

        public double XMAtMMin { get; set; }
        public double XMAtMMax { get; set; }

        public string GoverningCaseNMin { get; set; } = "";
        public string GoverningCaseNMax { get; set; } = "";

        public string GoverningCaseVMin { get; set; } = "";
        public string GoverningCaseVMax { get; set; } = "";

        public string GoverningCaseMMin { get; set; } = "";
        public string GoverningCaseMMax { get; set; } = "";

        public List<FrameStationResult2D> Stations { get; set; } = new();
    }

    public static class FrameStationForceRecovery
    {
        public static IReadOnlyList<FrameStationResult2D> Sample(
            FrameMember2D member,
            MemberEndForces2D endForces,
            double memberLengthM,
            int stationCount = 21)
        {
            if (member == null) throw new ArgumentNullException(nameof(member));
            if (endForces == null) throw new ArgumentNullException(nameof(endForces));
            if (memberLengthM <= 0) throw new ArgumentOutOfRangeException(nameof(memberLengthM));
            // Two stations is the smallest useful count, and it keeps stationCount − 1 away from
            // zero when computing ratios.
            if (stationCount < 2) stationCount = 2;

            var list = new List<FrameStationResult2D>();

            double n1 = endForces.N1KN;
            double v1 = endForces.V1KN;
            double m1 = endForces.M1KNm;
            double w = member.UniformLoadLocalYKNPerM;

            for (int i = 0; i < stationCount; i++)
            {
                // With 21 stations xr steps by 0.05 from 0 to 1 inclusive, so both member ends are
                // sampled.
                double xr = i / (double)(stationCount - 1);
                double x = xr * memberLengthM;

                // N stays constant because the only distributed load acts transversely.
                double n = n1;
                // V = v1 + w·x and M = m1 + v1·x + w·x²/2. For example, v1 = 30, m1 = −30, w = −10
                // and L = 6 give V = 0 and M = 15 at x = 3, and V = −30 and M = −30 at x = 6.
                double v = v1 + w * x;
                double m = m1 + v1 * x + 0.5 * w * x * x;

                list.Add(new FrameStationResult2D
                {
                    MemberId = member.Id,
                    XRatio = xr,
                    XM = x,
                    NKN = n,
                    VKN = v,
                    MKNm = m
                });
            }

            return list;
        }
    }
}
