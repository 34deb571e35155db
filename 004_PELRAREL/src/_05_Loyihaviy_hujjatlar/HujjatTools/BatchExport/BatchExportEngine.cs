/*
 * Exports a batch of Revit views, sheets and schedules to PDF, DWG, DWF, DWFx, raster images and
 * CSV. Items are grouped by their owning document, and each format is written into a folder chosen
 * by the settings. Steps predicts how many progress ticks Run will report, so a caller can size a
 * progress bar before calling Run. Run then advances one shared step counter, calling the progress
 * callback before each export. Every export goes through Try or ExportImage, which tally
 * successes, failures and output folders into the Report exposed as Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.BatchExport
{
    /// <summary>1 ustuvorligi — нейтрал форматлар (PDF, DWG, DWF, DWFx, тасвир, спецификация CSV).</summary>
    public sealed class BatchExportEngine
    {
        private readonly BatchExportSettings _s;
        /// <summary>
        /// Receives a label and the running 1-based step number; replaced by a no-op when null, so
        /// Run never has to check it.
        /// </summary>
        private readonly Action<string, int> _progress;

        /// <summary>
        /// Created only in the constructor, so calling Run twice on one engine adds to the same
        /// totals.
        /// </summary>
        public Report Result { get; private set; }

        public BatchExportEngine(BatchExportSettings settings, Action<string, int> progress)
        {
            _s = settings;
            _progress = progress ?? ((a, b) => { });
            Result = new Report();
        }

        /// <summary>
        /// Mirrors Run's branches: per item it counts one step for each enabled format that applies
        /// to its kind, then adds per-document steps. Example: one document with two views and one
        /// schedule, with Pdf (not combined), Dwg and ScheduleCsv enabled, gives 2+2 for the views
        /// plus 1+1 for the schedule, so 6. The result is at least 1, even for no items.
        /// </summary>
        public static int Steps(BatchExportSettings s, IEnumerable<ExportItem> items)
        {
            int n = 0;
            // The items sequence is enumerated up to three times here: this loop plus the two
            // Distinct counts.
            foreach (var it in items)
            {
                bool sched = it.Kind == ExportKind.Schedule;
                if (s.Pdf && !s.PdfCombine) n++;
                if (s.Dwg && !sched) n++;
                if (s.Dwf && !sched) n++;
                if (s.Dwfx && !sched) n++;
                if (s.Image && !sched) n++;
                if (s.ScheduleCsv && sched) n++;
            }
            // A combined PDF is one step per distinct owner document, not per item.
            if (s.Pdf && s.PdfCombine) n += items.Select(i => i.Owner).Distinct().Count();
            if (s.Dwg && s.DwgDimText > 0) n += items.Select(i => i.Owner).Distinct().Count(); // DWG размерлар (AutoCAD фонида)
            return Math.Max(1, n);
        }

        public void Run(IEnumerable<ExportItem> all)
        {
            int step = 0;
            // Documents are processed one at a time, while step keeps counting across groups.
            foreach (var grp in all.GroupBy(i => i.Owner))
            {
                DocEntry owner = grp.Key;
                var doc = owner.Doc;
                var items = grp.ToList();

                // Holds the names already used in this document, compared case-insensitively, so
                // name collisions are resolved per document only.
                var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Expands the name template and falls back to Kind_Id when it comes out empty. A
                // repeated name gets a suffix: three items expanding to "A-101" become "A-101",
                // "A-101_2" and "A-101_3".
                Func<ExportItem, string> baseName = i =>
                {
                    string n = BatchExportSettings.Expand(_s.NameTemplate, i);
                    if (n.Length == 0) n = i.Kind + "_" + i.Id;
                    string candidate = n;
                    int k = 2;
                    while (!used.Add(candidate)) candidate = n + "_" + (k++);
                    return candidate;
                };
                // Names are computed once in list order, so an item keeps the same base name in
                // every format folder.
                var names = items.ToDictionary(i => i, baseName);

                // ---------- PDF ----------
                if (_s.Pdf)
                {
                    string folder = _s.FolderFor(owner, "PDF");
                    var opt = PdfOptions();
                    if (_s.PdfCombine)
                    {
                        // The whole combined file counts as a single step, matching Steps.
                        _progress(owner.Title + " → PDF", ++step);
                        opt.Combine = true;
                        opt.FileName = BatchExportSettings.ExpandDoc(_s.PdfCombinedName, owner);
                        // Try counts one file on success; the ".pdf" suffix is only used in the
                        // error label.
                        Try(() => doc.Export(folder, items.Select(i => i.Id).ToList(), opt), folder, opt.FileName + ".pdf");
                    }
                    else
                    {
                        opt.Combine = true; // ҳар нарса баравар битта файл — Combine=false'да Revit PDF'ни ёзмаяпди
                        foreach (var i in items)
                        {
                            _progress(names[i] + ".pdf", ++step);
                            opt.FileName = names[i]; // Combine=true'да ҳар вид бир хил file name'ни олади — шу ташқи цикл
                            Try(() => doc.Export(folder, new List<ElementId> { i.Id }, opt), folder, names[i] + ".pdf");
                        }
                    }
                }

                // Schedules are left out of DWG, DWF, DWFx and image export.
                var nonSched = items.Where(i => i.Kind != ExportKind.Schedule).ToList();
                // Counts each schedule once per excluded format that is enabled. Example: two
                // schedules with Dwg and Image on add 4 to Skipped.
                if (items.Count != nonSched.Count && (_s.Dwg || _s.Dwf || _s.Dwfx || _s.Image))
                    Result.Skipped += (items.Count - nonSched.Count) * ((_s.Dwg ? 1 : 0) + (_s.Dwf ? 1 : 0) + (_s.Dwfx ? 1 : 0) + (_s.Image ? 1 : 0));

                // ---------- DWG ----------
                if (_s.Dwg && nonSched.Count > 0)
                {
                    string folder = _s.FolderFor(owner, "DWG");
                    // A predefined DWG setup is used only when the name is non-empty and exists in
                    // this document; if the lookup throws, the code falls back to default options.
                    DWGExportOptions opt = null;
                    try
                    {
                        if (!string.IsNullOrEmpty(_s.DwgSetup)
                            && BaseExportOptions.GetPredefinedSetupNames(doc).Contains(_s.DwgSetup))
                            opt = DWGExportOptions.GetPredefinedOptions(doc, _s.DwgSetup);
                    }
                    catch { }
                    if (opt == null) opt = new DWGExportOptions();
                    // Set in its own try, so a failing property does not stop the export.
                    try { opt.MergedViews = true; } catch { }
                    if (_s.DwgDimText > 0)
                        try { opt.TargetUnit = ExportUnit.Millimeter; } catch { } // AutoCAD'да ўлчам ҳақиқий катталиги — минг маротаба кўрсатмаслиги учун мм

                    var dwgFiles = new List<string>();
                    foreach (var i in nonSched)
                    {
                        _progress(names[i] + ".dwg", ++step);
                        Try(() => doc.Export(folder, names[i], new List<ElementId> { i.Id }, opt), folder, names[i] + ".dwg");
                        // Only files that actually exist after export are passed to the
                        // dimension-text pass; failed exports are left out of it.
                        string outFile = Path.Combine(folder, names[i] + ".dwg");
                        if (File.Exists(outFile)) dwgFiles.Add(outFile);
                    }

                    if (_s.DwgDimText > 0)
                    {
                        _progress(owner.Title + " → " + Lang.Pick("DWG размерлари (AutoCAD)", "DWG размеры (AutoCAD)"), ++step);
                        var notes = new List<string>();
                        // Messages from the fixer go into Errors under the same 30-entry cap as
                        // export failures.
                        DwgDimTextFixer.Fix(dwgFiles, _s.DwgDimText, notes, null);
                        foreach (string n in notes) if (Result.Errors.Count < 30) Result.Errors.Add(n);
                    }
                }

                // ---------- DWF ----------
                if (_s.Dwf && nonSched.Count > 0)
                {
                    string folder = _s.FolderFor(owner, "DWF");
                    // Options are built fresh for each document.
                    var opt = new DWFExportOptions { MergedViews = true, ExportObjectData = true, ExportTexture = true, CropBoxVisible = false };
                    foreach (var i in nonSched)
                    {
                        _progress(names[i] + ".dwf", ++step);
                        // If the id does not resolve to a View, Set returns an empty ViewSet and
                        // that is what gets exported.
                        var vs = Set(doc, i.Id);
                        Try(() => doc.Export(folder, names[i], vs, opt), folder, names[i] + ".dwf");
                    }
                }

                // ---------- DWFx ----------
                if (_s.Dwfx && nonSched.Count > 0)
                {
                    string folder = _s.FolderFor(owner, "DWFx");
                    var opt = new DWFXExportOptions { MergedViews = true, ExportObjectData = true, ExportTexture = true, CropBoxVisible = false };
                    foreach (var i in nonSched)
                    {
                        _progress(names[i] + ".dwfx", ++step);
                        var vs = Set(doc, i.Id);
                        Try(() => doc.Export(folder, names[i], vs, opt), folder, names[i] + ".dwfx");
                    }
                }

                // ---------- тасвир ----------
                if (_s.Image && nonSched.Count > 0)
                {
                    // The subfolder label is the format string itself, such as "PNG".
                    string folder = _s.FolderFor(owner, _s.ImageFormat);
                    foreach (var i in nonSched)
                    {
                        _progress(names[i] + "." + Ext(_s.ImageFormat), ++step);
                        ExportImage(doc, i, folder, names[i]);
                    }
                }

                // ---------- спецификация (CSV) ----------
                if (_s.ScheduleCsv)
                {
                    var scheds = items.Where(i => i.Kind == ExportKind.Schedule).ToList();
                    if (scheds.Count > 0)
                    {
                        string folder = _s.FolderFor(owner, "CSV");
                        // Uses semicolon-separated fields and no title row.
                        var opt = new ViewScheduleExportOptions { FieldDelimiter = ";", Title = false, HeadersFootersBlanks = true };
                        foreach (var i in scheds)
                        {
                            _progress(names[i] + ".csv", ++step);
                            // A non-schedule element counts as a failure without an error message,
                            // but it still uses up its progress step.
                            if (!(doc.GetElement(i.Id) is ViewSchedule vs)) { Result.Failed++; continue; }
                            // ViewSchedule.Export returns nothing, so the lambda returns true, and
                            // Try counts a success unless it throws.
                            Try(() => { vs.Export(folder, names[i] + ".csv", opt); return true; }, folder, names[i] + ".csv");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new instance per call, so Combine and FileName changes made for one document
        /// do not carry over. PdfColor 1 maps to black lines, 2 to grayscale, and anything else to
        /// color.
        /// </summary>
        private PDFExportOptions PdfOptions()
        {
            return new PDFExportOptions
            {
                PaperFormat = ExportPaperFormat.Default,
                ZoomType = ZoomType.Zoom,
                ZoomPercentage = 100,
                PaperPlacement = PaperPlacementType.Center,
                HideCropBoundaries = true,
                HideScopeBoxes = true,
                HideReferencePlane = true,
                HideUnreferencedViewTags = true,
                RasterQuality = RasterQualityType.High,
                ColorDepth = _s.PdfColor == 1 ? ColorDepthType.BlackLine : _s.PdfColor == 2 ? ColorDepthType.GrayScale : ColorDepthType.Color
            };
        }

        /// <summary>
        /// Wraps a single view for the DWF and DWFx overloads that take a ViewSet.
        /// </summary>
        private static ViewSet Set(Document doc, ElementId id)
        {
            var vs = new ViewSet();
            if (doc.GetElement(id) is View v) vs.Insert(v);
            return vs;
        }

        private void ExportImage(Document doc, ExportItem i, string folder, string name)
        {
            string ext = Ext(_s.ImageFormat);
            // JPG maps to lossless JPEG; any unrecognised format falls back to PNG, matching the
            // default in Ext.
            ImageFileType type = _s.ImageFormat == "JPG" ? ImageFileType.JPEGLossless
                               : _s.ImageFormat == "TIFF" ? ImageFileType.TIFF
                               : _s.ImageFormat == "BMP" ? ImageFileType.BMP : ImageFileType.PNG;
            // Rounds the DPI down to the nearest supported step: 450 gives DPI_300 and 100 gives
            // DPI_72.
            ImageResolution res = _s.ImageDpi >= 600 ? ImageResolution.DPI_600
                                : _s.ImageDpi >= 300 ? ImageResolution.DPI_300
                                : _s.ImageDpi >= 150 ? ImageResolution.DPI_150 : ImageResolution.DPI_72;
            // Revit файл номига ўзи қўшимча ва ниҳоя қўшади — вақтинча ном билан ёзилиб, кейин қайта номланади
            string tmp = Path.Combine(folder, "_pelrarel_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // A snapshot taken before export, so that an older file that happens to share the
            // temporary prefix is never picked up.
            var before = new HashSet<string>(Directory.GetFiles(folder), System.StringComparer.OrdinalIgnoreCase);
            try
            {
                var opt = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = tmp,
                    HLRandWFViewsFileType = type,
                    ShadowViewsFileType = type,
                    ImageResolution = res,
                    ZoomType = ZoomFitType.Zoom,
                    Zoom = 100
                };
                opt.SetViewsAndSheets(new List<ElementId> { i.Id });
                doc.ExportImage(opt);
                // The output is the first new file whose name starts with the random temporary
                // prefix; its real extension comes from Revit.
                string created = Directory.GetFiles(folder).FirstOrDefault(f =>
                    !before.Contains(f) && Path.GetFileName(f).StartsWith(Path.GetFileName(tmp), StringComparison.OrdinalIgnoreCase));
                if (created == null) { Fail(name + "." + ext, Lang.Pick("файл яратилмади", "файл не создан")); return; }
                string target = Path.Combine(folder, name + Path.GetExtension(created));
                // An existing file with the target name is overwritten.
                if (File.Exists(target)) File.Delete(target);
                File.Move(created, target);
                Result.Files++;
                Result.Folders.Add(folder);
            }
            catch (Exception ex) { Fail(name + "." + ext, ex.Message); }
        }

        /// <summary>
        /// Maps the format to the extension used in progress labels and error messages; the renamed
        /// file itself keeps whatever extension Revit wrote.
        /// </summary>
        private static string Ext(string fmt)
        {
            switch (fmt) { case "JPG": return "jpg"; case "TIFF": return "tif"; case "BMP": return "bmp"; default: return "png"; }
        }

        /// <summary>
        /// A false return is recorded as a localized failure, and an exception is recorded with its
        /// message; only a true return adds to Files and Folders.
        /// </summary>
        private void Try(Func<bool> export, string folder, string fileName)
        {
            try { if (export()) { Result.Files++; Result.Folders.Add(folder); } else Fail(fileName, Lang.Pick("Revit экспортни бажармади", "Revit не выполнил экспорт")); }
            catch (Exception ex) { Fail(fileName, ex.Message); }
        }

        /// <summary>
        /// Failed is incremented every time, but Errors keeps only the first 30 messages.
        /// </summary>
        private void Fail(string file, string why)
        {
            Result.Failed++;
            if (Result.Errors.Count < 30) Result.Errors.Add(file + ": " + why);
        }

        /// <summary>
        /// Files and Failed count individual exports, Skipped counts schedule-format pairs that
        /// were not exported, and Folders is a case-insensitive set of the folders that received
        /// output.
        /// </summary>
        public sealed class Report
        {
            public int Files;
            public int Failed;
            public int Skipped;
            public readonly List<string> Errors = new List<string>();
            public readonly HashSet<string> Folders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
