using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelraRel._08_CDE.Models;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// Revit varaqlarini CDE proyektining ish rejasi bilan sinxronlash.
    /// «Sinxronlash» varaqlar raqamini, nomini, varaqdagi ko'rinishlar sonini
    /// va modelni yuboradi.
    /// </summary>
    public static class CdeWorkPlanSync
    {
        /// <summary>Loyihadagi (shablon bo'lmagan) varaqlar — JSON uchun yig'iladi.</summary>
        public static List<CdeRevitSheetDto> Collect(Autodesk.Revit.DB.Document doc)
        {
            var list = new List<CdeRevitSheetDto>();
            foreach (ViewSheet vs in new FilteredElementCollector(doc)
                                       .OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                // IsPlaceholder — o'rinbosar varaqlar; ular sonni o'zgartirib yuboradi.
                if (vs.IsPlaceholder || vs.IsTemplate) continue;
                int views = 0;
                // If either count throws, the part already counted stays and the sheet is still
                // listed.
                try { views = vs.GetAllPlacedViews().Count; } catch { }
                try
                {
                    // Schedules placed on the sheet are added to the placed-view count, excluding
                    // title-block revision schedules; e.g. 3 views plus 2 schedules gives 5.
                    views += new FilteredElementCollector(doc, vs.Id)
                        .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                        .Count(x => !x.IsTitleblockRevisionSchedule);
                }
                catch { }
                list.Add(new CdeRevitSheetDto
                {
                    number = vs.SheetNumber,
                    name = vs.Name,
                    viewCount = views,
                    uniqueId = vs.UniqueId
                });
            }
            return list;
        }

        /// <summary>Modelning ko'rinadigan nomi — model kalitidagi fayl nomi (xatoda — hujjat sarlavhasi).</summary>
        public static string ModelName(Autodesk.Revit.DB.Document doc)
        {
            // Falls back to the document title when the model key cannot be built or has no usable
            // path.
            try { return System.IO.Path.GetFileName(CdeRevitLinks.ModelKey(doc)); }
            catch { return doc.Title; }
        }

        /// <summary>
        /// Modelning ish rejasi avtomatik sinxroni: varaqlarni yig'ib, (orqa fonda)
        /// loyiha ish rejasiga yuboradi. Fon — chaqiruvchini tormozlamaydi.
        /// Bog'lanmagan yoki avtomatik o'chiq bo'lsa — hech narsa qilmaydi.
        /// </summary>
        public static void AutoSync(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                CdeWorkPlanBinding b = CdeLinkStore.FindWorkPlan(CdeRevitLinks.ModelKey(doc));
                if (b == null || !b.AutoSync) return;
                CdeApiClient client = CdeSession.Current;
                if (client == null ||
                    !string.Equals(client.Server.TrimEnd('/'), (b.Server ?? "").TrimEnd('/'),
                                   StringComparison.OrdinalIgnoreCase)) return;
                // Varaqlar fon oqimidan oldin, chaqiruvchi oqimida o'qiladi
                List<CdeRevitSheetDto> sheets = Collect(doc);
                string model = ModelName(doc);
                // The sheets and model name are captured before Task.Run, so the background task
                // never touches the Revit document; only these plain lists and strings cross
                // threads.
                Task.Run(async () =>   // fire-and-forget — natija kutilmaydi
                {
                    // The binding, client, model name and sheets are the ones captured when
                    // AutoSync was called, so a later session change does not redirect this send.
                    try { await client.SyncWorkPlanAsync(b.ProjectId, b.Section, model, sheets).ConfigureAwait(false); }
                    catch { /* tarmoq xatosi — e'tiborsiz qoldiriladi */ }
                });
            }
            catch { /* silent */ }
        }
    }
}
