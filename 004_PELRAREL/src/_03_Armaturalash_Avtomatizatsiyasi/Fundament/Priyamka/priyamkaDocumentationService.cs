/*
 * Builds the drawing set for one pit element and its rebars: a plan, two perpendicular sections,
 * unobscured and tagged bars, mark-filtered schedules and a sheet that holds them all. Create runs
 * the whole flow. It first computes one union bounding box of the pit and its bars, which
 * CreatePlan and CreateSection use for view ranges and crop boxes. Most failures become warnings
 * on the returned result, and some are silently ignored. Template, tagging, schedule and sheet
 * helpers come from a ColumnDocumentationService created on each call, while this class creates
 * the views, adds the partition filter and lays out the viewports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{
    /// <summary>
    /// Приямка учун ҳужжатлар: план, 1-1 ва 2-2 кесимлар, стерженлар кўринишини таъминлаш,
    /// марка бўйича фильтрланган жадваллар ҳамда уларни листга жойлаштириш.
    /// </summary>
    public partial class PriyamkaDocumentationService
    {
        /// <summary>
        /// Every collector, element creation and Regenerate call in this class goes through this
        /// document, so Create must run inside an open Revit transaction.
        /// </summary>
        private readonly Document _doc;

        public PriyamkaDocumentationService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Стерженнинг «Раздел» параметри id си.</summary>
        private const long PartitionParameterId = -1154614;

        /// <summary>
        /// Converts millimetres to Revit's internal feet; for example, Ft(500) = 500 / 304.8 ≈ 1.64
        /// ft, the margin used around the plan.
        /// </summary>
        private static double Ft(double mm) { return mm / 304.8; }

        /// <summary>
        /// The steps run in a fixed order: views, unobscured bars, regenerate, tags, schedules,
        /// then the sheet. The result is returned even after partial failure, and SheetId and
        /// ScheduleId are assigned only when their step succeeds.
        /// </summary>
        public FundamentDocumentationResult Create(Element pit, string mark, List<ElementId> rebarIds, FundamentScheduleSources sources)
        {
            var result = new FundamentDocumentationResult();
            var col = new ColumnDocumentationService(_doc);

            // Section 1-1 is cut with its horizontal extent along the first returned axis, and
            // section 2-2 along the second.
            PriyamkaGeometry.GetAxes(pit, out var along, out var across);
            var pitBox = pit.get_BoundingBox(null);
            // Rebar ids that resolve to no element are skipped inside Union. Because the pit
            // itself is included, the union is null only when no element yields a bounding box.
            var all = Union(rebarIds.Select(id => _doc.GetElement(id)).Concat(new[] { pit }));
            if (pitBox == null || all == null)
            {
                result.Warnings.Add("Приямка ўлчамлари аниқланмади — лист яратилмади.");
                return result;
            }
            // Both sections pass through the centre of the pit's own box, not the centre of the
            // union box.
            var center = (pitBox.Min + pitBox.Max).Multiply(0.5);

            // 1) План ва кесимлар.
            var viewsWithPlans = new List<View>();
            // CreatePlan has already written its warning when it returns null, so a failed plan is
            // simply left out.
            var plan = CreatePlan(pit, mark, all, pitBox, result);
            if (plan != null)
            {
                col.TryApplyTemplate(plan,
                    new[] { "ADSK_КЖ_О_Р_Фундамент_Армирование_План", "ADSK_КЖ_О_Р_Фундаменты_Армирование" },
                    new[] { "фундамент", "армир" }, new[] { "сечен" });
                col.UseTemplateScale(plan);
                viewsWithPlans.Add(plan);
            }
            foreach (var slice in new[]
            {
                Tuple.Create("1-1", along, across),
                Tuple.Create("2-2", across, along)
            })
            {
                // The second tuple item is passed to CreateSection as the section's horizontal
                // direction.
                var s = CreateSection(mark + " — кесим " + slice.Item1, center, slice.Item2, all, result);
                if (s == null) continue;
                col.TryApplyTemplate(s,
                    new[] { "ADSK_КЖ_О_Р_Фундамент_Армирование_Сечение", "ADSK_КЖ_О_Р_Фундаменты_Армирование_Сечение" },
                    new[] { "фундамент", "сечен" }, null);
                col.UseTemplateScale(s);
                viewsWithPlans.Add(s);
            }
            // Counts only the views that were actually created, from zero to three.
            result.Views = viewsWithPlans.Count;

            // 2) Стерженлар кўринишларда тўсилмасдан кўринади.
            foreach (var id in rebarIds)
            {
                // Elements that are not Rebar are skipped. A failure to unobscure a bar in one
                // view is ignored and does not stop the other views.
                var bar = _doc.GetElement(id) as Rebar;
                if (bar == null) continue;
                foreach (var v in viewsWithPlans)
                {
                    try { bar.SetUnobscuredInView(v, true); } catch { }
                }
            }

            // Regenerates so that the new views and visibility changes are current before tags are
            // placed.
            _doc.Regenerate();

            // 3) Выноскалар.
            try
            {
                // The try wraps the whole loop, so one exception stops tagging in all remaining
                // views and leaves a single warning.
                foreach (var v in viewsWithPlans)
                    col.TagRebars(v, rebarIds, false);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Выноскалар: " + ex.Message);
            }

            // 4) Жадваллар.
            var manual = new List<ElementId>();
            // When no source rebar schedule can be prepared, a new one is built. If that also
            // returns null, AddRebarSchedule does nothing and ScheduleId stays unset.
            var rebarSchedule = col.PrepareSchedule(sources.Rebar, mark, "Арматура");
            if (rebarSchedule == null)
                rebarSchedule = CreateRebarSchedule(mark, result);

            AddRebarSchedule(col, rebarSchedule, mark, manual, result);
            if (rebarSchedule != null) result.ScheduleId = rebarSchedule.Id;

            // The concrete schedule is filtered only by mark, without the partition filter, and is
            // then queued for the sheet.
            var concrete = col.PrepareSchedule(sources.Concrete, mark, "Бетон");
            if (concrete != null)
            {
                if (!col.FilterScheduleByMark(concrete, mark, false))
                    result.Warnings.Add("Бетон жадвалида «Марка» майдони топилмади — фильтр ўрнатилмади.");
                manual.Add(concrete.Id);
            }

            // A null result here is tolerated because AddRebarSchedule returns early.
            var elementsSch = col.PrepareSchedule(sources.Elements, mark, "Ведомость деталей");
            AddRebarSchedule(col, elementsSch, mark, manual, result);

            var vrsSch = col.PrepareSchedule(sources.Vrs, mark, "ВРС");
            if (vrsSch != null)
            {
                AddRebarSchedule(col, vrsSch, mark, manual, result);
                // Compaction runs only after the mark and partition filters are in place.
                col.CompactVrs(vrsSch);
            }

            // 5) Лист: сиғмаса, каттароқ форматлар кетма-кет синаб кўрилади.
            try
            {
                // The manual list keeps the order in which schedules were queued: rebar, concrete,
                // elements, then VRS.
                var sheet = col.CreateKjSheet("Приямка " + mark);
                if (sheet != null)
                {
                    Place(col, sheet, viewsWithPlans, manual);
                    if (!col.PlacementsFit(sheet))
                    {
                        var fit = false;
                        foreach (var bigger in col.LargerSheetFormats(sheet))
                        {
                            // Each larger format that is set starts from an empty sheet, so views
                            // and schedules are never placed twice; a rejected one keeps the sheet.
                            if (!col.SetSheetFormat(sheet, bigger)) continue;
                            // Clearing before each new layout means views and schedules are placed
                            // only once per attempt; a format that cannot be set leaves the
                            // current sheet untouched.
                            col.ClearSheetPlacements(sheet, false);
                            Place(col, sheet, viewsWithPlans, manual);
                            if (col.PlacementsFit(sheet)) { fit = true; result.Warnings.Add("Кўринишлар сиғмагани учун лист формати " + bigger + " га ўзгартирилди."); break; }
                        }
                        // The second PlacementsFit check also covers the case where no larger
                        // format could be set at all.
                        if (!fit && !col.PlacementsFit(sheet))
                            result.Warnings.Add("Кўринишлар листга тўлиқ сиғмади — жойини қўлда тузатинг.");
                    }
                    result.SheetId = sheet.Id;
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Лист яратилмади: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// A null schedule is ignored. Otherwise the mark filter is applied first and the partition
        /// filter second, and the schedule is queued for the sheet even when the partition step
        /// fails; that failure produces only a warning.
        /// </summary>
        private void AddRebarSchedule(ColumnDocumentationService col, ViewSchedule schedule, string mark,
            List<ElementId> schedules, FundamentDocumentationResult result)
        {
            if (schedule == null) return;
            col.FilterScheduleByMark(schedule, mark, true);
            if (!FilterByPartition(schedule, mark))
                result.Warnings.Add("«" + schedule.Name + "»: «Раздел» майдони қўшилмади — плитага хостланган девор стерженлари жадвалга тушмаслиги мумкин.");
            schedules.Add(schedule.Id);
        }

        /// <summary>Жадвалга яширин «Раздел» майдонини қўшиб, уни марка бўйича фильтрлайди.</summary>
        private bool FilterByPartition(ViewSchedule schedule, string mark)
        {
            // Reuses an existing field for the partition parameter; if there is none, it adds one
            // as a hidden field so the filter works without showing a column. Any exception makes
            // the method return false.
            try
            {
                var definition = schedule.Definition;
                var partId = new ElementId(PartitionParameterId);
                ScheduleField field = null;
                foreach (var fieldId in definition.GetFieldOrder())
                {
                    var f = definition.GetField(fieldId);
                    if (f.ParameterId == partId)
                    {
                        field = f;
                        break;
                    }
                }
                if (field == null)
                {
                    // Returns false when the schedule's category does not offer the parameter at
                    // all.
                    var schedulable = definition.GetSchedulableFields().FirstOrDefault(x => x.ParameterId == partId);
                    if (schedulable == null) return false;
                    field = definition.AddField(schedulable);
                    field.IsHidden = true;
                }
                // Iterates backwards so that removing a filter does not shift the indices still to
                // be visited. Example: filters [Mark = "P1", partition = "old"] with mark "P1" are
                // both removed, then partition = "P1" is added, leaving it as the only filter
                // compared against the mark.
                for (int i = definition.GetFilterCount() - 1; i >= 0; i--)
                {
                    var filter = definition.GetFilter(i);
                    if (filter.FieldId == field.FieldId || (filter.IsStringValue && filter.GetStringValue() == mark))
                        definition.RemoveFilter(i);
                }
                definition.AddFilter(new ScheduleFilter(field.FieldId, ScheduleFilterType.Equal, mark));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private View CreatePlan(Element pit, string mark, BoundingBoxXYZ all, BoundingBoxXYZ pitBox, FundamentDocumentationResult result)
        {
            try
            {
                // Prefers a structural plan type and falls back to a floor plan type.
                var planType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.StructuralPlan);
                if (planType == null)
                    planType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);
                // Picks the level whose elevation is closest to the pit top. Example: with levels
                // at 0 and -3000 mm and a pit top at -1200 mm, the distances are 1200 and 1800, so
                // level 0 is chosen.
                var level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => Math.Abs(l.ProjectElevation - pitBox.Max.Z))
                    .FirstOrDefault();
                if (planType == null || level == null)
                {
                    result.Warnings.Add("План тури ёки сатҳ топилмади — план яратилмади.");
                    return null;
                }

                var plan = ViewPlan.Create(_doc, planType.Id, level.Id);
                plan.Name = UniqueViewName(mark + " — план");
                plan.Scale = 50;
                plan.DetailLevel = ViewDetailLevel.Fine;
                double margin = Ft(500);
                try
                {
                    // All offsets are relative to the chosen level. The top clip sits a margin
                    // above the highest element, the cut plane 50 mm above the pit top, and the
                    // bottom and depth planes a margin below the pit bottom. Example: a pit from
                    // -1500 to -300 mm on level 0 gives a cut at -250 mm and a bottom at -2000 mm.
                    // If this fails, the plan keeps its default range.
                    var range = plan.GetViewRange();
                    range.SetLevelId(PlanViewPlane.TopClipPlane, level.Id);
                    range.SetOffset(PlanViewPlane.TopClipPlane, all.Max.Z - level.ProjectElevation + margin);
                    range.SetLevelId(PlanViewPlane.CutPlane, level.Id);
                    range.SetOffset(PlanViewPlane.CutPlane, pitBox.Max.Z - level.ProjectElevation + Ft(50));
                    range.SetLevelId(PlanViewPlane.BottomClipPlane, level.Id);
                    range.SetOffset(PlanViewPlane.BottomClipPlane, pitBox.Min.Z - level.ProjectElevation - margin);
                    range.SetLevelId(PlanViewPlane.ViewDepthPlane, level.Id);
                    range.SetOffset(PlanViewPlane.ViewDepthPlane, pitBox.Min.Z - level.ProjectElevation - margin);
                    plan.SetViewRange(range);
                }
                catch { }
                try
                {
                    // The crop box is the union box grown by 500 mm on every side and kept hidden
                    // on the drawing; if cropping fails, the plan is still returned.
                    plan.CropBox = new BoundingBoxXYZ
                    {
                        Min = new XYZ(all.Min.X - margin, all.Min.Y - margin, all.Min.Z - margin),
                        Max = new XYZ(all.Max.X + margin, all.Max.Y + margin, all.Max.Z + margin)
                    };
                    plan.CropBoxActive = true;
                    plan.CropBoxVisible = false;
                }
                catch { }
                return plan;
            }
            catch (Exception ex)
            {
                result.Warnings.Add("План яратилмади: " + ex.Message);
                return null;
            }
        }

        private View CreateSection(string name, XYZ center, XYZ along, BoundingBoxXYZ all, FundamentDocumentationResult result)
        {
            try
            {
                // Uses the first section type found; with none, no section is made and a warning
                // is added.
                var sectionType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
                if (sectionType == null)
                {
                    result.Warnings.Add("Лойиҳада кесим тури топилмади — кесим яратилмади.");
                    return null;
                }

                // Only the horizontal spread matters here: the corners of the box footprint are
                // projected onto the direction. Example: a box 2000 mm long along X, centred, with
                // direction (1,0,0) gives -1000 to +1000 mm, and with the margin -1300 to +1300
                // mm.
                var corners = new[]
                {
                    all.Min, all.Max,
                    new XYZ(all.Min.X, all.Max.Y, all.Min.Z),
                    new XYZ(all.Max.X, all.Min.Y, all.Min.Z)
                };
                double minAlong = corners.Min(p => (p - center).DotProduct(along));
                double maxAlong = corners.Max(p => (p - center).DotProduct(along));
                double margin = Ft(300);

                // The frame sits at the pit centre and the union box's mid-height. X runs along
                // the given direction, Y points up, and Z is their cross product, so X × Y = Z
                // keeps the frame right-handed.
                var transform = Transform.Identity;
                transform.Origin = new XYZ(center.X, center.Y, (all.Min.Z + all.Max.Z) / 2);
                transform.BasisX = along;
                transform.BasisY = XYZ.BasisZ;
                transform.BasisZ = along.CrossProduct(XYZ.BasisZ);

                double halfHeight = (all.Max.Z - all.Min.Z) / 2;
                // The height is symmetric about the origin plus the margin. The depth of ±150 mm
                // gives a 300 mm thick slice through the pit centre.
                var box = new BoundingBoxXYZ
                {
                    Transform = transform,
                    Min = new XYZ(minAlong - margin, -halfHeight - margin, -Ft(150)),
                    Max = new XYZ(maxAlong + margin, halfHeight + margin, Ft(150))
                };

                var section = ViewSection.CreateSection(_doc, sectionType.Id, box);
                section.Name = UniqueViewName(name);
                section.Scale = 50;
                section.DetailLevel = ViewDetailLevel.Fine;
                try
                {
                    section.CropBoxActive = true;
                    section.CropBoxVisible = false;
                }
                catch { }
                return section;
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Кесим яратилмади: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Grows an axis-aligned box from every element that has a bounding box, skipping nulls; it
        /// returns null when none contributes.
        /// </summary>
        private static BoundingBoxXYZ Union(IEnumerable<Element> elements)
        {
            XYZ min = null;
            XYZ max = null;
            foreach (var element in elements)
            {
                var bb = element != null ? element.get_BoundingBox(null) : null;
                if (bb == null) continue;
                min = min == null ? bb.Min : new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                max = max == null ? bb.Max : new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
            }
            if (min != null)
                return new BoundingBoxXYZ { Min = min, Max = max };
            return null;
        }

        /// <summary>
        /// Жадваллар юқори-ўнгга, кўринишлар эса чапдан ўнгга қатор-қатор, жадваллар чегарасигача жойлаштирилади.
        /// </summary>
        private void Place(ColumnDocumentationService col, ViewSheet sheet, List<View> views, List<ElementId> schedules)
        {
            // Schedules are placed first so that their bounds can limit the area left for views.
            col.PlaceSchedulesTopRight(sheet, schedules);
            _doc.Regenerate();

            // Inner margins are 25 mm on the left, 15 mm at the top and 10 mm on the right.
            var bounds = col.SheetBounds(sheet);
            double left = bounds.Min.X + Ft(25);
            double top = bounds.Max.Y - Ft(15);
            double right = bounds.Max.X - Ft(10);

            // Pulls the right limit to 10 mm left of the leftmost schedule. Titleblock revision
            // schedules are not counted.
            foreach (var instance in new FilteredElementCollector(_doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
            {
                if (instance.IsTitleblockRevisionSchedule) continue;
                var bb = instance.get_BoundingBox(sheet);
                if (bb != null)
                    right = Math.Min(right, bb.Min.X - Ft(10));
            }

            double x = left;
            double y = top;
            double rowBottom = top;
            int number = 1;
            foreach (var view in views)
            {
                if (!Viewport.CanAddViewToSheet(_doc, sheet.Id, view.Id)) continue;
                // This position is provisional; the real position is set by PlaceTopLeft once the
                // viewport's size is known.
                var vp = Viewport.Create(_doc, sheet.Id, view.Id, new XYZ(x + Ft(60), y - Ft(60), 0));
                col.SetViewportNumber(vp, number.ToString());
                number++;
                _doc.Regenerate();

                var outline = vp.GetBoxOutline();
                double width = outline.MaximumPoint.X - outline.MinimumPoint.X;
                // A view wraps to a new row only if it is not the first in its row. A view wider
                // than the whole area is still placed at the row start, so wrapping cannot repeat.
                // The next row starts 10 mm below the lowest viewport so far.
                if (x > left + 1e-6 && x + width > right)
                {
                    x = left;
                    y = rowBottom - Ft(10);
                }
                double bottom = PlaceTopLeft(vp, x, y);
                rowBottom = Math.Min(rowBottom, bottom);
                x += width + Ft(10);
            }
        }

        /// <summary>
        /// Shifts the centre by the offset between the outline's top-left corner and the target,
        /// then returns the new bottom edge so the caller can track the row's height.
        /// </summary>
        private double PlaceTopLeft(Viewport vp, double left, double top)
        {
            _doc.Regenerate();
            var outline = vp.GetBoxOutline();
            var c = vp.GetBoxCenter();
            vp.SetBoxCenter(new XYZ(c.X + (left - outline.MinimumPoint.X), c.Y + (top - outline.MaximumPoint.Y), 0));
            _doc.Regenerate();
            return vp.GetBoxOutline().MinimumPoint.Y;
        }

        /// <summary>
        /// Template names are excluded from the check. Example: if "P1 — план" and "P1 — план (2)"
        /// both exist, the result is "P1 — план (3)".
        /// </summary>
        private string UniqueViewName(string baseName)
        {
            var names = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => v.Name));
            if (!names.Contains(baseName))
                return baseName;
            int n = 2;
            while (names.Contains(baseName + " (" + n + ")"))
                n++;
            return baseName + " (" + n + ")";
        }
    }
}
