using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.BatchExport
{
    // Element turi — natijada qaysi papkaga tushadi bilish uchun
    public enum ExportKind { Sheet, View, Schedule }
    // Yagona ro'yxatdagi element: varaq, ko'rinish yoki shakl
    public sealed class ExportItem
    {
        public DocEntry Owner;            // Hujjati (Revit fayli)
        public ElementId Id;              // ochilgan Document ichidagi id
        public ExportKind Kind;
        public bool Checked;              // Cheklov listida false — chiqmaydi
        public string Number = "";        // Titul varag'i raqami
        public string Name = "";
        public string Section = "";       // Bo'lim
    }

    public sealed class DocEntry
    {
        public Document Doc;
        public string Title;              // Fayl nomi
        public string Path;               // To'liq yo'l ('' — oddiy loyiha)
        public bool OpenedByUs;           // Biz ochganmiz — ish oxirida yopamiz
        public List<ExportItem> Items = new List<ExportItem>();
        public string ProjectNumber = "";
        public string ProjectName = "";

        public override string ToString()
            => (OpenedByUs ? "[RVT] " : "") + Title + "  (" + Items.Count + ")";

        /// <summary>
        /// Builds one document's list of sheets, printable views and schedules, sorted for display.
        /// </summary>
        public static DocEntry From(Document doc, bool openedByUs)
        {
            var e = new DocEntry { Doc = doc, Title = doc.Title, Path = doc.PathName, OpenedByUs = openedByUs };

            // Shifr aniqlash uchun — loyiha malumoti
            try
            {
                var pi = doc.ProjectInformation;
                if (pi != null) { e.ProjectNumber = pi.Number ?? ""; e.ProjectName = pi.Name ?? ""; }
            }
            catch { }

            // Titul varaqlari
            foreach (var s in HujjatRevitHelper.GetSheets(doc))
            {
                string sec = "";
                // A failing section lookup only leaves the section empty and does not drop the
                // sheet.
                try { sec = HujjatRevitHelper.GetSection(doc, s) ?? ""; } catch { }
                e.Items.Add(new ExportItem
                {
                    Owner = e, Id = s.Id, Kind = ExportKind.Sheet,
                    Number = s.SheetNumber ?? "", Name = s.Name ?? "", Section = sec
                });
            }

            // Ko'rinishlar va jadvallar; shablonlar, titul revision va keynote jadvallari chiqmaydi
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate) continue;
                // Sheets were already collected above, so they are skipped here to avoid listing
                // them twice.
                if (v is ViewSheet) continue;

                if (v is ViewSchedule sch)
                {
                    bool skip = false;
                    // These properties are read inside try so that one failing schedule only
                    // leaves skip false.
                    try { skip = sch.IsTitleblockRevisionSchedule || sch.IsInternalKeynoteSchedule; }
                    catch { }
                    if (skip) continue;
                    // A schedule with no definition is left out of the list.
                    if (sch.Definition == null) continue;
                    e.Items.Add(new ExportItem
                    {
                        Owner = e, Id = v.Id, Kind = ExportKind.Schedule,
                        Name = v.Name ?? ""
                    });
                    // Schedules are handled here and never reach the printable-view check below.
                    continue;
                }

                if (Printable(v))
                    e.Items.Add(new ExportItem
                    {
                        Owner = e, Id = v.Id, Kind = ExportKind.View,
                        Number = HujjatRevitHelper.ViewTypeText(v.ViewType),
                        Name = v.Name ?? ""
                    });
            }

            // Tartib: tur, bo'lim (bo'limsizlar oxirida), raqam, nom — tabiiy tartibda
            e.Items = e.Items
                .OrderBy(i => i.Kind)
                .ThenBy(i => string.IsNullOrEmpty(i.Section) ? 1 : 0)
                .ThenBy(i => i.Section, NaturalComparer.Instance)
                .ThenBy(i => i.Number, NaturalComparer.Instance)
                .ThenBy(i => i.Name, NaturalComparer.Instance)
                .ToList();
            return e;
        }

        /// <summary>
        /// Only printable views of the listed plan, section, elevation, detail, rendering, 3D,
        /// drafting and legend types pass. Any error counts as not printable.
        /// </summary>
        private static bool Printable(View v)
        {
            try
            {
                if (!v.CanBePrinted) return false;
                switch (v.ViewType)
                {
                    case ViewType.FloorPlan:
                    case ViewType.CeilingPlan:
                    case ViewType.AreaPlan:
                    case ViewType.EngineeringPlan:
                    case ViewType.Section:
                    case ViewType.Elevation:
                    case ViewType.Detail:
                    case ViewType.Rendering:
                    case ViewType.ThreeD:
                    case ViewType.DraftingView:
                    case ViewType.Legend:
                        return true;
                    default:
                        return false;
                }
            }
            catch { return false; }
        }
    }

    public sealed class BatchExportSettings
    {
        public string Folder = "";                          // Asosiy papka
        public string NameTemplate = "{Номер}_{Номи}";      // {Номер} {Номи} {Бўлим} {Шифр} {Лойиҳа} {Файл} {Сана}
        public bool FolderPerFormat = true;                 // PDF/ DWG/ DWF/ Rasm pastkilari
        public bool FolderPerDocument = true;               // Fayl bo'yicha pastki papka
        public bool OpenFolder = true;                      // Tugagach Windows Explorer

        // PDF
        public bool Pdf = true;
        public bool PdfCombine = false;                     // Bitta fayl
        public string PdfCombinedName = "{Шифр}_Альбом";    // PdfCombinedName da bo'limlarsiz bitta album nomi
        public int PdfColor = 0;                            // 0 — rangli, 1 — kulrang, 2 — qora-oq

        // CAD
        public bool Dwg = false;
        public bool Dwf = false;
        public bool Dwfx = false;
        public string DwgSetup = "";                        // Export Setup nomi, "" — joriy
        public double DwgDimText = DwgDimTextPref.Load();   // Razmer matni — mm da

        // Tasvir
        public bool Image = false;
        public string ImageFormat = "PNG";                  // PNG | JPEG
        public int ImageDpi = 300;

        // Jadval — CSV
        public bool ScheduleCsv = false;

        public bool AnyFormat => Pdf || Dwg || Dwf || Dwfx || Image || ScheduleCsv;

        /// <summary>
        /// This is a shallow copy. Every field is a value type or a string, so the copy shares no
        /// state that could change.
        /// </summary>
        public BatchExportSettings Clone() => (BatchExportSettings)MemberwiseClone();

        // Oxirgi ishlatilgan sozlamalar
        public static BatchExportSettings Last;

        /// <summary>
        /// A blank template falls back to number then name. The number is filled only for sheets,
        /// so for a view "{Номер}_{Номи}" gives "_Name", which Clean trims to "Name".
        /// </summary>
        public static string Expand(string template, ExportItem i)
        {
            var d = i.Owner;
            string s = string.IsNullOrWhiteSpace(template) ? "{Номер}_{Номи}" : template;
            s = s.Replace("{Номер}", i.Kind == ExportKind.Sheet ? i.Number : "")
                 .Replace("{Номи}", i.Name ?? "")
                 .Replace("{Бўлим}", i.Section ?? "")
                 .Replace("{Шифр}", d != null ? d.ProjectNumber : "")
                 .Replace("{Лойиҳа}", d != null ? d.ProjectName : "")
                 .Replace("{Файл}", d != null ? d.Title : "")
                 .Replace("{Сана}", DateTime.Now.ToString("yyyy-MM-dd"));
            return Clean(s);
        }

        // Albom nomi: {Шифр}, {Файл}, {Лойиҳа}, {Сана}; {Номер}/{Номи}/{Бўлим} bo'sh qoladi.
        // Natija bo'sh bo'lsa — fayl nomi va "_Альбом"
        public static string ExpandDoc(string template, DocEntry d)
        {
            string s = (template ?? "")
                .Replace("{Шифр}", d.ProjectNumber)
                .Replace("{Лойиҳа}", d.ProjectName)
                .Replace("{Файл}", d.Title)
                .Replace("{Сана}", DateTime.Now.ToString("yyyy-MM-dd"))
                .Replace("{Номер}", "").Replace("{Номи}", "").Replace("{Бўлим}", "");
            s = Clean(s);
            // If every placeholder was empty and the result cleans to "", the file title plus
            // "_Альбом" is used instead.
            return s.Length > 0 ? s : Clean(d.Title + "_Альбом");
        }

        // Bo'sh qolgan {..} o'rni tufayli paydo bo'ladigan artefaktlar: qo'shaloq chiziqcha,
        // chekkadagi '_'/'-'/bo'sh joy — keyin fayl tizimiga xavfsiz shaklga keltiriladi
        private static string Clean(string t)
        {
            while (t.Contains("__")) t = t.Replace("__", "_");
            t = t.Trim('_', ' ', '-');
            return HujjatRevitHelper.SafeFileName(t);
        }

        // format — PDF / DWG / DWF / DWFx / PNG / JPEG / CSV (pastki papka nomi sifatida)
        public string FolderFor(DocEntry d, string format)
        {
            string p = Folder;
            if (FolderPerDocument) p = System.IO.Path.Combine(p, HujjatRevitHelper.SafeFileName(d.Title));
            if (FolderPerFormat) p = System.IO.Path.Combine(p, format);
            System.IO.Directory.CreateDirectory(p);
            return p;
        }
    }
}
