/*
 * Collects the ids of placed rooms the user wants to work on, either from the host model or from
 * one chosen Revit link. For the host, a current selection of placed rooms is used as is, and the
 * user is asked to pick only when that yields none. For a link, the user always picks, and the
 * returned ids belong to the link document, not the host. Both paths skip duplicates and unplaced
 * rooms, and the two nested selection filters apply the same placement test while picking.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Localization;
using PelraRel._09_Arxitektura.Models;

namespace PelraRel._09_Arxitektura.Services
{
    public class RoomSelectionService
    {
        private readonly Document _hostDoc;
        public RoomSelectionService(Document hostDoc) { _hostDoc = hostDoc; }

        /// <summary>
        /// Returns an empty list when either argument is null. A RevitLink source goes to the link
        /// picker with its LinkInstanceId, and any other source type goes to the active-model path.
        /// </summary>
        public List<ElementId> GetSelectedRoomIds(UIDocument uiDoc, RoomSourceOption source)
        {
            if (uiDoc == null || source == null) return new List<ElementId>();
            if (source.SourceType == RoomSourceType.RevitLink) return PickLinkedRooms(uiDoc, source.LinkInstanceId);
            return GetOrPickActiveRooms(uiDoc);
        }

        private List<ElementId> GetOrPickActiveRooms(UIDocument uiDoc)
        {
            var result = new List<ElementId>();
            // Keyed by the id's long value, so a room reached twice is added once.
            var seen = new HashSet<long>();
            foreach (var id in uiDoc.Selection.GetElementIds())
            {
                if (_hostDoc.GetElement(id) is Room room && IsPlacedRoom(room) && seen.Add(room.Id.Value)) result.Add(room.Id);
            }
            // Skips the prompt as soon as the existing selection held at least one placed room.
            if (result.Count > 0) return result;

            foreach (var reference in uiDoc.Selection.PickObjects(ObjectType.Element, new ActiveRoomSelectionFilter(),
                Lang.T("Отделка қўйиладиган помещениеларни танланг ва Finish босинг")))
            {
                if (reference is null) continue;
                if (_hostDoc.GetElement(reference.ElementId) is Room room && IsPlacedRoom(room) && seen.Add(room.Id.Value)) result.Add(room.Id);
            }
            return result;
        }

        private List<ElementId> PickLinkedRooms(UIDocument uiDoc, ElementId linkInstanceId)
        {
            var result = new List<ElementId>();
            var seen = new HashSet<long>();
            // Returns an empty list before any prompt when the id does not resolve to a link
            // instance or its link document is not available.
            if (_hostDoc.GetElement(linkInstanceId) is not RevitLinkInstance linkInstance || linkInstance.GetLinkDocument() is not Document linkDoc) return result;

            foreach (var reference in uiDoc.Selection.PickObjects(ObjectType.LinkedElement, new LinkedRoomSelectionFilter(_hostDoc, linkInstanceId),
                Lang.T("АР Link ичида отделка қўйиладиган помещениеларни танланг ва Finish босинг")))
            {
                // Checks each reference again after the filter: it must point into the chosen link
                // instance and carry a valid linked element id.
                if (reference is null || reference.LinkedElementId == null || reference.LinkedElementId.Value == ElementId.InvalidElementId.Value || reference.ElementId == null || reference.ElementId.Value != linkInstanceId.Value) continue;
                if (linkDoc.GetElement(reference.LinkedElementId) is Room room && IsPlacedRoom(room) && seen.Add(room.Id.Value)) result.Add(room.Id);
            }
            return result;
        }

        /// <summary>
        /// Rejects null, zero-area and location-less rooms. The null case lets the filters pass a
        /// non-Room element cast with as.
        /// </summary>
        private static bool IsPlacedRoom(Room room) => room != null && room.Area > 1e-9 && room.Location != null;

        private sealed class ActiveRoomSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => RoomSelectionService.IsPlacedRoom(elem as Room);
            /// <summary>
            /// Refuses sub-element references, so only whole elements can be picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private sealed class LinkedRoomSelectionFilter : ISelectionFilter
        {
            private readonly Document _hostDoc;
            private readonly ElementId _allowedLinkInstanceId;
            public LinkedRoomSelectionFilter(Document hostDoc, ElementId allowedLinkInstanceId) { _hostDoc = hostDoc; _allowedLinkInstanceId = allowedLinkInstanceId; }
            /// <summary>
            /// Only the one allowed link instance can be hovered, and the rooms inside it are then
            /// screened per reference in AllowReference.
            /// </summary>
            public bool AllowElement(Element elem) => elem is RevitLinkInstance instance && _allowedLinkInstanceId != null && instance.Id.Value == _allowedLinkInstanceId.Value;
            public bool AllowReference(Reference reference, XYZ position)
            {
                if (reference is null || reference.ElementId == null || reference.LinkedElementId == null || _allowedLinkInstanceId == null || reference.ElementId.Value != _allowedLinkInstanceId.Value || reference.LinkedElementId.Value == ElementId.InvalidElementId.Value) return false;
                // Resolves the link document from the host on every check, so a link whose
                // document cannot be obtained allows nothing.
                return _hostDoc.GetElement(reference.ElementId) is RevitLinkInstance instance && instance.GetLinkDocument() is Document linkDoc && RoomSelectionService.IsPlacedRoom(linkDoc.GetElement(reference.LinkedElementId) as Room);
            }
        }
    }
}
