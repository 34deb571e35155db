/*
 * Builds Revit structure from a LIRA scheme chosen in a dialog, then optionally starts
 * reinforcement of one storey. Execute reads the form's plan and options, then builds the model in
 * stages: levels and columns, then beams, then slabs and foundations, then walls in batches. Each
 * stage runs in its own transaction inside one group, and a shared builder accumulates the created
 * ids. After joining geometry and reporting, the created elements (or existing LIRA elements when
 * nothing was built) are filtered by storey height and passed to Reinforce, which reads rebar
 * defaults from the same file and hands off to the reinforcement modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>
    /// ЛИРА схемаси (.lir) → Revit тузилма модели (1-босқич) ва танланган қават арматураси (2-босқич).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LiraModelCommand : IExternalCommand
    {
        private const string Title = "PelraRel — LIRA модели → Revit";

        /// <summary>
        /// Returns Cancelled on a failed licence check, on a family document or on a closed dialog.
        /// Returns Failed only when the build throws or the rebar file cannot be read; otherwise
        /// the result comes from Reinforce or is Succeeded.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check comes first, so nothing is read or shown without it.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var doc = commandData.Application.ActiveUIDocument.Document;
            // Family documents are rejected because the builder creates project elements such as
            // levels and walls.
            if (doc.IsFamilyDocument) { LTaskDialog.Show(Title, "Лойиҳа файлини очинг (оила муҳарририда ишламайди)."); return Result.Cancelled; }
            LiraModelPlan plan; LiraModelOptions opts; string sarasPath;
            bool reinforce, reinforceFoundation; double storeyM = double.NaN, nextM = double.NaN;
            // All form values are copied into locals inside the using block, because the form is
            // disposed before the build starts.
            using (var form = new LiraModelForm(doc))
            {
                if (form.ShowDialog() != DialogResult.OK || form.Plan == null) return Result.Cancelled;
                plan = form.Plan; opts = form.Options; sarasPath = form.FilePath;
                reinforce = form.Reinforce; reinforceFoundation = form.ReinforceFoundation; storeyM = form.StoreyM;
                // Танланган сатҳдан юқоридаги энг яқин ЛИРА сатҳи — қаватнинг юқори чегараси.
                if (!double.IsNaN(storeyM))
                    nextM = form.Plan.LevelsM.Where(z => z > storeyM + 0.001).DefaultIfEmpty(double.NaN).Min();
            }
            // When no model option is set, the whole build and its report are skipped, and
            // reinforcement falls back to elements already tagged as LIRA in the document.
            bool any = opts.Levels || opts.Columns || opts.Beams || opts.Slabs || opts.Walls || opts.Foundations;
            // One builder serves every stage; its CreatedIds list only grows, and Stage reads the
            // slice added since its own mark.
            var builder = new LiraModelBuilder(doc, opts);
            var t0 = DateTime.Now;
            var created = new List<ElementId>();
            var notes = new List<string>();
            if (any)
                try
                {
                    // The group lets each stage commit or roll back on its own, while Assimilate
                    // merges the committed ones into a single undo step.
                    using (var group = new TransactionGroup(doc, "LIRA модели → Revit"))
                    {
                        group.Start();
                        // Each Sub call narrows the user's options to the named kinds. A stage the
                        // user switched off entirely becomes a no-op in Stage.
                        Stage(doc, builder, created, notes, "сатҳлар ва колонналар", Sub(plan, opts, true, true, false, false, false));
                        Stage(doc, builder, created, notes, "балкалар", Sub(plan, opts, beams: true));
                        Stage(doc, builder, created, notes, "плиталар ва фундамент", Sub(plan, opts, false, false, false, true, true));
                        // Walls go in batches of 40. With 95 walls, the batches are 0–39, 40–79
                        // and 80–94. If a batch rolls back, each wall in it is retried alone, so
                        // one bad contour costs only that wall.
                        if (opts.Walls)
                            for (int i = 0; i < plan.Walls.Count; i += 40)
                            {
                                var batch = plan.Walls.Skip(i).Take(40).ToList();
                                // Passing null notes keeps batch rollbacks out of the report; only
                                // the per-wall failure count is noted.
                                if (!Stage(doc, builder, created, null, null, WallsOnly(batch)))
                                {
                                    int bad = 0;
                                    foreach (var w in batch)
                                        if (!Stage(doc, builder, created, null, null, WallsOnly(new List<LiraModelPlan.Shell> { w }))) bad++;
                                    if (bad > 0) notes.Add("девор: " + bad + " та Revit'да яратилмади (контур/тешик хатоси)");
                                }
                            }
                        // Яратилган элементлар учун бириктириш тартиби.
                        if (created.Count > 0) JoinModel(doc, notes);
                        group.Assimilate();
                    }
                }
                catch (Exception ex) { CrashReporter.Report("LiraModelCommand", ex, "command", false); message = ex.Message; LTaskDialog.Show(Title, "Хато: " + ex.Message); return Result.Failed; }
            if (any)
            {
                // The Quiet preprocessor can delete failing elements inside a committed stage, so
                // their ids may still be in the list. Ids of elements that no longer exist are
                // dropped, and duplicates are removed before counting.
                created = created.Distinct().Where(id => doc.GetElement(id) != null).ToList();
                var dlg = new LTaskDialog(Title)
                {
                    MainInstruction = "Яратилди: " + created.Count + " та элемент (" + (DateTime.Now - t0).TotalSeconds.ToString("0") + " с)",
                    MainContent = "Сатҳлар номи «LIRA +x,xxx», турлар «LIRA bxh» / «LIRA t». Ҳар элемент «Комментарии» параметрида LIRA бикрлик номи бор.\n" +
                        "Деворлар ҳар қаватга алоҳида; колонна бурилиши ЛИРА маҳаллий ўқларидан олинмайди — текширинг."
                };
                // Command notes come before builder notes. Duplicates are removed and the list is
                // capped at 40 lines.
                var allNotes = notes.Concat(builder.Notes).Distinct().Take(40).ToList();
                if (allNotes.Count > 0) dlg.ExpandedContent = string.Join("\n", allNotes);
                if (reinforce) dlg.FooterText = "Кейинги қадам — 2-босқич: арматуралаш.";
                dlg.Show();
            }
            if (!reinforce) return Result.Succeeded;
            // Without a build, hosts are looked up among existing LIRA elements instead of the ids
            // just created.
            var hosts = any ? created : LiraModelReinforcement.ExistingLiraElements(doc);
            // When no storey was picked, storeyM is NaN and Filter keeps every host except
            // foundations that are not requested.
            hosts = Filter(doc, hosts, storeyM, nextM, reinforceFoundation);
            return Reinforce(commandData, elements, sarasPath, hosts, ref message);
        }

        /// <summary>Танланган қаватдаги (z0m … z1m) LIRA элементларини саралаш.</summary>
        static List<ElementId> Filter(Document doc, List<ElementId> ids, double z0m, double z1m, bool foundation)
        {
            // Metres-to-feet factor; storey bounds arrive in metres while bounding boxes are in
            // Revit's internal feet.
            double f2 = 3.280839895013123;
            var result = new List<ElementId>();
            foreach (var id in ids)
            {
                // Elements without a category cannot be classified and are skipped.
                var e = doc.GetElement(id); if (e?.Category == null) continue;
                long bic = e.Category.Id.Value;
                // Foundations are excluded unless foundation reinforcement was asked for, even
                // when no storey filter applies.
                if (bic == (long)BuiltInCategory.OST_StructuralFoundation && !foundation) continue;
                // NaN lower bound means no storey filter: every remaining element is kept.
                if (double.IsNaN(z0m)) { result.Add(id); continue; }
                // A height test needs geometry, so elements without a bounding box are dropped.
                var bb = e.get_BoundingBox(null); if (bb == null) continue;
                double z0 = z0m * f2;
                // A NaN upper bound means the picked storey is the top LIRA level, so it is left
                // open. Columns and walls match on their bottom, and other elements on their top,
                // each within a fixed tolerance. For storey 3.0 m and next 6.0 m, z0 ≈ 9.84 ft and
                // z1 ≈ 19.69 ft; a column from 9.84 ft matches, and a slab topping at 19.69 ft
                // matches.
                double z1 = double.IsNaN(z1m) ? double.MaxValue : z1m * f2;
                // Колонна ва девор — пастки учи бўйича; қолганлари — усти бўйича.
                if (bic == (long)BuiltInCategory.OST_StructuralColumns || bic == (long)BuiltInCategory.OST_Walls
                    ? bb.Min.Z >= z0 - 0.16404199475065617 && bb.Min.Z < z1 - 0.16404199475065617
                    : bb.Max.Z > z0 + 0.16404199475065617 && bb.Max.Z <= z1 + 0.16404199475065617)
                    result.Add(id);
            }
            // Order follows the input list; no element is added twice unless its id repeats.
            return result;
        }

        /// <summary>Яратилган элементларни бириктириш ва бириктириш тартибини тузатиш.</summary>
        static void JoinModel(Document doc, List<string> notes)
        {
            // Join failures are non-fatal: any exception becomes a note and the built model stays.
            try
            {
                TransactionStatus status; string report = string.Empty;
                using (var t = new Transaction(doc, "LIRA: бирлаштириш тартиби"))
                {
                    t.Start();
                    var failures = t.GetFailureHandlingOptions();
                    // JoinQuiet only resolves failures or clears warnings; unlike Quiet it never
                    // deletes elements, so joining cannot remove built members.
                    failures.SetFailuresPreprocessor(new JoinQuiet());
                    failures.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(failures);
                    // Geometry is joined first; Regenerate then updates the model so the order
                    // pass works on the joins just made.
                    var geo = new PelraRel._07_ModelTekshiruvi.JoinOrder.JoinGeometryService().Process(doc);
                    doc.Regenerate();
                    var order = new PelraRel._07_ModelTekshiruvi.JoinOrder.JoinOrderService().Process(doc);
                    report = "бириктирилди " + geo.Joined + ", тартиб тузатилди " + order.Corrected;
                    // Commit can still end rolled back when the preprocessor finds an unresolvable
                    // failure; the status picks which note is written.
                    status = t.Commit();
                }
                notes.Add(status == TransactionStatus.Committed
                    ? "Бирлаштириш тартиби: " + report
                    : "Бирлаштириш тартиби Revit томонидан бекор қилинди — «Модель текшируви → Бирлаштириш тартиби»ни қўлда ишга туширинг.");
            }
            catch (Exception ex) { notes.Add("Бирлаштириш тартиби: " + ex.Message); }
        }

        /// <summary>Режанинг фақат танланган турдаги элементларини қурадиган қисми (деворларсиз).</summary>
        static Part Sub(LiraModelPlan p, LiraModelOptions o, bool levels = false, bool columns = false, bool beams = false, bool slabs = false, bool foundations = false)
        {
            // Each kind is enabled only if both the caller and the user want it, and walls are
            // always off here because they are built separately in batches. Symbol ids are copied
            // so columns and beams keep the user's chosen types.
            var op = new LiraModelOptions
            {
                Levels = levels && o.Levels, Columns = columns && o.Columns, Beams = beams && o.Beams,
                Slabs = slabs && o.Slabs, Foundations = foundations && o.Foundations, Walls = false,
                ColumnSymbolId = o.ColumnSymbolId, BeamSymbolId = o.BeamSymbolId
            };
            return new Part { Plan = p, Options = op };
        }
        static Part WallsOnly(List<LiraModelPlan.Shell> walls)
        {
            // A fresh plan holding only the given walls, with every other kind off, so one wall
            // can be built and rolled back alone.
            var p = new LiraModelPlan(); p.Walls.AddRange(walls);
            return new Part { Plan = p, Options = new LiraModelOptions { Levels = false, Columns = false, Beams = false, Slabs = false, Foundations = false, Walls = true } };
        }

        /// <summary>Қисмни алоҳида транзакцияда қуради; бекор қилинса, яратилганлар рўйхатидан чиқаради.</summary>
        static bool Stage(Document doc, LiraModelBuilder b, List<ElementId> created, List<string> notes, string name, Part part)
        {
            var o = part.Options;
            // A part with every kind off needs no transaction and counts as success.
            if (!o.Levels && !o.Columns && !o.Beams && !o.Slabs && !o.Walls && !o.Foundations) return true;
            // The mark separates ids added by this stage from those of earlier stages.
            int mark = b.CreatedIds.Count;
            TransactionStatus status;
            using (var t = new Transaction(doc, "LIRA: " + (name ?? "деворлар")))
            {
                t.Start();
                var failures = t.GetFailureHandlingOptions();
                // Quiet is set before building so failures raised during this transaction's commit
                // are handled by it.
                failures.SetFailuresPreprocessor(new Quiet());
                failures.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(failures);
                // The builder is reconfigured for each part, because one builder instance is
                // shared by all stages.
                b.SetOptions(part.Options);
                b.Build(part.Plan, null);
                status = t.Commit();
            }
            // These ids are taken before the commit check, because they are needed on both paths.
            var later = b.CreatedIds.Skip(mark).ToList();
            if (status == TransactionStatus.Committed) { created.AddRange(later); return true; }
            // On rollback this stage's ids never reach created, and ForgetCreated is given the
            // mark so the builder's list can be reset past this stage.
            b.ForgetCreated(mark);
            if (notes != null) notes.Add(name + ": Revit транзакцияни бекор қилди (" + status + ")");
            return false;
        }

        /// <summary>Огоҳлантиришларни ўчиради, хатоли элементларни олиб ташлайди ёки хатони ҳал қилади.</summary>
        sealed class Quiet : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings are deleted. An error with failing elements deletes those elements, and
            /// other errors are resolved if Revit offers a resolution. Any error left over rolls
            /// the whole transaction back.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                bool handled = false, unresolved = false;
                foreach (var f in a.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) { a.DeleteWarning(f); continue; }
                    var ids = f.GetFailingElementIds();
                    if (ids != null && ids.Count > 0) { a.DeleteElements(ids.ToList()); handled = true; continue; }
                    if (f.HasResolutions()) { a.ResolveFailure(f); handled = true; continue; }
                    unresolved = true;
                }
                // Continue is returned only when nothing needed deleting or resolving, leaving
                // Revit's default handling in place.
                if (unresolved) return FailureProcessingResult.ProceedWithRollBack;
                return handled ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
            }
        }

        /// <summary>Бириктиришдаги огоҳлантиришларни ўчиради ва ҳал қилинадиган хатоларни ҳал қилади.</summary>
        sealed class JoinQuiet : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                bool handled = false, unresolved = false;
                foreach (var f in a.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) { a.DeleteWarning(f); continue; }
                    if (f.HasResolutions()) { a.ResolveFailure(f); handled = true; continue; }
                    unresolved = true;
                }
                if (unresolved) return FailureProcessingResult.ProceedWithRollBack;
                return handled ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Pairs a plan with the options it should be built under for one Stage call.
        /// </summary>
        sealed class Part
        {
            public LiraModelPlan Plan;
            public LiraModelOptions Options;
        }

        /// <summary>
        /// 2-босқич: арматуралаш — ЛИРА файлидаги арматура маълумоти бўйича.
        /// </summary>
        static Result Reinforce(ExternalCommandData commandData, ElementSet elements, string path, List<ElementId> ids, ref string message)
        {
            // Returns Cancelled when there are no hosts or the user declines. Returns Failed when
            // the rebar file cannot be read.
            var doc = commandData.Application.ActiveUIDocument.Document;
            if (ids.Count == 0) { LTaskDialog.Show(Title, "Арматуралаш учун LIRA'дан яратилган элемент топилмади («Комментарии» = «LIRA: …»)."); return Result.Cancelled; }
            LirRebarDefaults rebar;
            try { rebar = LirFile.ReadRebarDefaults(path); }
            catch (Exception ex) { LTaskDialog.Show(Title, "ЛИРА файлидан арматура маълумотини ўқиб бўлмади: " + ex.Message); return Result.Failed; }
            var result = new List<string>();
            // Demands with no proposal are dropped, so the dialog count covers only elements that
            // will get reinforcement. Messages from the analysis go into result.
            var demands = LiraModelReinforcement.Demands(doc, ids, rebar, LiraSettings.Load(), result).Where(d => d.Proposal != null).ToList();
            var dlg = new LTaskDialog(Title)
            {
                MainInstruction = "2-босқич: арматуралаш — " + demands.Count + " та элемент",
                MainContent = LiraModelReinforcement.Describe(rebar) + "\n\nЭслатма: ЛИРА ҳисоб натижаси (AS) бу файлда сақланмайди. Колонна ва балка арматураси — конструктив минимум, ҳисоб ўрнини босмайди. Натижа (CSV) келганда «LIRA → Revit» уни фақат кучайтиради.",
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            // The only button that proceeds is this command link; Cancel or closing the dialog
            // returns Cancelled.
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Арматуралаш");
            // Messages are de-duplicated and capped at 30 lines.
            if (result.Count > 0) dlg.ExpandedContent = string.Join("\n", result.Distinct().Take(30));
            if (dlg.Show() != TaskDialogResult.CommandLink1) return Result.Cancelled;
            // Covers are set in their own committed transaction before the modules run, on every
            // host with a proposal.
            using (var t = new Transaction(doc, "LIRA: ҳимоя қатлами"))
            {
                t.Start();
                LiraModelBuilder.EnsureCovers(doc, demands.Select(d => d.Host.Id));
                t.Commit();
            }
            // The result of the shared reinforcement runner becomes the command's result.
            return LiraRevitCommand.RunModules(commandData, elements, demands, Title, ref message);
        }
    }
}
