using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using PelraRel._08_CDE.Models;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// Модел очилганда: «СОД линклар»да «очилганда текшириш» белгиланган бўлса, СОДда линкларнинг
    /// янги версияси борлигини фонда текширади ва топилса фойдаланувчига айтади.
    /// </summary>
    public static class CdeDocumentEvents
    {
        public static void Init(UIControlledApplication application)
        {
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
        }

        private static void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                Document doc = e.Document;
                if (doc == null || doc.IsFamilyDocument) return;
                CdeLinkBinding b = CdeLinkStore.FindBinding(CdeRevitLinks.ModelKey(doc));
                CdeApiClient client = CdeSession.Current;
                // Модел очилганда логин сўралмайди: фақат шу серверга очиқ сеанс бўлса текширилади.
                if (b == null || !b.CheckOnOpen || client == null
                    || !string.Equals(client.Server.TrimEnd('/'), (b.Server ?? "").TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return;
                var manifest = CdeLinkStore.LoadManifest(b.LinksFolder);
                string title = doc.Title;
                Task.Run(async () =>
                {
                    try
                    {
                        List<string> updates = NewVersions(await client.GetDocumentsAsync(b.ProjectId).ConfigureAwait(false), manifest);
                        if (updates.Count > 0)
                            CdeRevitBridge.Post(app => Core.Localization.LTaskDialog.Show("PelraRel CDE",
                                title + Core.Localization.Lang.Pick(": СОДда линкларнинг янги версияси бор — «СОД линклар» билан янгиланг.\n\n",
                                    ": в СОД есть новые версии связей — обновите через «Связи из СОД».\n\n") + string.Join("\n", updates)));
                    }
                    catch { /* тармоқ хатоси — модел очилишига таъсир қилмайди */ }
                });
            }
            catch (Exception ex) { Core.Feedback.CrashReporter.Report("CdeDocumentEvents", ex, "startup", false); }
        }

        /// <summary>
        /// Линклар папкасига юклаб олинган (манифестдаги) ҳужжатлардан СОДда версияси каттароқ бўлганлари:
        /// "файл: V2 → V3".
        /// </summary>
        public static List<string> NewVersions(IEnumerable<CdeDocumentDto> documents, Dictionary<string, CdeLinkManifestEntry> manifest)
        {
            var list = new List<string>();
            foreach (CdeDocumentDto d in documents ?? Enumerable.Empty<CdeDocumentDto>())
            {
                string name = Path.GetFileName(d.fileName ?? "");
                if (manifest.TryGetValue(name, out CdeLinkManifestEntry m) && m.DocumentId == d.id && m.Version < d.currentVersion)
                    list.Add(name + ": V" + m.Version + " → V" + d.currentVersion);
            }
            return list;
        }
    }
}
