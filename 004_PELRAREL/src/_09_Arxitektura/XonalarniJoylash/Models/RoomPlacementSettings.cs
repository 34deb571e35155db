/*
 * Carries the user's choices for one run: which levels to process, which room tag type to use, and
 * the order in which new rooms are numbered.
 */
using System.Collections.Generic;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Models
{
    public sealed class RoomPlacementSettings
    {
        public RoomPlacementSettings()
        {
            SelectedLevels = new List<LevelPlanOption>();
        }

        public List<LevelPlanOption> SelectedLevels { get; private set; }
        public long RoomTagTypeIdValue { get; set; }
        public RoomOrderMode Order { get; set; }
    }
}
