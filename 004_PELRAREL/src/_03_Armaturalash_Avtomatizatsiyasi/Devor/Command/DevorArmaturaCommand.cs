using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Engine;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.UI;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Devorlar;
using DevorRebarTypeService = PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Rebar.DevorRebarTypeService;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Command
{
    /// <summary>
    /// Девор арматуралаш: танланган деворлар учун созламалар ойнаси, кейин ҳар девор учун
    /// DevorArmaturaEngine (вертикал, горизонтал, шпилька, выпуск).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DevorArmaturaCommand : IExternalCommand
    {
        private const string Title = "Девор арматуралаш";
        private const string JobTool = "Devor";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Without a licence the command stops before it touches the selection.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // A pre-selection is used when it holds walls. The user is asked to pick only when
                // it holds none.
                List<Wall> walls = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<Wall>().ToList();
                if (walls.Count == 0)
                {
                    try
                    {
                        walls = uidoc.Selection.PickObjects(ObjectType.Element, new WallFilter(), "Арматураланадиган деворларни танланг")
                            .Select(r => doc.GetElement(r)).OfType<Wall>().ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                }
                // Only walls whose location is a Line are kept. Others are dropped without a
                // message, and none left means Cancelled.
                walls = walls.Where(IsStraight).ToList();
                if (walls.Count == 0) return Result.Cancelled;

                List<RebarBarType> bars = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();
                // This check comes before the dialog, which has no bar type to offer without it.
                if (bars.Count == 0)
                {
                    LTaskDialog.Show(Title, "Лойиҳада арматура турлари (RebarBarType) топилмади.");
                    return Result.Failed;
                }

                Dictionary<ElementId, RebarJob> jobs = RebarReedit.FindJobs(walls, JobTool);
                ReeditChoice choice = RebarReedit.Ask(Title, jobs.Count, walls.Count, walls);
                if (choice == ReeditChoice.Cancel) return Result.Cancelled;

                var settings = new DevorSettings();
                var info = WallInfo(walls);
                // Settings from an earlier run of this tool on these walls fill the dialog. Bar
                // types that no longer exist are reported.
                if (jobs.Count > 0)
                {
                    RebarReedit.WarnMissingBars(Title, RebarReedit.RestoreSettings(settings, walls, jobs, doc));
                    info.Restored = true;
                }

                DevorLiraBridge.Result lira = null;
                // The hook holds this doc and these walls. Only a non-null result replaces the
                // last LIRA result kept for Run.
                DevorSettingsForm.LiraHook = owner =>
                {
                    var r = DevorLiraBridge.Run(doc, walls, owner);
                    if (r == null) return null;
                    lira = r;
                    return r.Summary;
                };
                try
                {
                    using (var form = new DevorSettingsForm(bars, settings, info))
                    {
                        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                        settings = form.Settings;
                    }
                }
                finally { DevorSettingsForm.LiraHook = null; }

                var notes = new List<string>();
                int done = Run(doc, walls, settings, lira, choice, jobs, notes, out DevorArmaturaResult total);
                LTaskDialog.Show(Title, Summary(done, walls.Count, total, notes));
                // The command succeeds when at least one wall was reinforced.
                return done > 0 ? Result.Succeeded : Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Agent entry, same engine as the dialog: options not given keep the defaults of
        /// DevorSettings. Returns the report; count is the number of bars and sets made.
        /// </summary>
        public static string RunForAgent(Document doc, List<Wall> walls, DevorAgentOptions o, out int count)
        {
            count = 0;
            o = o ?? new DevorAgentOptions();
            // Null entries and non-straight walls are dropped, and walls repeated by Id are kept
            // once.
            walls = (walls ?? new List<Wall>()).Where(w => w != null && IsStraight(w)).GroupBy(w => w.Id).Select(g => g.First()).ToList();
            if (walls.Count == 0) return "тўғри чизиқли девор топилмади";

            var s = new DevorSettings();
            var types = new DevorRebarTypeService(doc);
            if (o.VerticalDiameterMm.HasValue) s.VerticalDiameterMm = o.VerticalDiameterMm.Value;
            if (o.HorizontalDiameterMm.HasValue) s.HorizontalDiameterMm = o.HorizontalDiameterMm.Value;
            if (o.VerticalSpacingMm.HasValue) s.VerticalStepMm = o.VerticalSpacingMm.Value;
            if (o.HorizontalSpacingMm.HasValue) s.HorizontalStepMm = o.HorizontalSpacingMm.Value;
            if (o.TwoLayers.HasValue) s.ReinforceInside = o.TwoLayers.Value;
            if (o.CoverMm.HasValue) s.CoverMm = o.CoverMm.Value;
            // The one lap value sets the release, dowel and corner laps together.
            if (o.LapMm.HasValue) s.VerticalReleaseMm = s.DowelLapMm = s.CornerLapMm = o.LapMm.Value;
            if (o.ReleaseUp.HasValue) s.VerticalReleaseEnabled = o.ReleaseUp.Value;
            if (o.FoundationDowels.HasValue) s.FoundationDowels = o.FoundationDowels.Value;
            if (o.TopBendOutward.HasValue)
            {
                s.VerticalTopHookOutward = o.TopBendOutward.Value;
                // ReleaseUp is applied above, so it is known here. The top bend is turned on only
                // when outward and without a release; false turns it off.
                s.VerticalTopHookEnabled = o.TopBendOutward.Value && !s.VerticalReleaseEnabled;
            }
            if (o.TopAnchorMm.HasValue) s.VerticalTopAnchorMm = o.TopAnchorMm.Value;
            if (o.JoinThroughColumns.HasValue) s.JoinHorizontalsThroughColumns = o.JoinThroughColumns.Value;
            if (o.TieDiameterMm.HasValue) s.TieDiameterMm = o.TieDiameterMm.Value;
            if (o.Ties.HasValue) s.TieEnabled = o.Ties.Value;

            // A type of the configured steel class is tried first, then any type of that diameter.
            s.VerticalBarType = types.GetByDiameter(s.VerticalDiameterMm, s.VerticalSteelClass) ?? types.GetByDiameter(s.VerticalDiameterMm);
            s.HorizontalBarType = types.GetByDiameter(s.HorizontalDiameterMm, s.HorizontalSteelClass) ?? types.GetByDiameter(s.HorizontalDiameterMm);
            s.DowelLongBarType = s.VerticalBarType;
            s.DowelShpilkaBarType = types.GetByDiameter(s.DowelShpilkaDiameterMm);
            // A missing tie type is not an error here. The tie step then skips itself because
            // TieBarType is null.
            if (s.TieEnabled) s.TieBarType = types.GetByDiameter(s.TieDiameterMm);
            if (s.VerticalBarType == null) return "лойиҳада Ø" + s.VerticalDiameterMm + " арматура тури йўқ";
            if (s.HorizontalBarType == null) return "лойиҳада Ø" + s.HorizontalDiameterMm + " арматура тури йўқ";

            Dictionary<ElementId, RebarJob> jobs = RebarReedit.FindJobs(walls, JobTool);
            // The agent has no dialog to ask: earlier rebar of these walls is replaced.
            ReeditChoice choice = jobs.Count > 0 ? ReeditChoice.Replace : ReeditChoice.New;
            var notes = new List<string>();
            int done = Run(doc, walls, s, null, choice, jobs, notes, out DevorArmaturaResult total);
            count = total.Vertical + total.Horizontal + total.Tie + total.Dowel;
            return Summary(done, walls.Count, total, notes);
        }

        /// <summary>
        /// Each wall gets its own copy of the settings (LIRA may raise them per wall) and its own
        /// transaction, or a sub-transaction when the caller already holds one.
        /// </summary>
        private static int Run(Document doc, List<Wall> walls, DevorSettings settings, DevorLiraBridge.Result lira,
            ReeditChoice choice, Dictionary<ElementId, RebarJob> jobs, List<string> notes, out DevorArmaturaResult total)
        {
            total = new DevorArmaturaResult();
            int done = 0;
            foreach (Wall wall in walls)
            {
                // Each wall gets a fresh copy, so LIRA changes for one wall do not carry over to
                // the next.
                DevorSettings s = settings.Clone();
                // Batch values are applied first. A dialog LIRA proposal for the wall then goes on
                // top of them.
                if (LiraBatch.Active) LiraBatch.Apply(wall, s);
                if (lira != null && lira.Proposals.TryGetValue(wall.Id, out LiraWallProposal p))
                {
                    string miss = LiraApply.Wall(doc, p, s, lira.Exact);
                    if (miss != null) notes.Add("ID " + wall.Id.Value + ": " + miss);
                }

                // When the document is already modifiable, a caller holds a transaction. Each wall
                // then runs in a sub-transaction inside it.
                bool own = !doc.IsModifiable;
                Transaction t = own ? new Transaction(doc, Title) : null;
                SubTransaction st = own ? null : new SubTransaction(doc);
                try
                {
                    if (own) t.Start(); else st.Start();
                    var priors = jobs.TryGetValue(wall.Id, out RebarJob j) ? new List<RebarJob> { j } : new List<RebarJob>();
                    // Old rebar is deleted before the snapshot, so Record sees as new only what
                    // the engine creates after it.
                    if (choice == ReeditChoice.Replace) RebarReedit.DeleteOld(doc, priors);
                    HashSet<ElementId> before = RebarJobStore.SnapshotRebars(doc);
                    DevorArmaturaResult r = new DevorArmaturaEngine(doc, wall, s).Execute();
                    RebarReedit.Record(doc, new Element[] { wall }, JobTool, s, before, priors, choice, null);
                    if (own) t.Commit(); else st.Commit();

                    total.Vertical += r.Vertical;
                    total.Horizontal += r.Horizontal;
                    total.Tie += r.Tie;
                    total.Dowel += r.Dowel;
                    notes.AddRange(r.Notes.Select(n => "ID " + wall.Id.Value + ": " + n));
                    done++;
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.OperationCanceledException))
                {
                    if (own && t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    if (!own && st.GetStatus() == TransactionStatus.Started) st.RollBack();
                    notes.Add("ID " + wall.Id.Value + ": " + ex.Message);
                }
                finally
                {
                    t?.Dispose();
                    st?.Dispose();
                }
            }
            return done;
        }

        private static string Summary(int done, int count, DevorArmaturaResult r, List<string> notes)
        {
            string text = Lang.Pick("Деворлар: ", "Стены: ") + done + " / " + count
                + Lang.Pick("\nВертикал: ", "\nВертикали: ") + r.Vertical
                + Lang.Pick(", горизонтал: ", ", горизонтали: ") + r.Horizontal
                + Lang.Pick(", шпилька: ", ", шпильки: ") + r.Tie
                + Lang.Pick(", выпуск: ", ", выпуски: ") + r.Dowel;
            // Repeated notes are shown once, and at most 20 are listed.
            if (notes.Count > 0) text += "\n\n" + string.Join("\n", notes.Distinct().Take(20));
            return text;
        }

        private static DevorWallInfo WallInfo(List<Wall> walls)
        {
            // Length, height and thickness come from the first wall only. Count tells the form how
            // many walls there are.
            Wall w = walls[0];
            BoundingBoxXYZ box = w.get_BoundingBox(null);
            return new DevorWallInfo
            {
                LengthMm = ((w.Location as LocationCurve)?.Curve?.Length ?? 0) * 304.8,
                HeightMm = box == null ? 0 : (box.Max.Z - box.Min.Z) * 304.8,
                ConcreteClass = RebarNormsRevit.DetectConcreteClass(w),
                Count = walls.Count,
                ThicknessMm = w.Width * 304.8
            };
        }

        private static bool IsStraight(Wall w) => (w.Location as LocationCurve)?.Curve is Line;

        private sealed class WallFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Wall;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
