/*
 * Creates extra rebar around door and window openings in walls and keeps a saved job on each
 * opening in step with that rebar. Detection, geometry and bar placement go to three services
 * built on the same document. The engine runs the whole batch in one transaction, with a
 * sub-transaction per opening, so a failing opening rolls back only its own changes. Each
 * successful opening stores its settings and a geometry stamp under the "ProemDevor" tool key.
 * Later calls use that record to flag openings as stale, restore settings into a store, or find
 * openings from selected rebar. In Add mode the engine remembers the bars it created, so a repeat
 * run on the same opening replaces only those bars.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings;
using DoorSettings = PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings.DoorSettings;
using WindowSettings = PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings.WindowSettings;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Engine
{
    public class DopArmaturaProemEngine
    {
        private readonly Document _document;
        private readonly ProemDetectorService _proemDetectorService;
        private readonly ProemGeometryService _proemGeometryService;
        private readonly ProemRebarService _proemRebarService;
        /// <summary>
        /// Maps an opening id to the unique ids of rebar this engine created for it in Add mode. It
        /// lives only in memory, so each new engine starts empty.
        /// </summary>
        private readonly Dictionary<ElementId, List<string>> _addedThisSession = new Dictionary<ElementId, List<string>>();
        /// <summary>
        /// This key is used both to load a job and to check job.Tool afterwards.
        /// </summary>
        public const string JobTool = "ProemDevor";

        /// <summary>Қайта таҳрир танлови. Default — Replace</summary>
        public ReeditChoice Choice { get; set; } = ReeditChoice.Replace;

        public DopArmaturaProemEngine(Document document)
        {
            _document = document;
            _proemDetectorService = new ProemDetectorService(document);
            _proemGeometryService = new ProemGeometryService(document);
            _proemRebarService = new ProemRebarService(document);
        }

        #region Проем Обнаружение

        /// <summary>
        /// Барча проемларни берилган деворлар ID разидан топиш
        /// </summary>
        /// <param name="wallIds">Девор ID лари. null бўлса, ҳамма деворлар текширилади.</param>
        public List<ProemInfo> GetProems(System.Collections.Generic.ICollection<ElementId> wallIds = null)
        {
            return _proemDetectorService.GetProems(wallIds);
        }

        #endregion

        #region Бетон арматура ҳисобот ва синхронизация

        /// <summary>Танланган арматура стерженлари тегишли бўлган очёклар</summary>
        public static List<FamilyInstance> OpeningsOfRebars(Document doc, System.Collections.Generic.IEnumerable<ElementId> picked)
        {
            var result = new List<FamilyInstance>();
            // Any exception is swallowed, and the method returns whatever openings were collected
            // before it.
            try
            {
                // UniqueIds are collected because saved jobs list their rebar by UniqueId, not by
                // ElementId.
                var rebarIds = new HashSet<string>();
                foreach (var id in picked)
                {
                    if (doc.GetElement(id) is Rebar r) rebarIds.Add(r.UniqueId);
                }
                if (rebarIds.Count == 0) return result;

                // The storage filter narrows the scan to family instances that carry data in the
                // job schema, before each job is loaded.
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                         .WherePasses(new ExtensibleStorageFilter(RebarJobStore.SchemaGuid)))
                {
                    RebarJob job = RebarJobStore.Load(el, JobTool);
                    if (job == null || job.Tool != JobTool || job.RebarUniqueIds == null) continue;
                    // An opening matches if any one of its recorded bars is among the selected
                    // rebar. Each element is visited once, so it is added at most once.
                    if (job.RebarUniqueIds.Any(rebarIds.Contains))
                        result.Add((FamilyInstance)el);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Геометрияси сақланган тамғадан фарқ қиладиган очёкларни эскирган деб белгилайди.
        /// </summary>
        public static void MarkChangedOpenings(Document doc, System.Collections.Generic.IEnumerable<Element> openings,
                                               Dictionary<ElementId, RebarJob> jobs)
        {
            try
            {
                var changed = new List<Element>();
                foreach (var op in openings)
                {
                    // Openings are skipped when they have no saved job or are already stale.
                    if (op == null || !jobs.TryGetValue(op.Id, out var job) || job == null || RebarSync.IsStale(op)) continue;
                    var s = new ProemJob();
                    SettingsCodec.Read(s, job.Settings, doc);
                    // An empty stored stamp never counts as a change. An equal stamp means the
                    // geometry is unchanged.
                    if (string.IsNullOrEmpty(s.GeometryStamp) || s.GeometryStamp == GeometryStamp(doc, op)) continue;
                    changed.Add(op);
                }
                if (changed.Count == 0) return;
                // A transaction is opened only when something must be marked, so an unchanged set
                // writes nothing to the document.
                using (Transaction t = new Transaction(doc, "PelraRel - Арматура синхронлаш"))
                {
                    t.Start();
                    foreach (var c in changed) RebarSync.MarkStale(c);
                    t.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts feet to whole millimetres as invariant text, so the stamp does not depend on
        /// culture. Example: 1 ft → 304.8 → "305". A shift below half a millimetre does not change
        /// the stamp.
        /// </summary>
        private static string Mm(double ft) => Math.Round(ft * 304.8).ToString("0", CultureInfo.InvariantCulture);
        private static string Box(BoundingBoxXYZ b)
            => "[" + Mm(b.Min.X) + "," + Mm(b.Min.Y) + "," + Mm(b.Min.Z) + ";"
               + Mm(b.Max.X) + "," + Mm(b.Max.Y) + "," + Mm(b.Max.Z) + "]";
        /// <summary>
        /// Builds "P[minX,minY,minZ;maxX,maxY,maxZ]" from the opening's box, adds "W" with the wall
        /// width, and adds "Z" with the wall's bottom and top when the host is a wall. Example: a
        /// box from (0,0,0) to (1,0.5,7) ft gives "P[0,0,0;305,152,2134]". Resizing the opening,
        /// the wall thickness or the wall height changes the stamp.
        /// </summary>
        public static string GeometryStamp(Document doc, Element opening)
        {
            try
            {
                BoundingBoxXYZ ob = opening?.get_BoundingBox(null);
                // An empty string comes back when there is no box or an exception occurs.
                if (ob == null) return "";
                string s = "P" + Box(ob);
                Wall host = (opening as FamilyInstance)?.Host as Wall;
                if (host != null)
                {
                    s += "W" + Mm(host.Width);
                    BoundingBoxXYZ wb = host.get_BoundingBox(null);
                    if (wb != null) s += "Z" + Mm(wb.Min.Z) + "," + Mm(wb.Max.Z);
                }
                return s;
            }
            catch { return ""; }
        }

        #endregion

        #region Арматура созламаларини тиклаш

        /// <summary>
        /// Очёкларда сақланган созламаларни store га тиклайди ва тикланганлар сонини қайтаради.
        /// Созламалар йўқ бўлса, ҳеч нарса қилмайди.
        /// </summary>
        public int RestoreSavedSettings(List<ProemInfo> proems, ProemSettingsStore store)
        {
            int restored = 0;
            // Null inputs return 0 without touching the store.
            if (proems == null || store == null) return 0;

            foreach (ProemInfo info in proems)
            {
                try
                {
                    Element proem = _document.GetElement(info.ElementId);
                    RebarJob job = RebarJobStore.Load(proem, JobTool);
                    if (job == null || job.Tool != JobTool) continue;
                    var js = new ProemJob();
                    SettingsCodec.Read(js, job.Settings, _document);
                    // A job with neither door nor window settings restores nothing and is not
                    // counted.
                    if (js.DoorSettings == null && js.WindowSettings == null) continue;
                    var s = new ProemSettings
                    {
                        ProemId = info.ElementId,
                        ProemType = info.ProemType,
                        DoorSettings = js.DoorSettings,
                        WindowSettings = js.WindowSettings
                    };
                    // Any settings already stored for this opening are overwritten.
                    store.IndividualSettings[info.ElementId] = s;
                    restored++;
                }
                catch { }
            }
            return restored;
        }

        #endregion

        #region Арматура Создание

        /// <summary>
        /// Проемлар учун арматура яратиш
        /// </summary>
        public ProemGenerationResult CreateRebars(List<ProemInfo> proems, ProemSettingsStore settingsStore)
        {
            var result = new ProemGenerationResult();

            // Input checks run before a transaction opens, so invalid input writes nothing.
            if (proems == null || proems.Count == 0)
            {
                result.Success = false;
                result.Message = "Проёмлар танланмаган.";
                return result;
            }

            if (settingsStore == null)
            {
                result.Success = false;
                result.Message = "SettingsStore топилмади.";
                return result;
            }

            // Асосий транзакция
            using (var transaction = new Transaction(_document, "Dop armatura proem"))
            {
                // One outer transaction covers the batch. Each opening nests its own
                // SubTransaction inside it.
                transaction.Start();

                var errors = new List<string>();
                var warnings = new List<string>();

                try
                {
                    foreach (var proem in proems)
                    {
                        if (proem == null)
                            continue;

                        // A failing opening is counted and described, and the loop continues with
                        // the next one.
                        string processError = CreateRebarsForProem(proem, settingsStore, result, warnings);
                        if (processError != null)
                        {
                            result.FailedCount++;
                            errors.Add($"{GetProemLabel(proem)}: {processError}");
                        }
                    }

                    // The transaction commits even if every opening failed. Failed openings have
                    // already rolled back their sub-transactions, so only successful work is kept.
                    transaction.Commit();

                    // Success means at least one opening succeeded. Example: 2 succeed and 1 fails
                    // → true.
                    result.Success = result.SuccessCount > 0;
                    result.Message = Lang.Pick(
                        $"Проёмлар: {result.SuccessCount} та муваффақиятли, {result.FailedCount} та хато. Яратилган арматура: {result.CreatedRebarCount} та.",
                        $"Проёмы: успешно — {result.SuccessCount}, с ошибкой — {result.FailedCount}. Создано стержней: {result.CreatedRebarCount}.");

                    if (errors.Count > 0)
                    {
                        // At most 15 errors are listed and the rest are counted. Example: 18
                        // errors show 15 lines plus "... яна 3 та".
                        result.Message += Lang.Pick("\n\nХатолар:\n", "\n\nОшибки:\n") + string.Join("\n", errors.Take(15).Select(x => "• " + x));
                        if (errors.Count > 15)
                            result.Message += $"\n... яна {errors.Count - 15} та";
                    }

                    if (warnings.Count > 0)
                    {
                        // Warnings are capped the same way, at 10.
                        result.Message += Lang.Pick("\n\nОгоҳлантиришлар:\n", "\n\nПредупреждения:\n") + string.Join("\n", warnings.Take(10).Select(x => "• " + x));
                        if (warnings.Count > 10)
                            result.Message += $"\n... яна {warnings.Count - 10} та";
                    }

                    return result;
                }
                catch
                {
                    // An exception outside per-opening handling, such as one from Commit, rolls
                    // back the whole batch and is rethrown.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();

                    throw;
                }
            }
        }

        /// <summary>
        /// Битта очёк учун SubTransaction ичида арматура яратиш (бир очёк хатоси қолганларини тўхтатмайди).
        /// Хато бўлса, хабар матни қайтарилади; муваффақиятда null.
        /// </summary>
        private string CreateRebarsForProem(ProemInfo proem, ProemSettingsStore settingsStore, ProemGenerationResult result, List<string> warnings)
        {
            // Missing settings count as a failure before any sub-transaction starts.
            var settings = settingsStore.GetSettings(proem);
            if (settings == null)
                return "созламалар топилмади.";

            using (var st = new SubTransaction(_document))
            {
                st.Start();
                try
                {
                    // Эски арматура — таҳрир ёки қўшимча танлов бўйича (RebarReedit)
                    Element proemEl = _document.GetElement(proem.ElementId);
                    RebarJob saved = RebarJobStore.Load(proemEl, JobTool);
                    // A job stored under another tool is treated as if there were none.
                    if (saved != null && saved.Tool != JobTool) saved = null;
                    var jobs = new List<RebarJob> { saved };
                    // Any Choice value other than Add is treated as Replace.
                    ReeditChoice choice = Choice == ReeditChoice.Add ? ReeditChoice.Add : ReeditChoice.Replace;
                    int deletedOld;
                    // In Add mode, earlier saved rebar stays. Only bars this engine created for
                    // this opening earlier in the session are deleted, so repeated Add runs
                    // replace their own bars instead of stacking them.
                    if (choice == ReeditChoice.Add)
                    {
                        deletedOld = 0;
                        if (_addedThisSession.TryGetValue(proem.ElementId, out var sess))
                        {
                            // The remembered unique ids are wrapped in a temporary job to look
                            // those rebars up in the document.
                            var again = new RebarJob { RebarUniqueIds = sess }.ExistingRebars(_document);
                            var againIds = again.Select(x => x.Id).ToList();
                            if (againIds.Count > 0)
                            {
                                _document.Delete(againIds);
                                deletedOld = againIds.Count;
                            }
                        }
                    }
                    else deletedOld = RebarReedit.DeleteOld(_document, jobs);
                    // The snapshot is taken after old bars are deleted and before new ones are
                    // made, so NewRebarUniqueIds can single out exactly the bars created here.
                    var baseline = RebarJobStore.SnapshotRebars(_document);

                    // Геометрия
                    ProemGeometryResult geometry;
                    // Type value 0 is handled as a door and any other value as a window, the same
                    // rule GetProemLabel uses.
                    if ((int)proem.ProemType == 0)
                        geometry = _proemGeometryService.GetGeometry(proem, settings.DoorSettings, null);
                    else
                        geometry = _proemGeometryService.GetGeometry(proem, null, settings.WindowSettings);

                    if (geometry == null)
                    {
                        st.RollBack();
                        // The geometry service's own error is preferred over the generic text.
                        return _proemGeometryService.LastError ?? "проём геометрияси аниқланмади.";
                    }
                    var rebarResult = _proemRebarService.CreateRebar(proem, geometry, settings);
                    if (rebarResult == null)
                    {
                        st.RollBack();
                        return "арматура яратилмади.";
                    }

                    // The result is added before Success is checked, so Results also holds failed,
                    // rolled-back attempts.
                    result.Results.Add(rebarResult);

                    if (!rebarResult.Success)
                    {
                        st.RollBack();
                        return rebarResult.Message;
                    }

                    // Созламаларни сақлаш («ProemDevor» тури)
                    List<string> sessionAdd = null;
                    // If the opening element no longer resolves, nothing is recorded and the
                    // session list is left unchanged.
                    if (proemEl != null)
                    {
                        sessionAdd = RebarJobStore.NewRebarUniqueIds(_document, baseline);
                        // The current geometry stamp is saved with the settings.
                        // MarkChangedOpenings later compares against it.
                        RebarReedit.Record(_document, new[] { proemEl }, JobTool,
                            ProemJob.From(settings, GeometryStamp(_document, proemEl)),
                            baseline, jobs, choice, null);
                    }

                    // This only commits the sub-transaction. The changes persist only when the
                    // outer transaction in CreateRebars commits.
                    st.Commit();

                    // Ушбу сессияда қўшилган арматурани эслаб қолиш
                    if (choice == ReeditChoice.Add && sessionAdd != null)
                        _addedThisSession[proem.ElementId] = sessionAdd;

                    // Эски арматура ўчирилган бўлса — хабар
                    if (deletedOld > 0)
                        warnings.Add(GetProemLabel(proem) + ": эски арматура алмаштирилди (" + deletedOld + " та элемент ўчирилди).");

                    // Per-bar errors from an opening that succeeded become warnings, not failures.
                    if (rebarResult.Errors.Count > 0)
                        warnings.Add($"{GetProemLabel(proem)}: {string.Join("; ", rebarResult.Errors)}");

                    result.SuccessCount++;
                    result.CreatedRebarCount += rebarResult.CreatedRebarCount;
                    return null;
                }
                catch (Exception ex)
                {
                    // Only a sub-transaction that is still open is rolled back. The exception
                    // message becomes this opening's error, and the batch goes on.
                    if (st.GetStatus() == TransactionStatus.Started)
                        st.RollBack();
                    return ex.Message;
                }
            }
        }

        private static string GetProemLabel(ProemInfo proem)
        {
            // Example: a door with type "D1" and id 123 gives "Эшик «D1» (Id 123)".
            string type = (int)proem.ProemType == 0 ? "Эшик" : "Дераза";
            string name = string.IsNullOrWhiteSpace(proem.TypeName) ? string.Empty : $" «{proem.TypeName}»";
            return $"{type}{name} (Id {proem.ElementId?.Value})";
        }

        #endregion
        /// <summary>ProemJob — очёкда сақланадиган созламалар объекти</summary>
        public sealed class ProemJob
        {
            public ProemType ProemType { get; set; }
            public DoorSettings DoorSettings { get; set; }
            public WindowSettings WindowSettings { get; set; }
            /// <summary>
            /// Holds the GeometryStamp value taken when the job was saved.
            /// </summary>
            public string GeometryStamp { get; set; }
            public static ProemJob From(ProemSettings s, string stamp)
            {
                // Copies the settings references and the stamp into a new job object.
                return new ProemJob { ProemType = s.ProemType, DoorSettings = s.DoorSettings, WindowSettings = s.WindowSettings, GeometryStamp = stamp };
            }
        }
    }
}
