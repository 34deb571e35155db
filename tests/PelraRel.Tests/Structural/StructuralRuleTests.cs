/*
 * Tests the rules under the calculation jobs. These are a 2D frame solver against textbook beam
 * results, grouping of members into frame planes, choosing a design code and sizing beam faces,
 * column settings mapping, and default support conditions. They also cover the update planners'
 * change rules and the router that hands each demand to a host bridge. Most cases call static
 * helpers or small test doubles and never touch a Document. The one exception is the mapper test,
 * which needs a single bar type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.DesignCodes;
using PELRAREL.Structural.FEM;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.RevitAdapter;
using PELRAREL.Structural.Update;
using Xunit;

namespace PelraRel.Tests.Structural
{
    /// <summary>The rules the calculation jobs rest on: frame solver, plane detection, design codes, update plans, routing.</summary>
    [Collection("structural")]
    public class StructuralRuleTests
    {
        /// <summary>
        /// A 6 m beam between two fully fixed nodes under 10 kN/m. The section is 300×500 (A = 0.15
        /// m², I = 0.3·0.5³/12 = 0.003125 m⁴) with E = 30 GPa. releaseEnd frees the member's
        /// rotation at node 2 while the node itself stays fixed.
        /// </summary>
        private static FrameModel2D Beam6m(bool releaseEnd)
        {
            var m = new FrameModel2D();
            m.Nodes.Add(new FrameNode2D { Id = 1, X = 0, Y = 0, FixUx = true, FixUy = true, FixRz = true });
            m.Nodes.Add(new FrameNode2D { Id = 2, X = 6, Y = 0, FixUx = true, FixUy = true, FixRz = true });
            m.Members.Add(new FrameMember2D { Id = 1, StartNodeId = 1, EndNodeId = 2, AreaM2 = 0.15, InertiaM4 = 0.003125, ElasticModulusKPa = 3e7, UniformLoadLocalYKNPerM = -10, ReleaseEndRz = releaseEnd });
            return m;
        }

        [Fact]
        public void FrameSolver_FixedBeamGivesQL2Over12_AndAnEndReleaseGivesTheProppedCantilever()
        {
            var fixedEnds = new Frame2DSolver().Solve(Beam6m(false)).Members.Single();
            Assert.Equal(30, Math.Abs(fixedEnds.M1KNm), 6);  // 10·6²/12
            Assert.Equal(30, Math.Abs(fixedEnds.M2KNm), 6);
            // End shear qL/2 = 10·6/2 = 30 kN.
            Assert.Equal(30, Math.Abs(fixedEnds.V1KN), 6);

            var released = new Frame2DSolver().Solve(Beam6m(true)).Members.Single();
            Assert.Equal(45, Math.Abs(released.M1KNm), 6);   // qL²/8 at the fixed end
            // The released end carries no moment even though its node cannot rotate.
            Assert.Equal(0, released.M2KNm, 6);
            Assert.Equal(37.5, Math.Abs(released.V1KN), 6);  // 5qL/8
        }

        /// <summary>
        /// Builds a member from end coordinates in metres, so each case in the table fits on one
        /// line.
        /// </summary>
        private static RawPhysicalMember M(int id, RevitFrameMemberKind kind, double x0, double y0, double z0, double x1, double y1, double z1) =>
            new RawPhysicalMember { RevitElementId = id, Kind = kind, X0M = x0, Y0M = y0, Z0M = z0, X1M = x1, Y1M = y1, Z1M = z1 };

        [Fact]
        public void PlaneDetector_GroupsBeamsByAxis_AndAttachesEachColumnToThePlanesItStandsIn()
        {
            var members = new[]
            {
                M(1, RevitFrameMemberKind.Beam, 0, 0, 3, 6, 0, 3),
                M(2, RevitFrameMemberKind.Beam, 0, 0.01, 6, 6, 0.01, 6),   // same XZ plane within 20 mm
                M(3, RevitFrameMemberKind.Beam, 0, 0, 3, 0, 5, 3),          // YZ at x = 0
                M(4, RevitFrameMemberKind.Beam, 0, 0, 3, 4, 4, 3),          // diagonal
                M(5, RevitFrameMemberKind.Column, 0, 0, 0, 0, 0, 3),
                M(6, RevitFrameMemberKind.Column, 6, 5, 0, 6, 5, 3),        // on no plane
            };
            var planes = FramePlaneDetector.Detect(members);

            // Planes come out in the order XZ, YZ, then inclined. The diagonal beam makes a plane
            // of its own.
            Assert.Equal(new[] { FramePlaneKind.XZ, FramePlaneKind.YZ, FramePlaneKind.Inclined }, planes.Select(p => p.Kind).ToArray());
            Assert.Equal(new[] { 1, 2, 5 }, planes[0].Members.Select(x => x.RevitElementId));
            // Column 5 stands at x = 0, y = 0, so it joins both the XZ plane at y = 0 and the YZ
            // plane at x = 0.
            Assert.Equal(new[] { 3, 5 }, planes[1].Members.Select(x => x.RevitElementId));
            // Column 6 at (6, 5) lies in neither axis plane and is left out of every group.
            Assert.DoesNotContain(planes.SelectMany(p => p.Members), x => x.RevitElementId == 6);
        }

        [Fact]
        public void DesignCodes_ShnqSizesBothFacesWithTheMinimum_AndUnknownOrUnapprovedCodesAreRefused()
        {
            var code = ConcreteDesignCodeRegistry.Create(ConcreteDesignCodeRegistry.UzbekistanShnqV22, new FrameRcDesignSettings());
            var o = code.DesignBeam(new BeamSectionDesignInput { WidthMm = 300, HeightMm = 500, CoverMm = 40, MPositiveKNm = 120 });
            Assert.Equal("SHNQ_PARTIAL_PASS", o.Status);
            Assert.True(o.BottomAsMm2 > 700);
            // h0 = 500 − 40 = 460, so the minimum is 0.0005·300·460 = 69 mm².
            Assert.Equal(0.0005 * 300 * 460, o.TopAsMm2, 6);   // no hogging: the minimum

            Assert.Throws<NotSupportedException>(() => ConcreteDesignCodeRegistry.Create("EC2", new FrameRcDesignSettings()));
            // The development code is refused only while its switch is off; with the switch on,
            // these checks are skipped.
            if (!ExperimentalDesignCodes.DevelopmentCodeEnabled)
            {
                Assert.DoesNotContain(ConcreteDesignCodeRegistry.Development, ConcreteDesignCodeRegistry.Available);
                Assert.Throws<NotSupportedException>(() => ConcreteDesignCodeRegistry.Create(ConcreteDesignCodeRegistry.Development, new FrameRcDesignSettings()));
            }
        }

        [Fact]
        public void DesignCodes_ShnqV23PutsTheCompressionSteelOfADoublyReinforcedFaceOnTheOppositeFace()
        {
            var code = ConcreteDesignCodeRegistry.Create(ConcreteDesignCodeRegistry.UzbekistanShnqV23, new FrameRcDesignSettings());
            var o = code.DesignBeam(new BeamSectionDesignInput { WidthMm = 300, HeightMm = 500, CoverMm = 40, MPositiveKNm = 450 });
            // B25/A400, h0 = 460: ξR·h0 carries 383.1 kN·m; the rest over h0 − a' = 420 mm needs As' = 436.6 mm²
            Assert.Equal(436.6, o.TopAsMm2, 1);
        }

        [Fact]
        public void ColumnSettingsMappers_KeepTheFormsAnchorJoinAndCoverChoices()
        {
            var bar = new Autodesk.Revit.DB.Document("t").AddElement(new Autodesk.Revit.DB.Structure.RebarBarType { Name = "Ø20" });
            var candidate = new PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124.ColumnReinforcementCandidateV24 { BarsPerFace = 3, TotalBars = 8 };
            var template = new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnRebarSettings
                { BottomAnchor = true, CoverToTie = false, JoinType = PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnJoinType.Coupler };
            // Both mapper versions are checked with the same template, so neither drops the
            // anchor, cover or join choice.
            foreach (var s in new[] { new BelmeZaColumnSettingsMapperV25().Map(candidate, bar, template), new BelmeZaColumnSettingsMapperV26().Map(candidate, bar, template) })
            {
                Assert.True(s.BottomAnchor);
                Assert.False(s.CoverToTie);
                Assert.Equal(template.JoinType, s.JoinType);
            }
        }

        [Fact]
        public void UnsetSupportAndEndConditions_AreSimplySupportedAndPinned()
        {
            Assert.Equal(10 * 36 / 8.0, BeamMechanics.UniformLoadMomentKNm(10, 6, default), 9);
            // The default support is simply supported: qL²/8 = 45 kN·m. A cantilever gives qL²/2 =
            // 180 kN·m.
            Assert.Equal(10 * 36 / 2.0, BeamMechanics.UniformLoadMomentKNm(10, 6, BeamSupportCondition.Cantilever), 9);
            // The section is 400×400: A = 160000 mm² and I = bh³/12. The default ends keep the
            // full 3000 mm length, while fixed-fixed halves it.
            Assert.Equal(3000, ColumnStabilityScreening.Calculate(3000, 160000, 160000 * 400.0 * 400 / 12, default).EffectiveLengthMm, 9);
            Assert.Equal(1500, ColumnStabilityScreening.Calculate(3000, 160000, 160000 * 400.0 * 400 / 12, ColumnEndCondition.FixedFixed).EffectiveLengthMm, 9);
        }

        [Fact]
        public void UpdatePlanner_ComparesRequiredSteelWithinOnePercent_AndNewHostsAreNew()
        {
            var snap = new GeneratedRebarSnapshot { Records = { new GeneratedRebarRecord { HostElementId = 7, RequiredAsMm2 = 1000 } } };
            ReinforcementUpdateAction Action(int host, double asNew) =>
                ReinforcementUpdatePlanner.Build(new[] { new FrameRcMemberDesignResult { RevitElementId = host, RequiredLongitudinalAsMm2 = asNew } }, snap).Single().Action;

            // 1008 is 0.8 % above the recorded 1000, within the one-percent band. 1012 is 1.2 %
            // above, so it counts as Increased.
            Assert.Equal(ReinforcementUpdateAction.Unchanged, Action(7, 1008));
            Assert.Equal(ReinforcementUpdateAction.Increased, Action(7, 1012));
            Assert.Equal(ReinforcementUpdateAction.Decreased, Action(7, 900));
            // Host 8 has no record in the snapshot, so it is New whatever its area.
            Assert.Equal(ReinforcementUpdateAction.New, Action(8, 900));
        }

        [Fact]
        public void ColumnUpdatePlan_SkipsOnlyAMatchingStoredFingerprint()
        {
            // With a zero second argument and an empty stored fingerprint the column counts as
            // New.
            Assert.Equal(ShnqColumnUpdateStateV28.New, ShnqColumnUpdatePlannerV28.Build(1, 0, 8, 20, "", "abc").State);
            Assert.Equal(ShnqColumnUpdateStateV28.Unchanged, ShnqColumnUpdatePlannerV28.Build(1, 8, 8, 20, "abc", "abc").State);
            Assert.Equal(ShnqColumnUpdateStateV28.Update, ShnqColumnUpdatePlannerV28.Build(1, 8, 8, 20, "abc", "abd").State);
            // Fingerprints made only of whitespace match each other yet still give Update, so a
            // blank fingerprint never lets a column be skipped.
            Assert.Equal(ShnqColumnUpdateStateV28.Update, ShnqColumnUpdatePlannerV28.Build(1, 8, 8, 20, " ", " ").State);
        }

        /// <summary>
        /// A test bridge that accepts one member kind and returns a fixed status. The status
        /// "throw" makes it raise an exception instead.
        /// </summary>
        private sealed class Bridge : IStructuralHostReinforcementBridge
        {
            private readonly RevitFrameMemberKind _kind; private readonly string _status;
            public Bridge(RevitFrameMemberKind kind, string status) { _kind = kind; _status = status; }
            public bool CanHandle(RevitFrameMemberKind kind) => kind == _kind;
            public StructuralReinforcementRouteResult Generate(FrameRcMemberDesignResult d) =>
                _status == "throw" ? throw new InvalidOperationException("no bar type") : new StructuralReinforcementRouteResult { RevitElementId = d.RevitElementId, Status = _status };
        }

        [Fact]
        public void Router_FirstMatchingBridgeWins_AFailureIsRecorded_AndUnhandledHostsAreReported()
        {
            var router = new StructuralReinforcementRouter(new IStructuralHostReinforcementBridge[]
            {
                new Bridge(RevitFrameMemberKind.Column, "FIRST"), new Bridge(RevitFrameMemberKind.Column, "SECOND"), new Bridge(RevitFrameMemberKind.Beam, "throw"),
            });
            var res = router.Generate(new[]
            {
                new FrameRcMemberDesignResult { RevitElementId = 1, Kind = RevitFrameMemberKind.Column },
                new FrameRcMemberDesignResult { RevitElementId = 2, Kind = RevitFrameMemberKind.Beam },
                new FrameRcMemberDesignResult { RevitElementId = 3, Kind = RevitFrameMemberKind.Unknown },
            });
            // Column 1 gets the first of the two column bridges. The throwing beam bridge turns
            // into ERROR, and the Unknown kind, which no bridge accepts, gets NOT_IMPLEMENTED.
            Assert.Equal(new[] { "FIRST", "ERROR", "NOT_IMPLEMENTED" }, res.Select(r => r.Status));
            // The exception's message is kept on the failed result.
            Assert.Equal("no bar type", res[1].Message);
        }
    }
}
