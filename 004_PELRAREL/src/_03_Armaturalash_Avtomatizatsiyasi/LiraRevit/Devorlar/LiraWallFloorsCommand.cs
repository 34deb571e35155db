/*
 * Runs a Revit command that takes preselected or picked walls and can add matching walls stacked
 * on other levels. It reads one or more LIRA export files and builds one reinforcement row per
 * wall. CollectInputs matches export rows to walls and calls Input and AddPoints for each wall.
 * The form then returns rows with the final bar choices. Walls whose stored fingerprint equals
 * their row's fingerprint are skipped unless the form forces all, and the rest go to
 * LiraRevitCommand.RunModules. Fingerprints are written to extensible storage only after that call
 * succeeds, so later runs can recognise unchanged walls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Devorlar
{
    /// <summary>
    /// Стены по этажам по ЛИРА — для КАЖДОГО этажа ОТДЕЛЬНО (одна стена = одна строка).
    /// Точки нескольких схем объединяются огибающей; стены с неизменённым армированием
    /// (по сохранённому отпечатку) пропускаются.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LiraWallFloorsCommand : IExternalCommand
    {
        /// <summary>
        /// Identifies the extensible storage schema shared by GetSchema, ReadFingerprint and
        /// WriteFingerprint; with a different value, fingerprints stored earlier would no longer be
        /// found and every wall would be processed again.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("3A9D2E71-6C4B-4F08-B5E2-91C7D04A6F13");
        private static string Title => PelraRel.Core.Localization.Lang.Pick("PelraRel — Девор қаватлар бўйича (ЛИРА)", "PelraRel — Стены по этажам (ЛИРА)");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            try
            {
                // Preselection comes first and non-wall elements are dropped; if nothing remains,
                // PickObjects prompts, and cancelling the pick throws OperationCanceledException,
                // which the catch below turns into Cancelled.
                var walls = uiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
                if (walls.Count == 0)
                    walls = uiDoc.Selection.PickObjects(ObjectType.Element, new WallFilter(),
                        PelraRel.Core.Localization.Lang.Pick("Девор/пилонларни танланг (Finish — тугатиш)", "Выберите стены/пилоны (Готово — завершить)"))
                        .Select(r => doc.GetElement(r)).OfType<Wall>().ToList();
                if (walls.Count == 0) return Result.Cancelled;

                // Такие же стены на других этажах (тот же участок плана и толщина).
                var all = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                    .Where(w => w.Location is LocationCurve).ToList();
                // Collects walls from other levels that SameStack matches with any selected wall,
                // excluding walls already selected.
                var stack = new List<Wall>();
                foreach (var w in walls)
                    stack.AddRange(all.Where(o => o.Id != w.Id && !walls.Any(x => x.Id == o.Id) && SameStack(o, w)));
                // A wall matching several selected walls is added once per match, so duplicates
                // are removed by id before counting.
                stack = stack.GroupBy(x => x.Id).Select(g => g.First()).ToList();
                if (stack.Count > 0)
                {
                    var r = new PelraRel.Core.Localization.LTaskDialog(Title)
                    {
                        MainInstruction = PelraRel.Core.Localization.Lang.Pick("Бошқа қаватларда устма-уст деворлар топилди: ", "На других этажах найдены такие же стены: ") + stack.Count,
                        MainContent = PelraRel.Core.Localization.Lang.Pick("Уларни ҳам таҳлилга қўшайми? (мультивыбор барча қаватлар бўйича)", "Добавить их в анализ? (мультивыбор по всем этажам)"),
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel,
                        DefaultButton = TaskDialogResult.Yes
                    }.Show();
                    // Cancel stops the command, No keeps only the original selection, and Yes
                    // appends the stacked walls.
                    if (r == TaskDialogResult.Cancel) return Result.Cancelled;
                    if (r == TaskDialogResult.Yes) walls.AddRange(stack);
                }

                var settings = LiraSettings.Load();
                // НЕСКОЛЬКО схем — берём их огибающую: по каждой точке наибольшее требование.
                List<string> files;
                using (var dlg = new OpenFileDialog
                {
                    Title = PelraRel.Core.Localization.Lang.Pick("LIRA универсал экспорти (бир нечта схема танласа бўлади)", "Универсальный экспорт ЛИРА (можно несколько схем)"),
                    Filter = "LIRA (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|*.*|*.*",
                    Multiselect = true
                })
                {
                    // An unusable stored path makes GetDirectoryName throw; the exception is
                    // ignored and the dialog opens in its default folder.
                    try { if (!string.IsNullOrEmpty(settings.FilePath)) dlg.InitialDirectory = System.IO.Path.GetDirectoryName(settings.FilePath); } catch { }
                    if (dlg.ShowDialog(RevitOwner.Instance) != DialogResult.OK) return Result.Cancelled;
                    files = dlg.FileNames.ToList();
                    // Only FileName, the first selected file, is saved, so the next run starts in
                    // that file's folder.
                    settings.FilePath = dlg.FileName;
                    settings.Save();
                }

                var notes = new List<string>();
                // Reading and matching messages go into notes, which the form displays.
                var inputs = CollectInputs(doc, walls, settings, files, notes);
                List<WallFloorRow> rows;
                bool force;
                using (var form = new LiraWallFloorsForm(Title, inputs, notes))
                {
                    if (RevitOwner.Show(form) != DialogResult.OK) return Result.Cancelled;
                    rows = form.Rows;
                    force = form.ForceAll;
                }

                var demands = new List<LiraHostDemand>();
                int skipped = 0;
                foreach (var r in rows)
                {
                    // Rows are tied back to walls through Input.Key, the wall id as a string set
                    // in Input.
                    var w = walls.First(x => x.Id.Value.ToString() == r.Input.Key);
                    // ReadFingerprint gives null when nothing was stored, so a wall is skipped
                    // only when its stored fingerprint equals the row's.
                    if (!force && ReadFingerprint(w) == r.Fingerprint)
                    {
                        skipped++;
                        continue;
                    }

                    // Each remaining wall becomes a demand carrying the final bar diameter and
                    // spacing for both directions. Required areas are rounded to whole mm²/m in
                    // DemandText.
                    demands.Add(new LiraHostDemand
                    {
                        Entity = LiraEntity.Wall,
                        Host = w,
                        Ok = true,
                        Proposal = new LiraWallProposal
                        {
                            VerticalDiameterMm = r.VertFinal.Dia,
                            VerticalStepMm = r.VertFinal.Step,
                            HorizontalDiameterMm = r.HorFinal.Dia,
                            HorizontalStepMm = r.HorFinal.Step
                        },
                        DemandText = $"V {r.VertReq:0}, H {r.HorReq:0} мм²/м",
                        ProposalText = r.VertFinal.Text + " / " + r.HorFinal.Text
                    });
                }

                // When every wall was skipped, the command reports the skip count and succeeds
                // without changing the model.
                if (demands.Count == 0)
                {
                    PelraRel.Core.Localization.LTaskDialog.Show(Title, PelraRel.Core.Localization.Lang.Pick("Ҳамма деворлар арматураси ўзгармаган (", "Армирование всех стен не изменилось (") + skipped + PelraRel.Core.Localization.Lang.Pick(") — ҳеч нарса қилинмади.", ") — ничего не сделано."));
                    return Result.Succeeded;
                }
                var res = LiraRevitCommand.RunModules(commandData, elements, demands, Title, ref message);
                // Fingerprints are written only on success and in a transaction separate from
                // RunModules, so walls from a failed run are processed again next time.
                if (res == Result.Succeeded)
                    using (var tx = new Transaction(doc, "PelraRel: девор қаватлар — белги"))
                    {
                        tx.Start();
                        foreach (var d in demands)
                        {
                            var r = rows.First(x => x.Input.Key == d.Host.Id.Value.ToString());
                            WriteFingerprint(d.Host, r.Fingerprint);
                        }
                        tx.Commit();
                    }
                if (skipped > 0) PelraRel.Core.Localization.LTaskDialog.Show(Title, PelraRel.Core.Localization.Lang.Pick("Ўзгармаган деворлар ўтказиб юборилди: ", "Пропущено неизменённых стен: ") + skipped);
                return res;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Та же стена в плане на другом этаже: прямые, концы совпадают (в любом порядке), толщина совпадает.</summary>
        private static bool SameStack(Wall a, Wall b)
        {
            // Revit lengths are in feet, and 5/304.8 converts 5 mm; for example, widths of 200 mm
            // and 204 mm pass.
            if (Math.Abs(a.Width - b.Width) > 5.0 / 304.8) return false; // допуск толщины 5 мм
            // Only walls located by a straight line can match, so arc walls never form a stack.
            if (!(a.Location is LocationCurve la) || !(b.Location is LocationCurve lb) ||
                !(la.Curve is Line ca) || !(lb.Curve is Line cb)) return false;
            // Z is dropped so that walls on different levels are compared in plan only.
            Func<XYZ, XYZ> flat = p => new XYZ(p.X, p.Y, 0);
            double tol = 50.0 / 304.8;                                         // допуск концов 50 мм
            var a0 = flat(ca.GetEndPoint(0)); var a1 = flat(ca.GetEndPoint(1));
            var b0 = flat(cb.GetEndPoint(0)); var b1 = flat(cb.GetEndPoint(1));
            // The ends are accepted in either order, so a wall drawn A→B on one level matches a
            // wall drawn B→A on another.
            return (a0.DistanceTo(b0) < tol && a1.DistanceTo(b1) < tol) ||
                   (a0.DistanceTo(b1) < tol && a1.DistanceTo(b0) < tol);
        }

        /// <summary>Канонический ключ СТОПКИ: одинаковые стены на разных этажах дают один ключ.
        /// Концы упорядочены детерминированно и привязаны по 50 мм;
        /// толщина — до мм. Без привязки к уровню.</summary>
        private static string StackKey(Wall w)
        {
            // Walls without a straight location line get an id-based key and never share a stack
            // with another wall.
            if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line ln)) return "W" + w.Id.Value;
            var p = ln.GetEndPoint(0);
            var q = ln.GetEndPoint(1);
            // Orders the endpoints by X, then by Y, so both drawing directions produce the same
            // key; X values within 1e-6 ft count as equal.
            if (q.X < p.X - 1e-6 || (Math.Abs(q.X - p.X) < 1e-6 && q.Y < p.Y))
            {
                var t = p; p = q; q = t;
            }

            // Turns feet into a 50 mm grid index; for example, 1234 mm gives 24.68, which rounds
            // to 25.
            Func<double, string> bind = v => Math.Round(v * 304.8 / 50.0).ToString("0", CultureInfo.InvariantCulture);
            return "(" + bind(p.X) + "," + bind(p.Y) + ")-(" + bind(q.X) + "," + bind(q.Y) + ") t" +
                   Math.Round(w.Width * 304.8);
        }

        /// <summary>Исходные данные строки: уровень, отметка низа, толщина, длина и высота стены
        /// (по габариту, без него — 3000 мм).</summary>
        internal static WallFloorInput Input(Document doc, Wall w, LiraSettings s)
        {
            // When the level is missing, the name shows "?" and the elevation uses 0 plus the base
            // offset.
            var level = doc.GetElement(w.LevelId) as Level;
            var baseOff = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
            var box = w.get_BoundingBox(null);
            // Height is the full vertical extent of the bounding box in mm, or 3000 when the wall
            // has no box.
            var heightMm = box != null ? (box.Max.Z - box.Min.Z) * 304.8 : 3000;
            var curve = (w.Location as LocationCurve).Curve;
            return new WallFloorInput
            {
                Key = w.Id.Value.ToString(),
                StackKey = StackKey(w),
                LevelName = level?.Name ?? "?",
                ElevationMm = ((level?.Elevation ?? 0) + baseOff) * 304.8,
                ThicknessMm = w.Width * 304.8,
                LengthMm = curve.Length * 304.8,
                HeightMm = heightMm
            };
        }

        /// <summary>Точки армирования одной стены С ПРИВЯЗКОЙ ПО КООРДИНАТАМ.</summary>
        internal static void AddPoints(WallFloorInput inp, Wall w, List<LiraRow> rows, LiraSettings s)
        {
            // Coordinate offsets come from the settings returned by LiraAlignment.Effective for
            // this document, not from the settings passed in.
            s = LiraAlignment.Effective(w.Document, s);
            var curve = (w.Location as LocationCurve).Curve;
            var lc = curve.GetEndPoint(0);                        // начало стены
            // Unit direction from the wall start to its end; each export point is projected onto
            // it.
            var d = (curve.GetEndPoint(1) - lc).Normalize();
            var spots = new Dictionary<string, double[]>();       // slot -> [l, z, V, H] (макс)
            foreach (var r in rows)
            {
                var xm = (r.X + s.OffsetXMm) / 304.8;
                var ym = (r.Y + s.OffsetYMm) / 304.8;
                var zm = (r.Z + s.OffsetZMm) / 304.8;
                // The plan vector from the wall start to the export point; its dot product with
                // the direction gives the distance along the wall. For example, a start at (0,0),
                // direction (1,0) and point X 1500 mm give l = 1500. Points beyond the wall ends
                // give values below 0 or above the length, and these are kept as they are.
                var v = new XYZ(xm - lc.X, ym - lc.Y, 0);
                var l = (v.X * d.X + v.Y * d.Y) * 304.8;          // вдоль стены, мм
                var z = zm * 304.8;                                // отметка, мм
                // Vertical demand is the largest of the four vertical-type area fields; horizontal
                // demand is taken the same way from its four fields.
                var vT = Math.Max(Math.Max(r.AsVerticalExterior, r.AsVerticalInterior), Math.Max(r.AS3, r.AS4));
                var hN = Math.Max(Math.Max(r.AsHorizontalExterior, r.AsHorizontalInterior), Math.Max(r.AS1, r.AS2));
                // Rows are grouped into 10 mm cells along the wall and in height; for example, l =
                // 1234 and z = 3006 give key "123:301". The first row in a cell sets l and z, and
                // later rows only raise V and H.
                var key = Math.Round(l / 10.0) + ":" + Math.Round(z / 10.0);  // та же точка (±10 мм) — макс.
                if (spots.TryGetValue(key, out var s0)) { s0[2] = Math.Max(s0[2], vT); s0[3] = Math.Max(s0[3], hN); }
                else spots[key] = new[] { l, z, vT, hN };
            }
            inp.Points.AddRange(spots.Values);
        }

        // ---- сохранение в модели ----

        private static Schema GetSchema()
        {
            // Reuses a schema already registered in the session and builds it only when the lookup
            // finds nothing.
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;
            var sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName("PelraRel_LiraWallFloors");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField("Fingerprint", typeof(string));
            sb.AddSimpleField("UpdatedAt", typeof(string));
            return sb.Finish();
        }
        public static string ReadFingerprint(Element w)
        {
            // Any exception, or an absent or invalid entity, gives null, which the caller treats
            // as "no fingerprint".
            try { var se = Schema.Lookup(SchemaGuid); if (se == null) return null; var e = w.GetEntity(se); return e != null && e.IsValid() ? e.Get<string>("Fingerprint") : null; }
            catch { return null; }
        }
        public static void WriteFingerprint(Element w, string fp)
        {
            // A null fingerprint is stored as an empty string, and UpdatedAt records local time.
            // This must run inside an open transaction, as it does in Execute, and any exception
            // is swallowed, leaving the wall unmarked.
            try { var e = new Entity(GetSchema()); e.Set<string>("Fingerprint", fp ?? ""); e.Set<string>("UpdatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); w.SetEntity(e); }
            catch { }
        }

        private sealed class WallFilter : ISelectionFilter
        {
            /// <summary>
            /// Lets the user pick only walls; reference-level picks are refused.
            /// </summary>
            public bool AllowElement(Element e) => e is Wall;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>ВСЕ схемы (несколько файлов): для каждой стены берём
        /// ОГИБАЮЩУЮ всех схем — по каждой точке наибольшее требование.</summary>
        internal static List<WallFloorInput> CollectInputs(Document doc, List<Wall> walls, LiraSettings s,
            List<string> files, List<string> notes)
        {
            // Rows from every file collect under the same wall, so AddPoints sees all schemes
            // together and keeps the maximum per point cell, which gives the envelope.
            var byWall = new Dictionary<ElementId, List<LiraRow>>();
            var anySynth = false;
            foreach (var f in files)
            {
                // Only wall rows that have coordinates are kept for matching.
                var rows = LiraAlignment.Read(doc, f, s, notes).Where(r => r.Entity == LiraEntity.Wall && r.HasPoint).ToList();
                // A "SYNTH" marker in a file name or an element id adds a warning at the top of
                // the notes.
                if (System.IO.Path.GetFileName(f).IndexOf("SYNTH", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rows.Any(r => (r.ElementId ?? "").StartsWith("SYNTH", StringComparison.OrdinalIgnoreCase))) anySynth = true;
                foreach (var d in new LiraMatcher(doc, LiraAlignment.Effective(doc, s)).Match(rows))
                {
                    // Matches to walls outside the analysed set are discarded.
                    if (!walls.Any(w => w.Id == d.Host.Id)) continue;
                    if (!byWall.TryGetValue(d.Host.Id, out var list)) byWall[d.Host.Id] = list = new List<LiraRow>();
                    list.AddRange(d.Rows);
                }
            }
            if (anySynth) notes.Insert(0, PelraRel.Core.Localization.Lang.Pick("СИНТЕТИК (тест) маълумот — ҳақиқий ЛИРА натижаси эмас!", "СИНТЕТИЧЕСКИЕ (тестовые) данные — не реальный результат ЛИРА!"));
            if (files.Count > 1) notes.Add("Огибающая: " + files.Count + PelraRel.Core.Localization.Lang.Pick(" та схема", " схем(ы)"));
            var inputs = new List<WallFloorInput>();
            foreach (var w in walls)
            {
                var inp = Input(doc, w, s);
                // A wall with no matched rows still gets a row, with no points and with a note
                // naming its id.
                if (byWall.TryGetValue(w.Id, out var rows)) AddPoints(inp, w, rows, s);
                else notes.Add("ID " + w.Id.Value + PelraRel.Core.Localization.Lang.Pick(": ЛИРА нуқталари мос келмади.", ": точки ЛИРА не совпали."));
                inputs.Add(inp);
            }
            return inputs;
        }
    }
}
