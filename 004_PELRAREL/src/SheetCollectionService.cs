/*
 * Reads a read-only snapshot of the sheets in a Revit document. It lists non-placeholder sheets in
 * natural order and builds a SheetData for one sheet. GetSheetData fills four lists in turn:
 * viewports, schedules, text notes and title blocks. Coordinates are left in Revit internal units,
 * and a missing bounding box becomes XYZ.Zero. Names that are null become empty strings, so
 * consumers never see null text.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel
{
    public class SheetCollectionService
    {
        /// <summary>
        /// Uses the same filter and natural ordering as the exporter's sheet lookup.
        /// </summary>
        public List<ViewSheet> GetAllSheets(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(x => !x.IsPlaceholder)
                .OrderBy(x => x.SheetNumber, NaturalComparer.Instance)
                .ToList();
        }

        public List<ViewSheet> GetSelectedSheets(
            Document doc,
            List<string> sheetNumbers)
        {
            var sheets = GetAllSheets(doc);

            // Matches with List.Contains, which compares sheet numbers exactly and
            // case-sensitively. The result follows natural sheet order, not the order of the given
            // list.
            return sheets
                .Where(x => sheetNumbers.Contains(x.SheetNumber))
                .OrderBy(x => x.SheetNumber, NaturalComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Null sheet number or name becomes "". The four lists start empty and are filled only by
        /// the collectors called below.
        /// </summary>
        public SheetData GetSheetData(Document doc, ViewSheet sheet)
        {
            var data = new SheetData
            {
                SheetId = sheet.Id,
                Number = sheet.SheetNumber ?? "",
                Name = sheet.Name ?? ""
            };

            CollectViewports(doc, sheet, data);
            CollectSchedules(doc, sheet, data);
            CollectTextNotes(doc, sheet, data);
            CollectTitleBlocks(doc, sheet, data);

            return data;
        }

        private void CollectViewports(Document doc, ViewSheet sheet, SheetData data)
        {
            var viewportIds = sheet.GetAllViewports();

            foreach (var id in viewportIds)
            {
                var viewport = doc.GetElement(id) as Viewport;
                if (viewport == null)
                    continue;

                // Viewports whose element or view cannot be resolved are skipped, not recorded.
                var view = doc.GetElement(viewport.ViewId) as View;
                if (view == null)
                    continue;

                // The outline and center are in sheet coordinates, in internal units (feet).
                var outline = viewport.GetBoxOutline();
                var center = viewport.GetBoxCenter();

                data.Viewports.Add(new SheetViewportData
                {
                    ViewportId = viewport.Id,
                    ViewId = viewport.ViewId,
                    ViewName = view.Name ?? "",
                    ViewType = view.ViewType,
                    Scale = view.Scale,
                    Center = center,
                    Min = outline.MinimumPoint,
                    Max = outline.MaximumPoint,
                    Rotation = viewport.Rotation
                });
            }
        }

        private void CollectSchedules(Document doc, ViewSheet sheet, SheetData data)
        {
            var schedules =
                new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(ScheduleSheetInstance));

            foreach (var element in schedules)
            {
                if (element is not ScheduleSheetInstance instance)
                    continue;

                var schedule =
                    doc.GetElement(instance.ScheduleId) as ViewSchedule;

                if (schedule == null)
                    continue;

                // The box can be null. The center and corners then fall back to XYZ.Zero, so the
                // entry is still recorded.
                var box =
                    instance.get_BoundingBox(sheet);

                var center = GetCenter(box);

                data.Schedules.Add(new SheetScheduleData
                {
                    ElementId = instance.Id,
                    ScheduleId = instance.ScheduleId,
                    Name = schedule.Name ?? "",

                    Center = center,
                    Min = box?.Min ?? XYZ.Zero,
                    Max = box?.Max ?? XYZ.Zero
                });
            }
        }

        private void CollectTextNotes(Document doc, ViewSheet sheet, SheetData data)
        {
            var notes =
                new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(TextNote));

            foreach (var element in notes)
            {
                if (element is not TextNote note)
                    continue;

                var box =
                    note.get_BoundingBox(sheet);

                // Position is the note's insertion point. Min and Max describe its visible extent
                // on the sheet, or are zero when there is no box.
                data.TextNotes.Add(new SheetTextNoteData
                {
                    ElementId = note.Id,
                    Text = note.Text ?? "",

                    Position = note.Coord,

                    Min = box?.Min ?? XYZ.Zero,
                    Max = box?.Max ?? XYZ.Zero
                });
            }
        }

        private void CollectTitleBlocks(Document doc, ViewSheet sheet, SheetData data)
        {
            var titleBlocks =
                new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType();

            foreach (var element in titleBlocks)
            {
                // Only family instances are recorded. A null Symbol leaves the family and type
                // names empty.
                if (element is not FamilyInstance instance)
                    continue;

                var box =
                    instance.get_BoundingBox(sheet);

                data.TitleBlocks.Add(new SheetTitleBlockData
                {
                    ElementId = instance.Id,

                    FamilyName =
                        instance.Symbol?.FamilyName ?? "",

                    TypeName =
                        instance.Symbol?.Name ?? "",

                    Min = box?.Min ?? XYZ.Zero,
                    Max = box?.Max ?? XYZ.Zero
                });
            }
        }

        /// <summary>
        /// Midpoint of the box: Min (0,0,0) and Max (2,1,0) give (1,0.5,0). A null box gives
        /// XYZ.Zero.
        /// </summary>
        private static XYZ GetCenter(BoundingBoxXYZ box)
        {
            if (box == null)
                return XYZ.Zero;

            return (box.Min + box.Max) * 0.5;
        }
    }

    /// <summary>
    /// The lists are get-only and created up front, so they are never null and are filled in place
    /// by SheetCollectionService.
    /// </summary>
    public class SheetData
    {
        public ElementId SheetId { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public List<SheetViewportData> Viewports { get; }
            = new();

        public List<SheetScheduleData> Schedules { get; }
            = new();

        public List<SheetTextNoteData> TextNotes { get; }
            = new();

        public List<SheetTitleBlockData> TitleBlocks { get; }
            = new();
    }

    /// <summary>
    /// One placed view. Scale is the view's scale value, and Min and Max are the viewport's box
    /// outline in sheet coordinates.
    /// </summary>
    public class SheetViewportData
    {
        public ElementId ViewportId { get; set; }

        public ElementId ViewId { get; set; }

        public string ViewName { get; set; }

        public ViewType ViewType { get; set; }

        public int Scale { get; set; }

        public XYZ Center { get; set; }

        public XYZ Min { get; set; }

        public XYZ Max { get; set; }

        public ViewportRotation Rotation { get; set; }
    }

    public class SheetScheduleData
    {
        public ElementId ElementId { get; set; }

        public ElementId ScheduleId { get; set; }

        public string Name { get; set; }

        public XYZ Center { get; set; }

        public XYZ Min { get; set; }

        public XYZ Max { get; set; }
    }

    public class SheetTextNoteData
    {
        public ElementId ElementId { get; set; }

        public string Text { get; set; }

        public XYZ Position { get; set; }

        public XYZ Min { get; set; }

        public XYZ Max { get; set; }
    }

    public class SheetTitleBlockData
    {
        public ElementId ElementId { get; set; }

        public string FamilyName { get; set; }

        public string TypeName { get; set; }

        public XYZ Min { get; set; }

        public XYZ Max { get; set; }
    }
}
