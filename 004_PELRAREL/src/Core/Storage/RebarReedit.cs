/*
 * Lets a reinforcement tool be run again on hosts that already carry a stored PelraRel job.
 * FindJobs loads the matching job for each host. Ask lets the user choose Replace, Add or Cancel.
 * RestoreSettings fills the form object from the first host's stored settings through
 * SettingsCodec. For Replace, DeleteOld removes the old bars and the couplers tied to them. After
 * the new bars exist, Record saves one shared job to every host; it uses the id set taken before
 * creation to tell new bars from old ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel.Core.Storage
{
    /// <summary>Повторный запуск армирования на элементе, уже армированном PelraRel: форма
    /// открывается со старыми настройками, а новая арматура либо заменяет старую, либо
    /// ставится поверх.</summary>
    public static class RebarReedit
    {
        /// <summary>Задание PelraRel с этим именем команды-инструмента на каждом элементе (не больше одного
        /// на пару элемент+инструмент).</summary>
        public static Dictionary<ElementId, RebarJob> FindJobs(IEnumerable<Element> hosts, string tool)
        {
            var map = new Dictionary<ElementId, RebarJob>();
            foreach (Element h in hosts)
            {
                RebarJob j = RebarJobStore.Load(h, tool);
                // Only a job whose Tool equals the requested tool exactly is kept. A null or
                // foreign job leaves the host out of the map, and a repeated host Id keeps the
                // last job loaded.
                if (j != null && j.Tool == tool) map[h.Id] = j;
            }
            return map;
        }

        /// <summary>TaskDialog для повторного запуска. None — ни одного прежнего задания (его
        /// обычный путь), Cancel — отмена. По умолчанию — Replace.</summary>
        public static ReeditChoice Ask(string title, int withJob, int total, IEnumerable<Element> hosts = null)
        {
            // Zero or a negative count means no host has a job, so no dialog is shown and the
            // caller follows its normal first-run path.
            if (withJob <= 0) return ReeditChoice.None;
            // With total 1 the single-element wording is used whatever withJob is. With total 5
            // and withJob 2 the text reads "of 5 selected, 2", followed by the "previously
            // reinforced" suffix.
            string head = (total == 1 ? Lang.Pick("Бу элемент", "Этот элемент")
                                      : Lang.Pick("Танланган " + total + " тадан " + withJob + " таси",
                                                  "Из " + total + " выбранных " + withJob))
                        + Lang.Pick(" аввал PelraRel билан арматураланган", " ранее армирован(ы) через PelraRel");
            var dlg = new LTaskDialog(title)
            {
                MainInstruction = head,
                MainContent = Lang.Pick("Олдинги созламалар формада тикланади. Ўзгартириб «OK» босинг.",
                                        "Прежние настройки восстановятся в окне. Измените их и нажмите «OK»."),
                CommonButtons = TaskDialogCommonButtons.Cancel,
            };
            // элементы, изменённые после армирования, — предупреждение в начале текста
            int stale = RebarSync.CountStale(hosts);
            // The stale warning is put in front of the restore hint, so it is the first thing in
            // the content.
            if (stale > 0)
                dlg.MainContent = "⚠ " + Lang.Pick(stale + " таси арматуралангандан кейин ўзгарган — «Таҳрирлаш» билан арматурани янгиланг.",
                                                   stale + " изменено после армирования — обновите арматуру через «Редактировать».")
                                + "\n\n" + dlg.MainContent;
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                Lang.Pick("Таҳрирлаш (эски арматурани алмаштириш)", "Редактировать (заменить старую арматуру)"),
                Lang.Pick("Эски стерженлар ўчирилади, янги созламалар билан қайта яратилади. Марка ва лист жадваллари сақланади.",
                         "Старые стержни удаляются и создаются заново с новыми настройками. Марка и спецификации на листе сохраняются."));
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                Lang.Pick("Устига қўшиш", "Добавить поверх"),
                Lang.Pick("Эски арматурага тегилмайди, охирги ишлатилган созламалар билан янги арматура қўшилади.",
                         "Старая арматура не затрагивается, добавляется новая с последними использованными настройками."));
            dlg.DefaultButton = TaskDialogResult.CommandLink1;
            TaskDialogResult r = dlg.Show();
            if (r == TaskDialogResult.CommandLink1) return ReeditChoice.Replace;
            if (r == TaskDialogResult.CommandLink2) return ReeditChoice.Add;
            // Any result other than the two command links counts as Cancel, including the Cancel
            // button and closing the dialog.
            return ReeditChoice.Cancel;
        }

        /// <summary>Предзаполнить форму старыми настройками (из первого элемента с заданием).
        /// Возвращает не найденные в проекте типы арматуры.</summary>
        public static List<string> RestoreSettings(object target, IEnumerable<Element> hosts,
            Dictionary<ElementId, RebarJob> jobs, Document doc)
        {
            // The first host in hosts order that has a job is used, not the first map entry. Other
            // hosts' settings are ignored, and with no such host the form keeps its values and an
            // empty list is returned.
            RebarJob first = hosts.Where(h => jobs.ContainsKey(h.Id)).Select(h => jobs[h.Id]).FirstOrDefault();
            return first == null ? new List<string>() : SettingsCodec.Read(target, first.Settings, doc);
        }

        public static void WarnMissingBars(string title, List<string> missing)
        {
            // A null or empty list shows nothing.
            if (missing != null && missing.Count > 0)
                LTaskDialog.Show(title, "Олдинги созламалардаги қуйидаги арматура турлари лойиҳада топилмади, формада қайта танланг:\n" + string.Join(", ", missing));
        }

        /// <summary>Удаляет старую PelraRel-арматуру и соединители; возвращает число удалённых стержней.</summary>
        public static int DeleteOld(Document doc, IEnumerable<RebarJob> oldJobs)
        {
            // Bars from every non-null job that still exist are collected, and Distinct makes a
            // bar listed by two jobs appear once.
            var targets = oldJobs.Where(j => j != null).SelectMany(j => j.ExistingRebars(doc))
                                 .Select(e => e.Id).Distinct().ToList();
            if (targets.Count == 0) return 0;
            var set = new HashSet<ElementId>(targets);
            var couplersToDelete = new List<ElementId>();
            // Every coupler in the document is scanned, and a coupler that references any bar in
            // the set is deleted before the bars.
            foreach (RebarCoupler c in new FilteredElementCollector(doc).OfClass(typeof(RebarCoupler)).Cast<RebarCoupler>())
            {
                // A coupler whose coupled data cannot be read is skipped and left in place.
                try
                {
                    var refs = c.GetCoupledReinforcementData();
                    if (refs != null && refs.OfType<RebarReinforcementData>().Any(r => set.Contains(r.RebarId)))
                        couplersToDelete.Add(c.Id);
                }
                catch { }
            }
            if (couplersToDelete.Count > 0) doc.Delete(couplersToDelete);
            // стержни, удалённые вместе с соединителями, уже не существуют — без отбора
            // Document.Delete со списком, в котором такой id, кидает исключение
            targets = targets.Where(id => doc.GetElement(id) != null).ToList();
            if (targets.Count > 0) doc.Delete(targets);
            // The count covers only bars deleted in the second call, so bars already removed with
            // their couplers are not counted.
            return targets.Count;
        }

        /// <summary>Фиксирует задание: вместо прежней арматуры (Replace) или поверх неё (Add).</summary>
        public static List<ElementId> Record(Document doc, IEnumerable<Element> hosts, string tool,
            object settings, HashSet<ElementId> before, IEnumerable<RebarJob> oldJobs,
            ReeditChoice choice, string mark)
        {
            // These are the unique ids of rebar that was not in before, that is, the bars just
            // created.
            List<string> newKeys = RebarJobStore.NewRebarUniqueIds(doc, before);
            IEnumerable<string> all = newKeys;
            // With Add the job lists the surviving old bars plus the new ones. With Replace it
            // lists only new bars, since the old ones were deleted.
            if (choice == ReeditChoice.Add)
                all = oldJobs.Where(j => j != null).SelectMany(j => j.ExistingRebars(doc))
                             .Select(e => e.UniqueId).Concat(newKeys);
            // One job object is built and saved to every host, so all hosts share the same
            // settings text and the same bar list.
            var job = new RebarJob
            {
                Tool = tool,
                Settings = SettingsCodec.Write(settings, doc),
                RebarUniqueIds = all.Distinct().ToList(),
                Mark = mark,
                PluginVersion = PluginVersion(),
                CreatedUtc = DateTime.UtcNow,
            };
            foreach (Element h in hosts) RebarJobStore.Save(h, job);
            // Only new bars that still resolve in the document are returned; old bars kept under
            // Add are not included.
            return newKeys.Select(u => doc.GetElement(u)).Where(e => e != null).Select(e => e.Id).ToList();
        }

        /// <summary>Для выбранной арматуры возвращает элемент-хозяина; при ошибке — сам элемент.</summary>
        public static Element HostOrSelf(Document doc, Element e)
        {
            Rebar rb = e as Rebar;
            // Elements that are not rebar are returned unchanged.
            if (rb == null) return e;
            // If reading the host throws, the rebar itself is returned. A null from GetElement is
            // passed through as null.
            try { return doc.GetElement(rb.GetHostId()); } catch { return e; }
        }

        private static string PluginVersion()
        {
            // Any failure reading the version stores an empty string in the job.
            try { return PelraRel.Core.Updates.UpdateManager.CurrentVersion.ToString(); }
            catch { return ""; }
        }
    }
}
