/*
 * Resizes ducts so that air velocity stays under user-set limits. Ducts come from the current
 * selection, from checked mechanical systems or from the active view. Each one is read into an
 * Item, classed as terminal-connected, main or branch, and given the smallest standard round or
 * rectangular section that meets its limit. Unless check-only is chosen, each changed duct is
 * written in its own transaction inside one group, which becomes a single undo step. A duct that
 * fails to change falls back to its old size. Results and per-system pressure-loss sums go to a
 * table, and the rows picked there are selected and shown in the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel._10_MEP.Common;
using WuForms = System.Windows.Forms;
namespace PelraRel._10_MEP.KanalOlcham
{
    /// <summary>
    /// Ҳаво қувурларининг кесимини тезлик бўйича танлаш.
    ///
    /// Ҳар бир канал учун сарфи, узунлиги, босим йўқотиши ва ҳозирги ўлчами олинади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class KanalOlchamCommand : IExternalCommand
    {
        /// <summary>
        /// Caption used for the result dialogs and the error report.
        /// </summary>
        private const string Title = "PelraRel - Канал кесимини танлаш";

        /// <summary>
        /// Read from each duct and converted to cubic meters per hour; it serves as the flow Q and
        /// also as the basis of each system's maximum flow.
        /// </summary>
        private const BuiltInParameter Mean = (BuiltInParameter)(-1013405);
        private const BuiltInParameter Diameter = BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        private const BuiltInParameter Width = BuiltInParameter.RBS_CURVE_WIDTH_PARAM;
        private const BuiltInParameter Height = BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;
        /// <summary>
        /// Read by DropPa and converted to pascals; a value of zero or below is treated as no loss.
        /// </summary>
        private const BuiltInParameter FricLoss = (BuiltInParameter)(-1114108);

        /// <summary>Стандарт кесимлар (мм)</summary>
        private static readonly int[] RoundMm = { 100, 125, 160, 200, 250, 315, 355, 400, 450, 500, 560, 630, 710, 800,
            900, 1000, 1120, 1250, 1400, 1600 };

        /// <summary>
        /// Both arrays must stay in ascending order: PickRound takes the first fit, and PickRect
        /// uses this array both as the list of widths and as the list of candidate heights.
        /// </summary>
        private static readonly int[] RectMm = { 100, 150, 200, 250, 300, 350, 400, 500, 600, 700, 800, 1000, 1200, 1400,
            1600, 2000 };

        /// <summary>
        /// Steps: the license check, the options dialog, collecting ducts, analysis of every duct,
        /// an optional apply pass, the status wording, then the table. A picking prompt cancelled
        /// with Esc ends up in the OperationCanceledException handler and returns Cancelled.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Лицензия текшируви
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                // With no active UI document, nothing runs and the command returns Cancelled.
                UIDocument? uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;
                // The view may be null; the validator then blocks the active-view scope.
                View? view = doc.ActiveView;

                // Аввал танланган каналлар
                List<Duct> selected = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id) as Duct)
                    .OfType<Duct>()
                    .ToList();

                // Каналлари бор механик тизимлар
                List<SysItem> systems = new List<SysItem>();
                // Only systems whose duct network contains at least one Duct are offered. A system
                // whose network throws counts as zero and is left out.
                foreach (MechanicalSystem ms in new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystem)).Cast<MechanicalSystem>())
                {
                    int n = 0;
                    try { n = NetworkDucts(ms).Count; } catch { }
                    if (n > 0)
                        systems.Add(new SysItem { Sys = ms, Count = n });
                }
                // The list is sorted by name, ignoring case, using the current culture.
                systems = systems.OrderBy(s => s.Sys.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

                // ---- режим ----
                var f = new Common.OptionsForm("Канал кесимини танлаш",
                    "Ҳаво қувурлари кесимини тезлик бўйича танлаш", 660);
                // The index order matters, because the code below branches on it: 0 is the
                // selection, 1 is the checked systems, 2 is the active view. The default is 0 if
                // ducts were preselected, else 1 if any system exists, else 2.
                var scope = f.AddCombo("Қамров:",
                    new object[] { "Танланган каналлар" + (selected.Count > 0 ? " (" + selected.Count + " та)" : " (кейин танланади)"),
                        "Белгиланган тизимларнинг барча каналлари", "Актив кўринишдаги барча каналлар" },
                    selected.Count > 0 ? 0 : (systems.Count > 0 ? 1 : 2));

                // The items are SysItem objects, labelled through ToString and cast back to
                // SysItem after OK.
                var sysList = f.AddCheckedList("Тизимлар (қамров — тизимлар бўлса):", systems.Cast<object>(), false, 130);

                f.AddSection("Энг юқори тезлик, м/с");
                // Range is 0.5 to 30 m/s in steps of 0.5. This limit applies to ducts classed as
                // main.
                var vMain = f.AddNumber("Магистрал:", 6m, 0.5m, 30m, 1, "сарф ≥ тизим max сарфининг 50%", 0.5m);
                var vBranch = f.AddNumber("Тармоқ:", 4m, 0.5m, 30m, 1, null, 0.5m);
                var vDown = f.AddNumber("Диффузорга уланган участка:", 3m, 0.5m, 30m, 1, null, 0.5m);
                // A duct counts as main when its flow is at least this share of its system's
                // maximum flow.
                var limitPct = f.AddNumber("Магистрал чегараси, %:", 50, 1, 100, 0, "тизим max сарфидан", 1);

                f.AddSection("Кесим");
                // Index 0 keeps each duct's shape, 1 forces round, 2 forces rectangular; shapeMode
                // compares against these indexes.
                var shape = f.AddCombo("Шакл:", new object[] { "Жорий шаклни сақлаш", "Ҳаммасини доиравий", "Ҳаммасини тўртбурчак" }, 0);
                // Index 1 fixes the height of rectangular results to the duct's current height.
                var aspect = f.AddCombo("Тўртбурчак баландлиги:", new object[] { "Эркин (энг катта баландликгача)", "Жорий баландликни сақлаш" }, 0);
                // The cap on heights tried when the height is free.
                var maxH = f.AddNumber("Энг катта баландлик, мм:", 600, 100, 2000, 0, null, 50);
                // The longer side divided by the shorter side may not exceed N.
                var ratio = f.AddNumber("Томонлар нисбати, 1 : N:", 4m, 1m, 10m, 1, null, 0.5m);

                var dryRun = f.AddCheck("Фақат текшириш (ўзгартирмасдан ҳисобот)", false, 0);

                f.AddNote("Меъёр: СП 60.13330 (КМК 2.04.05) тавсиялари. Стандарт ўлчамлар: "
                    + "доиравий Ø100…1600, тўртбурчак томонлари 100…2000 мм. Шакл ўзгарса — лойиҳадаги биринчи мос канал тури ишлатилади.", 3);

                // Returns a message that keeps the dialog open, or null to accept the input.
                f.Validator = () =>
                {
                    if (scope.SelectedIndex == 1 && sysList.CheckedItems.Count == 0) return "Тизимларни белгиланг.";
                    if (scope.SelectedIndex == 2 && view == null) return "Актив кўриниш йўқ.";
                    return null;
                };
                if (!f.ShowOk("Ҳисоблаш")) return Result.Cancelled;

                // ---- каналлар ----
                List<Duct> ducts = new List<Duct>();
                // If nothing was preselected, the user picks ducts through DuctFilter.
                if (scope.SelectedIndex == 0)
                {
                    ducts = selected;
                    if (ducts.Count == 0)
                        ducts = uidoc.Selection.PickObjects(ObjectType.Element, new DuctFilter(), Core.Localization.Lang.T("Каналларни танланг ва «Готово» босинг"))
                            .Select(r => doc.GetElement(r)).OfType<Duct>().ToList();
                }
                else if (scope.SelectedIndex == 1)
                {
                    // A duct can belong to several checked systems, so duplicates are removed
                    // below.
                    foreach (SysItem t in sysList.CheckedItems.Cast<SysItem>())
                        ducts.AddRange(NetworkDucts(t.Sys));
                }
                else
                {
                    // The validator has already ensured that the view is not null for this scope.
                    ducts = new FilteredElementCollector(doc, view!.Id).OfClass(typeof(Duct)).Cast<Duct>().ToList();
                }
                // Removes duplicates by element id value and keeps the first occurrence.
                ducts = ducts.GroupBy(d => d.Id.Value).Select(g => g.First()).ToList();
                if (ducts.Count == 0) { Core.Localization.LTaskDialog.Show(Title, "Каналлар топилмади."); return Result.Cancelled; }

                // The percentage becomes a fraction, so 50 gives 0.5.
                double tMain = (double)vMain.Value, tBranch = (double)vBranch.Value, tDown = (double)vDown.Value, pct = (double)limitPct.Value / 100.0;
                int shapeMode = shape.SelectedIndex;
                bool keepAspect = aspect.SelectedIndex == 1;
                double capH = (double)maxH.Value, ar = (double)ratio.Value;

                // ---- таҳлил ----
                Dictionary<long, double> sysMax = new Dictionary<long, double>();
                // sysMax caches each mechanical system's largest duct flow by id value, so every
                // network is scanned once.
                List<Item> items = new List<Item>();
                foreach (Duct d in ducts)
                {
                    // The item is added before analysis, so skipped or failing ducts still get a
                    // table row.
                    Item it = new Item { D = d };
                    items.Add(it);
                    try
                    {
                        // Reading the system may throw. The name then comes from
                        // MepUtil.SystemKey, and SysId stays InvalidElementId.
                        MEPSystem? ms = null; try { ms = d.MEPSystem; } catch { }
                        it.SysName = ms != null ? ms.Name : MepUtil.SystemKey(d);
                        if (ms != null) it.SysId = ms.Id;

                        it.Q = UnitUtils.ConvertFromInternalUnits(MepUtil.Dbl(d, Mean), UnitTypeId.CubicMetersPerHour);
                        ReadSize(d, out it.OldRound, out it.OldW, out it.OldH);
                        it.LengthM = LengthM(d);
                        it.DpOld = DropPa(d);
                        // ReadSize returns a width of zero when it recognises neither shape.
                        // Length and loss are read before this skip so that the row still shows
                        // them.
                        if (it.OldW <= 0) { it.Skip = true; it.Status = "ўлчам ўқилмади (овал?)"; continue; }
                        // The old velocity is computed before the zero-flow test, so a no-flow row
                        // shows 0.
                        it.VOld = Velocity(it.Q, it.OldRound, it.OldW, it.OldH);
                        // This exact status text is counted later for the zero-flow total;
                        // changing it here breaks that count.
                        if (it.Q <= 1e-6) { it.Skip = true; it.Status = "сарф йўқ"; continue; }

                        // Тизим макс сарфи
                        double sysQ = it.Q;
                        // Example: with a system maximum of 2000 m³/h and a 50% share, a 1000 m³/h
                        // duct is main and a 999 m³/h duct is a branch. When the duct has no
                        // mechanical system, or the maximum is zero or below, sysQ equals the
                        // duct's own flow, so the duct is always classed as main.
                        if (ms is MechanicalSystem msm)
                        {
                            if (!sysMax.TryGetValue(ms!.Id.Value, out sysQ))
                            {
                                sysQ = 0;
                                foreach (Duct dd in NetworkDucts(msm))
                                    sysQ = Math.Max(sysQ, UnitUtils.ConvertFromInternalUnits(MepUtil.Dbl(dd, Mean), UnitTypeId.CubicMetersPerHour));
                                sysMax[ms!.Id.Value] = sysQ;
                            }
                            if (sysQ <= 0) sysQ = it.Q;
                        }

                        // Участка тури: диффузорга уланган, магистрал ёки тармоқ
                        if (TouchesTerminal(d)) { it.Kind = "охирги"; it.Limit = tDown; }
                        else if (it.Q >= pct * sysQ - 1e-6) { it.Kind = "магистрал"; it.Limit = tMain; }
                        else { it.Kind = "тармоқ"; it.Limit = tBranch; }

                        // Шакл
                        it.NewRound = shapeMode == 0 ? it.OldRound : shapeMode == 1;
                        // NewRound was set just above: the old shape in mode 0, true in mode 1,
                        // false in mode 2.
                        bool hit;
                        // For round ducts, NewH mirrors the diameter so that Velocity and the
                        // change test treat both sizes alike.
                        if (it.NewRound) { hit = PickRound(it.Q, it.Limit, out it.NewW); it.NewH = it.NewW; }
                        else
                        {
                            // When the height is kept on a round duct, the nearest standard side
                            // is used: Ø315 gives 300, since 15 is less than 35. A value of 0
                            // leaves the height free.
                            double fixH = keepAspect ? (it.OldRound ? NearestRect(it.OldW) : it.OldH) : 0;
                            hit = PickRect(it.Q, it.Limit, fixH, capH, ar, out it.NewW, out it.NewH);
                        }
                        it.VNew = Velocity(it.Q, it.NewRound, it.NewW, it.NewH);
                        // Size differences of up to 0.5 mm do not count as a change.
                        it.Changed = it.NewRound != it.OldRound
                            || Math.Abs(it.NewW - it.OldW) > 0.5 || Math.Abs(it.NewH - it.OldH) > 0.5;
                        // When even the largest size is too small, the largest size is still
                        // proposed and may be applied, with this warning kept in the status.
                        if (!hit) it.Status = "энг катта стандарт ўлчам ҳам етмайди";
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading marks the duct as skipped and records the
                        // message.
                        it.Skip = true;
                        it.Status = "хато: " + ex.Message;
                    }
                }

                // ---- қўллаш ----
                int nApplied = 0, nFail = 0;
                // In check-only mode the model is never touched.
                if (!dryRun.Checked)
                {
                    DuctType? roundType = null;
                    DuctType? rectType = null;
                    // Duct types are only needed when the shape is forced; in mode 0 the shape
                    // never changes.
                    if (shapeMode != 0)
                    {
                        // The types are sorted by name, and the first type of each shape is used
                        // for every shape change.
                        List<DuctType> types = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>()
                            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                        roundType = types.FirstOrDefault(t => SafeShape(t) == ConnectorProfileType.Round);
                        rectType = types.FirstOrDefault(t => SafeShape(t) == ConnectorProfileType.Rectangular);
                    }

                    // Барча ўзгартиришлар битта гуруҳда, битта бекор қилиш қадами сифатида
                    using (TransactionGroup tg = new TransactionGroup(doc, "PelraRel: Канал кесимини танлаш"))
                    {
                        // Each Apply runs its own transaction, so one failing duct rolls back
                        // alone while the others stay.
                        tg.Start();
                        foreach (Item it in items)
                        {
                            // Skipped and unchanged ducts are never written.
                            if (it.Skip || !it.Changed) continue;
                            if (Apply(doc, it, roundType, rectType, out string err))
                            {
                                nApplied++;
                                // An existing status, such as the too-small warning, is kept after
                                // the applied note.
                                it.Status = string.IsNullOrEmpty(it.Status) ? "ўзгартирилди" : "ўзгартирилди; " + it.Status;
                            }
                            else
                            {
                                nFail++;
                                // The reason is stored, and the new values are reset to the old
                                // ones so the table shows the size actually in the model.
                                it.Status = "ўзгармади: " + err;
                                // ўзгармаган канал жорий ўлчамида қолади
                                it.NewRound = it.OldRound; it.NewW = it.OldW; it.NewH = it.OldH; it.VNew = it.VOld;
                            }
                        }
                        // Merges all the inner transactions into one undo step.
                        tg.Assimilate();
                    }

                    // Δp янги ўлчамлар бўйича қайта ўқилади
                    foreach (Item it in items) try { if (it.D.IsValidObject) it.DpNew = DropPa(it.D); } catch { }
                }
                else foreach (Item it in items) it.DpNew = it.DpOld;

                // && binds tighter than ||. In apply mode this only fills empty statuses of
                // non-skipped ducts; in check-only mode it covers every non-skipped duct and adds
                // a prefix to existing text.
                foreach (Item it in items)
                    if (!it.Skip && it.Status.Length == 0 || (dryRun.Checked && !it.Skip))
                    {
                        if (!it.Changed) it.Status = string.IsNullOrEmpty(it.Status) ? "мос (ўзгармайди)" : it.Status;
                        else if (dryRun.Checked) it.Status = string.IsNullOrEmpty(it.Status) ? "ўзгартириш керак" : "ўзгартириш керак; " + it.Status;
                    }

                // ---- жадвал ----
                string[] head = { "Тизим", "ID", "Участка", "Сарф, м³/ч", "Эски ўлчам", "Янги ўлчам",
                                  "Тезлик эски, м/с", "Тезлик янги, м/с", "Чегара, м/с", "Δp, Па/м", "Ҳолат" };
                // rows and tags run in parallel; a tag holds the duct's ElementId, or null for a
                // summary row.
                List<string[]> rows = new List<string[]>();
                List<object?> tags = new List<object?>();
                // Rows are grouped by system name, with the largest flow first in each group.
                foreach (Item it in items.OrderBy(x => x.SysName ?? "", StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => x.Q))
                {
                    // Check-only shows the loss read before any change; otherwise the loss re-read
                    // after applying.
                    double dp = dryRun.Checked ? it.DpOld : it.DpNew;
                    // Loss per metre is left blank when the loss is zero or the length is under 1
                    // mm; for example, 12 Pa over 4 m shows 3.00.
                    rows.Add(new[] { it.SysName ?? "", it.D.Id.ToString(), it.Kind ?? "", MepUtil.F(it.Q, 0),
                        SizeText(it.OldRound, it.OldW, it.OldH),
                        it.Skip ? "" : SizeText(it.NewRound, it.NewW, it.NewH),
                        MepUtil.F(it.VOld, 2), it.Skip ? "" : MepUtil.F(it.VNew, 2), it.Skip ? "" : MepUtil.F(it.Limit, 1),
                        dp > 0 && it.LengthM > 1e-3 ? MepUtil.F(dp / it.LengthM, 2) : "",
                        it.Status });
                    tags.Add(it.D.Id);
                }

                // Ҳар тизимнинг Δp йиғиндиси
                foreach (var g in items.GroupBy(x => x.SysId.Value).OrderBy(g => g.First().SysName ?? ""))
                {
                    // Groups are keyed by system id, so every duct without a system shares one
                    // group. For a mechanical system, the sum covers every duct in its network,
                    // including ducts not processed here; otherwise it covers only the group's
                    // ducts. Fittings are never included.
                    double sum = 0; int cnt = 0;
                    // A key that is not positive, such as the invalid id, is not looked up.
                    Element? me = g.Key > 0 ? doc.GetElement(g.First().SysId) : null;
                    if (me is MechanicalSystem ms2)
                    {
                        foreach (Duct dd in NetworkDucts(ms2)) { sum += DropPa(dd); cnt++; }
                    }
                    else foreach (Item it in g) { sum += it.D.IsValidObject ? DropPa(it.D) : 0; cnt++; }
                    // Summary row: only the name, loss and note columns are filled.
                    rows.Add(new[] { "Σ " + g.First().SysName, "", "", "", "", "", "", "", "", MepUtil.F(sum, 1) + " Па (тахминий)",
                        cnt + " та каналнинг Δp йиғиндиси, фитингларсиз" });
                    // A null tag keeps summary rows out of the model selection.
                    tags.Add(null);
                }

                // Counted by exact status text, which matches the string set for zero-flow ducts.
                int nZero = items.Count(x => x.Status == "сарф йўқ");
                string note = (dryRun.Checked ? "Фақат текшириш. " : "")
                    + "Каналлар: " + items.Count
                    + (dryRun.Checked ? ", ўзгартириш керак: " + items.Count(x => !x.Skip && x.Changed)
                                      : ", ўзгартирилди: " + nApplied + (nFail > 0 ? ", ўзгармади: " + nFail : ""))
                    + (nZero > 0 ? ", сарф йўқ: " + nZero : "")
                    + ". Δp — Revit ҳисоблаган «Потеря давления» (тизим ҳисоби ёқилган бўлиши керак).";

                var tbl = new Common.TableForm("Канал кесими", note, head, rows, tags, "Танлаш ва кўрсатиш");
                if (tbl.ShowDialog() == WuForms.DialogResult.OK)
                {
                    // OfType drops the null summary tags, and ids of elements that no longer exist
                    // are dropped as well.
                    List<ElementId> sel = tbl.SelectedTags.OfType<ElementId>().Where(id => doc.GetElement(id) != null).ToList();
                    if (sel.Count > 0)
                    {
                        uidoc.Selection.SetElementIds(sel);
                        // If zooming fails, the error is ignored and the selection made above
                        // stays.
                        try { uidoc.ShowElements(sel); } catch { }
                    }
                }
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Goes back to the host as the failure message, in addition to the error report.
                message = ex.Message;
                Core.Feedback.ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>Каналнинг тури ва ўлчамларини алмаштириш; хато бўлса транзакция бекор қилинади.</summary>
        private static bool Apply(Document doc, Item it, DuctType? roundType, DuctType? rectType, out string err)
        {
            // Stays empty on success.
            err = "";
            using (Transaction tr = new Transaction(doc, "PelraRel: канал ўлчами"))
            {
                // Огоҳлантиришлар ўчирилади, хатода транзакция бекор қилинади.
                var fho = tr.GetFailureHandlingOptions();
                // Warnings are deleted, and any error makes Commit roll back instead of showing a
                // dialog.
                fho.SetFailuresPreprocessor(new RollbackOnError());
                fho.SetClearAfterRollback(true);
                tr.SetFailureHandlingOptions(fho);
                tr.Start();
                try
                {
                    Duct d = it.D;
                    // The type is changed first, so that the parameters of the new shape exist
                    // before the sizes are written.
                    if (it.NewRound != it.OldRound)
                    {
                        DuctType? dt = it.NewRound ? roundType : rectType;
                        // With no type of the needed shape, the duct is left unchanged and the
                        // method returns false.
                        if (dt == null) { tr.RollBack(); err = "мос шаклдаги канал тури йўқ"; return false; }
                        d.ChangeTypeId(dt.Id);
                    }
                    if (it.NewRound)
                    {
                        // The throw is caught below, which rolls back and returns the message.
                        if (!SetLen(d, Diameter, it.NewW)) throw new InvalidOperationException("диаметр ёзилмади");
                    }
                    else
                    {
                        // Both values are attempted before either result is checked.
                        bool a = SetLen(d, Width, it.NewW), b = SetLen(d, Height, it.NewH);
                        if (!a || !b) throw new InvalidOperationException("эн/баландлик ёзилмади");
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back only while the transaction is still open, since it may already
                    // have been rolled back.
                    if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack();
                    err = ex.Message;
                    return false;
                }

                // Commit reports a status other than Committed when the preprocessor returns
                // ProceedWithRollBack on an error.
                TransactionStatus st = tr.Commit();
                if (st != TransactionStatus.Committed) { err = "фитинглар мослашмади (Revit хатоси)"; return false; }
                return true;
            }
        }

        /// <summary>
        /// Converts millimetres to feet through MepUtil.FtFromMm before writing. Returns false when
        /// the parameter is missing or read-only.
        /// </summary>
        private static bool SetLen(Element e, BuiltInParameter bip, double mm)
        {
            Parameter p = e.get_Parameter(bip);
            if (p == null || p.IsReadOnly) return false;
            return p.Set(MepUtil.FtFromMm(mm));
        }

        /// <summary>
        /// Keeps only Duct elements from the network; a null network gives an empty list.
        /// </summary>
        private static List<Duct> NetworkDucts(MechanicalSystem ms)
        {
            List<Duct> res = new List<Duct>();
            ElementSet? net = ms.DuctNetwork;
            if (net == null) return res;
            foreach (Element e in net)
                if (e is Duct d) res.Add(d);
            return res;
        }

        /// <summary>
        /// Returns Invalid when reading the type's shape throws, so callers fall back to reading
        /// parameters.
        /// </summary>
        private static ConnectorProfileType SafeShape(MEPCurveType t)
        {
            try { return t.Shape; } catch { return ConnectorProfileType.Invalid; }
        }

        /// <summary>
        /// The type's shape decides first. With no usable shape, a positive diameter and no width
        /// means round, and a positive width and height means rectangular. Otherwise the width is
        /// 0, which Execute treats as unreadable. Sizes are in millimetres, and for round ducts
        /// both outputs hold the diameter.
        /// </summary>
        private static void ReadSize(Duct d, out bool round, out double w, out double h)
        {
            ConnectorProfileType sh = ConnectorProfileType.Invalid;
            try { sh = SafeShape(d.DuctType); } catch { }
            double dia = MepUtil.Dbl(d, Diameter), wd = MepUtil.Dbl(d, Width), hg = MepUtil.Dbl(d, Height);
            if (sh == ConnectorProfileType.Round || sh == ConnectorProfileType.Invalid && dia > 0 && wd <= 0)
            {
                round = true; w = h = MepUtil.Mm(dia); return;
            }
            if (sh == ConnectorProfileType.Rectangular || sh == ConnectorProfileType.Invalid && wd > 0 && hg > 0)
            {
                round = false; w = MepUtil.Mm(wd); h = MepUtil.Mm(hg); return;
            }
            round = false; w = h = 0;
        }

        /// <summary>
        /// Returns metres from the location curve, or from the length parameter when the curve
        /// cannot be read.
        /// </summary>
        private static double LengthM(Duct d)
        {
            try { if (d.Location is LocationCurve lc && lc.Curve != null) return MepUtil.M(lc.Curve.Length); } catch { }
            return MepUtil.M(MepUtil.Dbl(d, BuiltInParameter.CURVE_ELEM_LENGTH));
        }

        /// <summary>Revit ҳисоблаган ишқаланиш йўқотиши (Па) — «Потеря давления».</summary>
        private static double DropPa(Element d)
        {
            // Zero or negative readings, as well as conversion failures, all give 0.
            double dp = MepUtil.Dbl(d, FricLoss);
            if (dp <= 0) return 0;
            try { return UnitUtils.ConvertFromInternalUnits(dp, UnitTypeId.Pascals); } catch { return 0; }
        }

        /// <summary>Диффузор/панжара уланганми?</summary>
        private static bool TouchesTerminal(Duct d)
        {
            // Walks each connected connector of the duct and checks the other elements it connects
            // to. Any exception returns false.
            try
            {
                foreach (Connector c in d.ConnectorManager.Connectors)
                {
                    if (!c.IsConnected) continue;
                    foreach (Connector? o in c.AllRefs)
                    {
                        if (o == null || o.Owner == null || o.Owner.Id == d.Id) continue;
                        // Only physical connections count.
                        if ((o.ConnectorType & ConnectorType.Physical) == 0) continue;
                        long cat = (long)MepUtil.CategoryOf(o.Owner);
                        if (cat == (long)BuiltInCategory.OST_DuctTerminal) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>Тезлик, м/с.</summary>
        private static double Velocity(double q, bool round, double w, double h)
        {
            // Converts m³/h to m³/s, then divides by the area in m². Example: 1000 m³/h in Ø250
            // gives 0.2778 / 0.0491, about 5.66 m/s. A zero area gives 0.
            double a = Area(round, w, h);
            return a > 1e-9 ? q / 3600.0 / a : 0;
        }

        private static double Area(bool round, double wMm, double hMm)
        {
            // Millimetres become metres, so the radius is the diameter divided by 2000.
            if (round) { double r = wMm / 2000.0; return Math.PI * r * r; }
            return wMm / 1000.0 * hMm / 1000.0;
        }

        /// <summary>Энг кичик мос доиравий ўлчам.</summary>
        private static bool PickRound(double q, double limit, out double d)
        {
            // The ascending order makes the first fit the smallest. Example: 1000 m³/h at a 4 m/s
            // limit rejects Ø250 (5.66 m/s) and takes Ø315 (about 3.56 m/s).
            foreach (int x in RoundMm)
                if (Velocity(q, true, x, x) <= limit + 1e-9) { d = x; return true; }
            // When no size fits, the largest diameter is returned and the result is false.
            d = RoundMm[RoundMm.Length - 1];
            return false;
        }

        /// <summary>
        /// The comparison is strict, so a tie keeps the smaller size: 225 gives 200.
        /// </summary>
        private static double NearestRect(double mm)
        {
            double best = RectMm[0];
            foreach (int x in RectMm) if (Math.Abs(x - mm) < Math.Abs(best - mm)) best = x;
            return best;
        }

        /// <summary>Томонлар нисбатини (1:N) сақлаб, энг кичик мос тўртбурчак кесим. fixedH > 0 — баландлик ҳамма вақт шу бўйича, факат эни танланади.</summary>
        private static bool PickRect(double q, double limit, double fixedH, double maxH, double ratio,
            out double w, out double h)
        {
            // Either the single fixed height or every standard size up to the cap; a cap of 600
            // gives heights 100 to 600.
            double[] heights = fixedH > 0 ? new[] { fixedH }
                : RectMm.Where(x => x <= maxH + 1e-6).Select(x => (double)x).ToArray();
            // A cap below the smallest standard size falls back to 100.
            if (heights.Length == 0) heights = new[] { (double)RectMm[0] };

            double best = double.MaxValue;
            w = 0; h = 0;
            foreach (double hh in heights)
                foreach (int x in RectMm)
                {
                    // With a ratio of 4 and a height of 100, widths up to 400 pass.
                    double bb = Math.Max(x, hh), aa = Math.Min(x, hh);
                    if (aa <= 0 || bb / aa > ratio + 1e-9) continue;
                    if (Velocity(q, false, x, hh) > limit + 1e-9) continue;
                    // The area is in mm². The smallest area wins, and a tie prefers the lower
                    // height. Example: 1000 m³/h at 4 m/s picks 350 wide by 200 high (0.07 m²,
                    // about 3.97 m/s); 200 by 350 ties on area but is taller.
                    double a = x * hh;
                    if (a < best - 1e-6 || Math.Abs(a - best) <= 1e-6 && hh < h) { best = a; w = x; h = hh; }
                }
            if (w > 0) return true;

            // Ҳеч бири етмади — энг катта мос кесим олинади
            best = 0;
            // Fallback: the largest area within the ratio; the result is false.
            foreach (double hh in heights)
                foreach (int x in RectMm)
                {
                    double bb = Math.Max(x, hh), aa = Math.Min(x, hh);
                    if (aa <= 0 || bb / aa > ratio + 1e-9) continue;
                    if (x * hh > best) { best = x * hh; w = x; h = hh; }
                }
            if (w <= 0) { h = heights.Max(); w = RectMm[RectMm.Length - 1]; }
            return false;
        }

        /// <summary>
        /// Sizes are rounded to whole millimetres; a width of zero gives an empty cell.
        /// </summary>
        private static string SizeText(bool round, double w, double h)
        {
            if (w <= 0) return "";
            return round ? "Ø" + Math.Round(w) : Math.Round(w) + "×" + Math.Round(h);
        }

        /// <summary>Фақат каналларни танлашга рухсат беради.</summary>
        private sealed class DuctFilter : ISelectionFilter
        {
            /// <summary>
            /// Only whole Duct elements can be picked; references such as faces or edges are
            /// refused.
            /// </summary>
            public bool AllowElement(Element e) => e is Duct;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Entry in the system list; Count is the number of ducts found when the dialog was built.
        /// </summary>
        private sealed class SysItem
        {
            public MechanicalSystem Sys = null!;
            public int Count;
            public override string ToString()
            {
                string t = MepUtil.SystemTypeName(Sys);
                return Sys.Name + (string.IsNullOrEmpty(t) ? "" : "  [" + t + "]") + "   (" + Count + " канал)";
            }
        }

        /// <summary>
        /// One per duct and table row. Sizes are in mm, flow in m³/h, velocities in m/s, losses in
        /// Pa, length in m. An empty Status means no message has been set yet, which the final
        /// status pass relies on.
        /// </summary>
        private sealed class Item
        {
            public Duct D = null!;
            public ElementId SysId = ElementId.InvalidElementId;
            public string? SysName;
            public double Q;
            public bool OldRound;
            public double OldW, OldH;
            public bool NewRound;
            public double NewW, NewH;
            public string? Kind;
            public double Limit;
            public double VOld, VNew;
            public double LengthM;
            public double DpOld, DpNew;
            public bool Changed;
            public bool Skip;
            public string Status = "";
        }

        /// <summary>Огоҳлантиришларни ўчиради, хатоларда транзакцияни бекор қилади.</summary>
        private sealed class RollbackOnError : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes every warning, and rolls back if any message has a severity other than
            /// warning.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                bool err = false;
                foreach (FailureMessageAccessor m in a.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(m);
                    else err = true;
                return err ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }
}
