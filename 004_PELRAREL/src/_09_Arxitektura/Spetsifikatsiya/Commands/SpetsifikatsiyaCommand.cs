/*
 * Creates three schedules in one transaction: a room schedule grouped by level, a door schedule
 * and a window schedule. The room schedule hides its level column but groups by it, with headers
 * and per-level area totals, and sorts by number. The door and window schedules are non-itemized,
 * grouped by type mark and then by family and type, with a count column. Every schedule shows a
 * grand total titled "Итого" and gets a unique name. Execute lists the new names and the collected
 * warnings, then tries to open the first schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel._09_Arxitektura.Spetsifikatsiya.Commands
{
    /// <summary>
    /// Бир босишда учта жадвал: экспликация помещений (қаватлар бўйича йиғинди билан),
    /// ведомость дверей ва ведомость окон.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SpetsifikatsiyaCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Спецификациялар";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence is checked before the document is read.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                // This list is passed to every AddField call, and any entries are shown under the
                // names with a ⚠ prefix.
                var warnings = new List<string>();
                List<ViewSchedule> made = Build(uidoc.Document, warnings);
                LTaskDialog.Show(Title, "Яратилган жадваллар:\n" + string.Join("\n", made.Select(v => v.Name))
                    + (warnings.Count > 0 ? "\n\n⚠ " + string.Join("\n⚠ ", warnings) : ""));
                // made[0] is always the room schedule, because Build adds the rooms first. A
                // failure to switch the view is ignored.
                try { uidoc.ActiveView = made[0]; } catch { }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>Экспликация помещений, ведомость дверей ва ведомость окон — битта транзакцияда.</summary>
        public static List<ViewSchedule> Build(Document doc, List<string> warnings)
        {
            // If any schedule throws, Commit is never reached, so none of the three schedules is
            // kept.
            var made = new List<ViewSchedule>();
            using (var t = new Transaction(doc, "PelraRel — Спецификациялар"))
            {
                t.Start();
                made.Add(Rooms(doc, warnings));
                made.Add(Openings(doc, BuiltInCategory.OST_Doors, "PelraRel_Ведомость дверей", warnings));
                made.Add(Openings(doc, BuiltInCategory.OST_Windows, "PelraRel_Ведомость окон", warnings));
                t.Commit();
            }
            return made;
        }

        // Хоналар: қават бўйича гуруҳ (қават устуни яширин, гуруҳ сарлавҳаси ва йиғиндиси билан), рақам бўйича тартиб.
        private static ViewSchedule Rooms(Document doc, List<string> w)
        {
            ViewSchedule vs = New(doc, BuiltInCategory.OST_Rooms, "PelraRel_Экспликация помещений");
            ScheduleDefinition sd = vs.Definition;
            // AddField can return null, which is why each later use of a field is guarded.
            var level = HujjatRevitHelper.AddField(sd, "Этаж", w, BuiltInParameter.ROOM_LEVEL_ID);
            var number = HujjatRevitHelper.AddField(sd, "Номер", w, BuiltInParameter.ROOM_NUMBER);
            HujjatRevitHelper.AddField(sd, "Наименование", w, BuiltInParameter.ROOM_NAME);
            var area = HujjatRevitHelper.AddField(sd, "Площадь, м²", w, BuiltInParameter.ROOM_AREA);
            if (area != null)
            {
                HujjatRevitHelper.TrySet(() => area.DisplayType = ScheduleFieldDisplayType.Totals);
                HujjatRevitHelper.SetFormat(area, UnitTypeId.SquareMeters, 0.01);
            }
            if (level != null)
            {
                // The hidden level field still drives the grouping. Its header names the level,
                // and its titled footer shows that level's area total.
                level.IsHidden = true;
                var g = new ScheduleSortGroupField(level.FieldId) { ShowHeader = true, ShowFooter = true };
                HujjatRevitHelper.TrySet(() => g.ShowFooterTitle = true);
                sd.AddSortGroupField(g);
            }
            // Within each level, rooms are ordered by number.
            if (number != null) sd.AddSortGroupField(new ScheduleSortGroupField(number.FieldId));
            Total(sd);
            return vs;
        }

        // Эшик ва деразалар: марка ва тур бўйича йиғилган, сони билан.
        private static ViewSchedule Openings(Document doc, BuiltInCategory cat, string name, List<string> w)
        {
            ViewSchedule vs = New(doc, cat, name);
            ScheduleDefinition sd = vs.Definition;
            // Turning off itemizing merges rows with equal mark and type, so the count field gives
            // the number per group.
            sd.IsItemized = false;
            var mark = HujjatRevitHelper.AddField(sd, "Марка", w, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            var type = HujjatRevitHelper.AddField(sd, "Наименование", w, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
            // The count column is taken from the schedulable fields. If the category offers none,
            // the schedule has no count column.
            var sf = sd.GetSchedulableFields().FirstOrDefault(f => f.FieldType == ScheduleFieldType.Count);
            if (sf != null)
            {
                var cnt = sd.AddField(sf);
                cnt.ColumnHeading = "Кол-во, шт.";
                HujjatRevitHelper.TrySet(() => cnt.DisplayType = ScheduleFieldDisplayType.Totals);
            }
            HujjatRevitHelper.AddField(sd, "Примечание", w, BuiltInParameter.ALL_MODEL_DESCRIPTION);
            // Sort order is mark first, then family and type.
            if (mark != null) sd.AddSortGroupField(new ScheduleSortGroupField(mark.FieldId));
            if (type != null) sd.AddSortGroupField(new ScheduleSortGroupField(type.FieldId));
            Total(sd);
            return vs;
        }

        private static ViewSchedule New(Document doc, BuiltInCategory cat, string name)
        {
            // The category's id serves as the schedule category.
            ViewSchedule vs = ViewSchedule.CreateSchedule(doc, new ElementId(cat));
            // A unique name lets the command run again without clashing with schedules from an
            // earlier run.
            HujjatRevitHelper.Rename(vs, HujjatRevitHelper.UniqueScheduleName(doc, name));
            return vs;
        }

        private static void Total(ScheduleDefinition sd)
        {
            // The grand total is switched on directly. Its title settings go through TrySet.
            sd.ShowGrandTotal = true;
            HujjatRevitHelper.TrySet(() => sd.ShowGrandTotalTitle = true);
            HujjatRevitHelper.TrySet(() => sd.GrandTotalTitle = "Итого");
        }
    }
}
