/*
 * Runs the whole room placement inside one transaction group. First, in its own transaction, it
 * makes the loaded links room bounding. Then, for each selected level from lowest to highest
 * elevation, it creates rooms in empty wall circuits, numbers them and tags them in that level's
 * plan view. Each level has its own transaction: when a level throws, its uncommitted transaction
 * is rolled back as it is disposed, the error is recorded, and later levels still run. Counters in
 * the returned result add up across all levels.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.XonalarniJoylash.Models;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Services
{
    public static class XonalarniJoylashEngine
    {
        public static RoomPlacementResult Run(UIDocument uidoc, RoomPlacementSettings settings)
        {
            if (uidoc == null) throw new ArgumentNullException("uidoc");
            if (settings == null) throw new ArgumentNullException("settings");
            // At least one level must be chosen before any transaction starts.
            if (settings.SelectedLevels == null || settings.SelectedLevels.Count == 0)
                throw new InvalidOperationException("Камида битта қаватни танланг.");

            Document doc = uidoc.Document;
            RoomPlacementResult result = new RoomPlacementResult();

            using (TransactionGroup tg = new TransactionGroup(doc, "PelraRel - Xonalarni joylash"))
            {
                tg.Start();

                // 1) Boshlashdan oldin ulangan Link modelning Room Bounding parametrini Yes qilish.
                // Revit parameter change transaction ichida bo‘ladi.
                using (Transaction tLink = new Transaction(doc, "PelraRel - Room Bounding"))
                {
                    tLink.Start();
                    result.EnabledRoomBoundingLinks = LinkRoomBoundingService.EnsureLoadedLinksAreRoomBounding(doc);
                    tLink.Commit();
                }

                // Levels are processed by ascending elevation. The settings list itself is not
                // reordered.
                foreach (LevelPlanOption item in settings.SelectedLevels
                    .OrderBy(x => x.ElevationFeet))
                {
                    try
                    {
                        // Ids are rebuilt from the stored long values. A missing element, or one
                        // of the wrong kind, becomes null and fails only this level.
                        Level level = doc.GetElement(new ElementId(item.LevelIdValue)) as Level;
                        ViewPlan view = doc.GetElement(new ElementId(item.ViewIdValue)) as ViewPlan;

                        if (level == null)
                            throw new InvalidOperationException("Level топилмади: " + item.LevelName);

                        if (view == null)
                            throw new InvalidOperationException("Floor Plan топилмади: " + item.ViewName);

                        // Rooms are created in the phase of the chosen view.
                        Phase phase = ActivePlanService.GetViewPhase(doc, view);
                        if (phase == null)
                            throw new InvalidOperationException("Phase топилмади: " + item.LevelName);

                        using (Transaction tLevel = new Transaction(doc, "PelraRel - " + item.LevelName))
                        {
                            tLevel.Start();

                            // 2) Bo‘sh wall circuitlarga Room yaratish.
                            System.Collections.Generic.List<Room> createdRooms =
                                RoomCreationService.CreateRoomsInEmptyCircuits(doc, level, phase);

                            result.CreatedRooms += createdRooms.Count;

                            // Only rooms created in this run are numbered and tagged. Rooms that
                            // already existed on the level are not passed on.
                            if (createdRooms.Count > 0)
                            {
                                // 3) Room numbering + Number parametriga yoz.
                                result.NumberedRooms += RoomNumberingService.NumberRooms(
                                    doc,
                                    item.BaseNumber,
                                    createdRooms,
                                    settings.Order);

                                // 4) Har bir yangi Room uchun local room tag.
                                int failedTags;
                                // The tag service keeps the default tag type when this id is
                                // InvalidElementId.
                                result.CreatedTags += RoomTagService.CreateTags(
                                    doc,
                                    view,
                                    createdRooms,
                                    new ElementId(settings.RoomTagTypeIdValue),
                                    out failedTags);

                                result.FailedTags += failedTags;
                            }

                            tLevel.Commit();
                        }

                        result.ProcessedLevels++;
                    }
                    catch (Exception ex)
                    {
                        result.FailedLevels++;
                        result.Errors.Add(item.LevelName + ": " + ex.Message);
                    }
                }

                // Assimilate merges the link transaction and all level transactions into one undo
                // step.
                tg.Assimilate();
            }

            return result;
        }
    }
}
