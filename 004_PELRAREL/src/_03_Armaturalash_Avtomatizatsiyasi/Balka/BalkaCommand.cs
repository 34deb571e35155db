/*
 * Reinforces continuous concrete beams in a Revit document through two entry points: the
 * interactive Execute command, and RunForAgent, which takes an options object instead of a dialog.
 * Both paths filter the selection down to supported rebar hosts and group the beams into
 * continuous chains with BalkaGeometryService.BuildChains. They look up earlier jobs recorded
 * under the "Balka" tool tag. Each chain then gets one transaction that deletes replaced rebar,
 * creates bars with BalkaRebarService, marks and partitions them, and records the job. Sheets and
 * schedules use a second transaction per chain, so a documentation failure leaves the committed
 * rebar in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka
{
    /// <summary>
    /// Узлуксиз балкаларни арматуралаш.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BalkaCommand : IExternalCommand
    {
        /// <summary>
        /// Attached to every rebar-creation transaction. It deletes duplicate-value warnings and
        /// rebar-outside-host warnings before Revit shows them, and lets every other failure
        /// through unchanged.
        /// </summary>
        private class DuplicateMarkWarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (var f in accessor.GetFailureMessages())
                {
                    // Only warnings are candidates; errors are never deleted here, so a real
                    // failure still reaches Revit's normal failure handling and can roll the
                    // transaction back.
                    if (f.GetSeverity() != FailureSeverity.Warning) continue;
                    if (f.GetFailureDefinitionId() == BuiltInFailures.GeneralFailures.DuplicateValue
                        || IsRebarOutsideHost(f))
                        accessor.DeleteWarning(f);
                }
                // Continue lets the transaction proceed with whatever failures remain handled in
                // the usual way.
                return FailureProcessingResult.Continue;
            }

            /// <summary>Revit's whole-block warning phrasing, in Russian or English UI ("часть
            /// или вся форма находится/находятся вне основы" / "part or all of the shape lies outside of the host").
            /// Other warnings with the same definition id are left alone.</summary>
            private static bool IsRebarOutsideHost(FailureMessageAccessor f)
            {
                // A null description becomes empty, and lowercasing makes the match
                // case-insensitive in both UI languages.
                string s = (f.GetDescriptionText() ?? string.Empty).ToLowerInvariant();
                // The English test needs both words anywhere in the text, so a warning mentioning
                // only "outside" is not deleted.
                return s.Contains("вне основы") || (s.Contains("outside") && s.Contains("host"));
            }
        }
        /// <summary>
        /// Name of the agent's rebar transaction, which is what appears in the undo history.
        /// </summary>
        private const string AgentTitle = "PelraRel AI — балка арматуралаш";
        /// <summary>
        /// Timing accumulators shared across calls; Execute resets them before its chain loop and
        /// ShowReport prints them, while RunForAgent leaves them untouched.
        /// </summary>
        private static double _rebarSec;
        private static double _docSec;
        /// <summary>
        /// Holds the last bridge result set through BalkaForm.LiraHook while the dialog is open;
        /// _liraOn records whether StickLiraBridge.Begin switched the bridge on, so Execute's
        /// finally knows whether End must be called.
        /// </summary>
        private LiraRevit.StickLiraBridge.Result _lira;
        private bool _liraOn;

        /// <summary>
        /// Agent entry, same engine as the dialog.
        /// </summary>
        internal static string RunForAgent(Document doc, List<FamilyInstance> input, BalkaAgentOptions o, out int created)
        {
            // Set first so that every early return reports zero created bars.
            created = 0;
            // A missing options object means "use the stored document settings for everything".
            o = o ?? new BalkaAgentOptions();
            if (input == null)
                return "балка танланмаган";

            var exclusions = new List<string>();
            var beams = new List<FamilyInstance>();
            // Drops nulls, deleted elements and non-beams, and keeps one instance per id, so a
            // beam listed twice is reinforced once.
            foreach (var b in input.Where(x => x != null
                                        && x.IsValidObject
                                        && BalkaGeometryService.IsBeam(x)).GroupBy(x => x.Id).Select(grp => grp.First()))
            {
                StructuralMaterialType mat;
                // If the material cannot be read, the beam is treated as concrete and is only
                // excluded by the later checks.
                try { mat = b.StructuralMaterialType; } catch { mat = StructuralMaterialType.Concrete; }
                if (mat == StructuralMaterialType.Steel || mat == StructuralMaterialType.Wood)
                { exclusions.Add(ElementLabel(b) + ": бетон эмас"); continue; }
                if (!BalkaGeometryService.IsSupported(b, out string why))
                { exclusions.Add(ElementLabel(b) + ": " + why); continue; }
                bool host;
                // A throwing host check keeps the beam; if rebar creation then fails, the error is
                // reported for its chain.
                try { host = RebarHostData.IsValidHost(b); } catch { host = true; }
                if (!host)
                { exclusions.Add(ElementLabel(b) + ": арматура хости бўла олмайди"); continue; }
                beams.Add(b);
            }
            // At most five exclusion reasons are appended in parentheses to keep the returned
            // message short.
            if (beams.Count == 0)
                return "арматура қўйса бўладиган бетон балка топилмади"
                    + (exclusions.Count > 0 ? " (" + string.Join("; ", exclusions.Take(5)) + ")" : string.Empty);
            // Sorted by smallest nominal diameter, then class rank, then name, so the
            // FirstOrDefault lookups in Bar and Default pick a deterministic type among equal
            // diameters, and Default's fallback is the smallest bar.
            List<RebarBarType> bars = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                .OrderBy(x => x.BarNominalDiameter).ThenBy(x => PelraRel.Core.BarComboFilter.ClassRank(x.Name)).ThenBy(x => x.Name)
                .ToList();
            if (bars.Count == 0)
                return "лойиҳада арматура турлари (RebarBarType) йўқ";
            // Returns null together with the reason in barError when a requested diameter is
            // missing or a count or spacing is invalid.
            BalkaSettings settings = BuildAgentSettings(doc, bars, o, out string barError);
            if (settings == null)
                return barError;

            // The beam list is rebuilt from the chains, so the later "carrierCount / beams.Count"
            // comparison counts only beams that BuildChains placed in a chain.
            List<List<FamilyInstance>> chainGroups = BalkaGeometryService.BuildChains(beams);
            beams = chainGroups.SelectMany(c => c).ToList();
            // If any beam has a prior job, the whole run switches to Replace and turns off
            // documentation, so re-running over reinforced beams swaps the rebar without making
            // new sheets.
            Dictionary<ElementId, RebarJob> priorJobs = RebarReedit.FindJobs(beams, JobTool);
            ReeditChoice choice = priorJobs.Count > 0 ? ReeditChoice.Replace : ReeditChoice.New;
            if (choice == ReeditChoice.Replace)
                settings.CreateDocumentation = false;
            var sources = (BalkaScheduleSources)null;
            var scheduleDoc = new ColumnDocumentationService(doc);
            // Each FindSchedule returns InvalidElementId when nothing matches, so progressively
            // broader name fragments are tried in order; the sources object is marked Resolved
            // directly instead of calling Resolve as Execute does.
            if (settings.CreateDocumentation)
            {
                ElementId rs = scheduleDoc.FindSchedule("армат", "на 1 жб конструкцию");
                if (rs == ElementId.InvalidElementId) rs = scheduleDoc.FindSchedule("армат", "на жб конструкцию");
                if (rs == ElementId.InvalidElementId) rs = scheduleDoc.FindSchedule("армат", "специф");
                if (rs == ElementId.InvalidElementId) rs = scheduleDoc.FindSchedule("специф");
                ElementId cs = scheduleDoc.FindSchedule("бетон");
                if (cs == ElementId.InvalidElementId) cs = scheduleDoc.FindSchedule("объем");
                if (cs == ElementId.InvalidElementId) cs = scheduleDoc.FindSchedule("материалов", "жб конструкций");
                sources = new BalkaScheduleSources
                {
                    Rebar = rs,
                    Concrete = cs,
                    Elements = scheduleDoc.FindElementSchedule("балк"),
                    Vrs = scheduleDoc.FindVrsSchedule("балк"),
                    Resolved = true
                };
            }
            // carrierCount counts beams in chains that committed, and sheets counts chains whose
            // documentation returned a sheet id.
            int carrierCount = 0, sheets = 0;
            var errors = new List<string>(exclusions);
            // Manual splices apply when either layer list was given.
            bool manual = o.TopSplicesMm != null || o.BottomSplicesMm != null;
            // Splice offsets are measured along one chain, so with several chains they are dropped
            // with a warning and the automatic zones are used.
            if (manual && chainGroups.Count != 1)
            {
                errors.Add("уланиш жойлари фақат битта узлуксиз балка учун — автоматик зоналар ишлатилди");
                manual = false;
            }
            foreach (var group in chainGroups)
            {
                // The first beam of the chain supplies covers and concrete class; the label lists
                // every id in the chain.
                var beam = group[0];
                string beamLabel = group.Count > 1
                    ? "ID " + string.Join(", ", group.Select(b => b.Id.Value))
                    : "ID " + beam.Id.Value.ToString();
                BalkaGeometry geometry;
                // A geometry failure skips the chain before any transaction is opened.
                try { geometry = BalkaGeometryService.Build(group); }
                catch (Exception ex) { errors.Add(beamLabel + ": " + ex.Message); continue; }
                using (var tx = new Transaction(doc, AgentTitle))
                {
                    try
                    {
                        // The preprocessor is installed before Start, because the failure options
                        // are set on the transaction.
                        var fho = tx.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(new DuplicateMarkWarningSwallower());
                        tx.SetFailureHandlingOptions(fho);
                        tx.Start();
                        // Prior jobs are limited to beams of this chain, so deletion does not
                        // touch other chains.
                        var priors = group.Where(b => priorJobs.ContainsKey(b.Id))
                            .Select(b => priorJobs[b.Id]).ToList();
                        if (choice == ReeditChoice.Replace)
                            RebarReedit.DeleteOld(doc, priors);
                        // Rebar ids present before creation are captured after the old bars are
                        // deleted and passed to RebarReedit.Record with the job details.
                        HashSet<ElementId> before = RebarJobStore.SnapshotRebars(doc);
                        // A clone per chain keeps one chain's covers and concrete class from
                        // leaking into the next.
                        var effective = settings.Clone();
                        ApplyCovers(effective, beam);
                        // An explicit class wins; otherwise it is detected from the beam; if
                        // neither is positive, 25 is used. Example: ConcreteClass 0 and detection
                        // 0 give ResolvedConcreteClass 25.
                        int detected = effective.ConcreteClass > 0
                            ? effective.ConcreteClass
                            : RebarNormsRevit.DetectConcreteClass(beam);
                        effective.ResolvedConcreteClass = detected > 0 ? detected : 25;
                        // AgentSplices appends a message to errors for every offset it drops.
                        if (manual) effective.SetManualSplices(AgentSplices(o, geometry, errors));
                        BalkaResult result = new BalkaRebarService(doc, effective).Create(geometry);
                        // Rolling back also undoes DeleteOld, so a chain that produces no bars
                        // keeps its previous rebar.
                        if (result.RebarElements == 0)
                        {
                            tx.RollBack();
                            errors.Add(beamLabel + ": битта ҳам стержень яратилмади");
                            continue;
                        }
                        var scheduleUnit = new BalkaDocumentationService(doc);
                        // The mark is fixed for the chain first, then used both for partitioning
                        // and for the rebar parameters.
                        string mark = scheduleUnit.EnsureMark(group);
                        scheduleUnit.ApplyPartition(result.RebarIds, mark);
                        scheduleDoc.ApplyRebarParameters(result.RebarIds, mark);
                        RebarReedit.Record(doc, group.Cast<Element>(), JobTool, effective, before, priors, choice, mark);
                        // Rebar is committed before documentation starts, so the sheet transaction
                        // can only add to it.
                        tx.Commit();
                        created += result.RebarElements;
                        carrierCount += group.Count;
                        if (effective.CreateDocumentation)
                        {
                            using (var tDoc = new Transaction(doc, "PelraRel AI — балка листи ва спецификацияси"))
                            {
                                try
                                {
                                    tDoc.Start();
                                    scheduleUnit.HorizontalSections = effective.HorizontalSections;
                                    // An enabled weight note is placed at least once, and 0
                                    // disables it. Example: WeightNote true with WeightNoteCount 0
                                    // gives 1.
                                    scheduleUnit.WeightNoteCount = effective.WeightNote
                                        ? Math.Max(1, effective.WeightNoteCount) : 0;
                                    BalkaDocumentationResult ds = scheduleUnit.Create(geometry, mark,
                                        result.RebarIds, sources);
                                    tDoc.Commit();
                                    // A sheet is counted only when the service returns a real
                                    // sheet id.
                                    if (ds.SheetId != ElementId.InvalidElementId) sheets++;
                                }
                                catch (Exception ex)
                                {
                                    // Rolls back only a transaction that actually started and has
                                    // not ended.
                                    if (tDoc.HasStarted() && !tDoc.HasEnded()) tDoc.RollBack();
                                    errors.Add($"{beamLabel} ({mark}): лист яратилмади — {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception rolls back the whole chain, including the deletion of its
                        // old rebar, and the message is reported under the chain label.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        errors.Add(beamLabel + ": " + ex.Message);
                    }
                }
            }
            // Example: 5 chained beams where a 2-beam chain fails gives "3 ... (3 / 5 ...)".
            string summaryLine = carrierCount + " та балкага " + created + " та арматура";
            if (carrierCount < beams.Count)
                summaryLine += " (" + carrierCount + " / " + beams.Count + " балка)";
            if (sheets > 0)
                summaryLine += ", листлар: " + sheets;
            // Noted whenever prior jobs were found at the start of the run.
            if (priorJobs.Count > 0)
                summaryLine += ", эски арматура алмаштирилди";
            // Only the first five errors are listed.
            if (errors.Count > 0)
                summaryLine += "; хатолар: " + string.Join("; ", errors.Take(5));
            return summaryLine;
        }

        /// <summary>Agent path: all settings from the request, over the document defaults.</summary>
        private static BalkaSettings BuildAgentSettings(Document doc, List<RebarBarType> bars,
            BalkaAgentOptions o, out string error)
        {
            error = null;
            // Starts from the stored document settings; every option that is present overrides one
            // field.
            var s = BalkaSettings.Load(doc);
            if (o.TopDiameterMm.HasValue)
                if ((s.TopBarType = Bar(bars, o.TopDiameterMm.Value, out error)) == null) return null;
            if (o.BottomDiameterMm.HasValue)
                if ((s.BottomBarType = Bar(bars, o.BottomDiameterMm.Value, out error)) == null) return null;
            if (o.TopCount.HasValue) s.TopCount = o.TopCount.Value;
            if (o.BottomCount.HasValue) s.BottomCount = o.BottomCount.Value;
            // Giving a stirrup diameter also turns stirrups on.
            if (o.StirrupDiameterMm.HasValue)
            {
                if ((s.StirrupBarType = Bar(bars, o.StirrupDiameterMm.Value, out error)) == null) return null;
                s.CreateStirrups = true;
            }
            if (o.Seismic.HasValue) s.StirrupRule = o.Seismic.Value ? BalkaStirrupRule.Seismic : BalkaStirrupRule.Plain;
            // Zero or negative spacings count as not given.
            bool hasSpacing = o.StirrupSpacingMm.HasValue && o.StirrupSpacingMm.Value > 0;
            bool hasSupport = o.StirrupSupportSpacingMm.HasValue && o.StirrupSupportSpacingMm.Value > 0;
            if (hasSpacing || hasSupport)
            {
                s.StirrupAuto = false;
                s.CreateStirrups = true;
                // Millimetres are divided by 304.8 to get Revit's internal feet.
                if (hasSpacing) s.StirrupMiddleStep = o.StirrupSpacingMm.Value / 304.8;
                if (hasSupport) s.StirrupSupportStep = o.StirrupSupportSpacingMm.Value / 304.8;
                // A spacing given alone keeps auto's "no worse anywhere" rule — its partner
                // is clamped instead of silently ignored.
                if (hasSpacing && !hasSupport)
                    s.StirrupSupportStep = Math.Min(s.StirrupSupportStep, s.StirrupMiddleStep);
                // Example: only a support spacing of 150 mm is given while the stored middle step
                // is 100 mm, so the middle step is raised to 150 mm.
                if (hasSupport && !hasSpacing)
                    s.StirrupMiddleStep = Math.Max(s.StirrupMiddleStep, s.StirrupSupportStep);
            }
            // A zero-length zone is accepted; either way the stirrup layout leaves auto mode.
            if (o.StirrupZoneMm.HasValue && o.StirrupZoneMm.Value >= 0)
            { s.StirrupZoneLength = o.StirrupZoneMm.Value / 304.8; s.StirrupAuto = false; }
            if (o.SupportBarDiameterMm.HasValue)
            {
                if ((s.SupportBarType = Bar(bars, o.SupportBarDiameterMm.Value, out error)) == null) return null;
                s.SupportBars = true;
            }
            // A count of 0 turns support bars off; a positive count turns them on with that count.
            if (o.SupportBarCount.HasValue)
            {
                s.SupportBars = o.SupportBarCount.Value > 0;
                if (s.SupportBars) s.SupportBarCount = o.SupportBarCount.Value;
            }
            if (o.SideBars.HasValue) s.SideBars = o.SideBars.Value;
            if (o.SideBarDiameterMm.HasValue)
            {
                if ((s.SideBarType = Bar(bars, o.SideBarDiameterMm.Value, out error)) == null) return null;
                s.SideBars = true;
            }
            if (o.Coupler.HasValue) s.SpliceType = o.Coupler.Value ? BalkaSpliceType.Coupler : BalkaSpliceType.Lap;
            if (o.ConcreteClass.HasValue) s.ConcreteClass = Math.Max(0, o.ConcreteClass.Value);
            // Hooks and end plates are exclusive: an explicit hooks=true clears plates, and
            // otherwise stored plates win over hooks.
            if (o.EndHooks.HasValue)
            { s.EndHooks = o.EndHooks.Value; if (s.EndHooks) s.EndPlates = false; }
            if (s.EndPlates) s.EndHooks = false;
            // Sheets are made only when requested explicitly, and the weight note depends on them.
            s.CreateDocumentation = o.CreateSheets ?? false;
            if (!s.CreateDocumentation) s.WeightNote = false;
            // Any bar type still unset falls back to the nominal size given here, or to the
            // smallest bar when that size is absent.
            if (s.TopBarType == null) s.TopBarType = Default(bars, 20);
            if (s.BottomBarType == null) s.BottomBarType = Default(bars, 20);
            if (s.SupportBarType == null) s.SupportBarType = Default(bars, 20);
            if (s.SideBarType == null) s.SideBarType = Default(bars, 12);
            if (s.ShpilkaBarType == null) s.ShpilkaBarType = Default(bars, 8);
            if (s.SpanBarType == null) s.SpanBarType = Default(bars, 16);
            if (s.StirrupBarType == null) s.StirrupBarType = Default(bars, 8);
            if (s.StirrupShape == null) s.StirrupShape = DefaultStirrupShape(doc);
            if (s.AnchorBarType == null) s.AnchorBarType = Default(bars, 16);
            // Last-resort clamps against bad stored / hand-edited values (in feet).
            if (s.AnchorStep * 304.8 < 50) s.AnchorStep = 400.0 / 304.8;
            // Any row count other than 2 becomes 1.
            if (s.AnchorRows != 2) s.AnchorRows = 1;
            if (s.AnchorProjection < 0) s.AnchorProjection = 500.0 / 304.8;
            if (s.AnchorEmbedment < 0) s.AnchorEmbedment = 0;
            if (s.AnchorLegFactor < 0) s.AnchorLegFactor = 10;
            // Fewer than two top or bottom bars fails the request rather than being corrected.
            if (s.TopCount < 2 || s.BottomCount < 2)
            { error = "юқори ва пастки стерженлар камида 2 тадан бўлиши керак"; return null; }
            if (s.SupportBars && s.SupportBarCount < 1) s.SupportBars = false;
            if (s.SpanBars && s.SpanBarCount < 1) s.SpanBars = false;
            // Steps under 1 mm are rejected only when stirrups are enabled.
            if (s.CreateStirrups && (s.StirrupSupportStep * 304.8 < 1 || s.StirrupMiddleStep * 304.8 < 1))
            { error = "хомут қадами 0 дан катта бўлиши керак"; return null; }
            // Stock lengths under 3000 mm are reset to 11700 mm.
            if (s.StockLength * 304.8 < 3000) s.StockLength = 11700.0 / 304.8;
            return s;
        }

        /// <summary>Per-span → loop-wide manual splices (cumulative along the loop); entries
        /// outside the trimmed loop or inside a column are skipped with a warning.</summary>
        private static BalkaManualSplices AgentSplices(BalkaAgentOptions o, BalkaGeometry g, List<string> errors)
        {
            // Chain length in feet; offsets are measured from ChainStart.
            double length = g.ChainEnd - g.ChainStart;
            Func<List<double>, string, List<ManualSplice>> convert = (mm, layer) =>
            {
                if (mm == null) return null;
                var list = new List<ManualSplice>();
                foreach (double d in mm)
                {
                    // Example: ChainStart 10 ft and d = 3048 mm give offset 10 ft and a position
                    // of 20 ft; a column support spanning 19.5–20.5 ft drops it.
                    double offset = d / 304.8;
                    double at = g.ChainStart + offset;
                    // The 1e-6 tolerance keeps a splice that falls exactly on a column face.
                    bool inColumn = g.Supports.Any(sp => sp.IsColumn && at > sp.A + 1e-6 && at < sp.B - 1e-6);
                    // Offsets at or beyond either chain end are dropped too.
                    if (offset <= 0 || offset >= length || inColumn)
                        errors.Add(layer + " уланиш " + d.ToString("0") + " мм ташлаб юборилди ("
                            + (inColumn ? "колонна ичида" : "занжирдан ташқарида") + ")");
                    else
                        list.Add(new ManualSplice(offset, ManualSpliceGroup.Both));
                }
                // Returned in ascending order; a layer whose option was absent yields null rather
                // than an empty list.
                return list.OrderBy(m => m.Offset).ToList();
            };
            return new BalkaManualSplices { Top = convert(o.TopSplicesMm, "юқори"),
                                            Bottom = convert(o.BottomSplicesMm, "пастки") };
        }

        private static RebarBarType Bar(List<RebarBarType> bars, double mm, out string error)
        {
            error = null;
            // A 0.6 mm tolerance on the nominal diameter in mm; the first type in list order wins
            // when several match.
            var bar = bars.FirstOrDefault(b => Math.Abs(b.BarNominalDiameter * 304.8 - mm) < 0.6);
            if (bar == null) error = "лойиҳада Ø" + mm.ToString("0") + " арматура тури йўқ";
            return bar;
        }

        private static RebarBarType Default(List<RebarBarType> bars, double mm)
        {
            // Needs a near-exact match, otherwise it takes the first bar in the list.
            return bars.FirstOrDefault(b => Math.Abs(b.BarNominalDiameter * 304.8 - mm) < 0.01)
                   ?? bars.FirstOrDefault();
        }

        private static RebarShape DefaultStirrupShape(Document doc)
        {
            // Stirrups reuse the shape the column tie service suggests for the document.
            return ColumnTieService.SuggestTieShape(doc);
        }

        private const string Title = "PelraRel — Балка арматуралаш";
        private const string JobTool = "Balka";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the document is touched.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // Preselected beams are used when present; otherwise the user picks, and
                // cancelling the pick is caught below as OperationCanceledException.
                List<FamilyInstance> beams = GetBeams(uidoc);
                if (beams.Count == 0) return Result.Cancelled;

                // Here the bar list only proves that the project has rebar types.
                List<RebarBarType> bars = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();
                if (bars.Count == 0)
                {
                    LTaskDialog.Show(Title, "Лойиҳада арматура турлари (RebarBarType) топилмади.");
                    return Result.Failed;
                }

                var skipped = new List<string>();
                beams = beams.Where(b =>
                {
                    if (!BalkaGeometryService.IsSupported(b, out string why))
                    { skipped.Add(ElementLabel(b) + ": " + why); return false; }
                    bool host;
                    try { host = RebarHostData.IsValidHost(b); } catch { host = true; }
                    if (!host)
                    { skipped.Add(ElementLabel(b) + ": " + Lang.Pick("элемент арматура хости бўла олмайди (оилада «Может содержать арматуру» белгиланмаган).", "элемент не может быть основой арматуры (в семействе не включено «Может содержать арматуру»).")); return false; }
                    return true;
                }).ToList();
                if (beams.Count == 0)
                {
                    LTaskDialog.Show(Title, string.Join("\n", skipped.Take(30)));
                    return Result.Failed;
                }
                // Group selections into continuous runs.
                var groups = BalkaGeometryService.BuildChains(beams);
                BalkaGeometry geometry = null;
                // The first chain that builds becomes the dialog preview; chains that throw
                // InvalidOperationException are reported and removed, while other exceptions reach
                // the outer catch.
                while (groups.Count > 0 && geometry == null)
                {
                    try { geometry = BalkaGeometryService.Build(groups[0]); }
                    catch (InvalidOperationException ex)
                    {
                        skipped.Add(string.Join(", ", groups[0].Select(ElementLabel)) + ": " + ex.Message);
                        groups.RemoveAt(0);
                    }
                }
                if (geometry == null)
                {
                    LTaskDialog.Show(Title, string.Join("\n", skipped.Take(30)));
                    return Result.Failed;
                }
                // Beams are recomputed from the remaining chains, so removed chains are not
                // offered for re-edit.
                beams = groups.SelectMany(c => c).ToList();
                Dictionary<ElementId, RebarJob> jobs = RebarReedit.FindJobs(beams, JobTool);
                // The user decides between new, replace and cancel, given how many beams already
                // have jobs.
                ReeditChoice choice = RebarReedit.Ask(Title, jobs.Count, beams.Count, beams);
                if (choice == ReeditChoice.Cancel) return Result.Cancelled;

                BalkaSettings settings = BalkaSettings.Load(doc);
                // Replace restores the settings stored with the prior jobs, warns about bar types
                // no longer in the project, and disables documentation.
                if (choice == ReeditChoice.Replace)
                {
                    RebarReedit.WarnMissingBars(Title,
                        RebarReedit.RestoreSettings(settings, beams, jobs, doc));
                    settings.CreateDocumentation = false;
                }
                // Covers and class from the first beam only feed the dialog; each chain recomputes
                // its own values in the loop.
                ApplyCovers(settings, beams[0]);
                int cls = RebarNormsRevit.DetectConcreteClass(beams[0]);

                string info = geometry.Describe();
                if (groups.Count > 1)
                    info = "Танланди: " + beams.Count + " та балка, " + groups.Count + " та узлуксиз балка. Биринчиси: " + info;
                if (skipped.Count > 0)
                    info += Lang.Pick("  Ўтказиб юборилди: " + skipped.Count + " та элемент (сабаблари — ҳисоботда).", "  Пропущено элементов: " + skipped.Count + " (причины — в отчёте).");
                info += (cls <= 0) ? ("  Бетон синфи материалдан аниқланмади — B" + "25" + " олинади.") : ("  Бетон: B" + cls + " (материалдан).");

                // The hook lets the dialog run the LIRA bridge on all selected beams; a successful
                // run is kept in _lira and its summary is returned to the form.
                _lira = null;
                var liraHosts = beams.Cast<Element>().ToList();
                BalkaForm.LiraHook = o =>
                {
                    var lr = LiraRevit.StickLiraBridge.Run(doc, liraHosts, LiraRevit.LiraEntity.Beam, o);
                    if (lr == null) return null;
                    _lira = lr;
                    return lr.Summary;
                };
                // The last argument tells the form whether exactly one chain is being reinforced.
                using (var form = new BalkaForm(doc, settings, geometry, info, cls, groups.Count == 1))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    settings = form.Settings;
                }
                BalkaForm.LiraHook = null;
                if (groups.Count != 1) settings.SetManualSplices(null); // dialog-only, first loop only
                // Begin decides from _lira whether the bridge is active for the loop; End is
                // called in finally only when it is.
                _liraOn = LiraRevit.StickLiraBridge.Begin(doc, _lira);
                // Settings are saved before any rebar is created, so a cancelled or failed run
                // still keeps the dialog choices.
                settings.Save();

                var result = new BalkaResult();
                var errors = new List<string>(skipped);
                int carriers = 0;
                // Schedule sources once per document.
                BalkaScheduleSources sources = null;
                // Schedule sources are resolved once and shared by every chain's sheet.
                if (settings.CreateDocumentation)
                {
                    sources = new BalkaScheduleSources();
                    sources.Resolve(doc);
                }
                _rebarSec = 0; _docSec = 0;
                var colSvc = new ColumnDocumentationService(doc);
                foreach (var beamGroup in groups)
                {
                    var beam = beamGroup[0];
                    var beamSw = Stopwatch.StartNew();
                    string beamLabel = beamGroup.Count > 1
                        ? "Балкалар ID " + string.Join(", ", beamGroup.Select(b => b.Id.Value))
                        : "Балка ID " + beam.Id.Value.ToString();
                    using (var t = new Transaction(doc, "PelraRel: Балка арматуралаш"))
                    {
                        try
                        {
                            var fho = t.GetFailureHandlingOptions();
                            fho.SetFailuresPreprocessor(new DuplicateMarkWarningSwallower());
                            t.SetFailureHandlingOptions(fho);
                            t.Start();
                            var priors = beamGroup.Where(b => jobs.ContainsKey(b.Id))
                                .Select(b => jobs[b.Id]).ToList();
                            int removed = choice == ReeditChoice.Replace
                                ? RebarReedit.DeleteOld(doc, priors) : 0;
                            HashSet<ElementId> before = RebarJobStore.SnapshotRebars(doc);
                            var effective = settings.Clone();
                            ApplyCovers(effective, beam);
                            // Lets the LIRA batch adjust this chain's cloned settings before rebar
                            // is created.
                            LiraRevit.LiraBatch.Apply(beamGroup.Cast<Element>().ToList(), effective);
                            int detected = effective.ConcreteClass > 0
                                ? effective.ConcreteClass
                                : RebarNormsRevit.DetectConcreteClass(beam);
                            effective.ResolvedConcreteClass = detected > 0 ? detected : 25;
                            // The first chain reuses the preview geometry; later chains build
                            // theirs here, and a failure rolls back and is reported for that
                            // chain.
                            BalkaGeometry span = ReferenceEquals(beamGroup, groups[0])
                                ? geometry : BalkaGeometryService.Build(beamGroup);
                            BalkaResult r = new BalkaRebarService(doc, effective).Create(span);
                            if (r.RebarElements == 0)
                            {
                                t.RollBack();
                                errors.Add(beamLabel + Lang.Pick(": битта ҳам стержень яратилмади.", ": не создано ни одного стержня."));
                                continue;
                            }
                            var scheduleUnit = new BalkaDocumentationService(doc);
                            string mark = scheduleUnit.EnsureMark(beamGroup);
                            scheduleUnit.ApplyPartition(r.RebarIds, mark);
                            colSvc.ApplyRebarParameters(r.RebarIds, mark);
                            RebarReedit.Record(doc, beamGroup.Cast<Element>(), JobTool, effective, before, priors, choice, mark);
                            // Reports how many old elements DeleteOld removed in Replace mode.
                            if (removed > 0)
                                r.Warnings.Add(Lang.Pick("эски арматура алмаштирилди (", "старая арматура заменена (удалено элементов: ") + removed + Lang.Pick(" та элемент ўчирилди).", ")."));
                            t.Commit();
                            // Rebar time includes the commit; the stopwatch restarts so
                            // documentation time is measured separately.
                            _rebarSec += beamSw.Elapsed.TotalSeconds; beamSw.Restart();
                            if (effective.CreateDocumentation)
                            {
                                // Own try: a sheet failure only warns on this carrier.
                                using (var tDoc = new Transaction(doc, "PelraRel: Балка листи ва спецификацияси"))
                                {
                                    try
                                    {
                                        tDoc.Start();
                                        scheduleUnit.HorizontalSections = effective.HorizontalSections;
                                        scheduleUnit.WeightNoteCount = effective.WeightNote
                                            ? Math.Max(1, effective.WeightNoteCount) : 0;
                                        BalkaDocumentationResult docResult = scheduleUnit.Create(span, mark,
                                            r.RebarIds, sources);
                                        tDoc.Commit();
                                        if (docResult.SheetId != ElementId.InvalidElementId) r.Sheets++;
                                        r.Warnings.AddRange(docResult.Warnings);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (tDoc.HasStarted() && !tDoc.HasEnded()) tDoc.RollBack();
                                        r.Warnings.Add(Lang.Pick("Лист/спецификация яратилмади: ", "Лист/спецификация не созданы: ") + ex.Message);
                                    }
                                }
                            }
                            _docSec += beamSw.Elapsed.TotalSeconds;
                            // Duplicate warnings collapse to one line, prefixed with the chain
                            // label and mark.
                            foreach (string warning in r.Warnings.Distinct())
                                result.Warnings.Add($"{beamLabel} ({mark}): {warning}");
                            r.Warnings.Clear();   // the union above is the single report copy
                            result.Add(r);
                            carriers++;
                        }
                        catch (Exception ex)
                        {
                            if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                            errors.Add(beamLabel + ": " + ex.Message);
                        }
                    }
                }

                // LIRA results go first in the warning list, at most 20 summary lines, followed by
                // distinct batch notes.
                if (_liraOn && _lira != null)
                {
                    result.Warnings.Insert(0, "ЛИРА: " + string.Join("; ", _lira.Lines.Take(20)));
                    foreach (string n in LiraRevit.LiraBatch.Notes.Distinct())
                        result.Warnings.Add("ЛИРА: " + n);
                }
                ShowReport(groups.Count, carriers, result, errors, settings);
                // Success needs at least one committed chain.
                return carriers > 0 ? Result.Succeeded : Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                PelraRel.Core.Feedback.ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
            finally
            {
                // Clears the hook and ends the bridge on every exit path, including early returns
                // and exceptions.
                BalkaForm.LiraHook = null;
                if (_liraOn) LiraRevit.StickLiraBridge.End();
                _liraOn = false;
            }
        }

        private static string ElementLabel(Element e)
        {
            // Example: an element with id 123 and mark B1 gives "... ID 123 (B1)"; without a mark
            // only the id is shown.
            string mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            return Lang.Pick("Элемент ID ", "Элемент ID ") + e.Id.Value + (string.IsNullOrEmpty(mark) ? string.Empty : " (" + mark + ")");
        }

        private static List<FamilyInstance> GetBeams(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // map selected elements to their host; dedupe
            var beams = uidoc.Selection.GetElementIds()
                .Select(id => RebarReedit.HostOrSelf(doc, doc.GetElement(id)))
                .Where(e => e != null && BalkaGeometryService.IsBeam(e))
                .Cast<FamilyInstance>()
                .GroupBy(b => b.Id).Select(g => g.First())
                .ToList();
            if (beams.Count > 0) return beams;

            // Only whole beam elements can be picked; references such as faces are refused by the
            // filter.
            return uidoc.Selection.PickObjects(ObjectType.Element, new BeamFilter(),
                       Lang.T("Арматураланадиган балкаларни танланг ва «Готово» (Finish) тугмасини босинг"))
                   .Select(r => doc.GetElement(r) as FamilyInstance)
                   .Where(x => x != null).ToList();
        }

        private class BeamFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => BalkaGeometryService.IsBeam(elem);
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private static void ApplyCovers(BalkaSettings s, FamilyInstance beam)
        {
            try
            {
                // Covers come from the column cover service applied to the beam.
                ColumnCoverResult c = new ColumnCoverService(beam).GetCovers();
                s.TopCover = c.TopCover;
                s.BottomCover = c.BottomCover;
                s.SideCover = c.SideCover;
            }
            catch { s.TopCover = s.BottomCover = s.SideCover = 25.0 / 304.8; }
        }

        private static void ShowReport(int selected, int done, BalkaResult r, List<string> errors,
            BalkaSettings s)
        {
            var sb = new System.Text.StringBuilder();
            // Counts in the report are totals over all committed chains; lines for zero counts are
            // omitted.
            sb.AppendLine(Lang.Pick($"Арматураланди: {done} / {selected} та узлуксиз балка", $"Заармировано: {done} / {selected} неразрезных балок"));
            sb.AppendLine();
            sb.AppendLine(Lang.Pick($"Юқори стерженлар: {r.TopBars} дона", $"Верхние стержни: {r.TopBars} шт."));
            sb.AppendLine(Lang.Pick($"Пастки стерженлар: {r.BottomBars} дона", $"Нижние стержни: {r.BottomBars} шт."));
            if (r.SupportBars > 0) sb.AppendLine(Lang.Pick($"Таянч устидаги стерженлар: {r.SupportBars} дона", $"Стержни над опорами: {r.SupportBars} шт."));
            if (r.SpanBars > 0) sb.AppendLine(Lang.Pick($"Пролётдаги қўшимча стерженлар: {r.SpanBars} дона", $"Дополнительные стержни в пролёте: {r.SpanBars} шт."));
            if (r.SideBars > 0) sb.AppendLine(Lang.Pick($"Ён стерженлар: {r.SideBars} дона", $"Боковые стержни: {r.SideBars} шт."));
            if (r.Stirrups > 0) sb.AppendLine(Lang.Pick($"Хомутлар: {r.Stirrups} дона", $"Хомуты: {r.Stirrups} шт."));
            if (r.Shpilkas > 0) sb.AppendLine(Lang.Pick($"Шпилькалар: {r.Shpilkas} дона", $"Шпильки: {r.Shpilkas} шт."));
            if (r.Anchors > 0) sb.AppendLine(Lang.Pick($"Анкерлар (Г шакл): {r.Anchors} дона", $"Анкеры (Г-образные): {r.Anchors} шт."));
            if (r.Sheets > 0) sb.AppendLine(Lang.Pick($"Листлар (кесимлар ва спецификация билан): {r.Sheets}", $"Листы (с разрезами и спецификацией): {r.Sheets}"));
            if (r.Splices > 0)
            {
                // Any splice type other than lap, nakladka or bath weld is labelled as couplers.
                string label = s.SpliceType == BalkaSpliceType.Lap
                               ? Lang.Pick("Нахлест уланишлар: ", "Соединения внахлёст: ")
                               : s.SpliceType == BalkaSpliceType.Nakladka
                               ? Lang.Pick("Накладкали уланишлар: ", "Соединения с накладками: ")
                               : s.SpliceType == BalkaSpliceType.BathWeld
                               ? Lang.Pick("Ванная сварка уланишлар: ", "Соединения ванной сваркой: ")
                               : Lang.Pick("Муфтали уланишлар: ", "Муфтовые соединения: ");
                sb.AppendLine();
                sb.AppendLine(label + r.Splices + Lang.Pick(" та", " шт.")
                              + (r.Couplers > 0 ? Lang.Pick(" (муфталар: ", " (муфт: ") + r.Couplers + ")" : string.Empty)
                              + (r.Nakladkas > 0 ? Lang.Pick(" (накладка стерженлари: ", " (стержней-накладок: ") + r.Nakladkas + ")" : string.Empty)
                              + (r.BathWelds > 0 ? Lang.Pick(" (скоба-накладкалар: ", " (скоб-накладок: ") + r.BathWelds + ")" : string.Empty));
            }
            if (r.EndPlates > 0)
                sb.AppendLine(Lang.Pick("Учлардаги шайбалар (анкер пластина): ", "Шайбы на концах (анкерные пластины): ") + r.EndPlates + Lang.Pick(" та", " шт."));
            sb.AppendLine();
            // Documentation time is shown only when documentation was requested.
            sb.AppendLine(Lang.Pick("Вақт: арматура ", "Время: армирование ") + _rebarSec.ToString("0.0") + " с"
                          + (s.CreateDocumentation ? Lang.Pick(", ҳужжатлар ", ", документация ") + _docSec.ToString("0.0") + " с" : string.Empty));

            // Errors come before warnings; the expanded section shows the first 30 lines, with an
            // ellipsis when there are more.
            var warnings = errors.Concat(r.Warnings).ToList();
            var di = new LTaskDialog(Title)
            {
                MainInstruction = done > 0 ? Lang.Pick("Балка арматураланди", "Балка заармирована") : Lang.Pick("Арматуралаб бўлмади", "Армирование не выполнено"),
                MainContent = sb.ToString(),
                MainIcon = errors.Count > 0 ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconNone
            };
            if (warnings.Count > 0)
                di.ExpandedContent = string.Join("\n", warnings.Take(30)) + (warnings.Count > 30 ? "\n…" : string.Empty);
            di.Show();
        }
    }
}
