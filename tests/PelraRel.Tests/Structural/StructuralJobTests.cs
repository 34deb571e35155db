/*
 * Tests what each structural calculation command runs: installing the calculation parameters,
 * reading column forces and designing columns, detailing them in batches, generating beam bars,
 * keeping old bars when regeneration fails, and the hand calculations for beams, slabs, walls and
 * footings. The Revit tests build a fresh in-memory Document from helpers: Column places a
 * box-shaped host and Beam adds a framing type with bar types. Parameters must be installed before
 * a column's force parameters can be looked up and set. The forces then flow through the demand
 * reader, the column workflow and the batch update into Rebar elements.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.Beam;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;
using PELRAREL.Structural.Hisob;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.RevitAdapter;
using PELRAREL.Structural.Update;
using PELRAREL.Structural.Workflow;
using Xunit;

namespace PelraRel.Tests.Structural
{
    /// <summary>The calculation buttons' jobs, behind the licence gate: what each command runs, with the settings its form returns.</summary>
    [Collection("structural")]
    public class StructuralJobTests
    {
        /// <summary>
        /// Converts millimetres to Revit's internal feet at 304.8 mm per foot; every length handed
        /// to the model goes through it.
        /// </summary>
        private static double Ft(double mm) => mm / 304.8;

        /// <summary>A column of b×h mm standing on z = 0, 3 m high.</summary>
        private static FamilyInstance Column(Document doc, double b = 400, double h = 400) =>
            doc.AddElement(new FamilyInstance
            {
                Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns),
                Location = new LocationPoint(XYZ.Zero),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-Ft(b / 2), -Ft(h / 2), 0), Max = new XYZ(Ft(b / 2), Ft(h / 2), Ft(3000)) },
            });

        /// <summary>
        /// Binds the shared parameter catalog to the document's categories. The column force tests
        /// call it first, because LookupParameter on a column finds nothing before it runs.
        /// </summary>
        private static PelrarelSharedParameterInstallResultV29 InstallParameters(Document doc) =>
            new PelrarelSharedParameterInstallerV29(doc).Install();

        [Fact]
        public void CalculationParameters_BindTheCatalogToHostsAndRebar_AndTheColumnCheckFindsThem()
        {
            var doc = new Document("t");
            var col = Column(doc);
            // On an empty document the binding check must fail, so the later pass comes from this
            // install and not from leftovers.
            Assert.False(ShnqSharedParameterInstallerV28.ValidateBindings(doc).Passed);

            var first = InstallParameters(doc);
            Assert.True(first.Passed, string.Join("\n", first.Errors));
            Assert.Equal(PelrarelSharedParameterCatalogV29.All.Count, first.Created);
            Assert.NotNull(col.LookupParameter("PELRAREL_N_DESIGN_KN"));
            // The column gets the column force parameters but not the wall parameter, so the
            // binding is made per category and not to every element.
            Assert.Null(col.LookupParameter("PELRAREL_WALL_N_KN_M"));
            Assert.True(ShnqSharedParameterInstallerV28.ValidateBindings(doc).Passed);

            // a second press binds nothing again
            var second = InstallParameters(doc);
            Assert.Equal(0, second.Created);
            // A repeated install reports every catalog entry as already existing, so pressing the
            // button twice leaves the model as it was.
            Assert.Equal(first.Created, second.Existing);
        }

        [Fact]
        public void ColumnCalculation_ReadsTheForcesFromTheColumn_AndDesignsItReadyToDetail()
        {
            var doc = new Document("t");
            var col = Column(doc);
            InstallParameters(doc);
            col.LookupParameter("PELRAREL_N_DESIGN_KN").Set(1500.0);
            col.LookupParameter("PELRAREL_MX_DESIGN_KNM").Set(80.0);
            col.LookupParameter("PELRAREL_MY_DESIGN_KNM").Set(40.0);

            // An empty selection makes the reader take every column in the model, so the single
            // column placed above is found.
            var demands = new RevitColumnDemandReaderV26(doc).ReadSelectedOrAll(new ElementId[0]);
            var d = Assert.Single(demands);
            Assert.Equal("READY", d.Status);
            // The width comes from the 400 mm bounding box set by the Column helper.
            Assert.Equal(400, d.WidthMm, 1);
            Assert.Equal(3.0, d.L0m, 3); // no PELRAREL_L0_M: the column height

            var row = Assert.Single(new ShnqColumnWorkflowV26().Run(demands, new ColumnDesignSettingsV24()));
            Assert.Equal("READY_TO_DETAIL", row.Status);
            Assert.True(row.Biaxial.Converged);
            // At least two bars per face is the minimum a rectangular section can carry on each
            // side.
            Assert.True(row.Uniaxial.Best.BarsPerFace >= 2);
        }

        [Fact]
        public void ColumnCalculation_BatchUpdate_DetailsTheReadyColumnOnce_AndARepeatWithTheSameDesignIsUnchanged()
        {
            var doc = new Document("t");
            var col = Column(doc);
            InstallParameters(doc);
            col.LookupParameter("PELRAREL_N_DESIGN_KN").Set(1500.0);
            col.LookupParameter("PELRAREL_MX_DESIGN_KNM").Set(80.0);
            // The Ø12–Ø32 bar types give the batch update a bar type matching whatever diameter
            // the design picked; without them no bars could be created.
            foreach (int d in new[] { 12, 14, 16, 18, 20, 22, 25, 28, 32 })
                doc.AddElement(new Autodesk.Revit.DB.Structure.RebarBarType { Name = "Ø" + d, BarNominalDiameter = Ft(d), BarModelDiameter = Ft(d) });
            var rows = new ShnqColumnWorkflowV26().Run(new RevitColumnDemandReaderV26(doc).ReadSelectedOrAll(new ElementId[0]), new ColumnDesignSettingsV24());
            // the layout form's answer: longitudinal bars only, 40 mm covers
            var template = new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnRebarSettings
                { CreateTies = false, BottomCover = Ft(40), TopCover = Ft(40), SideCover = Ft(40) };

            var first = new ShnqColumnBatchUpdateV28(doc).Execute(rows, template);
            Assert.Equal(1, first.NewCount);
            var best = rows[0].Uniaxial.Best;
            var bars = doc.Elements.OfType<Autodesk.Revit.DB.Structure.Rebar>().ToList();
            // A Rebar set can hold several bars, so the design's bar count is compared with the
            // sum of Quantity and not with the number of elements.
            Assert.Equal(best.TotalBars, bars.Sum(b => b.Quantity));
            Assert.All(bars, b => Assert.Equal(col.Id, b.GetHostId()));
            // The second run with the same rows and template must find the stored design unchanged
            // and create no duplicate bars.
            Assert.Equal(1, new ShnqColumnBatchUpdateV28(doc).Execute(rows, template).UnchangedCount);
        }

        [Fact]
        public void ColumnCalculation_BatchUpdate_ReportsARowWhoseColumnWasDeleted_AndDetailsTheNextColumn()
        {
            var doc = new Document("t");
            var gone = Column(doc);
            var col = Column(doc);
            InstallParameters(doc);
            foreach (var c in new[] { gone, col }) { c.LookupParameter("PELRAREL_N_DESIGN_KN").Set(1500.0); c.LookupParameter("PELRAREL_MX_DESIGN_KNM").Set(80.0); }
            foreach (int d in new[] { 12, 14, 16, 18, 20, 22, 25, 28, 32 })
                doc.AddElement(new RebarBarType { Name = "Ø" + d, BarNominalDiameter = Ft(d), BarModelDiameter = Ft(d) });
            var rows = new ShnqColumnWorkflowV26().Run(new RevitColumnDemandReaderV26(doc).ReadSelectedOrAll(new ElementId[0]), new ColumnDesignSettingsV24());
            // The rows still hold both columns, so the update meets a row whose host no longer
            // exists.
            doc.Delete(gone.Id);   // deleted after the calculation, before the update

            var summary = new ShnqColumnBatchUpdateV28(doc).Execute(rows, new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnRebarSettings
                { CreateTies = false, BottomCover = Ft(40), TopCover = Ft(40), SideCover = Ft(40) });

            // The missing host counts as one error, and the loop goes on to detail the remaining
            // column instead of stopping.
            Assert.Equal(1, summary.ErrorCount);
            Assert.Equal(1, summary.NewCount);
            Assert.All(doc.Elements.OfType<Rebar>(), b => Assert.Equal(col.Id, b.GetHostId()));
        }

        /// <summary>A 300×500 beam of the given length along X at z = 3 m, with Ø8–Ø20 bar types in the model.</summary>
        private static FamilyInstance Beam(Document doc, double lengthMm)
        {
            // Ø8 to Ø20 covers the stirrup and main bar diameters that the beam engine's default
            // settings can ask for.
            foreach (int d in new[] { 8, 12, 16, 20 })
                doc.AddElement(new RebarBarType { Name = "Ø" + d, BarNominalDiameter = Ft(d), BarModelDiameter = Ft(d) });
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming);
            var type = doc.AddElement(new FamilySymbol { Name = "300×500", Family = doc.AddElement(new Family { Name = "Балка" }), Category = cat });
            // The section size is read from the type parameters b and h: 300 mm wide and 500 mm
            // deep.
            type.AddParameter("b", StorageType.Double).Set(Ft(300));
            type.AddParameter("h", StorageType.Double).Set(Ft(500));
            var beam = doc.AddElement(new FamilyInstance { Category = cat, Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, Ft(3000)), new XYZ(Ft(lengthMm), 0, Ft(3000)))) });
            // The symbol is assigned after the instance is added, so the instance reads its b and
            // h from this type.
            beam.Symbol = type;
            return beam;
        }

        [Fact]
        public void BeamRebar_StirrupZonesShareTheirBoundaryBar_SoNoTwoStirrupsStandTogether()
        {
            var doc = new Document("t");
            var beam = Beam(doc, 6000);
            var demand = new FrameRcMemberDesignResult { RevitElementId = (int)beam.Id.Value, RequiredLongitudinalAsMm2 = 600 };
            new PelrarelBeamReinforcementEngine(doc).Generate(demand, new BeamReinforcementSettings());

            // default zones: 1500 mm @100 at each end, 3000 mm @200 between them:
            // 0…1500 (16 positions), 1700…4300 (14), 4500…6000 (16)
            var stirrups = doc.Elements.OfType<Rebar>().Where(r => r.Style == RebarStyle.StirrupTie).ToList();
            Assert.Equal(3, stirrups.Count);
            // The middle zone starts one 200 mm step after 1500 and ends one step before 4500. The
            // bars at 1500 and 4500 therefore belong only to the end zones, giving 16 + 14 + 16 =
            // 46.
            Assert.Equal(46, stirrups.Sum(r => r.Quantity));
        }

        [Fact]
        public void StructuralUpdate_AHostWhoseRegenerationFails_KeepsItsOldGeneratedBars()
        {
            var doc = new Document("t");
            var col = Column(doc);
            var type = doc.AddElement(new RebarBarType { Name = "Ø16", BarNominalDiameter = Ft(16) });
            Rebar old;
            using (var tx = new Transaction(doc, "old bars"))
            {
                tx.Start();
                // The old bar is tagged as generated for this column, with a required area of 1000
                // mm², so the coordinator treats it as its own output for this host.
                old = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, col, XYZ.BasisX,
                    new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(0, 0, Ft(3000))) },
                    RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
                foreach (var (name, value) in new[] { ("PELRAREL_STRUCTURAL_GENERATED", "1"), ("PELRAREL_STRUCTURAL_HOST_ID", col.Id.Value.ToString()), ("PELRAREL_STRUCTURAL_AS_REQUIRED", "1000") })
                    old.AddParameter(name, StorageType.String).Set(value);
                tx.Commit();
            }

            // The new demand of 1500 mm² is far from the recorded 1000, so the coordinator tries
            // to regenerate this host and meets the failing generator.
            var demand = new FrameRcMemberDesignResult { RevitElementId = (int)col.Id.Value, RequiredLongitudinalAsMm2 = 1500 };
            var summary = new UnifiedReinforcementExecutionCoordinator(doc, new FailingGenerator()).Execute(new[] { demand });

            Assert.Equal(1, summary.ErrorCount);
            // After the error the old bar is still in the document: its bars are not deleted when
            // the regeneration fails.
            Assert.Contains(old.Id, doc.Elements.Select(e => e.Id));
        }

        /// <summary>
        /// A generator that throws on every demand, to force the failure path in the coordinator.
        /// </summary>
        private sealed class FailingGenerator : IStructuralDemandGenerator
        {
            public StructuralReinforcementRouteResult Generate(FrameRcMemberDesignResult demand) =>
                throw new System.InvalidOperationException("Structural Framing emas.");
        }

        [Fact]
        public void BeamCalculation_SizesBottomBarsForTheSpanMoment_AndTopBarsOnlyWhereTheSupportHogs()
        {
            var s = new HisobSettings(); // B25, A500, cover 25, stirrup Ø8, bar Ø16
            // A 300×500 beam under 150 kN·m at midspan and 60 kN shear, with no support moment
            // given.
            var o = HisobCore.Beam(new HisobCore.BeamIn { BMm = 300, HMm = 500, MSpanKNm = 150, QKN = 60 }, s, HisobCore.Materials(s));

            // h0 = 500 − (25 + 8 + 8) = 459 mm; x = h0 − √(h0² − 2M/(Rb·b)); As = Rb·b·x/Rs
            Assert.Equal(825.5, o.AsBottom, 1);
            // No support moment was given, so the top face at the support gets no bars.
            Assert.Equal(0, o.AsTopSupport);
            Assert.True(o.Ok);
            // Q below 0.6·Rbt·b·h0: stirrups by the maximum spacing only, 2Ø8 @ 500/3
            Assert.Equal(2 * System.Math.PI * 16 / (500 / 3.0) * 1000, o.AswSupport, 1);
        }

        [Fact]
        public void SlabCalculation_BottomFacesGetAtLeastTheMinimum_TopFacesOnlyWithAMoment()
        {
            var s = new HisobSettings { CoverMm = 20 }; // the slab form's cover
            var o = HisobCore.Slab(new HisobCore.SlabIn { HMm = 200, MxBottom = 20 }, s, HisobCore.Materials(s));

            Assert.Equal(270.5, o.AsXBottom, 1);                 // h0x = 200 − 20 − 6 = 174
            // The Y bars lie one 12 mm layer above the X bars, so h0y = 200 − 20 − 18 = 162. The
            // minimum is then 0.0005·1000·162 = 81 mm² per metre.
            Assert.Equal(0.0005 * 1000 * (200 - 20 - 18), o.AsYBottom, 3); // no My: the minimum on h0y
            Assert.Equal(0, o.AsXTop);
            Assert.Equal(0, o.AsYTop);
        }

        [Fact]
        public void WallCalculation_FindsTheSmallestPassingFaceArea_AndReportsAWallThatCannotCarry()
        {
            var s = new HisobSettings { CoverMm = 20 };
            var m = HisobCore.Materials(s);
            // light load: the minimum per face, 0.2 % of h0 = 174 mm at λ ≈ 52
            var light = HisobCore.Wall(new HisobCore.WallIn { TMm = 200, NKN = 800, MKNm = 20, L0m = 3 }, s, m);
            // 0.002·1000·174 = 348 mm² per metre per face.
            Assert.Equal(0.002 * 1000 * 174, light.AsVertical, 3);
            // heavy load: the first 25 mm² step that passes stability and the N–M curve
            var heavy = HisobCore.Wall(new HisobCore.WallIn { TMm = 200, NKN = 2600, MKNm = 20, L0m = 3 }, s, m);
            Assert.True(heavy.Ok);
            // The search goes up in 25 mm² steps from the minimum, and 700 is the first area that
            // passes.
            Assert.Equal(700, heavy.AsVertical);
            // The horizontal steel is a quarter of the vertical: 175 mm².
            Assert.Equal(0.25 * 700, heavy.AsHorizontal);

            var bad = HisobCore.Wall(new HisobCore.WallIn { TMm = 120, NKN = 5000, MKNm = 50, L0m = 4 }, s, m);
            Assert.False(bad.Ok);
            // A 120 mm wall under 5000 kN fails at every step. It reports the last area tried,
            // 8000 mm², with Ok false.
            Assert.Equal(8000, bad.AsVertical);
        }

        [Fact]
        public void FoundationCalculation_ChecksSoilPressureAndPunching_AndSizesTheBottomMesh()
        {
            var s = new HisobSettings { CoverMm = 40 }; // the foundation form's cover
            // A 2 m square footing, 500 mm deep, under a 400 mm column, set 1.5 m into the soil
            // with a soil resistance R of 250 kPa.
            var x = new HisobCore.FootingIn { BMm = 2000, LMm = 2000, HMm = 500, ColBMm = 400, ColLMm = 400, NKN = 1000, RKPa = 250, DepthM = 1.5 };
            var o = HisobCore.Footing(x, s, HisobCore.Materials(s));

            // (1000/1.15 + 4·1.5·20) / 4 = 247.4 kPa under R = 250
            Assert.Equal(247.4, o.PMean, 1);
            Assert.True(o.Ok, string.Join("; ", o.Notes));
            Assert.Equal(0, o.PunchingDeficitKN);
            // cantilever 0.8 m under 250 kPa: M = 160 kN·m over 2 m, h0 = 448
            Assert.Equal(416.3, o.AsAlongL, 1);

            // Only R changes. The same 247.4 kPa mean pressure now exceeds 200, so the check fails
            // and leaves a note starting with that prefix.
            x.RKPa = 200;
            var over = HisobCore.Footing(x, s, HisobCore.Materials(s));
            Assert.False(over.Ok);
            Assert.Contains(over.Notes, n => n.StartsWith("p_ўрт"));
        }
    }
}
