/*
 * Turns frame member design results into flat preview rows. Each row carries the design forces,
 * the required steel and a status text that depends on whether the member is a column.
 */
using System.Collections.Generic;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Integration
{
    public sealed class ReinforcementPreviewRow
    {
        public int RevitElementId { get; set; }
        public string Kind { get; set; } = "";
        public double NKN { get; set; }
        public double VKN { get; set; }
        public double MKNm { get; set; }
        public double AsRequiredMm2 { get; set; }
        /// <summary>
        /// Required transverse steel area per unit spacing, in mm² per mm.
        /// </summary>
        public double AswPerS { get; set; }
        /// <summary>
        /// Build always sets this value, so the default applies only to rows made elsewhere.
        /// </summary>
        public string GeneratorStatus { get; set; } = "READY";
    }

    public static class ReinforcementPreviewBuilder
    {
        /// <summary>
        /// Produces one row per result, in input order.
        /// </summary>
        public static IReadOnlyList<ReinforcementPreviewRow> Build(IReadOnlyList<FrameRcMemberDesignResult> results)
        {
            var rows = new List<ReinforcementPreviewRow>();
            foreach (var r in results)
            {
                rows.Add(new ReinforcementPreviewRow
                {
                    RevitElementId = r.RevitElementId,
                    Kind = r.Kind.ToString(),
                    NKN = r.NDesignKN,
                    VKN = r.VDesignKN,
                    MKNm = r.MDesignKNm,
                    AsRequiredMm2 = r.RequiredLongitudinalAsMm2,
                    AswPerS = r.RequiredAswPerSmm2PerMm,
                    GeneratorStatus = r.Kind == RevitFrameMemberKind.Column ? "BELMEZA_COLUMN_READY" : "BRIDGE_REQUIRED"
                });
            }
            return rows;
        }
    }
}
