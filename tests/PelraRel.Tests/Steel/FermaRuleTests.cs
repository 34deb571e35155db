/*
 * Runs the steel truss rules and the coat parsing directly, with no Revit document. Members come
 * from M as straight segments between two points, in millimetres, in the X–Z plane. Each test
 * calls a static rule of FermaNodes, FermaGeometry, FermaSettings, FermaSeries or QoplamaSettings
 * and checks numbers traced by hand: end trims, plates and their masses, member ends at splices,
 * diagonal slopes, settings text read back, and coat entries.
 */
using System.Collections.Generic;
using System.Linq;
using PelraRel._11_Metall;
using Xunit;

namespace PelraRel.Tests.Steel
{
    /// <summary>The rules the truss and coating jobs rest on.</summary>
    public class FermaRuleTests
    {
        /// <summary>
        /// Builds a member of role r from (x0, z0) to (x1, z1).
        /// </summary>
        private static FermaMember M(FermaRole r, double x0, double z0, double x1, double z1) =>
            new FermaMember { Role = r, X0 = x0, Z0 = z0, X1 = x1, Z1 = z1 };

        [Fact]
        public void Trims_WebEndsStopGapClearOfTheChord_ChordsKeepTheirLength_NoEndLosesMoreThanAThird()
        {
            var n = new FermaNodeInput();
            // Both chords get a 100 mm profile width; the web trims below are derived from it.
            n.ProfileB[FermaRole.TopChord] = 100; n.ProfileB[FermaRole.BottomChord] = 100;
            var members = new List<FermaMember>
            {
                M(FermaRole.TopChord, 0, 1500, 3000, 1500),
                M(FermaRole.BottomChord, 0, 0, 3000, 0),
                M(FermaRole.Post, 1500, 0, 1500, 1500),
                M(FermaRole.Diagonal, 0, 1500, 1500, 0),     // 45°
                M(FermaRole.Post, 3000, 1300, 3000, 1500),  // 200 mm long: only on the top chord
            };
            var t = FermaNodes.Trims(members, n);
            Assert.Equal(new[] { 0.0, 0.0 }, t[0]);
            Assert.Equal(new[] { 0.0, 0.0 }, t[1]);
            // The vertical post loses 90 mm at each end.
            Assert.Equal(new[] { 90.0, 90.0 }, t[2].Select(v => System.Math.Round(v, 6)));
            // The 45° diagonal needs a longer cut to stay just as clear of the chord: 90 / sin 45°
            // is about 127.28 mm.
            Assert.Equal(90 / System.Math.Sin(System.Math.PI / 4), t[3][0], 6);
            // The 200 mm post meets no chord at its lower end, so it is not trimmed there; its top
            // trim is capped at a third of its length, 66.67 mm.
            Assert.Equal(0, t[4][0]);
            Assert.Equal(200.0 / 3, t[4][1], 6);
        }

        [Fact]
        public void Build_AGussetAtEveryWebNode_TheSupportFlangeFromBelowTheChordToTheSupportGussetTop()
        {
            var n = new FermaNodeInput { Spacers = false };
            var members = new List<FermaMember>
            {
                M(FermaRole.TopChord, 0, 1500, 3000, 1500),
                M(FermaRole.BottomChord, 0, 0, 3000, 0),
                M(FermaRole.Post, 0, 0, 0, 1500),
                M(FermaRole.Post, 3000, 0, 3000, 1500),
                M(FermaRole.Diagonal, 0, 1500, 3000, 0),
            };
            var plates = FermaNodes.Build(new FermaInput { SpanMm = 3000 }, members, n);
            var gussets = plates.Where(p => p.Kind == FermaPlateKind.Gusset).ToList();
            Assert.Equal(4, gussets.Count);
            // Gusset mass is length × width × 10 mm thickness × 7.85e-6 kg/mm³, the density of
            // steel.
            Assert.All(gussets, g => Assert.Equal(g.Length * g.Width * 10 * 7.85e-6, g.MassKg, 9));
            var g0 = gussets.Single(g => g.X0 == 0 && g.Z0 < 750);
            var f0 = plates.Single(p => p.Kind == FermaPlateKind.Flange && p.X0 == 0);
            // The support flange and the support gusset must have their centres within 10 mm of
            // each other.
            Assert.InRange(f0.Z0 + f0.Width / 2 - (g0.Z0 + g0.Width / 2), -10, 10);    // sizes are whole 10 mm
            // The flange's lower edge must sit 150 to 160 mm below the bottom chord axis at Z 0.
            Assert.InRange(f0.Z0 - f0.Width / 2, -160, -150);
            Assert.Equal(2, plates.Count(p => p.Kind == FermaPlateKind.Pad));     // the two top nodes
        }

        [Fact]
        public void HollowMembers_WebTubesMeetTheChordFace_ChordsStopAtTheSpliceFlanges()
        {
            var n = new FermaNodeInput { TopFlangeT = 20, BottomFlangeT = 25 };
            var members = new List<FermaMember>
            {
                M(FermaRole.BottomChord, 0, 0, 3000, 0),
                M(FermaRole.BottomChord, 3000, 0, 6000, 0),
                M(FermaRole.Post, 3000, 0, 3000, 1500),
            };
            var input = new FermaInput { SpanMm = 6000 };
            // One width per member in list order (two 120 mm chords, an 80 mm post); the final
            // flag turns splice plates on.
            var w = FermaNodes.HollowMembers(input, members, new[] { 120.0, 120.0, 80.0 }, n, true);
            // The chord meeting the splice at 3000 stops at the 25 mm bottom flange thickness, so
            // it ends at 2975 and the next one starts at 3025.
            Assert.Equal(3000 - 25, w[0].X1, 6);       // splice at 3000
            Assert.Equal(0, w[0].X0, 6);               // a bottom chord end at the support is not a top-chord flange
            Assert.Equal(3000 + 25, w[1].X0, 6);
            // The post starts at the chord face, half the 120 mm chord (60 mm) above the axis.
            Assert.Equal(60, w[2].Z0, 6);              // half the 120 mm chord
            // no plates: the chords run through
            Assert.Equal(3000, FermaNodes.HollowMembers(input, members, new[] { 120.0, 120.0, 80.0 }, n, false)[0].X1, 6);

            var plates = FermaNodes.BuildHollow(input, members, w, n);
            // The splice gets two 25 mm bottom flanges, one on each chord end.
            Assert.Equal(2, plates.Count(p => p.Name == "Фланец" && p.Thickness == 25));
        }

        [Fact]
        public void Geometry_SymmetricShapesNeedAnEvenPanelCount_PrattDiagonalsAllFallTowardsTheMiddle()
        {
            var p = new FermaInput { Shape = FermaShape.Parallel, Panels = 5 };
            // Five panels cannot be split evenly about the middle: Validate returns a message and
            // Build throws.
            Assert.NotNull(FermaGeometry.Validate(p));
            Assert.Throws<System.ArgumentException>(() => FermaGeometry.Build(p));

            p = new FermaInput { Shape = FermaShape.Parallel, Panels = 6, SpanMm = 18000, SupportHeightMm = 2000, Lattice = FermaLattice.Pratt, SupportDiagonalUp = false };
            var diags = FermaGeometry.Build(p).Where(m => m.Role == FermaRole.Diagonal).ToList();
            // With six panels and a Pratt lattice, there is one diagonal per panel.
            Assert.Equal(6, diags.Count);
            // left half: high end at the support side
            Assert.All(diags.Where(d => d.X1 <= 9000), d => Assert.True(d.Z0 > d.Z1));
            // 9000 is half the 18000 mm span; right-half diagonals rise towards the right support.
            Assert.All(diags.Where(d => d.X0 >= 9000), d => Assert.True(d.Z1 > d.Z0));
        }

        [Fact]
        public void Settings_TextKeepsEveryListedValue_ButNotTheSpanFromPoints()
        {
            var s = new FermaSettings { Mark = "Ф-2&3", Shape = FermaShape.Trapezoid, SpanMm = 24000.5, Panels = 8, Hollow = true, SpanFromPoints = true };
            // The text from Serialize is read back by Parse to check which values survive.
            var back = FermaSettings.Parse(s.Serialize());
            Assert.Equal("Ф-2&3", back.Mark);
            Assert.Equal(FermaShape.Trapezoid, back.Shape);
            Assert.Equal(24000.5, back.SpanMm);
            Assert.Equal(8, back.Panels);
            Assert.True(back.Hollow);
            // SpanFromPoints is set on the original but comes back false.
            Assert.False(back.SpanFromPoints);
            // Empty text yields null instead of default settings.
            Assert.Null(FermaSettings.Parse(""));
            // A Panels value that does not parse keeps the default instead of failing the whole
            // parse.
            Assert.Equal(new FermaSettings().Panels, FermaSettings.Parse("Panels=x&Mark=A").Panels);
        }

        [Fact]
        public void Series_SetsTheTrapezoidFromTheMarkTable()
        {
            var s = new FermaSettings();
            // The mark is given with surrounding spaces and in lower case, and Find is still
            // expected to match it.
            FermaSeries.Apply(s, FermaSeries.Find(" фс-18-2,2 "));
            Assert.True(s.Hollow);
            Assert.Equal(12, s.Panels);
            // 1200 − (160 + 120)/2 at the support, + 0.1 · 9000 at the ridge
            Assert.Equal(1060, s.SupportHeightMm);
            Assert.Equal(1960, s.RidgeHeightMm);
            Assert.Equal(FermaSeries.TubeFamily + " : Ферма 160x120x4", s.TopProfile);
            // Validate returning null means the applied series gives a truss that Build accepts.
            Assert.Null(FermaGeometry.Validate(s.ToInput()));
        }

        [Fact]
        public void Coats_BadEntriesAreDropped_CommaDecimalsRead_NamesCannotSplitTheirEntry()
        {
            // Entries are split on ';' and fields on '|'. Dropped: a blank name, a count of 0, a
            // count "x", and an entry missing its third field. "120,5" is read as 120.5.
            var coats = QoplamaSettings.ParseCoats("Грунт|1|100; |1|50;Эмаль|0|120;Лак|2|120,5;Краска|x|1;Бітум|1");
            Assert.Equal(new[] { "Грунт", "Лак" }, coats.Select(c => c.Name));
            // Each coat gives count × value / 1000 kg/m²: 1 × 100 → 0.1 and 2 × 120.5 → 0.241.
            Assert.Equal(0.1 + 2 * 0.1205, coats.Sum(c => c.KgPerM2), 9);
            var text = QoplamaSettings.FormatCoats(new[] { new PaintCoat("A;B|C", 2, 80) });
            // Inside a name ';' becomes ',' and '|' becomes '/', so the formatted text reads back
            // as exactly one coat.
            Assert.Equal("A,B/C|2|80", text);
            Assert.Single(QoplamaSettings.ParseCoats(text));
        }
    }
}
