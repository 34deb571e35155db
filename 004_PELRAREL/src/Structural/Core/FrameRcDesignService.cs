/*
 * Converts a 2D frame force envelope into preliminary RC requirements, member by member. Each
 * envelope member is matched to its Revit map entry to learn whether it is a column. Columns take
 * the column section from the settings, and all other kinds take the beam section. Flexural steel
 * from the envelope moment and stirrups from BeamShearScreening are computed for every member, and
 * columns also take axial steel into account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRAREL.Structural.FEM;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Core
{
    public sealed class FrameRcMemberDesignResult
    {
        public int FemMemberId { get; set; }
        public int RevitElementId { get; set; }
        public RevitFrameMemberKind Kind { get; set; }
        public double NDesignKN { get; set; }
        public double VDesignKN { get; set; }
        public double MDesignKNm { get; set; }
        public double RequiredLongitudinalAsMm2 { get; set; }
        public double RequiredAswPerSmm2PerMm { get; set; }
        public string Status { get; set; } = "PRELIMINARY";
    }

    /// <summary>
    /// Default section sizes, cover and material strengths in mm and MPa, applied to every member
    /// of one kind; effective depth is height minus cover.
    /// </summary>
    public sealed class FrameRcDesignSettings
    {
        public double BeamWidthMm { get; set; } = 300; public double BeamHeightMm { get; set; } = 500;
        public double ColumnWidthMm { get; set; } = 400; public double ColumnHeightMm { get; set; } = 400;
        public double CoverMm { get; set; } = 40; public double SteelRsMPa { get; set; } = 355;
        public double ConcreteRbMPa { get; set; } = 14.5; public double ConcreteShearCapacityMPa { get; set; } = 0.6;
    }

    public sealed class FrameRcDesignService
    {
        public IReadOnlyList<FrameRcMemberDesignResult> Design(FrameEnvelopeResult2D env, IReadOnlyList<RevitFrameMemberMap> maps, FrameRcDesignSettings s)
        {
            var outResults = new List<FrameRcMemberDesignResult>();
            foreach (var e in env.Members)
            {
                // The first map entry with the same FEM id wins; a null map list or no match gives
                // kind Unknown, beam dimensions and Revit id -1.
                var map = maps?.FirstOrDefault(x => x.FemMemberId == e.MemberId);
                var kind = map?.Kind ?? RevitFrameMemberKind.Unknown;
                double bw = kind == RevitFrameMemberKind.Column ? s.ColumnWidthMm : s.BeamWidthMm;
                double h = kind == RevitFrameMemberKind.Column ? s.ColumnHeightMm : s.BeamHeightMm;
                // Clamped to at least 1 mm, so a cover not smaller than the height does not make
                // FlexuralAs or the shear screening throw.
                double d = Math.Max(1, h - s.CoverMm);
                double asMain = RcSizing.FlexuralAs(e.MAbsMaxKNm, s.SteelRsMPa, d);
                var shear = BeamShearScreening.Calculate(e.VAbsMaxKN, bw, d, s.ConcreteShearCapacityMPa, s.SteelRsMPa);
                // For columns, the longitudinal steel is the larger of the flexural and axial
                // requirements; for all other kinds it is flexural only.
                outResults.Add(new FrameRcMemberDesignResult
                {
                    FemMemberId = e.MemberId,
                    RevitElementId = map?.RevitElementId ?? -1,
                    Kind = kind,
                    NDesignKN = e.NAbsMaxKN,
                    VDesignKN = e.VAbsMaxKN,
                    MDesignKNm = e.MAbsMaxKNm,
                    RequiredLongitudinalAsMm2 = kind == RevitFrameMemberKind.Column ? Math.Max(asMain, RcSizing.AxialAs(e.NAbsMaxKN, s.ConcreteRbMPa, bw * h, s.SteelRsMPa)) : asMain,
                    RequiredAswPerSmm2PerMm = shear.RequiredStirrupAreaPerSpacingMm2PerMm
                });
            }
            return outResults;
        }
    }
}
