/*
 * Sorts rooms into a reading order for numbering. Each room is first reduced to an Item holding
 * its location point and the top and left edges of its bounding box. Bands then groups these Items
 * into rows or columns with a tolerance and sorts inside each group. Around instead sorts them by
 * angle about a centre point. Rows is the default mode, and its first room is also the starting
 * point for both angular modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelraRel._09_Arxitektura.XonalarniJoylash.Models;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Services
{
    public static class RoomOrderService
    {
        /// <summary>
        /// Largest distance, in feet (about 3.28), that an item may lie from the first item of its
        /// band along the primary key and still join that band.
        /// </summary>
        private const double BandFt = 3.2808398950131235;

        public static List<Room> OrderRooms(IEnumerable<Room> rooms)
        {
            return OrderRooms(rooms, RoomOrderMode.Rows);
        }

        public static List<Room> OrderRooms(IEnumerable<Room> rooms, RoomOrderMode mode)
        {
            List<Item> items = rooms
                .Where(r => r != null)
                .Select(ToItem)
                .ToList();

            // With zero or one room there is nothing to sort. Returning here also keeps rows[0]
            // safe below.
            if (items.Count < 2)
            {
                return items.Select(i => i.Room).ToList();
            }

            // The top edge is negated so that rooms with the largest Y come first, with X breaking
            // ties from left to right.
            List<Item> rows = Bands(items, i => -i.Top, i => i.P.X);

            if (mode == RoomOrderMode.Clockwise || mode == RoomOrderMode.CounterClockwise)
            {
                // The sweep starts at the first room in row order.
                return Around(items, rows[0], mode == RoomOrderMode.Clockwise).Select(i => i.Room).ToList();
            }

            if (mode == RoomOrderMode.Columns)
            {
                // Columns are ordered by left edge, left to right. Within each column, rooms run
                // from the largest Y down.
                return Bands(items, i => i.Left, i => -i.P.Y).Select(i => i.Room).ToList();
            }

            return rows.Select(i => i.Room).ToList();
        }

        private static Item ToItem(Room r)
        {
            LocationPoint lp = r.Location as LocationPoint;
            // A room with no location point is placed at the origin. If it has no bounding box,
            // its point stands in for the edges.
            XYZ p = lp != null ? lp.Point : XYZ.Zero;
            BoundingBoxXYZ box = r.get_BoundingBox(null);

            return new Item
            {
                Room = r,
                P = p,
                Top = box != null ? box.Max.Y : p.Y,
                Left = box != null ? box.Min.X : p.X
            };
        }

        private static List<Item> Bands(List<Item> items, Func<Item, double> primary, Func<Item, double> secondary)
        {
            List<Item> ordered = items.OrderBy(primary).ThenBy(secondary).ToList();
            List<Item> result = new List<Item>();
            int i = 0;

            // Each band is measured from its first item, not chained from one item to the next.
            // For example, negated tops -10, -9.5 and -6 give two bands: -9.5 joins because it is
            // 0.5 away, but -6 is 4 away, which is more than 3.28.
            while (i < ordered.Count)
            {
                double value = primary(ordered[i]);
                List<Item> band = new List<Item>();

                while (i < ordered.Count && primary(ordered[i]) - value <= BandFt)
                {
                    band.Add(ordered[i]);
                    i++;
                }

                // Within a band, rooms are sorted by the secondary key, then by element id, so
                // that ties always fall in the same order.
                result.AddRange(band.OrderBy(secondary).ThenBy(x => x.Room.Id.Value));
            }

            return result;
        }

        private static List<Item> Around(List<Item> items, Item first, bool clockwise)
        {
            // The centre is the midpoint of the range of the location points, not their average.
            double cx = (items.Min(i => i.P.X) + items.Max(i => i.P.X)) / 2.0;
            double cy = (items.Min(i => i.P.Y) + items.Max(i => i.P.Y)) / 2.0;
            Func<Item, double> ang = i => Math.Atan2(i.P.Y - cy, i.P.X - cx);
            double a0 = ang(first);
            Func<Item, double> key = i =>
            {
                // The offset from the first room's angle is reversed for clockwise. C# % keeps the
                // sign of its input, so negative results are shifted into [0, 2π). Values within
                // 1e-9 of 2π snap to 0.
                double a = clockwise ? a0 - ang(i) : ang(i) - a0;
                a %= 2.0 * Math.PI;
                if (a < 0) a += 2.0 * Math.PI;
                if (a > 2.0 * Math.PI - 0.000000001) a = 0;
                return a;
            };

            return items
                .OrderBy(i => i == first ? -1.0 : key(i))
                .ThenBy(i => (i.P.X - cx) * (i.P.X - cx) + (i.P.Y - cy) * (i.P.Y - cy))
                .ToList();
        }

        private sealed class Item
        {
            public Room Room;
            public XYZ P;
            public double Top;
            public double Left;
        }
    }
}
