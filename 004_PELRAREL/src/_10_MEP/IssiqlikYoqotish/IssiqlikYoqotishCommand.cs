/*
 * Computes a heat-loss figure for each selected space or room in the active model and writes it
 * back to the elements. Execute collects the candidates and asks for climate, U-value and option
 * inputs in a form. For each checked item it sums transmission loss through exterior wall segments
 * and their openings, roof or ground-floor loss, and infiltration loss. It then writes the rounded
 * watts in one transaction and shows a per-room table whose rows can select the elements in the
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel.Core.Localization;

namespace PelraRel._10_MEP.IssiqlikYoqotish
{
    /// <summary>
    /// Иссиқлик-техник ҳисоб: актив моделдаги хоналар (MEP Space, бўлмаса Room) ҳар биринга ҳисобланган иссиқлик
    /// йўқотишини «PelraRel_Иссиқлик_йўқотиш_Вт» (ва Design Heating Load) га ёзади.
    /// Услуб: КМК 2.01.04;
    ///  Q = Σ F·U(·(1+β)) + 0,28·n·V·ρ·c·(tв − tн).
    ///  Деворлар — девор юзасидан дераза/эшик юзаси айирилади; U қиймати тур хоссаларида бўлмаса,
    ///  формадаги қиймат олинади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class IssiqlikYoqotishCommand : IExternalCommand
    {
        const string Title = "PelraRel - Иссиқлик йўқотиш";
        /// <summary>
        /// Selectable design outdoor temperatures in °C, one per city. Picking a city copies its
        /// value into the outdoor-temperature field. The first entry's -10 matches that field's
        /// default.
        /// </summary>
        static readonly City[] Cities = new[]
        {
            new City("Тошкент", -10), new City("Самарқанд", -13), new City("Бухоро", -12), new City("Навоий", -12),
            new City("Қарши", -9), new City("Термиз", -5), new City("Жиззах", -13), new City("Гулистон", -13),
            new City("Андижон", -14), new City("Наманган", -13), new City("Фарғона", -13), new City("Нукус", -20),
            new City("Урганч", -18), new City("Нурафшон", -10),
        };
        /// <summary>
        /// Combo-box entry; ToString supplies the text shown in the list, such as "Тошкент (-10
        /// °C)".
        /// </summary>
        sealed class City { public string Name; public int T; public City(string n, int t) { Name = n; T = t; } public override string ToString() { return Name + " (" + T + " °C)"; } }

        /// <summary>
        /// Per-room result row: the source item, the temperature difference, net wall and opening
        /// areas in m², and each loss component in W, with Q as their sum.
        /// </summary>
        sealed class Res
        {
            public SpaceItem S;
            public double Dt, WallA, WinA, QWall, QWin, QTopBot, QInf, Q;
        }

        /// <summary>
        /// Runs collect → options form → calculate in memory → write in one transaction → results
        /// table. Cancelling the form or a license refusal returns Cancelled without changing the
        /// model.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                var doc = uidoc.Document;

                bool fromSpaces;
                // fromSpaces reports whether the items are MEP Spaces or Rooms. It controls the
                // form title and whether the Design Heating Load option is offered.
                var items = HeatCore.Collect(doc, out fromSpaces);
                if (items.Count == 0)
                {
                    LTaskDialog.Show(Title, "Актив моделда жойлаштирилган MEP Space ёки Room топилмади.\nLink'даги хоналар ишлатилмайди — аввал Space'ларни жойлаштиринг.");
                    return Result.Cancelled;
                }
                // Extreme level elevations across all collected items, not only the checked ones.
                // Roof and ground-floor losses apply only to rooms sitting exactly at these
                // levels.
                double zMin = items.Min(x => x.LevelElev), zMax = items.Max(x => x.LevelElev);

                // === 1-форма: шартлар ===
                var f = new OptionsForm("Иссиқлик йўқотиш", "Иссиқлик йўқотиш — " + items.Count + (fromSpaces ? " та MEP Space" : " та Room (Space йўқ)"), 680);
                f.AddSection("Иқлим ва ҳароратлар");
                var city = f.AddCombo("Шаҳар:", Cities.Cast<object>(), 0);
                var tOut = f.AddNumber("Ташқи ҳарорат, °C:", -10, -50, 20, 0, "энг совуқ беш кунлик");
                city.SelectedIndexChanged += (a, b) => { var c = city.SelectedItem as City; if (c != null) tOut.Value = c.T; };
                var tIn = f.AddNumber("Ички ҳарорат, °C:", 20, 5, 35, 0, "+18 / +20 / +22");
                f.AddSection("Иссиқлик узатиш коэффициенти U, Вт/(м²·К) — турда маълумот бўлмаса");
                // These form U-values are fallbacks, used only when a wall or opening carries no
                // positive U of its own.
                var uWall = f.AddNumber("Ташқи девор:", 0.5m, 0.01m, 10, 2, null, 0.05m);
                var uWin = f.AddNumber("Дераза:", 2.0m, 0.1m, 10, 2, null, 0.1m);
                var uDoor = f.AddNumber("Ташқи эшик:", 2.5m, 0.1m, 10, 2, null, 0.1m);
                var uTop = f.AddNumber("Том (чордоқ ёпмаси):", 0.3m, 0.01m, 10, 2, null, 0.05m);
                var uBot = f.AddNumber("Грунтдаги пол:", 0.4m, 0.01m, 10, 2, null, 0.05m);
                f.AddSection("Қўшимча");
                var infilt = f.AddNumber("Инфильтрация, 1/соат:", 0.5m, 0, 10, 2, "ҳаво алмашинуви", 0.1m);
                var orient = f.AddCheck("Ориентация бўйича қўшимчалар (С, СВ, В, СЗ +10%; ЮВ, З +5%; Ю, ЮЗ 0)", true);
                var addTop = f.AddCheck("Том орқали йўқотишни ҳисобга олиш (энг юқори сатҳ хоналари)", true);
                var addBot = f.AddCheck("Грунтдаги пол орқали йўқотишни ҳисобга олиш (энг пастки сатҳ хоналари)", true);
                var bndSel = f.AddCombo("Хона чегараси:", new object[] { "Пардоз юзаси (Finish)", "Девор ўқи (Center)" }, 0);
                // Stays null for Rooms, so every later Design Heating Load step is skipped for
                // them.
                CheckBox writeDhl = null;
                if (fromSpaces)
                    writeDhl = f.AddCheck("Space «Design Heating Load» га ҳам ёзиш (мумкин бўлса)", true);
                var list = f.AddCheckedList("Хоналар:", items.Cast<object>(), true, 150);
                f.AddNote("Услуб: КМК 2.01.04 / СП 50.13330, СП 60.13330. Q = Σ A·U·(tв − tн)·(1+β) + 0.28·n·V·ρ·c·(tв − tн), ρ = 1.2 кг/м³, c = 1.005 кДж/(кг·К). Link'даги Room'лар ҳисобланмайди — MEP Space ёки актив моделдаги Room керак. Девор/дераза U қиймати тур хоссаларидан (Thermal Properties) олинади.", 3);
                // Blocks OK until at least one room is checked and the inside temperature exceeds
                // the outside one. This guarantees dt > 0 and so non-negative losses.
                f.Validator = () =>
                {
                    if (list.CheckedItems.Count == 0) return "Камида битта хонани белгиланг.";
                    if (tIn.Value <= tOut.Value) return "Ички ҳарорат ташқи ҳароратдан юқори бўлиши керак.";
                    return null;
                };
                if (!f.ShowOk("Ҳисоблаш")) return Result.Cancelled;

                double tin = (double)tIn.Value, tout = (double)tOut.Value, dt = tin - tout;
                double qwall = (double)uWall.Value, qwin = (double)uWin.Value, qdoor = (double)uDoor.Value,
                       qtop = (double)uTop.Value, qbot = (double)uBot.Value, n = (double)infilt.Value;
                bool doOrient = orient.Checked;
                // Combo index 1 selects wall-centre boundaries; any other index uses finish faces.
                SpatialElementBoundaryLocation loc = bndSel.SelectedIndex == 1
                    ? SpatialElementBoundaryLocation.Center : SpatialElementBoundaryLocation.Finish;
                // Passed to the segment search so each segment's orientation sector can be
                // measured against true north rather than project north.
                var toTrue = HeatCore.ToTrueNorth(doc);

                // === Ҳисоблаш ===
                var results = new List<Res>();
                int skipped = 0;
                var chosen = list.CheckedItems.OfType<SpaceItem>().ToList();
                IList<SpaceItem> allInfo = null;
                // Probe: if no checked item yields an exterior segment when called with null, the
                // full item list is passed instead on every call. The result text then reports
                // that exterior walls were found by geometry. A probe that throws counts as no
                // segment.
                bool anyExt = chosen.Any(x => { try { return HeatCore.ExteriorSegments(doc, x, loc, toTrue, null).Count > 0; } catch { return false; } });
                if (!anyExt) allInfo = items;
                foreach (var s in chosen)
                {
                    try
                    {
                        // Q is not initialised here, but it is always set before the row is added
                        // to results.
                        var r = new Res { S = s, Dt = dt, WallA = 0, WinA = 0, QWall = 0, QWin = 0, QTopBot = 0, QInf = 0 };
                        foreach (var seg in HeatCore.ExteriorSegments(doc, s, loc, toTrue, allInfo))
                        {
                            // β is the orientation surcharge for the segment's sector. It applies
                            // equally to wall and opening loss, for example 1 + 0.1 for a +10%
                            // sector.
                            double beta = doOrient ? HeatCore.Beta(seg.Sector) : 0;
                            // A curtain segment counts wholly as glazing at the form window U. No
                            // opaque wall area is taken from it.
                            if (seg.Curtain)
                            {
                                r.WinA += seg.GrossAreaM2;
                                r.QWin += seg.GrossAreaM2 * qwin * dt * (1 + beta);
                                continue;
                            }
                            double openA = 0;
                            foreach (var op in seg.Openings)
                            {
                                // An opening's own U wins when positive; otherwise windows use the
                                // form window value and everything else the door value.
                                double u = op.U > 0 ? op.U : (op.IsWindow ? qwin : qdoor);
                                openA += op.AreaM2;
                                r.WinA += op.AreaM2;
                                r.QWin += op.AreaM2 * u * dt * (1 + beta);
                            }
                            // Net wall area is the gross area minus openings, clamped at zero.
                            // Example: 12 m² gross, 3 m² window, U 0.5, dt 30, β 0.1 gives
                            // 9·0.5·30·1.1 = 148.5 W for the wall and 3·2.0·30·1.1 = 198 W for the
                            // window.
                            double wallA = Math.Max(0, seg.GrossAreaM2 - openA);
                            r.WallA += wallA;
                            r.QWall += wallA * (seg.U > 0 ? seg.U : qwall) * dt * (1 + beta);
                        }
                        double Fs = s.AreaM2;
                        // With a single level, zMin equals zMax, so one room can receive both roof
                        // and floor loss. Floor area times U times dt carries no orientation
                        // factor.
                        if (addTop.Checked && Math.Abs(s.LevelElev - zMax) < 1e-6) r.QTopBot += Fs * qtop * dt;
                        if (addBot.Checked && Math.Abs(s.LevelElev - zMin) < 1e-6) r.QTopBot += Fs * qbot * dt;
                        double vol = n * s.VolumeM3;
                        // Infiltration loss is 0.28·n·V·ρ·c·dt with ρ = 1.2 and c = 1.005.
                        // Example: n = 0.5, V = 50 m³, dt = 30 gives 0.28·25·1.2·1.005·30 ≈ 253 W.
                        r.QInf = 0.28 * vol * 1.2 * 1.005 * dt;
                        r.Q = r.QWall + r.QWin + r.QTopBot + r.QInf;
                        results.Add(r);
                    }
                    catch { skipped++; }
                }

                // === Ёзиш ===
                var warnings = new List<string>();
                int written = 0, writtenDhl = 0;
                using (var tx = new Transaction(doc, "PelraRel: Иссиқлик йўқотиш"))
                {
                    tx.Start();
                    var fho = tx.GetFailureHandlingOptions();
                    // The preprocessor is installed before any write, so warnings raised while
                    // creating parameters or setting values are handled inside this transaction.
                    fho.SetFailuresPreprocessor(new HeatCore.WarningSwallower());
                    tx.SetFailureHandlingOptions(fho);
                    // Makes sure the heat-loss shared parameter is bound to both Spaces and Rooms
                    // before values are set. Binding problems are added to warnings for the
                    // summary.
                    MepSharedParams.Ensure(doc, commandData.Application.Application,
                        new[] { BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Rooms },
                        new List<ParamSpec> { HeatCore.HeatSpec() }, warnings);
                    foreach (var r in results)
                    {
                        // The written value is rounded to whole watts. written counts only calls
                        // that return true, and exceptions are dropped silently.
                        try { if (MepUtil.SetDouble(r.S.El, "PelraRel_Иссиқлик_йўқотиш_Вт", Math.Round(r.Q, 0))) written++; } catch { }
                        if (writeDhl != null && writeDhl.Checked)
                        {
                            try
                            {
                                var sp = r.S.El as Space;
                                // The built-in parameter is tried first. If it is missing or
                                // read-only, the DesignHeatingLoad property is set instead. Either
                                // way the watts are converted to Revit internal units.
                                Parameter p = sp != null ? sp.get_Parameter((BuiltInParameter)(-1114254)) : null;
                                if (p != null && !p.IsReadOnly) { p.Set(UnitUtils.ConvertToInternalUnits(Math.Round(r.Q, 0), UnitTypeId.Watts)); writtenDhl++; }
                                else if (sp != null) { sp.DesignHeatingLoad = UnitUtils.ConvertToInternalUnits(Math.Round(r.Q, 0), UnitTypeId.Watts); writtenDhl++; }
                            }
                            catch { }
                        }
                    }
                    tx.Commit();
                }

                var headers = new[] { "№", "Номи", "Сатҳ", "Δt, °C", "Деворлар, м²", "Дераза+эшик, м²",
                    "Q деворлар, Вт", "Q дераза/эшик, Вт", "Q том/пол, Вт", "Q инфильтрация, Вт", "Q жами, Вт" };
                // rows and tags stay index-aligned so that a selected table row maps back to its
                // element Id.
                var rows = new List<string[]>();
                var tags = new List<object>();
                foreach (var r in results)
                {
                    rows.Add(new[] { r.S.Number, r.S.Name, r.S.LevelName, MepUtil.F(r.Dt, 0), MepUtil.F(r.WallA, 1), MepUtil.F(r.WinA, 1),
                        MepUtil.F(r.QWall, 0), MepUtil.F(r.QWin, 0), MepUtil.F(r.QTopBot, 0), MepUtil.F(r.QInf, 0), MepUtil.F(r.Q, 0) });
                    tags.Add(r.S.El.Id);
                }
                // The totals row gets a null tag. OfType<ElementId> later filters it out, so
                // selecting it selects nothing.
                rows.Add(new[] { "Жами", "", "", "", MepUtil.F(results.Sum(x => x.WallA), 1), MepUtil.F(results.Sum(x => x.WinA), 1),
                    MepUtil.F(results.Sum(x => x.QWall), 0), MepUtil.F(results.Sum(x => x.QWin), 0), MepUtil.F(results.Sum(x => x.QTopBot), 0), MepUtil.F(results.Sum(x => x.QInf), 0), MepUtil.F(results.Sum(x => x.Q), 0) });
                tags.Add(null);
                // The summary shows temperatures, the room count, the total in kW (W / 1000, two
                // decimals) and write counts. Error, fallback and warning notes are appended only
                // when they occurred.
                string info = "tн = " + MepUtil.F(tout, 0) + " °C, tв = " + MepUtil.F(tin, 0) + " °C. Хоналар: " + results.Count
                    + ", жами " + MepUtil.F(results.Sum(x => x.Q) / 1000.0, 2) + " кВт. «PelraRel_Иссиқлик_йўқотиш_Вт» ёзилди: " + written
                    + (writeDhl != null && writeDhl.Checked ? ", Design Heating Load: " + writtenDhl : "")
                    + (skipped > 0 ? ". Хато: " + skipped : "")
                    + (allInfo != null ? ". Ташқи девор турлари (Function = Exterior) топилмади — ташқи деворлар геометрия бўйича (орқасида хона йўқ) аниқланди; аниқ натижа учун девор турларида «Функция = Наружные» қилинг" : "")
                    + (warnings.Count > 0 ? ". " + string.Join("; ", warnings) : "");

                var table = new TableForm("Иссиқлик йўқотиш", info, headers, rows, tags, new[] { "Хоналарни танлаш" });
                if (table.ShowDialog() == DialogResult.OK)
                {
                    // Only non-null element Ids from the chosen rows are selected. ShowElements
                    // failures are ignored because the selection is already set.
                    var ids = table.SelectedTags.OfType<ElementId>().ToList();
                    if (ids.Count > 0)
                    {
                        uidoc.Selection.SetElementIds(ids);
                        try { uidoc.ShowElements(ids); } catch { }
                    }
                }
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; Core.Feedback.ErrorReporter.Show(Title, ex); return Result.Failed; }
        }
    }
}
