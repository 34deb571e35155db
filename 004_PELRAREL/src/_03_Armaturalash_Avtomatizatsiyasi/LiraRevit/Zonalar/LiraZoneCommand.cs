/*
 * Reads LIRA analysis exports, keeps the slab and foundation points that match one selected floor,
 * and merges them into an envelope grid of required reinforcement per layer. The user edits that
 * grid in a form before any rebar is placed in Revit. Execute runs a fixed sequence: pick the
 * host, pick the files, match points, build the envelope, detect background rebar, show the form,
 * plan updates against zones placed on earlier runs, apply them in one transaction, and optionally
 * build documentation in a second. A user cancel at any step returns Cancelled, while other
 * exceptions go to the error reporter and return Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>LIRA ҳисоб натижаларидан танланган плита учун арматура зоналарини тузиб,
    /// Revitга қўяди. Қайта ишга туширилганида фақат ўзгарган зоналар янгиланади;
    /// қўлда қўйилган арматурага тегилмайди.</summary>
    [Transaction(TransactionMode.Manual)]
    public class LiraZoneCommand : IExternalCommand
    {
        /// <summary>
        /// Evaluated on every access, so Lang.Pick chooses the Uzbek or Russian caption each time.
        /// </summary>
        private static string Title => Lang.Pick("PelraRel — LIRA плита зоналари", "PelraRel — Зоны армирования плиты (ЛИРА)");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the document is read; a refusal returns Cancelled, not
            // Failed.
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // 1. Танланган плита
                Element host = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                    .FirstOrDefault(e => e is Floor)
                    ?? doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new SlabFilter(),
                        Lang.Pick("Плитани (перекрытие ёки фундамент плитаси) танланг", "Выберите плиту (перекрытие или фундаментную плиту)")));
                // The host is the first Floor in the current selection. If there is none,
                // PickObject prompts through SlabFilter, and pressing Esc throws
                // OperationCanceledException, which the outer catch turns into Cancelled.
                if (host == null) return Result.Cancelled;

                // 2. LIRA натижа файл(лар)и
                LiraSettings s = LiraSettings.Load();
                var files = new List<string>();
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = Lang.Pick("LIRA универсал экспорти (арматура натижалари)", "Универсальный экспорт ЛИРА (результаты армирования)");
                    dlg.Filter = "LIRA (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|*.*|*.*";
                    dlg.Multiselect = true;
                    // Prefills the dialog from the last saved path. Any exception from a malformed
                    // stored path is swallowed, so a stale setting cannot block the dialog.
                    try { if (!string.IsNullOrEmpty(s.FilePath)) { dlg.InitialDirectory = System.IO.Path.GetDirectoryName(s.FilePath); dlg.FileName = System.IO.Path.GetFileName(s.FilePath); } } catch { }
                    if (dlg.ShowDialog(PelraRel.Core.UI.RevitOwner.Instance) != DialogResult.OK) return Result.Cancelled;
                    // FilePath stores only the first selected name, while every selected file goes
                    // into files. The settings are saved before any file is read, so the choice
                    // persists even if a later step cancels.
                    s.FilePath = dlg.FileName;
                    files = dlg.FileNames.ToList();
                    s.Save();
                }

                // 3. Нуқталарни танланган плитага боғлаш
                var warn = new List<string>();
                // The effective settings are computed once and shared by the matcher and the point
                // offsets. Reading the files and the tolerance clamp still use the raw settings s.
                LiraSettings sEff = LiraAlignment.Effective(doc, s);   // ЛИРА↔Revit автоўрнатиш (бир марта ҳисобланади)
                var matcher = new LiraMatcher(doc, sEff);
                var schemes = new List<ZoneScheme>();
                bool syntheticData = false;

                foreach (var f in files)
                {
                    // Keeps only slab and foundation rows that carry coordinates; rows for other
                    // entities, or rows without a point, are dropped here.
                    var rows = LiraAlignment.Read(doc, f, s, warn).Where(r => (r.Entity == LiraEntity.Slab || r.Entity == LiraEntity.Foundation) && r.HasPoint).ToList();
                    string name = System.IO.Path.GetFileName(f);
                    if (rows.Count == 0) { warn.Add(name + Lang.Pick(": плита/фундамент нуқталари йўқ — ўтказиб юборилди.", ": нет точек плит/фундаментов — пропущен.")); continue; }
                    // The flag is set when the file name contains "SYNTH" or any element id starts
                    // with it, ignoring case. It is passed on to the form.
                    if (name.IndexOf("SYNTH", StringComparison.OrdinalIgnoreCase) >= 0 || rows.Any(r => (r.ElementId ?? "").StartsWith("SYNTH", StringComparison.OrdinalIgnoreCase))) syntheticData = true;
                    // The matcher can return matches for several hosts; only the one whose Host.Id
                    // equals the selected floor is used.
                    var match = matcher.Match(rows).FirstOrDefault(m0 => m0.Host.Id == host.Id);   // ўша плитага тегишлиси
                    // Fewer than three matched rows counts the same as no match: the file is
                    // skipped with a warning and builds no scheme.
                    if (match == null || match.Rows.Count < 3) { warn.Add(name + Lang.Pick(": нуқталар танланган плитага мос келмади.", ": точки не совпали с выбранной плитой.")); continue; }
                    // The checksum covers the raw file bytes. The checksums of all schemes are
                    // later joined with "+" and handed to Apply.
                    var sch = new ZoneScheme { Name = System.IO.Path.GetFileNameWithoutExtension(f), Checksum = ZoneEnvelopeBuilder.Checksum(System.IO.File.ReadAllBytes(f)) };
                    sch.Points = match.Rows.Where(r => r.HasPoint).Select(r =>
                    {
                        // Adds the effective X and Y offsets to every point so it lands in the
                        // slab's coordinate frame.
                        var p = new ZonePoint { X = r.X + sEff.OffsetXMm, Y = r.Y + sEff.OffsetYMm };
                        // Each of the four layer slots takes the larger of two LIRA columns; for
                        // example, AsXBottom 4.2 and AS1 5.0 give a demand of 5.0.
                        p.Demand[0] = Math.Max(r.AsXBottom, r.AS1);   // қатлам бўйича талаб
                        p.Demand[1] = Math.Max(r.AsYBottom, r.AS3);
                        p.Demand[2] = Math.Max(r.AsXTop, r.AS2);
                        p.Demand[3] = Math.Max(r.AsYTop, r.AS4);
                        p.Fe = r.ElementId;          // индивидуал кузатув учун
                        p.Mx = r.Mx; p.My = r.My;    // ЛИРАнинг букилиш моментлари
                        // All four layers record the same load combination, the one read from the
                        // row.
                        for (int i = 0; i < 4; i++) p.Comb[i] = r.Combination;
                        return p;
                    }).ToList();
                    schemes.Add(sch);
                }
                // When no file produced a scheme, up to the first ten warnings are appended to the
                // message and the command cancels before anything is drawn.
                if (schemes.Count == 0)
                {
                    PelraRel.Core.Localization.LTaskDialog.Show(Title, Lang.Pick("LIRA нуқталари танланган плитага мос келмади. «LIRA → Revit» ойнасида координата бирлиги ва силжишни (OffsetX/Y/Z) текширинг.",
                                                      "Точки ЛИРА не совпали с выбранной плитой. Проверьте единицы координат и смещение (OffsetX/Y/Z) в окне «ЛИРА → Revit».")
                        + (warn.Count > 0 ? "\n\n" + string.Join("\n", warn.Take(10)) : ""));
                    return Result.Cancelled;
                }

                // 4. Зоналаш: схемалар энвелопи
                var env = ZoneEnvelopeBuilder.Build(schemes, Math.Max(10.0, Math.Min(s.ToleranceMm, 100.0)));
                var grid = env.Points;

                // Фон арматурасининг Ø ва қадами моделдан аниқланади (топилмаса Ø10/200).
                SlabInfo slab = LiraZoneRevit.ReadSlab(doc, host);
                BackgroundDetect bg = LiraZoneRevit.DetectBackground(doc, slab);
                var bgLayers = new LayerBackground[4];
                var bgNotes = new List<string>();
                for (int i = 0; i < 4; i++)
                {
                    // Each layer starts at Ø10/200 and is overwritten only when detection found
                    // that layer with a positive diameter and step. Only the overwritten layers
                    // appear in the note shown to the user.
                    bgLayers[i] = new LayerBackground { Dia = 10, Step = 200 };
                    if (bg.Found(i) && bg.Dia[i] > 0 && bg.Step[i] > 0)
                    { bgLayers[i].Dia = bg.Dia[i]; bgLayers[i].Step = bg.Step[i]; bgNotes.Add(SlabLayers.Name((SlabLayer)i) + " Ø" + ZoneMath.F(bg.Dia[i], "0") + "/" + ZoneMath.F(bg.Step[i], "0")); }
                }
                string bgInform = bgNotes.Count > 0
                    ? Lang.Pick("Моделдаги фон: ", "Фон в модели: ") + string.Join(", ", bgNotes) + Lang.Pick(". Қўшимча стерженлар фон стерженлари орасига, шу текисликка қўйилади.", ". Доп. стержни ставятся между фоновыми, в той же плоскости.")
                    : Lang.Pick("Моделда фон арматураси топилмади — фонни аввал «Плита арматуралаш» ёки «LIRA → Revit» билан қўйинг; қўшимчалар ҳимоя қатламидан ҳисобланган текисликка қўйилади.",
                                "Фоновое армирование в модели не найдено — сначала поставьте фон через «Армирование плиты» или «ЛИРА → Revit»; доп. стержни ставятся в плоскость по защитному слою.");
                int cc = slab.ConcreteClass;
                // Maps a bar diameter in mm to an anchorage length in mm. The norm returns feet,
                // hence ×304.8; when no bar type exists for the diameter, it falls back to 35
                // diameters (12 mm gives 420 mm).
                Func<double, double> mapAnchor = dMm =>
                {
                    var bt = LiraApply.BarType(doc, dMm, null);
                    return bt != null ? PelraRel.Core.RebarNormsRevit.AnchorageLengthFt(bt, cc) * 304.8 : 35 * dMm;   // мм
                };

                // 5. Диалог ва таҳрир
                LiraApply.Reset();
                List<SlabZone> zones; List<EdgeItem> edges; double edgeCover; bool makeDocs; bool del;
                using (var form = new LiraZoneForm(Title + " — " + host.Name + " (ID " + host.Id.Value + ")", slab.Loops, grid, bgLayers, bgInform,
                    slab.AreaM2, slab.VolumeM3, mapAnchor))
                {
                    // Slab thickness is converted from feet to mm with a floor of 1 mm; for
                    // example, 0.65617 ft gives about 200 mm.
                    form.Smoothing.ThicknessMm = Math.Max(1.0, (slab.TopZ - slab.BottomZ) * 304.8);
                    form.Schemes.AddRange(schemes);
                    form.EnvelopeWarnings.AddRange(env.Warnings);
                    form.SyntheticData = syntheticData;
                    form.HostName = host.Name + " (ID " + host.Id.Value + ")";
                    form.ProjectName = doc.Title;
                    form.CoverTopMm = slab.CoverTop * 304.8;
                    form.CoverBottomMm = slab.CoverBottom * 304.8;
                    // The preview is drawn 15 mm above the top face; 0.015 m / 0.3048 converts
                    // that height to feet.
                    double previewZ = slab.TopZ + 0.015 / 0.3048;
                    form.RevitPreview = cells => { LiraZonePreview.Show(doc, cells, previewZ); uidoc.RefreshActiveView(); };
                    form.RevitPreviewClear = () => { LiraZonePreview.Clear(); uidoc.RefreshActiveView(); };
                    DialogResult dr;
                    // The finally block clears the preview however the form closes, even when it
                    // throws. Cleanup errors are swallowed so they cannot hide the form's own
                    // outcome.
                    try { dr = PelraRel.Core.UI.RevitOwner.Show(form); }
                    finally { try { LiraZonePreview.Clear(); uidoc.RefreshActiveView(); } catch { } }
                    if (dr != DialogResult.OK) return Result.Cancelled;

                    // Copies everything needed out of the form before the using block disposes it.
                    zones = form.Result.Zones.ToList(); edges = form.Edges.ToList(); edgeCover = form.EdgeParams.SideCoverMm; makeDocs = form.MakeDocs;
                    // The audit is written as soon as the form closes with OK, even if the user
                    // later cancels at the update summary.
                    LiraZoneAudit.Write(doc, host, form, env);   // тайёргарлик журнали
                    del = form.DeleteOld;
                    // The background the user edited replaces the detected one and feeds both the
                    // planner and Apply.
                    for (int i = 0; i < 4; i++) bgLayers[i] = form.Background[i];
                }

                // Қайта ишгa тушириш: олд PelraRel зоналарини мослаш (ўзгармаганига тегилмайди)
                var existing = LiraZoneStore.ReadExisting(host, out int manual);
                // Existing items are split by edge code. Ordinary zones are planned against the
                // form's zones, edge sets against the form's edges, and both results are merged
                // into one plan.
                var plan = ZoneUpdatePlanner.Plan(existing.Where(x => !EdgeEngine.IsEdgeCode(x.Code)), zones, bgLayers, 0.3);
                plan.Merge(EdgeUpdatePlanner.Plan(existing.Where(x => EdgeEngine.IsEdgeCode(x.Code)), edges));
                plan.ManualRebars = manual;

                // 6. Апдейт хулосаси
                if (existing.Count > 0)
                {
                    var upd = new PelraRel.Core.Localization.LTaskDialog(Title);
                    upd.MainInstruction = Lang.Pick("Олдинги PelraRel зоналари топилди — фақат ўзгарганлари янгиланади", "Найдены прежние зоны PelraRel — обновятся только изменённые");
                    upd.MainContent = Lang.Pick("Ўзгармаган: ", "Без изменений: ") + plan.Count(ZoneUpdateAction.Unchanged)
                        + Lang.Pick("\nЎзгарган (алмаштирилади): ", "\nИзменённые (заменяются): ") + plan.Count(ZoneUpdateAction.Changed)
                        + Lang.Pick("\nЯнги: ", "\nНовые: ") + plan.Count(ZoneUpdateAction.Added)
                        + Lang.Pick("\nКераксиз: ", "\nЛишние: ") + plan.Count(ZoneUpdateAction.Removed) + (del ? Lang.Pick(" (ўчирилади)", " (удаляются)") : Lang.Pick(" (қолдирилади)", " (остаются)"))
                        + (plan.Count(ZoneUpdateAction.Legacy) > 0 ? Lang.Pick("\nЭски версия зоналари (алмаштирилади): ", "\nЗоны старой версии (заменяются): ") + plan.Count(ZoneUpdateAction.Legacy) : "")
                        + Lang.Pick("\nҚўлда қўйилган арматура (тегилмайди): ", "\nРучная арматура (не затрагивается): ") + manual;
                    upd.CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;
                    upd.DefaultButton = TaskDialogResult.Ok;
                    // Lists up to 60 items that are not Unchanged, written as "Action: old → new",
                    // with "—" when an item has neither a new zone nor an edge.
                    upd.ExpandedContent = string.Join("\n", plan.Items.Where(i => i.Action != ZoneUpdateAction.Unchanged).Select(i => i.Action + ": " + (string.IsNullOrEmpty(i.OldCode) ? "" : i.OldCode + " → ") + (i.NewZone != null || i.Edge != null ? i.Code : "—")).Take(60));
                    if (upd.Show() != TaskDialogResult.Ok) return Result.Cancelled;
                }

                // 7. Apply + мавжуд PelraRel арматурасини янгилаш
                string calcId = LiraZoneStore.NewCalculationId();
                LiraZoneStore.ApplyResult result;
                using (var t = new Transaction(doc, "PelraRel: LIRA плита зоналари"))
                {
                    t.Start();
                    var fho = t.GetFailureHandlingOptions();
                    // The failures preprocessor must be attached before Start-time changes are
                    // made, so that join warnings raised during Apply pass through it.
                    fho.SetFailuresPreprocessor(new PelraRel._07_ModelTekshiruvi.JoinOrder.JoinWarningPreprocessor());
                    t.SetFailureHandlingOptions(fho);
                    try
                    {
                        string csum = string.Join("+", schemes.Select(x => x.Checksum));
                        result = LiraZoneStore.Apply(doc, slab, bg, bgLayers, plan, del, d => LiraApply.BarType(doc, d, null), calcId, csum, edgeCover);
                        t.Commit();
                    }
                    catch
                    {
                        // On any exception the transaction is rolled back if still open, then
                        // rethrown so the outer catch reports Failed and the model is left
                        // unchanged.
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        throw;
                    }
                }

                LiraZoneDocs.DocsResult docsRes = null;
                // Documentation runs in its own transaction, so its failure rolls back only the
                // documentation. The committed rebar stays, and the error becomes a warning in the
                // summary.
                if (makeDocs)
                {
                    using (var ct = new Transaction(doc, "PelraRel: LIRA зоналари оформлениеси"))
                    {
                        ct.Start();
                        try { docsRes = LiraZoneDocs.Build(doc, slab, zones, edges, bgLayers); ct.Commit(); }
                        catch (Exception ex2)
                        {
                            if (ct.HasStarted() && !ct.HasEnded()) ct.RollBack();
                            docsRes = new LiraZoneDocs.DocsResult();
                            docsRes.Warnings.Add(Lang.Pick("Оформление бекор қилинди (арматура сақланди): ", "Оформление отменено (арматура сохранена): ") + ex2.Message);
                        }
                    }
                }

                var summary = new PelraRel.Core.Localization.LTaskDialog(Title);
                // The updated/added figure is the number of zones plus edge sets the plan places.
                summary.MainInstruction = Lang.Pick("Зоналар: ", "Зоны: ") + zones.Count
                    + Lang.Pick(", контур/тешик наборлари: ", ", наборов контура/отверстий: ") + edges.Count
                    + Lang.Pick(" (янгиланган/қўшилган ", " (обновлено/добавлено ") + (plan.ToPlace().Count + plan.ToPlaceEdges().Count) + ")";
                summary.MainContent = Lang.Pick("Янги арматура наборлари: ", "Новых наборов арматуры: ") + result.Sets + Lang.Pick(", стерженлар: ", ", стержней: ") + result.Bars
                    + Lang.Pick("\nЎзгармай қолган наборлар: ", "\nНаборов без изменений: ") + result.Retagged
                    + Lang.Pick("\nЎчирилган наборлар: ", "\nУдалено наборов: ") + result.Deleted
                    + Lang.Pick("\nҚўлда қўйилган арматура тегилмади: ", "\nРучная арматура не затронута: ") + manual
                    + Lang.Pick("\nҲисоб ID: ", "\nID расчёта: ") + calcId;
                if (docsRes != null)
                {
                    summary.MainContent = summary.MainContent + Lang.Pick("\nКўринишлар: ", "\nВиды: ")
                        + (docsRes.Views.Count > 0 ? string.Join(", ", docsRes.Views) : Lang.Pick("янгиланди", "обновлены"))
                        + Lang.Pick("; аннотациялар: ", "; аннотаций: ") + docsRes.Annotations
                        + (docsRes.ManualRequired.Count > 0 ? Lang.Pick("; қўлда оформление керак: ", "; требует ручного оформления: ") + docsRes.ManualRequired.Count : "");
                }
                // Merges Apply warnings, documentation items and reading warnings, drops
                // duplicates, and caps the list at 40 lines.
                var notes = result.Warnings
                    .Concat(docsRes != null ? docsRes.ManualRequired.Concat(docsRes.Warnings) : Enumerable.Empty<string>())
                    .Concat(warn).Distinct().Take(40).ToList();
                if (notes.Count > 0) summary.ExpandedContent = string.Join("\n", notes);
                summary.Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Unexpected errors are shown through the reporter, and their text goes back to
                // Revit through message.
                PelraRel.Core.Feedback.ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Allows only Floor elements, which in Revit include foundation slabs. AllowReference
        /// returns false, so faces and edges cannot be picked.
        /// </summary>
        private sealed class SlabFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Floor;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
