/*
 * Checks the calculation rules behind the MEP results, using plain objects and numbers without
 * building a model. Each test asserts worked values from one rule set: breakers, reactive
 * compensation, socket counts, the water-flow alpha and friction, orientation sectors, and text
 * formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._10_MEP.Common;
using PelraRel._10_MEP.Eom;
using PelraRel._10_MEP.IssiqlikYoqotish;
using PelraRel._10_MEP.Rozetkalar;
using PelraRel._10_MEP.SuvSarfi;
using Xunit;
using static PelraRel.Tests.Mep.MepKit;

namespace PelraRel.Tests.Mep
{
    /// <summary>The rules the MEP results rest on.</summary>
    public class MepRuleTests
    {
        [Fact]
        public void EomCalc_BreakerCoversTheCurrent_AndTheFeedIsOneStepAboveTheLargestOutgoing()
        {
            var s = new EomSettings();
            var cat = EomCatalog.Default();
            var child = new EomPanel { Name = "ЩР-2" };
            // The 3-pole, 380 V feed joins root to child in both directions, through feed.Feeds
            // and child.Feed.
            var feed = new EomCircuit { Number = "1", Poles = 3, U = 380, Feeds = child, LengthM = 10 };
            child.Feed = feed;
            child.Circuits.Add(new EomCircuit { Number = "1", U = 220, Pu = 4.4, Cos = 1, LengthM = 10 });   // 20 A
            var root = new EomPanel { Name = "ВРУ", Circuits = { feed } };
            // Both panels go in one Run, since the feed's breaker depends on the child's largest
            // outgoing one.
            new EomCalc(cat, s).Run(new List<EomPanel> { root, child });

            var c = child.Circuits[0];
            // Ir = 4400 W / 220 V = 20 A at cos 1.
            Assert.Equal(4.4 * 1000 / 220, c.Ir, 6);
            Assert.Equal(cat.Breakers.OrderBy(x => x).First(x => x >= c.Ir - 1e-9), c.In);
            // The feed takes the next catalogue rating strictly above the child breaker. For
            // example, a 20 A child gives the following size up.
            Assert.Equal(cat.Breakers.OrderBy(x => x).First(x => x > c.In), feed.In);
        }

        [Fact]
        public void EomHisob_Compensation_PicksTheFirstUnitAboveTheReactiveNeed_OnlyOnIncomingPanels()
        {
            var notes = new List<string>();
            // This panel has a Feed circuit, so only the ВРУ panel, which has none, yields a note.
            var fed = new EomPanel { Name = "ЩР", Pr = 100, Cos = 0.8, Feed = new EomCircuit() };
            EomHisobCommand.Compensation(new List<EomPanel> { new EomPanel { Name = "ВРУ", Pr = 100, Cos = 0.8 }, fed }, 0.95, notes);
            var n = Assert.Single(notes);
            Assert.Contains("Qк=42.1", n);        // 100·(tg acos 0.8 − tg acos 0.95)
            Assert.Contains("УКРМ-0,4-50", n);
            // Characteristic 'd' gives a trip multiple of 20.
            Assert.Equal(20, new EomSettings { Characteristic = 'd' }.TripMultiple);
        }

        [Fact]
        public void Rozetkalar_CountByRule_KitchenMinimum_WetRoomOnlyWhenAllowed()
        {
            var o = new RozetkalarCommand.Options();
            var rules = o.Rules;
            Assert.Equal(4, RozetkalarCommand.Count(RozetkalarCommand.RuleFor(rules, "Спальня"), 14.5, o));   // ⌈14.5 / 4⌉
            Assert.Equal(4, RozetkalarCommand.Count(RozetkalarCommand.RuleFor(rules, "Кухня-столовая"), 8, o));
            Assert.Equal("Бошқа", RozetkalarCommand.RuleFor(rules, "Омбор").Type);
            var wet = RozetkalarCommand.RuleFor(rules, "Ванная");
            // The wet room gets 0 by default. With WetAllow on, mode 2 and fixed count 3, the same
            // room gets 1.
            Assert.Equal(0, RozetkalarCommand.Count(wet, 9, o));
            o.WetAllow = true; o.Mode = 2; o.FixedCount = 3;
            Assert.Equal(1, RozetkalarCommand.Count(wet, 9, o));
        }

        [Fact]
        public void SuvSarfi_AlphaInterpolatesTheTable_FloorsAtTwoTenths_AndIsLinearAboveIt()
        {
            // 0.025 lies inside the table and interpolates to about 0.226. Below the table, 0.01
            // gives the 0.2 floor, and 60 gives 18, which is 0.3 × 60.
            Assert.Equal(0.226, SuvSarfiCalc.Alpha(0.025), 3);
            Assert.Equal(0.2, SuvSarfiCalc.Alpha(0.01));
            Assert.Equal(18, SuvSarfiCalc.Alpha(60), 9);
            // laminar 64/Re below Re 2300
            double v = 0.05, d = 0.02, nu = 1e-6, re = v * d / nu;
            // Re = 0.05·0.02 / 1e-6 = 1000, so λ = 64/1000 = 0.064. The loss per metre is
            // λ/d·ρv²/2 with ρ = 1000.
            Assert.Equal(64 / re / d * 1000 * v * v / 2, SuvSarfiCalc.UnitLoss(v, d, 0.1, nu), 9);
        }

        [Fact]
        public void HeatCore_OrientationAddition_BySectorOfTheOutwardNormal()
        {
            // With no transform, +Y is north and +X is east.
            Assert.Equal("С", HeatCore.SectorOf(XYZ.BasisY, null));
            Assert.Equal("В", HeatCore.SectorOf(XYZ.BasisX, null));
            Assert.Equal("ЮЗ", HeatCore.SectorOf(new XYZ(-1, -1, 0), null));
            Assert.Equal(0.10, HeatCore.Beta("СВ"));
            Assert.Equal(0.05, HeatCore.Beta("З"));
            Assert.Equal(0, HeatCore.Beta("Ю"));
            // a model turned 90° from true north: project +Y points east
            var t = Transform.CreateRotation(XYZ.BasisZ, -Math.PI / 2);
            Assert.Equal("В", HeatCore.SectorOf(XYZ.BasisY, t));
        }

        [Fact]
        public void Texts_ElevationSign_EmergencyPanelNames_AndLightingNorms()
        {
            // 0.0001 ft rounds to zero at three decimals and gets the ± sign.
            Assert.Equal("±0.000", MepUtil.ElevText(0.0001));
            // −0.45 m, passed in feet, prints with a minus sign and three decimals.
            Assert.Equal("-0.450", MepUtil.ElevText(-0.45 / 0.3048));
            Assert.True(EomRevit.IsEmergencyPanel("Щ.О.А 1"));
            Assert.False(EomRevit.IsEmergencyPanel("ЩО-1"));
            Assert.Equal(75, EomYoritishCommand.Norm("Коридор 2"));
            Assert.Equal(-1, EomYoritishCommand.Norm("Xyz"));
        }
    }
}
