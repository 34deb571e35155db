/*
 * For each member, walks every analysis case and keeps the signed minimum and maximum of axial
 * force, shear and moment, along with the case name that produced each. For moment extremes it
 * also keeps their position along the member. Axial values come straight from the end forces.
 * Shear and moment come from FrameAnalyticalExtrema.Calculate, using the member length measured
 * between its nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRAREL.Structural.FEM
{
    /// <summary>
    /// The minimums start at +∞ and the maximums at −∞. With no cases they stay infinite and the
    /// case names stay empty.
    /// </summary>
    public sealed class SignedEnvelopeCaseResult
    {
        public int MemberId { get; set; }
        public double NMinKN { get; set; }
        public double NMaxKN { get; set; }
        public double VMinKN { get; set; }
        public double VMaxKN { get; set; }
        public double MMinKNm { get; set; }
        public double MMaxKNm { get; set; }
        public string CaseNMin { get; set; } = "";
        public string CaseNMax { get; set; } = "";
        public string CaseVMin { get; set; } = "";
        public string CaseVMax { get; set; } = "";
        public string CaseMMin { get; set; } = "";
        public string CaseMMax { get; set; } = "";
        public double XAtMMinM { get; set; }
        public double XAtMMaxM { get; set; }
    }

    public static class FrameSignedEnvelopeService
    {
        public static IReadOnlyList<SignedEnvelopeCaseResult> Build(
            FrameModel2D model,
            IReadOnlyDictionary<string, FrameAnalysisResult2D> cases)
        {
            var result = new List<SignedEnvelopeCaseResult>();

            foreach (FrameMember2D member in model.Members)
            {
                var item = new SignedEnvelopeCaseResult
                {
                    MemberId = member.Id,
                    NMinKN = double.PositiveInfinity,
                    NMaxKN = double.NegativeInfinity,
                    VMinKN = double.PositiveInfinity,
                    VMaxKN = double.NegativeInfinity,
                    MMinKNm = double.PositiveInfinity,
                    MMaxKNm = double.NegativeInfinity
                };

                FrameNode2D start = model.Nodes.First(x => x.Id == member.StartNodeId);
                FrameNode2D end = model.Nodes.First(x => x.Id == member.EndNodeId);
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);

                foreach (KeyValuePair<string, FrameAnalysisResult2D> pair in cases)
                {
                    MemberEndForces2D forces =
                        pair.Value.Members.First(x => x.MemberId == member.Id);

                    // −N2 turns the end-2 local force into the same sign sense as the start, and
                    // each value is then the smaller or larger of the two ends. For example, N1 =
                    // −50 and N2 = 40 give −50 and −40.
                    double rawLocalN1 = forces.N1KN;
                    double rawLocalN2 = forces.N2KN;
                    double memberN1 =
                        Math.Min(rawLocalN1, -rawLocalN2);
                    double memberN2 =
                        Math.Max(rawLocalN1, -rawLocalN2);

                    FrameMemberExtrema2D e = FrameAnalyticalExtrema.Calculate(
                        member, forces, length);

                    // The comparisons are strict, so on a tie the case enumerated first is kept.
                    if (memberN1 < item.NMinKN)
                    {
                        item.NMinKN = memberN1;
                        item.CaseNMin = pair.Key;
                    }
                    if (memberN2 > item.NMaxKN)
                    {
                        item.NMaxKN = memberN2;
                        item.CaseNMax = pair.Key;
                    }

                    if (e.VMinKN < item.VMinKN)
                    {
                        item.VMinKN = e.VMinKN;
                        item.CaseVMin = pair.Key;
                    }
                    if (e.VMaxKN > item.VMaxKN)
                    {
                        item.VMaxKN = e.VMaxKN;
                        item.CaseVMax = pair.Key;
                    }

                    // The position is stored together with the value and the case, so all three
                    // always describe the same extreme.
                    if (e.MMinKNm < item.MMinKNm)
                    {
                        item.MMinKNm = e.MMinKNm;
                        item.XAtMMinM = e.XAtMMinM;
                        item.CaseMMin = pair.Key;
                    }
                    if (e.MMaxKNm > item.MMaxKNm)
                    {
                        item.MMaxKNm = e.MMaxKNm;
                        item.XAtMMaxM = e.XAtMMaxM;
                        item.CaseMMax = pair.Key;
                    }
                }

                result.Add(item);
            }

            return result;
        }
    }
}
