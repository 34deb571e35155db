/*
 * Exports the chosen Revit sheets to DWG, one file per sheet, then combines them into a single DWG
 * and writes a CSV manifest. Export drives the work: it picks and orders the sheets, hides crop
 * borders inside a transaction group, and exports each sheet with options taken from the document.
 * For each exported sheet it records the title block bounds in millimetres. The group is rolled
 * back before the merge, so the model keeps none of the edits. Sheets that fail to export are left
 * out of both the merge list and the manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace PelraRel
{
    public class ModelSpaceDwgExporter
    {
        /// <summary>
        /// Returns a text summary meant for the user, not a path. It throws when no sheets match or
        /// when none export. A failed merge does not throw; it is only reported in the summary.
        /// </summary>
        public string Export(
            Document doc,
            DwgExportSettings settings)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            if (string.IsNullOrWhiteSpace(settings.OutputFolder))
                throw new InvalidOperationException("Экспорт папкаси кўрсатилмаган.");

            // The output folder is created when it is missing, so a new path can be given.
            if (!Directory.Exists(settings.OutputFolder))
                Directory.CreateDirectory(settings.OutputFolder);

            // When SheetNumbers is null or empty, every non-placeholder sheet is exported.
            var sheets = GetSheets(doc, settings.SheetNumbers);

            if (sheets.Count == 0)
                throw new InvalidOperationException("Экспорт учун листлар топилмади.");

            string folder = settings.OutputFolder;          // каждый лист → отдельный DWG в выбранной папке
            var exportedSheets = new List<DwgSheetExportInfo>();
            var manifestItems = new List<ManifestItem>();

            DWGExportOptions options = GetExportOptions(doc);
            // Pads the order prefix to at least two digits, or to the digit count of the sheet
            // count. For 9 sheets it is max(2, 1) = 2, giving "01".."09"; for 150 sheets it is 3,
            // giving "001".."150". The files then sort in sheet order.
            int prefixPad = Math.Max(2, sheets.Count.ToString(CultureInfo.InvariantCulture).Length);
            int order = 0;

            // Crop region borders are hidden on all placed views for the export;
            // the transaction group is rolled back afterwards, so the model stays unchanged.
            using (var excelTg = new TransactionGroup(doc, "PelraRel — DWG экспорт"))
            {
                excelTg.Start();
                // Runs once, before the loop, so the crop borders of the views on every selected
                // sheet are hidden before any sheet is exported.
                HideCropBoundaries(doc, sheets);

                foreach (var sheet in sheets)
                {
                    order++;
                    string prefix = order.ToString(CultureInfo.InvariantCulture).PadLeft(prefixPad, '0');
                    string sheetDwg = ExportSheet(doc, sheet, folder, options, prefix);
                    // A null path means the sheet did not export. Such a sheet gets no merge entry
                    // and no manifest row, and the order prefix still advances, so the numbering
                    // can have gaps.
                    if (!string.IsNullOrWhiteSpace(sheetDwg))
                    {
                        // Bounds are in millimetres and come from the title block, or are 0..1000
                        // when there is none.
                        var bounds = GetSheetInfo(doc, sheet);

                        exportedSheets.Add(new DwgSheetExportInfo
                        {
                            SheetNumber = sheet.SheetNumber,
                            SheetName = sheet.Name,
                            DwgPath = sheetDwg,
                            HasTitleBlock = bounds.HasTitleBlock,
                            MinX = bounds.MinX,
                            MinY = bounds.MinY,
                            MaxX = bounds.MaxX,
                            MaxY = bounds.MaxY
                        });

                        manifestItems.Add(new ManifestItem
                        {
                            ItemType = "Sheet",
                            SheetNumber = sheet.SheetNumber,
                            SheetName = sheet.Name,
                            SheetDwgFile = Path.GetFileName(sheetDwg),
                            TitleBlockType = bounds.TitleBlockType,
                            SheetMinX = bounds.MinX,
                            SheetMinY = bounds.MinY,
                            SheetMaxX = bounds.MaxX,
                            SheetMaxY = bounds.MaxY,
                            ViewCount = GetPlacedViewCount(doc, sheet),
                            ScheduleCount = GetScheduleCount(doc, sheet)
                        });
                    }
                }

                // Nothing changed during the export is kept in the document.
                if (excelTg.HasStarted()) excelTg.RollBack();
            }

            // Checked after the rollback, so the document is already restored when this throws.
            if (exportedSheets.Count == 0)
                throw new InvalidOperationException("Ҳеч бир лист DWG га экспорт қилинмади.");

            // An empty or invalid name falls back to "PelraRel_DWG", and ".dwg" is added only when
            // it is missing, in any letter case.
            string ready = MakeSafeFileName(settings.FileName);
            if (!ready.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                ready = ready + ".dwg";

            string mergedPath = Path.Combine(settings.OutputFolder, ready);

            // The scale and dimension text height from the settings have to be set on the merger
            // before Merge runs.
            var merger = new DwgSingleFileMerger();
            merger.ScaleDenominator = settings.ScaleDenominator;
            merger.DimTextHeight = settings.DimTextHeight;
            string resultMergePath = null;
            // A merge failure is caught and placed at the front of the merger's warnings. Only the
            // first line of the inner exception's message is kept, or of the outer one when there
            // is no inner exception. The per-sheet DWGs stay in place either way.
            try
            {
                resultMergePath = merger.Merge(exportedSheets, mergedPath);
            }
            catch (Exception ex)
            {
                resultMergePath = null;
                merger.Warnings.Insert(0,
                    "Ягона DWG яратилмади: " + (ex.InnerException ?? ex).Message.Split('\n')[0].Trim());
            }

            // The manifest has a fixed name and is overwritten on each run. It is written whether
            // or not the merge succeeded.
            string manifestPath = Path.Combine(settings.OutputFolder, "PelraRel_DWG_Manifest.csv");
            WriteManifest(manifestPath, manifestItems);

            string result =
                "Экспорт қилинган листлар: " + exportedSheets.Count +
                "\n\nҲар бир лист алоҳида DWG сифатида сақланди (тартиб рақами билан):\n" +
                settings.OutputFolder + (resultMergePath != null ? "\n\nЯкуний DWG:\n" + resultMergePath : string.Empty);

            // Shows at most the first 10 warnings. The hint about a busy AutoCAD is added only
            // when the merge produced no file.
            if (merger.Warnings.Count > 0)
            {
                result += "\n\n⚠ " + string.Join("\n⚠ ",
                    merger.Warnings.Take(10)) +
                    (resultMergePath == null ? "\n\nAutoCAD очиқ ойна ёки лицензия ойнаси билан банд бўлмаслигини текшириб, қайта уриниб кўринг." : string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Sheets are sorted with a natural comparer, so "A2" comes before "A10". Placeholder
        /// sheets are never returned.
        /// </summary>
        private List<ViewSheet> GetSheets(
            Document doc,
            IList<string> numbers)
        {
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(x => !x.IsPlaceholder)
                .OrderBy(x => x.SheetNumber, PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common.NaturalComparer.Instance)
                .ToList();

            if (numbers == null || numbers.Count == 0)
                return sheets;

            // Sheet numbers are matched ignoring case, and duplicate entries in the list have no
            // effect.
            var selected =
                new HashSet<string>(numbers, StringComparer.OrdinalIgnoreCase);

            return sheets
                .Where(x => selected.Contains(x.SheetNumber))
                .OrderBy(x => x.SheetNumber, PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common.NaturalComparer.Instance)
                .ToList();
        }

        private string ExportSheet(
            Document doc,
            ViewSheet sheet,
            string folder,
            DWGExportOptions options,
            string orderPrefix)
        {
            // Builds names like "03_A-101-Plan.dwg" from order "03", number "A-101" and name
            // "Plan", with invalid characters stripped and the result kept to 100 characters.
            string safeSheet =
                MakeSafeFileName(
                    sheet.SheetNumber + "-" + sheet.Name);

            string prefixedName = orderPrefix + "_" + safeSheet;
            string targetPath = Path.Combine(folder, prefixedName + ".dwg");

            // If the file cannot be replaced, an index is appended to the name.
            if (File.Exists(targetPath))
            {
                // A failed delete, for example of a locked file, is ignored; the loop below then
                // picks a free suffixed name.
                try { File.Delete(targetPath); } catch { }
            }
            int i = 1;
            // Tries "_1", "_2" and so on until the name is free, for example
            // "03_A-101-Plan_1.dwg".
            while (File.Exists(targetPath))
            {
                prefixedName = orderPrefix + "_" + safeSheet + "_" + (i++);
                targetPath = Path.Combine(folder, prefixedName + ".dwg");
            }

            ICollection<ElementId> ids =
                new List<ElementId> { sheet.Id };

            // Revit writes folder\prefixedName.dwg. A false result, or no file at that path
            // afterwards, returns null so that the caller skips the sheet.
            if (!doc.Export(folder, prefixedName, ids, options))
                return null;

            if (!File.Exists(targetPath))
                return null;

            return targetPath;
        }

        /// <summary>
        /// Starts from the first DWG export setup stored in the document, or from default options
        /// if there is none. It then forces the values below whatever that setup says.
        /// </summary>
        private DWGExportOptions GetExportOptions(Document doc)
        {
            var settings = new FilteredElementCollector(doc)
                .OfClass(typeof(ExportDWGSettings))
                .Cast<ExportDWGSettings>()
                .FirstOrDefault();

            var options =
                settings != null
                    ? settings.GetDWGExportOptions()
                    : new DWGExportOptions();

            // Merged views put the sheet's views into the one DWG instead of separate referenced
            // files. Millimetre units match the millimetre bounds that are passed to the merger.
            options.MergedViews = true;
            options.TargetUnit = ExportUnit.Millimeter;
            options.TextTreatment = TextTreatment.Approximate;

            return options;
        }

        /// <summary>
        /// Hides the crop region border of every view placed on the given sheets.
        /// The caller rolls the enclosing transaction group back after the export.
        /// </summary>
        private void HideCropBoundaries(
            Document doc,
            System.Collections.Generic.IList<ViewSheet> sheets)
        {
            // The set holds each view only once, even when the same view id is placed on several
            // of the selected sheets.
            var placedIds = new System.Collections.Generic.HashSet<ElementId>();
            foreach (var s in sheets)
                foreach (var vid in s.GetAllPlacedViews())
                    placedIds.Add(vid);

            if (placedIds.Count == 0) return;

            using (var tr = new Transaction(doc, "PelraRel — crop рамкани яшириш"))
            {
                tr.Start();
                foreach (var id in placedIds)
                {
                    var view = doc.GetElement(id) as View;
                    if (view == null) continue;
                    // Templates are skipped; only real placed views have their borders changed.
                    if (view.IsTemplate) continue;
                    try
                    {
                        // An exception from one view is ignored so that the other views are still
                        // processed.
                        if (view.CropBoxVisible) view.CropBoxVisible = false;
                    }
                    catch { }
                }
                // The transaction is committed inside the caller's group, and the group's rollback
                // later undoes it.
                tr.Commit();
            }
        }

        /// <summary>
        /// Reads the bounds of the first title block instance on the sheet, in sheet coordinates
        /// converted to millimetres.
        /// </summary>
        private SheetBounds GetSheetInfo(
            Document doc,
            ViewSheet sheet)
        {
            var titleBlock =
                new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .FirstOrDefault();

            // With no title block the method returns placeholder bounds of 0..1000 mm and leaves
            // HasTitleBlock false.
            if (titleBlock == null)
            {
                return new SheetBounds
                {
                    MinX = 0,
                    MinY = 0,
                    MaxX = 1000,
                    MaxY = 1000
                };
            }

            BoundingBoxXYZ box =
                titleBlock.get_BoundingBox(sheet);

            string titleBlockType = string.Empty;
            try
            {
                var sym = doc.GetElement(titleBlock.GetTypeId()) as ElementType;
                if (sym != null)
                    titleBlockType = sym.Name;
            }
            catch { }

            // When the title block has no bounding box, the type name is kept but the bounds fall
            // back to 0..1000, and HasTitleBlock stays false.
            if (box == null)
            {
                return new SheetBounds
                {
                    TitleBlockType = titleBlockType,
                    MinX = 0,
                    MinY = 0,
                    MaxX = 1000,
                    MaxY = 1000
                };
            }

            // This is the only path that sets HasTitleBlock to true.
            return new SheetBounds
            {
                HasTitleBlock = true,
                TitleBlockType = titleBlockType,
                MinX = ToMm(box.Min.X),
                MinY = ToMm(box.Min.Y),
                MaxX = ToMm(box.Max.X),
                MaxY = ToMm(box.Max.Y)
            };
        }

        private int GetPlacedViewCount(
            Document doc,
            ViewSheet sheet)
        {
            return sheet.GetAllPlacedViews().Count;
        }

        private int GetScheduleCount(
            Document doc,
            ViewSheet sheet)
        {
            // Scans every schedule instance in the document and counts those whose owner view is
            // this sheet.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .Count(x => x.OwnerViewId == sheet.Id);
        }

        /// <summary>
        /// Sheet bounds in millimetres, together with the title block type name, which is empty
        /// when it cannot be read.
        /// </summary>
        private class SheetBounds
        {
            public bool HasTitleBlock { get; set; }
            public string TitleBlockType { get; set; }

            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
        }

        private class ManifestItem
        {
            public string ItemType { get; set; }

            public string SheetNumber { get; set; }
            public string SheetName { get; set; }
            public string SheetDwgFile { get; set; }

            public string TitleBlockType { get; set; }

            public double SheetMinX { get; set; }
            public double SheetMinY { get; set; }
            public double SheetMaxX { get; set; }
            public double SheetMaxY { get; set; }

            public int ViewCount { get; set; }
            public int ScheduleCount { get; set; }
        }

        /// <summary>
        /// Writes one semicolon-separated row per exported sheet. Text fields are quoted and
        /// numbers use invariant culture, so decimals always use "." and cannot clash with ";".
        /// </summary>
        private void WriteManifest(
            string path,
            List<ManifestItem> items)
        {
            var sb = new StringBuilder();

            sb.AppendLine(
                "ItemType;SheetNumber;SheetName;SheetDwgFile;" +
                "TitleBlockType;SheetMinX;SheetMinY;SheetMaxX;SheetMaxY;" +
                "ViewCount;ScheduleCount");

            foreach (var x in items)
            {
                sb.Append(Csv(x.ItemType)).Append(";");
                sb.Append(Csv(x.SheetNumber)).Append(";");
                sb.Append(Csv(x.SheetName)).Append(";");
                sb.Append(Csv(x.SheetDwgFile)).Append(";");
                sb.Append(Csv(x.TitleBlockType)).Append(";");
                sb.Append(Number(x.SheetMinX)).Append(";");
                sb.Append(Number(x.SheetMinY)).Append(";");
                sb.Append(Number(x.SheetMaxX)).Append(";");
                sb.Append(Number(x.SheetMaxY)).Append(";");
                sb.Append(x.ViewCount).Append(";");
                sb.Append(x.ScheduleCount);
                sb.AppendLine();
            }

            // The UTF-8 encoding writes a byte order mark, so spreadsheet tools can read non-Latin
            // sheet names.
            File.WriteAllText(
                path,
                sb.ToString(),
                new UTF8Encoding(true));
        }

        /// <summary>
        /// Converts Revit internal units (feet) to millimetres: 1 ft becomes 304.8 mm.
        /// </summary>
        private double ToMm(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(
                feet,
                UnitTypeId.Millimeters);
        }

        private string Number(
            double value)
        {
            // Keeps up to three decimals and drops trailing zeros: 12.34567 becomes "12.346" and
            // 5.0 becomes "5".
            return value.ToString(
                "0.###",
                CultureInfo.InvariantCulture);
        }

        private string Csv(
            string value)
        {
            // Null becomes an empty quoted field. Inner quotes are doubled, so He said "hi"
            // becomes "He said ""hi""".
            if (value == null)
                return "\"\"";

            return "\"" +
                   value.Replace("\"", "\"\"") +
                   "\"";
        }

        /// <summary>
        /// Returns "PelraRel_DWG" for null or blank input, and also when stripping leaves nothing.
        /// </summary>
        private string MakeSafeFileName(
            string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "PelraRel_DWG";

            // Strips every character the platform forbids in file names. Slashes and the colon are
            // then removed again explicitly.
            foreach (var ch in Path.GetInvalidFileNameChars())
                value = value.Replace(ch.ToString(), "");

            value = value
                .Replace("/", "")
                .Replace("\\", "")
                .Replace(":", "")
                .Trim();

            // Truncation happens after trimming, so the result is at most 100 characters long.
            if (value.Length > 100)
                value = value.Substring(0, 100);

            return string.IsNullOrWhiteSpace(value)
                ? "PelraRel_DWG"
                : value;
        }
    }
}
