using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Xona_otdelkasi.Models;

namespace PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Xona_otdelkasi.Services
{
    /// <summary>
    /// RoomFinishInfo uchun Opening Area ni hisoblash xizmati.
    /// Hujjatdagi barcha Door va Window elementlarini ko'rib chiqadi.
    /// Har bir Door/Window ning OpeningArea ni OpeningHandler orqali hisoblaydi va
    /// RoomFinishInfo.OpeningArea ga qo'shib boradi.
    /// </summary>
    public class OpeningAreaCalculator
    {
        /// <summary>
        /// Openings are collected once in the constructor and reused for every room, so elements
        /// added later are not seen.
        /// </summary>
        private readonly List<FamilyInstance> _openings = new List<FamilyInstance>();
        private readonly OpeningHandler _handler = new OpeningHandler();

        public OpeningAreaCalculator(Document doc)
        {
            CollectOpenings(doc);
        }

        /// <summary>
        /// Berilgan RoomFinishInfo uchun Opening Area ni hisoblaydi va
        /// roomInfo.OpeningArea maydonini o'rnatadi.
        /// </summary>
        public void Calculate(RoomFinishInfo roomInfo)
        {
            if (roomInfo == null || roomInfo.Room == null)
                return;

            // The area is reset first, so calling this again for the same room does not add the
            // openings twice.
            roomInfo.OpeningArea = 0;

            foreach (FamilyInstance opening in _openings)
            {
                double area = _handler.GetOpeningArea(roomInfo.Room, opening);
                // Zero or negative results mean the opening does not count toward this room, and
                // they are ignored.
                if (area > 0)
                    roomInfo.OpeningArea += area;
            }
        }

        private void CollectOpenings(Document doc)
        {
            if (doc == null)
                return;

            FilteredElementCollector collector =
                new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType();

            foreach (FamilyInstance fi in collector)
            {
                if (IsDoorOrWindow(fi))
                    _openings.Add(fi);
            }
        }

        private bool IsDoorOrWindow(FamilyInstance instance)
        {
            if (instance == null || instance.Category == null) return false;
            // The category id is compared as a long, which matches the 64-bit ElementId.Value.
            long id = instance.Category.Id.Value;
            return id == (long)BuiltInCategory.OST_Doors
                || id == (long)BuiltInCategory.OST_Windows;
        }
    }
}
