/*
 * Places one room tag for each room in a plan view, at the room's location point. Before that, it
 * deletes any tags in the same view that already point at the room, so repeated runs do not stack
 * tags. Each room is handled in its own try block. Every non-null room adds exactly one to either
 * the returned count or failedCount. Creating and deleting elements needs an open transaction,
 * which the caller provides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Services
{
    public static class RoomTagService
    {
        public static int CreateTags(
            Document doc,
            ViewPlan view,
            IEnumerable<Room> rooms,
            ElementId roomTagTypeId,
            out int failedCount)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (view == null) throw new ArgumentNullException("view");

            int created = 0;
            int failed = 0;

            // A null collection is treated as empty, and null entries are skipped.
            foreach (Room room in rooms == null
                ? new List<Room>()
                : rooms.Where(x => x != null).ToList())
            {
                try
                {
                    // Old tags are removed before the location check, so a room without a point
                    // still loses its old tags.
                    DeleteExistingLocalTags(doc, view, room.Id);

                    LocationPoint lp = room.Location as LocationPoint;
                    if (lp == null)
                    {
                        failed++;
                        continue;
                    }

                    XYZ p = lp.Point;
                    // A LinkElementId built from a host id refers to a room in this document, not
                    // in a linked model.
                    LinkElementId linkRoom = new LinkElementId(room.Id);

                    RoomTag tag = doc.Create.NewRoomTag(
                        linkRoom,
                        new UV(p.X, p.Y),
                        view.Id);

                    if (tag == null)
                    {
                        failed++;
                        continue;
                    }

                    // The type is changed only when a valid id is given and differs from the new
                    // tag's type. Otherwise the default tag type stays.
                    if (roomTagTypeId != null &&
                        roomTagTypeId != ElementId.InvalidElementId &&
                        tag.GetTypeId() != roomTagTypeId)
                    {
                        tag.ChangeTypeId(roomTagTypeId);
                    }

                    created++;
                }
                catch
                {
                    // Any exception, including one from ChangeTypeId after the tag exists, counts
                    // the room as failed and moves on to the next one.
                    failed++;
                }
            }

            failedCount = failed;
            return created;
        }

        private static void DeleteExistingLocalTags(Document doc, ViewPlan view, ElementId roomId)
        {
            if (roomId == null || roomId == ElementId.InvalidElementId) return;

            // The collector is limited to elements owned by this view, so tags in other views are
            // left alone.
            List<ElementId> tagIds = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_RoomTags)
                .WhereElementIsNotElementType()
                .Cast<RoomTag>()
                .Where(tag => IsTagForLocalRoom(tag, roomId))
                .Select(tag => tag.Id)
                .Distinct()
                .ToList();

            if (tagIds.Count > 0)
            {
                doc.Delete(tagIds);
            }
        }

        private static bool IsTagForLocalRoom(RoomTag tag, ElementId roomId)
        {
            if (tag == null) return false;

            try
            {
                // TaggedLocalRoomId is tried first. If it throws or does not match, the check
                // falls back to tag.Room below.
                ElementId taggedLocalRoomId = tag.TaggedLocalRoomId;
                if (taggedLocalRoomId != null &&
                    taggedLocalRoomId != ElementId.InvalidElementId &&
                    taggedLocalRoomId == roomId)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                Room room = tag.Room;
                return room != null && room.Id == roomId;
            }
            catch
            {
                return false;
            }
        }
    }
}
