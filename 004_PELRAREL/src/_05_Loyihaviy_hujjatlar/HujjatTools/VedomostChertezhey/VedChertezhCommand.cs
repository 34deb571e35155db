/*
 * Creates a Revit sheet-list schedule that lists drawing sheets by number and name, with an
 * optional note column. Execute checks the license, requires at least one sheet, collects settings
 * from a dialog and calls Build. RunForAgent fills fixed settings without a dialog and finds the
 * target sheet by number or name. Build makes every model change inside one transaction: fields,
 * column widths, filters, sort, header title and, when a target sheet is given, placement near the
 * title block's top-right corner. A placed schedule that is too tall is split into side-by-side
 * segments; otherwise it is nudged off overlapping views. Warnings gather in a shared list and are
 * shown or returned as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using F = Autodesk.Revit.DB.ScheduleFilter;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostChertezhey
{
    /// <summary>
    /// Лист / Наименование / Примечание учун янги жадвал — ГОСТ 21.101 рўйхати.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class VedChertezhCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Ведомость рабочих чертежей";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license is checked before anything else; a failed demand cancels without
            // touching the document.
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;

                var sheets = HujjatRevitHelper.GetSheets(doc);
                if (sheets.Count == 0)
                { LTaskDialog.Show(Title, "Лойиҳада лист йўқ."); return Result.Cancelled; }

                VedChertezhSettings s;
                using (var form = new VedChertezhForm(
                    HujjatRevitHelper.ToInfos(sheets),
                    HujjatRevitHelper.UniqueScheduleName(doc, "PelraRel_Ведомость рабочих чертежей")))
                {
                    // Settings are read only when the dialog returns OK, and they are taken inside
                    // the using block before the form is disposed.
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    s = form.Settings;
                }

                var warnings = new List<string>();
                // The selected item's Tag is cast to an ElementId; if that id does not resolve to
                // a ViewSheet, target stays null and nothing is placed.
                var target = s.PlaceOn != null
                    ? doc.GetElement((ElementId)s.PlaceOn.Tag) as ViewSheet : null;

                ViewSchedule vs = Build(doc, s, target, warnings, out bool placed);

                var msg = new StringBuilder();
                msg.AppendLine("Тайёр.");
                msg.AppendLine("Жадвал: " + vs.Name);
                if (placed)
                    msg.AppendLine("Листга жойланди: " + s.PlaceOn);
                foreach (var w in warnings) msg.AppendLine(w);
                LTaskDialog.Show(Title, msg.ToString().TrimEnd());

                // An unplaced schedule is opened as the active view instead; a failure there is
                // swallowed so the command still reports success.
                if (!placed)
                {
                    try { uidoc.ActiveView = vs; }
                    catch { }
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text goes to Revit through message as well as to the error dialog.
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds and configures the schedule in one transaction. placed turns true once a sheet
        /// instance has been created, and it stays true even if splitting later recreates or
        /// rearranges that instance.
        /// </summary>
        internal static ViewSchedule Build(Document doc, VedChertezhSettings s,
            ViewSheet? target, List<string> warnings, out bool placed)
        {
            placed = false;
            ViewSchedule vs;
            using (Transaction tr = new Transaction(doc, "PelraRel — Ведомость рабочих чертежей"))
            {
                tr.Start();
                // The requested name is made unique again here because both the dialog value and
                // the fixed RunForAgent name can collide with existing schedules.
                vs = ViewSchedule.CreateSheetList(doc);
                HujjatRevitHelper.Rename(vs, HujjatRevitHelper.UniqueScheduleName(doc, s.ScheduleName));

                ScheduleDefinition d = vs.Definition;
                // AddField can return null, which is why every later use of a field is guarded.
                var fLeaf = HujjatRevitHelper.AddField(d, "Лист", warnings,
                    BuiltInParameter.SHEET_NUMBER);
                var fName = HujjatRevitHelper.AddField(d, "Наименование", warnings,
                    BuiltInParameter.SHEET_NAME);
                ScheduleField? fNote = null;
                if (!string.IsNullOrWhiteSpace(s.NoteParam))
                    fNote = HujjatRevitHelper.AddFieldByName(doc, d, "Примечание", s.NoteParam, warnings);

                // Widths are set in feet, e.g. 15 mm becomes 15 / 304.8 ≈ 0.049 ft. The name
                // column is 140 mm with a note column and 170 mm without it, so the table stays
                // 185 mm wide either way (15 + 140 + 30 or 15 + 170).
                HujjatRevitHelper.TrySet(() =>
                { if (fLeaf != null) fLeaf.GridColumnWidth = 15.0 / 304.8; });
                HujjatRevitHelper.TrySet(() =>
                { if (fName != null) fName.GridColumnWidth = (fNote != null ? 140 : 170) / 304.8; });
                HujjatRevitHelper.TrySet(() =>
                { if (fNote != null) fNote.GridColumnWidth = 30.0 / 304.8; });

                // A BeginsWith filter on sheet number, e.g. prefix "АР-" keeps "АР-1" and drops
                // "КЖ-1"; an empty prefix leaves every sheet in.
                if (fLeaf != null && !string.IsNullOrWhiteSpace(s.NumberPrefix))
                {
                    ScheduleFieldId fid = fLeaf.FieldId;
                    HujjatRevitHelper.TryAddFilter(d, () =>
                        new F(fid, ScheduleFilterType.BeginsWith, s.NumberPrefix));
                }

                if (s.OnlyScheduled)
                {
                    // The scheduled flag is added as a hidden field so it can drive the Equal-1
                    // filter without showing a column; a null warnings list is passed for this
                    // field.
                    var fInList = HujjatRevitHelper.AddField(d, "В списке", null,
                        BuiltInParameter.SHEET_SCHEDULED);
                    if (fInList != null)
                    {
                        fInList.IsHidden = true;
                        ScheduleFieldId fid = fInList.FieldId;
                        HujjatRevitHelper.TryAddFilter(d, () =>
                            new F(fid, ScheduleFilterType.Equal, 1));
                    }
                }

                if (fLeaf != null)
                    d.AddSortGroupField(new ScheduleSortGroupField(fLeaf.FieldId));

                if (!string.IsNullOrWhiteSpace(s.Title))
                    HujjatRevitHelper.TrySet(() =>
                    {
                        // The title goes into the first header cell only when the header section
                        // has at least one row and one column.
                        TableSectionData? th = vs.GetTableData().GetSectionData(SectionType.Header);
                        if (th != null && th.NumberOfRows > 0 && th.NumberOfColumns > 0)
                            th.SetCellText(th.FirstRowNumber, th.FirstColumnNumber, s.Title);
                    });

                // Листга жойлаш
                if (target != null)
                {
                    // Regenerating first makes the title block extents current for PlacePoint, and
                    // the second regenerate gives the new instance a bounding box before
                    // SplitToFit measures it.
                    doc.Regenerate();
                    XYZ pt = PlacePoint(doc, target);
                    try
                    {
                        var inst = ScheduleSheetInstance.Create(doc, target.Id, vs.Id, pt);
                        placed = true;
                        doc.Regenerate();
                        // AvoidOverlap runs only when SplitToFit returns false, which covers a
                        // schedule that already fits, one with too little room to split, and a
                        // failed split.
                        if (!SplitToFit(doc, target, vs, inst, pt, warnings))
                            AvoidOverlap(doc, target, inst);
                    }
                    catch (Exception ex) { warnings.Add("Листга жойлаб бўлмади: " + ex.Message); }
                }

                tr.Commit();
            }
            return vs;
        }

        /// <summary>
        /// Non-interactive entry point with fixed settings: no note column and every sheet
        /// regardless of its schedule flag. The new schedule id is appended to created, and the
        /// method returns false only when the project has no sheets.
        /// </summary>
        public static bool RunForAgent(Document doc, string numberPrefix, string? sheet,
            List<ElementId> created, out string result)
        {
            var sheets = HujjatRevitHelper.GetSheets(doc);
            if (sheets.Count == 0)
            { result = "лойиҳада лист йўқ"; return false; }

            var s = new VedChertezhSettings
            {
                NumberPrefix = numberPrefix ?? "",
                OnlyScheduled = false,
                NoteParam = "",
                Title = "Ведомость рабочих чертежей основного комплекта",
                ScheduleName = "PelraRel_Ведомость рабочих чертежей"
                    + (string.IsNullOrWhiteSpace(numberPrefix) ? "" : " " + numberPrefix)
            };
            // The sheet is matched case-insensitively by number or by name, and List.Find takes
            // the first match. When nothing matches, target stays null and the summary says the
            // sheet was not found.
            ViewSheet? target = string.IsNullOrWhiteSpace(sheet) ? null :
                sheets.Find(x => string.Equals(x.SheetNumber, sheet, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(x.Name, sheet, StringComparison.OrdinalIgnoreCase));
            List<string> warnings = new List<string>();

            ViewSchedule vs = Build(doc, s, target, warnings, out bool placed);
            created.Add(vs.Id);
            // The summary holds the schedule name, the total sheet count, the placement or lookup
            // outcome and any warnings joined with "; ".
            result = "«" + vs.Name + "» — " + sheets.Count + " та лист"
                   + (placed ? ", «" + target!.SheetNumber + "» листга жойланди"
                      : target == null && !string.IsNullOrWhiteSpace(sheet) ? ", «" + sheet + "» лист топилмади" : "")
                   + (warnings.Count > 0 ? "; ⚠ " + string.Join("; ", warnings) : "");
            return true;
        }

        /// <summary>
        /// Splits a placed schedule that is taller than the room between the placement point and 65
        /// mm above the title block's bottom edge. It returns true only after a split, including
        /// one that still overflows the sheet.
        /// </summary>
        private static bool SplitToFit(Document doc, ViewSheet sheet, ViewSchedule vs,
            ScheduleSheetInstance inst, XYZ pt, List<string> warnings)
        {
            const double MM = 1.0 / 304.8;
            FamilyInstance? tb = HujjatRevitHelper.TitleBlockOf(doc, sheet);
            BoundingBoxXYZ? fb = tb?.get_BoundingBox(sheet);
            BoundingBoxXYZ bi = inst.get_BoundingBox(sheet);
            if (fb == null || bi == null) return false;

            double total = bi.Max.Y - bi.Min.Y, width = bi.Max.X - bi.Min.X;
            // The placement point lies 10 mm under the frame top, so a 297 mm tall frame leaves
            // 297 − 10 − 65 = 222 mm. Splitting is skipped when that room is under 40 mm or the
            // schedule already fits.
            double avail = pt.Y - (fb.Min.Y + 65 * MM);
            if (avail < 40 * MM || total <= avail) return false;

            // Each segment gets 97% of the room as margin, e.g. 500 mm total over 222 mm gives 500
            // / 215.34 ≈ 2.32, rounded up to 3 parts.
            int parts = (int)Math.Ceiling(total / (avail * 0.97));
            if (parts < 2) return false;

            try
            {
                doc.Delete(inst.Id);
                var widths = new List<double>();
                // The old instance is deleted first, and parts − 1 equal values of 97% of the room
                // are passed to Split.
                for (int i = 0; i < parts - 1; i++) widths.Add(avail * 0.97);
                vs.Split(widths);
                doc.Regenerate();

                // The segment count is read back from the schedule rather than assumed to equal
                // parts.
                int nseg = vs.GetSegmentCount();
                double step = width + 5 * MM;
                for (int seg = 0; seg < nseg; seg++)
                {
                    // Segment 0 sits at the placement point, and each next one steps left by the
                    // schedule width plus 5 mm.
                    var pseg = new XYZ(pt.X - seg * step, pt.Y, 0);
                    ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, pseg, seg);
                }
                doc.Regenerate();
                double leftmost = pt.X - (nseg - 1) * step;
                // If the leftmost segment starts less than 20 mm inside the frame's left edge, the
                // warning says the schedule still does not fit.
                if (leftmost < fb.Min.X + 20 * MM)
                    warnings.Add(Lang.Pick(
                        "Ведомость " + nseg + " қисмга бўлинди, лекин листга тўлиқ сиғмади — каттароқ формат ёки бошқа лист танланг.",
                        "Ведомость разделена на " + nseg + " части, но не помещается на лист — выберите больший формат или другой лист."));
                else
                    warnings.Add(Lang.Pick(
                        "Ведомость листга сиғиши учун " + nseg + " қисмга бўлинди.",
                        "Ведомость разделена на " + nseg + " части, чтобы поместиться на лист."));
                return true;
            }
            catch (Exception ex)
            {
                warnings.Add("Split: " + ex.Message);
                // After a failure, the original instance is recreated at pt if the schedule is not
                // split and no instance of it remains on the sheet, so placement is not lost.
                if (!vs.IsSplit() && new FilteredElementCollector(doc, sheet.Id)
                        .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                        .All(x => x.ScheduleId != vs.Id))
                    ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, pt);
                return false;
            }
        }

        /// <summary>
        /// The anchor is 190 mm left of and 10 mm below the title block's top-right corner; without
        /// a title block box a fixed point of (0.1, 0.9) ft in sheet coordinates is used.
        /// </summary>
        private static XYZ PlacePoint(Document doc, ViewSheet sheet)
        {
            FamilyInstance? tb = HujjatRevitHelper.TitleBlockOf(doc, sheet);
            BoundingBoxXYZ? fb = tb?.get_BoundingBox(sheet);
            if (fb == null) return new XYZ(0.1, 0.9, 0);
            const double MM = 1.0 / 304.8;
            return new XYZ(fb.Max.X - 190 * MM, fb.Max.Y - 10 * MM, 0);
        }

        /// <summary>
        /// Moves the instance off viewports and other schedules, handling one overlap per pass for
        /// at most 12 passes and re-measuring after each move.
        /// </summary>
        private static void AvoidOverlap(Document doc, ViewSheet sheet, ScheduleSheetInstance inst)
        {
            const double GAP = 5.0 / 304.8;
            var blockers = new List<BoundingBoxXYZ>();
            foreach (ElementId id in new FilteredElementCollector(doc, sheet.Id)
                         .WhereElementIsNotElementType().ToElementIds())
            {
                if (id == inst.Id) continue;
                Element e = doc.GetElement(id);
                if (!(e is Viewport) && !(e is ScheduleSheetInstance)) continue;
                // Title block revision schedules are skipped as blockers.
                if (e is ScheduleSheetInstance isi && isi.IsTitleblockRevisionSchedule) continue;
                BoundingBoxXYZ? bb = e.get_BoundingBox(sheet);
                if (bb != null) blockers.Add(bb);
            }
            FamilyInstance? tb = HujjatRevitHelper.TitleBlockOf(doc, sheet);
            BoundingBoxXYZ? fb = tb?.get_BoundingBox(sheet);   // жадвал рамкадан чиқиб кетмасин

            for (int guard = 0; guard < 12; guard++)
            {
                BoundingBoxXYZ? me = inst.get_BoundingBox(sheet);
                if (me == null) return;
                // The 1e-6 ft tolerance keeps boxes that only touch at an edge from counting as
                // overlaps.
                var o = blockers.FirstOrDefault(b =>
                    b.Min.X < me.Max.X - 1e-6 && b.Max.X > me.Min.X + 1e-6
                 && b.Min.Y < me.Max.Y - 1e-6 && b.Max.Y > me.Min.Y + 1e-6);
                if (o == null) return;

                // Moving down puts the schedule's top 5 mm under the blocker's bottom. If that
                // would bring its bottom within 60 mm of the frame bottom, it moves left instead
                // so its right edge sits 5 mm before the blocker. Without a title block box it
                // always moves down.
                double dy = o.Min.Y - GAP - me.Max.Y;
                if (fb == null || me.Min.Y + dy > fb.Min.Y + 60 * (1.0 / 304.8))
                    ElementTransformUtils.MoveElement(doc, inst.Id, new XYZ(0, dy, 0));
                else
                    ElementTransformUtils.MoveElement(doc, inst.Id, new XYZ(o.Min.X - GAP - me.Max.X, 0, 0));
                doc.Regenerate();
            }
        }
    }

    /// <summary>
    /// Carries the options from the dialog or from RunForAgent into Build; a null PlaceOn means the
    /// schedule is not placed on a sheet.
    /// </summary>
    public sealed class VedChertezhSettings
    {
        public string NumberPrefix { get; set; } = null!;
        public bool OnlyScheduled { get; set; }
        public string NoteParam { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string ScheduleName { get; set; } = null!;
        public SheetInfo? PlaceOn { get; set; }
    }
}
