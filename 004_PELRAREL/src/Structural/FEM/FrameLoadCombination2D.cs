/*
 * Data holders for per-case node and member loads, for factored combinations, and for
 * absolute-maximum member envelopes; none of these classes contains logic.
 */
using System.Collections.Generic;

namespace PELRAREL.Structural.FEM
{
    public sealed class FrameLoadCase2D
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Node loads are keyed by node id; a node missing from a dictionary simply has no load of
        /// that kind.
        /// </summary>
        public Dictionary<int, double> NodeFxKN { get; set; } = new();
        public Dictionary<int, double> NodeFyKN { get; set; } = new();

        public Dictionary<int, double> NodeMzKNm { get; set; } = new();

        /// <summary>
        /// Keyed by member id, giving a uniform load along each member's local y axis in kN/m.
        /// </summary>
        public Dictionary<int, double> MemberUniformLocalYKNPerM { get; set; } = new();
    }

    public sealed class FrameLoadCombination2D
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Each entry pairs a string key with a multiplier; the class itself does not check the
        /// keys.
        /// </summary>
        public Dictionary<string, double> Factors { get; set; } = new();
    }

    public sealed class MemberEnvelope2D
    {
        public int MemberId { get; set; }
        public double NAbsMaxKN { get; set; }
        public double VAbsMaxKN { get; set; }
        public double MAbsMaxKNm { get; set; }

        /// <summary>
        /// Each of these holds the name of the case that produced the matching maximum above.
        /// </summary>
        public string GoverningCaseN { get; set; } = "";
        public string GoverningCaseV { get; set; } = "";
        public string GoverningCaseM { get; set; } = "";
    }

    public sealed class FrameEnvelopeResult2D
    {
        public List<MemberEnvelope2D> Members { get; set; } = new();
    }
}
