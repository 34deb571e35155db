/*
 * Builds per-member signed envelopes from forces sampled at evenly spaced stations:
 * FrameStationForceRecovery.Sample, 21 stations by default. For each member, every station of
 * every case is compared, and the extreme N, V and M values are kept with their case names and,
 * for moments, their positions. The Stations list on each result is not filled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRAREL.Structural.FEM
{
    public static class FrameStationEnvelopeService
    {
        public static IReadOnlyList<MemberStationEnvelope2D> Build(
            FrameModel2D model,
            IReadOnlyDictionary<string, FrameAnalysisResult2D> cases,
            int stations = 21)
        {
            var result = new List<MemberStationEnvelope2D>();

            foreach (var member in model.Members)
            {
                // Starting at ±∞ makes the first sample win. With no cases the values stay
                // infinite.
                var item = new MemberStationEnvelope2D
                {
                    MemberId = member.Id,
                    NMinKN = double.PositiveInfinity,
                    NMaxKN = double.NegativeInfinity,
                    VMinKN = double.PositiveInfinity,
                    VMaxKN = double.NegativeInfinity,
                    MMinKNm = double.PositiveInfinity,
                    MMaxKNm = double.NegativeInfinity
                };

                foreach (var pair in cases)
                {
                    MemberEndForces2D forces =
                        pair.Value.Members.First(x => x.MemberId == member.Id);

                    // The node lookup and length are repeated for each case with the same result.
                    // A missing node or member makes First throw.
                    FrameNode2D start = model.Nodes.First(x => x.Id == member.StartNodeId);
                    FrameNode2D end = model.Nodes.First(x => x.Id == member.EndNodeId);

                    double length = Math.Sqrt(
                        (end.X - start.X) * (end.X - start.X) +
                        (end.Y - start.Y) * (end.Y - start.Y));

                    // Sample raises a station count below 2 to 2, so asking for 0 or 1 still gives
                    // both ends.
                    var samples = FrameStationForceRecovery.Sample(
                        member,
                        forces,
                        length,
                        stations);

                    foreach (var s in samples)
                    {
                        // Strict comparisons keep the earliest case and station on ties.
                        if (s.NKN < item.NMinKN)
                        {
                            item.NMinKN = s.NKN;
                            item.GoverningCaseNMin = pair.Key;
                        }

                        if (s.NKN > item.NMaxKN)
                        {
                            item.NMaxKN = s.NKN;
                            item.GoverningCaseNMax = pair.Key;
                        }

                        if (s.VKN < item.VMinKN)
                        {
                            item.VMinKN = s.VKN;
                            item.GoverningCaseVMin = pair.Key;
                        }

                        if (s.VKN > item.VMaxKN)
                        {
                            item.VMaxKN = s.VKN;
                            item.GoverningCaseVMax = pair.Key;
                        }

                        if (s.MKNm < item.MMinKNm)
                        {
                            item.MMinKNm = s.MKNm;
                            item.XMAtMMin = s.XM;
                            item.GoverningCaseMMin = pair.Key;
                        }

                        if (s.MKNm > item.MMaxKNm)
                        {
                            item.MMaxKNm = s.MKNm;
                            item.XMAtMMax = s.XM;
                            item.GoverningCaseMMax = pair.Key;
                        }
                    }
                }

                result.Add(item);
            }

            return result;
        }
    }
}
