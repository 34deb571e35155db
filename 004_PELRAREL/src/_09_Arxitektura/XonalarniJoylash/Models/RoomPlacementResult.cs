/*
 * Holds the counters and error messages from one placement run. Every counter starts at zero and
 * Errors starts empty, so the engine only adds to them, level by level.
 */
using System.Collections.Generic;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Models
{
    public sealed class RoomPlacementResult
    {
        public RoomPlacementResult()
        {
            Errors = new List<string>();
        }

        public int ProcessedLevels { get; set; }
        public int FailedLevels { get; set; }
        public int CreatedRooms { get; set; }
        public int NumberedRooms { get; set; }
        public int CreatedTags { get; set; }
        public int FailedTags { get; set; }
        /// <summary>
        /// Holds the value returned by the link room-bounding step, which runs before any level is
        /// processed.
        /// </summary>
        public int EnabledRoomBoundingLinks { get; set; }

        public List<string> Errors { get; private set; }
    }
}
