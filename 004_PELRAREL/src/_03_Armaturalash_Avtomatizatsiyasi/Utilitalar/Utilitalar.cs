/*
 * Holds three Revit commands that work on reinforcement. RebarWasteCommand gathers rebars from the
 * selection, from selected hosts or from the whole model. It groups each bar's developed length by
 * diameter and runs CuttingPlan on each group against the stock lengths the user enters, then
 * shows the needed mass, the offcut mass and the factor K with a table that can be copied.
 * RebarMoveToHostCommand re-hosts the Rebar and RebarContainer elements of chosen hosts onto one
 * new host in a single transaction. RebarDeleteFromHostCommand collects every reinforcement kind
 * from the chosen hosts, asks for confirmation, deletes them in one transaction and then counts
 * what is really gone.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar;

// =====================================================================
// 1) Арматура обрезь коэффициенти.
// Танланган (ёки бутун моделдаги) стерженлар ҳар бир диаметр бўйича
// йиғилади — бу савдо узунликлардан неча дона олиш
// кераклигини аниқлайди, сўнг real-stock cutting (FFD) орқали арматура
// таннархига кирадиган К оширувчи коэффициент ҳисобланади:
//   К = (арматура учун керак массаси + обрез массаси) / арматура учун керак массаси
// =====================================================================
[Transaction(TransactionMode.ReadOnly)]
public class RebarWasteCommand : IExternalCommand
{
    private static string Title => Lang.Pick("PelraRel — Обрезь коэффициенти", "PelraRel — Коэффициент расхода на обрезь");
    /// <summary>
    /// Keeps the last accepted stock-length text for the rest of the session, so the dialog opens
    /// with it next time; the first default is one 11700 mm bar.
    /// </summary>
    private static string _lastStock = "11700";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        Document doc = uidoc.Document;
        try
        {
            // Keyed by element id, so a bar that is both selected directly and found inside a
            // selected host is counted once.
            Dictionary<ElementId, Rebar> bars = new();
            List<Element> hosts = new();
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element e = doc.GetElement(id);
                if (e is Rebar r) bars[r.Id] = r;
                else if (RebarHostSelection.IsHost(e)) hosts.Add(e);
            }
            // Bars inside selected hosts are merged in; a repeated id only overwrites the same
            // entry.
            foreach (Rebar r in RebarHostSelection.RebarsIn(doc, hosts))
                bars[r.Id] = r;
            string scope = Lang.Pick("танланган арматура", "выбранная арматура");
            // With nothing usable selected, the command falls back to every Rebar in the document
            // and changes the scope label to match.
            if (bars.Count == 0)
            {
                foreach (Rebar r in new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>())
                    bars[r.Id] = r;
                scope = Lang.Pick("бутун модель", "вся модель");
            }
            if (bars.Count == 0) { LTaskDialog.Show(Title, Lang.Pick("Моделда арматура (Rebar) йўқ.", "В модели нет арматуры (Rebar).")); return Result.Cancelled; }

            // A null result means the stock dialog was closed without confirming.
            List<double> stock = AskStock();
            if (stock == null) return Result.Cancelled;

            return Run(doc, bars, scope, stock);
        }
        catch (Exception e) { ErrorReporter.Show(Title, e); message = e.Message; return Result.Failed; }
    }

    internal static Result Run(Document doc, Dictionary<ElementId, Rebar> bars, string scope, List<double> stock)
    {
        // Диаметр (Ø мм) бўйича стержен узунликлари йиғилади
        SortedDictionary<double, List<double>> groups = new();
        // Counts bars whose type is not a RebarBarType or that yield no positive length; these are
        // only reported, never costed.
        int skipped = 0;
        foreach (Rebar r in bars.Values)
        {
            if (!BarLengths(doc, r, out double dMm, out List<double> lens) || lens.Count == 0) { skipped++; continue; }
            // The SortedDictionary keeps diameters ascending, so table rows come out from the
            // smallest Ø to the largest.
            if (!groups.TryGetValue(dMm, out List<double> bucket)) groups[dMm] = bucket = new List<double>();
            bucket.AddRange(lens);
        }

        StringBuilder rows = new();
        rows.AppendLine(Lang.Pick("Ø, мм | Керак, м | Савдо стержень, дона | Обрезь, кг | Обрезь, % | К", "Ø, мм | Нужно, м | Прутков, шт | Обрезь, кг | Обрезь, % | К"));
        double totalNeedKg = 0, totalWasteKg = 0;
        foreach (var kv in groups)
        {
            WasteResult w = CuttingPlan.Solve(kv.Value, stock);
            // 0.00617·d² is the mass per metre of a round steel bar of diameter d mm, and it is
            // multiplied by lengths in metres below; for Ø12 it gives 0.00617·144 ≈ 0.888 kg/m.
            double kgPerMm = 0.00617 * kv.Key * kv.Key;
            double needKg = w.NeedMm / 1000.0 * kgPerMm;
            double wasteKg = w.WasteMm / 1000.0 * kgPerMm;
            totalNeedKg += needKg; totalWasteKg += wasteKg;
            // Per-diameter K is (need+waste)/need, or 1.0 when nothing is needed; for example need
            // 100 m with waste 5 m prints 5.0 % and K 1.050.
            rows.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Ø{0:0} | {1:0.0} | {2} | {3:0.0} | {4:0.0} | {5:0.000}",
                kv.Key, w.NeedMm / 1000.0, w.StockBars, wasteKg, w.NeedMm > 0 ? w.WasteMm / w.NeedMm * 100.0 : 0.0,
                w.NeedMm > 0 ? (w.NeedMm + w.WasteMm) / w.NeedMm : 1.0));
        }
        // The overall K is weighted by mass, not length, so thick diameters dominate; for example
        // Ø8 with 10 kg need and 2 kg waste plus Ø25 with 1000 kg need and 30 kg waste gives
        // 1042/1010 ≈ 1.032.
        double kTotal = totalNeedKg > 0 ? (totalNeedKg + totalWasteKg) / totalNeedKg : 1.0;

        string main = Lang.Pick("Сарф коэффициенти К = ", "Коэффициент расхода К = ") + kTotal.ToString("0.000", CultureInfo.InvariantCulture) +
            Lang.Pick("  (обрезь ", "  (обрезь ") + totalWasteKg.ToString("0", CultureInfo.InvariantCulture) + Lang.Pick(" кг)", " кг)");
        string content = Lang.Pick("Қамров: ", "Охват: ") + scope + ", " + bars.Count + Lang.Pick(" та арматура элементи. Савдо узунликлари: ", " элем. армирования. Длины прутков: ") +
                         string.Join(", ", stock.Select(s => s.ToString("0", CultureInfo.InvariantCulture))) + Lang.Pick(" мм.\nНахлест/муфталар моделда бўлгани каби ҳисобга олинади (стерженлар 11,7 м дан узун бўлса — бўлинади).", " мм.\nНахлёсты/муфты учитываются как в модели (стержни длиннее прутка делятся).") +
                         (skipped > 0 ? Lang.Pick("\nЎтказиб юборилди: ", "\nПропущено: ") + skipped : "");
        LTaskDialog dlg = new LTaskDialog(Title)
        {
            MainInstruction = main,
            MainContent = content,
            ExpandedContent = rows.ToString(),
            CommonButtons = TaskDialogCommonButtons.Close,
        };
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Жадвални нусхалаш (Excel'га қўйиш учун)", "Скопировать таблицу (для вставки в Excel)"));
        // The copy link turns the " | " separators into tabs so the rows paste as spreadsheet
        // columns; clipboard errors are ignored and the command still succeeds.
        if (dlg.Show() == TaskDialogResult.CommandLink1)
            try { System.Windows.Forms.Clipboard.SetText(rows.ToString().Replace(" | ", "\t")); } catch { }
        return Result.Succeeded;
    }

    /// <summary>
    /// Returns the distinct stock lengths in mm, longest first, or null if the form is not
    /// confirmed with OK.
    /// </summary>
    private static List<double> AskStock()
    {
        using PelrarelForm f = new();
        System.Windows.Forms.FlowLayoutPanel host = UiKit.SetupForm(f, Title, 460);
        System.Windows.Forms.TableLayoutPanel g = UiKit.Group(host, Lang.Pick("Савдо стерженлари", "Длины прутков"), 2, 440);
        System.Windows.Forms.TextBox box = UiKit.Txt(_lastStock, 220);
        g.Controls.Add(UiKit.Lbl(Lang.Pick("Узунликлар, мм:", "Длины, мм:")));
        g.Controls.Add(box);
        host.Controls.Add(UiKit.Hint(Lang.Pick("Бир нечта узунлик бўлса вергул билан ёзинг (масалан: 11700, 6000). Арматура танланмаган бўлса — бутун модель ҳисобланади.", "Несколько длин — через запятую (например: 11700, 6000). Если арматура не выбрана — считается вся модель."), 440));
        List<double> result = null;
        // The callback either throws a FormatException that names the bad entry or stores the
        // parsed list and returns true.
        UiKit.Buttons(f, host, Lang.Pick("Ҳисоблаш", "Рассчитать"), () =>
        {
            List<double> list = new();
            // Splits on commas, semicolons and spaces with empty parts dropped, so "11700, 6000"
            // gives two entries; each must parse invariantly and be at least 1000 mm.
            foreach (string part in (box.Text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && !(v < 1000)) list.Add(v);
                else throw new FormatException(Lang.Pick("Узунлик нотўғри: ", "Неверная длина: ") + part);
            if (list.Count == 0) throw new FormatException(Lang.Pick("Камида битта узунлик киритинг.", "Укажите хотя бы одну длину."));
            // Duplicates are removed and the list is sorted descending.
            result = list.Distinct().OrderByDescending(x => x).ToList();
            // The text is remembered only after it has parsed successfully.
            _lastStock = box.Text;
            return true;
        }, 440);
        return RevitOwner.Show(f) == System.Windows.Forms.DialogResult.OK ? result : null;
    }

    /// <summary>
    /// Gives the diameter in mm and one developed length in mm per existing bar position; it
    /// returns false only when the bar type cannot be read.
    /// </summary>
    private static bool BarLengths(Document doc, Rebar r, out double dMm, out List<double> lens)
    {
        dMm = 0; lens = new List<double>();
        if (doc.GetElement(r.GetTypeId()) is not RebarBarType type) return false;
        // Converts the nominal diameter from feet to mm and rounds it to the nearest 0.5 mm by
        // doubling, rounding and halving, so 11.98 mm becomes 12.0 and bars of one size share a
        // group.
        dMm = Math.Round(type.BarNominalDiameter * 304.8 * 2, MidpointRounding.AwayFromZero) / 2.0;
        int n = 1;
        // A set that cannot report its positions is treated as a single bar.
        try { n = Math.Max(1, r.NumberOfBarPositions); } catch { }
        for (int i = 0; i < n; i++)
        {
            // Positions switched off in the set are skipped; if the check itself throws, the
            // position is still measured.
            try { if (!r.DoesBarExistAtPosition(i)) continue; } catch { }
            double len = 0;
            // Sums the centerline curves of position i with hooks and bend radii kept and all
            // multiplanar curves included; a failure leaves len at 0, so the position is dropped.
            try { foreach (Curve c in r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i)) len += c.Length; } catch { }
            if (len > 0) lens.Add(len * 304.8);
        }
        return true;
    }
}

/// <summary>
/// NeedMm is the sum of required piece lengths, WasteMm the offcut left in bought bars, and
/// StockBars the number of stock bars bought.
/// </summary>
internal sealed class WasteResult { public double NeedMm; public double WasteMm; public int StockBars; }

internal static class CuttingPlan
{
    /// <summary>
    /// Kerf is zero, so a cut consumes no length; a positive value would be reserved for each piece
    /// placed into a partly filled bar.
    /// </summary>
    private const double KerfMm = 0;

    // First-Fit Decreasing: узун стерженлар энг узун савдо стерженларга бўлинади,
    // қолдиқлар эса савдо стерженларга жойлаштирилади.
    public static WasteResult Solve(List<double> piecesMm, List<double> stockMm)
    {
        // Pieces longer than the longest stock first use up whole stock bars with no offcut; for
        // example a 25000 mm piece against 11700 mm stock buys two full bars and leaves a 1600 mm
        // remnant.
        WasteResult w = new();
        // Max throws on an empty list; AskStock only returns lists with at least one length.
        double stock = stockMm.Max();
        List<double> remnants = new();
        foreach (double p in piecesMm)
        {
            w.NeedMm += p;
            double left = p;
            // The 1e-6 tolerance keeps a piece exactly equal to the stock from splitting; it stays
            // a single remnant that later fills one bar with zero waste.
            while (left > stock + 1e-6) { w.StockBars++; left -= stock; }
            if (left > 1e-6) remnants.Add(left);
        }
        List<double> used = new();
        // Remnants are placed longest first into the first open bar with room, using the longest
        // stock as the capacity of every bar, and a new bar is opened when none fits.
        foreach (double piece in remnants.OrderByDescending(x => x))
        {
            int to = -1;
            for (int i = 0; i < used.Count; i++)
                if (used[i] + piece + KerfMm <= stock + 1e-6) { to = i; break; }
            if (to < 0) used.Add(piece);
            else used[to] += piece + KerfMm;
        }
        // Each filled bar is bought as the shortest stock length that holds it; with stock 11700
        // and 6000, a 5200 mm fill buys 6000 (800 mm waste) and a 9000 mm fill buys 11700 (2700 mm
        // waste).
        foreach (double u in used)
        {
            // the smallest stock length that still fits this bar
            double bought = stockMm.Where(s => s + 1e-6 >= u).DefaultIfEmpty(stock).Min();
            w.StockBars++;
            w.WasteMm += bought - u;
        }
        return w;
    }
}

// =====================================================================
// 2) Арматурани асосдан асосга кўчириш (Transfer Reinforcement Between Hosts).
// Танланган асос(лар)даги Rebar ва RebarContainer SetHostId орқали янги
// асосга ўтказилади; юза/йўл бўйича армирование ва сеткалар кўчирилмайди.
// =====================================================================
[Transaction(TransactionMode.Manual)]
public class RebarMoveToHostCommand : IExternalCommand
{
    private static string Title => Lang.Pick("PelraRel — Арматурани асосдан асосга кўчириш", "PelraRel — Перенос арматуры с основы на основу");

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        return Run(commandData.Application.ActiveUIDocument, ref message);
    }

    /// <summary>
    /// Runs the whole flow: pick source hosts, gather their bars and containers, pick the new host,
    /// re-host, then report.
    /// </summary>
    internal static Result Run(UIDocument uidoc, ref string message)
    {
        Document doc = uidoc.Document;
        try
        {
            List<Element> hosts = RebarHostSelection.SelectHosts(uidoc,
                Lang.Pick("Арматураси кўчириладиган асос(лар)ни танланг ва «Готово» (Finish) ни босинг",
                          "Выберите основу(ы), с которой переносится арматура, и нажмите «Готово»"));
            if (hosts.Count == 0) return Result.Cancelled;
            List<Rebar> sourceBars = RebarHostSelection.RebarsIn(doc, hosts);
            // Containers come from each host's RebarHostData; a host whose data cannot be read
            // adds none.
            List<RebarContainer> sourceContainers = hosts.SelectMany(h => SafeData(h)?.GetRebarContainersInHost() ?? new List<RebarContainer>()).ToList();
            // Area/path systems and fabric are only counted so the report can say they stay where
            // they are.
            int systems = hosts.Sum(h => RebarHostSelection.SystemCount(h));
            int meshes = hosts.Sum(h => RebarHostSelection.FabricCount(h));
            string meshNote = meshes > 0 ? Lang.Pick($"\n\nСеткалар (Fabric Sheet / Fabric Area, {meshes} та) кўчирилмади — ўтказиб юборилди.", $"\n\nСетки (Fabric Sheet / Fabric Area, {meshes} шт.) не перенесены — пропущены.") : "";
            if (sourceBars.Count == 0 && sourceContainers.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick("Танланган асосда кўчириладиган арматура (Rebar) топилмади.", "В выбранной основе не найдена арматура (Rebar) для переноса.") + meshNote);
                return Result.Cancelled;
            }

            HashSet<ElementId> hostIds = new(hosts.Select(s => s.Id));
            // The source host ids are passed to the filter for picking the new host; pressing Esc
            // here throws OperationCanceledException, which ends the command as Cancelled.
            Reference pick = uidoc.Selection.PickObject(ObjectType.Element, new RebarHostSelection.HostFilter(hostIds),
                Lang.Pick(Lang.T("Янги асосни танланг (") + (sourceBars.Count + sourceContainers.Count) + Lang.T(" та арматура элементи)"), Lang.T("Выберите новую основу (") + (sourceBars.Count + sourceContainers.Count) + Lang.T(" элем. армирования)")));
            Element newHost = doc.GetElement(pick);

            int done = 0;
            List<string> skipped = new();
            // One transaction covers all moves, and each failure is recorded per element without
            // stopping the loop, so a partial re-hosting is still committed.
            using (Transaction trx = new(doc, "PelraRel: Арматурани асосдан асосга кўчириш"))
            {
                trx.Start();
                RebarHostSelection.SilenceWarnings(trx);
                foreach (Rebar r in sourceBars)
                    try { r.SetHostId(doc, newHost.Id); done++; }
                    catch (Exception ex) { skipped.Add("Rebar ID " + r.Id.Value + ": " + ex.Message); }
                foreach (RebarContainer c in sourceContainers)
                    try { c.SetHostId(doc, newHost.Id); done++; }
                    catch (Exception ex) { skipped.Add("RebarContainer ID " + ((Element)c).Id.Value + ": " + ex.Message); }
                trx.Commit();
            }

            LTaskDialog dlg = new LTaskDialog(Title)
            {
                MainInstruction = Lang.Pick("Кўчирилди: ", "Перенесено: ") + done + " / " + (sourceBars.Count + sourceContainers.Count),
                MainContent = Lang.Pick("Янги асос: ", "Новая основа: ") + Describe(newHost) +
                              (systems > 0 ? Lang.Pick($"\n\nЮза/йўл бўйича армирование ({systems} та) асосга боғлиқ — у кўчирилмайди.", $"\n\nАрмирование по площади/траектории ({systems} шт.) привязано к основе — оно не переносится.") : "") + meshNote,
            };
            // Only the first 30 failure messages are shown.
            if (skipped.Count > 0) dlg.ExpandedContent = string.Join("\n", skipped.Take(30));
            dlg.Show();
            // The command reports Failed when not a single element was re-hosted.
            return done > 0 ? Result.Succeeded : Result.Failed;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception e) { CrashReporter.Report("RebarMoveToHostCommand", e, "command", false); message = e.Message; LTaskDialog.Show(Title, e.Message); return Result.Failed; }
    }

    /// <summary>
    /// Returns null instead of throwing for elements that cannot give host data.
    /// </summary>
    private static RebarHostData SafeData(Element e) { try { return RebarHostData.GetRebarHostData(e); } catch { return null; } }

    internal static string Describe(Element e)
    {
        // Produces text such as the category name followed by "ID 12345", or just "ID 12345" when
        // the element has no category.
        return (e.Category != null ? e.Category.Name + " " : "") + "ID " + e.Id.Value;
    }
}

// =====================================================================
// 3) Асосдаги арматурани ўчириш.
// Танланган асосда жойлашган барча арматура (Rebar + Area/PathReinforcement +
// Fabric Area/Sheet + RebarContainer) ўчирилади.
// =====================================================================
[Transaction(TransactionMode.Manual)]
public class RebarDeleteFromHostCommand : IExternalCommand
{
    private static string Title => Lang.Pick("PelraRel — Асосдаги арматурани ўчириш", "PelraRel — Удалить арматуру из основы");

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        return Run(commandData.Application.ActiveUIDocument, ref message);
    }

    internal static Result Run(UIDocument uidoc, ref string message)
    {
        Document doc = uidoc.Document;
        try
        {
            List<Element> hosts = RebarHostSelection.SelectHosts(uidoc,
                Lang.Pick("Арматураси ўчириладиган асос(лар)ни танланг ва «Готово» (Finish) ни босинг",
                          "Выберите основу(ы), из которой удаляется арматура, и нажмите «Готово»"));
            if (hosts.Count == 0) return Result.Cancelled;

            // Per-kind counters for the confirmation text; sheets and areas of fabric share one
            // counter.
            int rebarsCount = 0, areaCount = 0, pathCount = 0, fabricCount = 0, containerCount = 0;
            // The set removes elements reached through more than one host, and each counter rises
            // only on a first add, so the counters always sum to ids.Count.
            HashSet<ElementId> ids = new();
            foreach (Element host in hosts)
            {
                RebarHostData data;
                // Hosts whose data cannot be read, or come back null, are skipped silently.
                try { data = RebarHostData.GetRebarHostData(host); }
                catch { continue; }
                if (data == null) continue;
                foreach (Rebar r in data.GetRebarsInHost()) if (ids.Add(r.Id)) rebarsCount++;
                foreach (AreaReinforcement a in data.GetAreaReinforcementsInHost()) if (ids.Add(a.Id)) areaCount++;
                foreach (PathReinforcement p in data.GetPathReinforcementsInHost()) if (ids.Add(p.Id)) pathCount++;
                foreach (FabricArea f in data.GetFabricAreasInHost()) if (ids.Add(f.Id)) fabricCount++;
                foreach (FabricSheet f in data.GetFabricSheetsInHost()) if (ids.Add(f.Id)) fabricCount++;
                foreach (RebarContainer c in data.GetRebarContainersInHost()) if (ids.Add(c.Id)) containerCount++;
            }

            if (ids.Count == 0) { LTaskDialog.Show(Title, Lang.Pick("Танланган асосда арматура йўқ.", "В выбранной основе нет арматуры.")); return Result.Cancelled; }

            string breakdown = Lang.Pick(
                "Стерженлар (Rebar): " + rebarsCount +
                "\nЮза бўйича армирование: " + areaCount +
                "\nЙўл бўйича армирование: " + pathCount +
                "\nСеткалар: " + fabricCount +
                "\nАрматура контейнерлари: " + containerCount,
                "Стержни (Rebar): " + rebarsCount +
                "\nАрмирование по площади: " + areaCount +
                "\nАрмирование по траектории: " + pathCount +
                "\nСетки: " + fabricCount +
                "\nКонтейнеры арматуры: " + containerCount);
            // The warning defaults to No, so pressing Enter by accident deletes nothing.
            LTaskDialog ask = new LTaskDialog(Title)
            {
                MainInstruction = Lang.Pick(hosts.Count + " та асосдаги " + ids.Count + " та арматура элементи ўчирилсинми?",
                                            "Удалить " + ids.Count + " элем. армирования из " + hosts.Count + " основ(ы)?"),
                MainContent = breakdown,
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                MainIcon = TaskDialogIcon.TaskDialogIconWarning,
            };
            if (ask.Show() != TaskDialogResult.Yes) return Result.Cancelled;

            using (Transaction trx = new(doc, "PelraRel: Асосдаги арматурани ўчириш"))
            {
                trx.Start();
                RebarHostSelection.SilenceWarnings(trx);
                // Ids that no longer resolve inside the transaction are left out of the Delete
                // call.
                List<ElementId> live = ids.Where(id => doc.GetElement(id) != null).ToList();
                if (live.Count > 0) doc.Delete(live);
                trx.Commit();
            }

            // Success is measured after commit as ids that no longer resolve, which also counts
            // elements removed along with others; for example 10 ids with 8 gone report 8 deleted
            // and 2 not deleted.
            int deleted = ids.Count(id => doc.GetElement(id) == null);
            int skipped = ids.Count - deleted;
            LTaskDialog.Show(Title, Lang.Pick("Ўчирилди: " + deleted + " / " + ids.Count + " та арматура элементи.", "Удалено элементов армирования: " + deleted + " / " + ids.Count + ".") +
                (skipped > 0 ? Lang.Pick($"\nЎчирилмади: {skipped} та.", $"\nНе удалено: {skipped}.") : ""));
            // The command reports Failed when nothing was removed.
            return deleted > 0 ? Result.Succeeded : Result.Failed;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception e) { CrashReporter.Report("RebarDeleteFromHostCommand", e, "command", false); message = e.Message; LTaskDialog.Show(Title, e.Message); return Result.Failed; }
    }
}
