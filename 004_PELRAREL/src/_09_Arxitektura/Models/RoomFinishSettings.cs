using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Models
{
    /// <summary>Where the rooms come from: the open model or one loaded Revit link.</summary>
    public enum RoomSourceType
    {
        ActiveModel,
        RevitLink
    }

    /// <summary>One room source offered to the user; ToString lets list controls show the name.</summary>
    public class RoomSourceOption
    {
        public RoomSourceType SourceType { get; set; }

        /// <summary>The link instance for a link source; InvalidElementId for the open model.</summary>
        public ElementId LinkInstanceId { get; set; } = ElementId.InvalidElementId;

        public string Name { get; set; } = string.Empty;

        public override string ToString() => Name;
    }

    /// <summary>What the finishing pass makes for the chosen rooms, and with which types.</summary>
    public class RoomFinishSettings
    {
        public RoomSourceOption Source { get; set; }
        public List<ElementId> SelectedRoomIds { get; set; } = new List<ElementId>();

        public bool CreateWalls { get; set; }
        public ElementId WallTypeId { get; set; }
        public bool CreateReveals { get; set; }
        public bool CreateSillReveals { get; set; }

        public bool CreateFloor { get; set; }
        public ElementId FloorTypeId { get; set; }

        public bool CreateCeiling { get; set; }
        public ElementId CeilingTypeId { get; set; }
    }

    /// <summary>Counters of one finishing pass; Errors holds one line per failed room or setting.</summary>
    public class RoomFinishResult
    {
        public int RoomsProcessed { get; set; }
        public int WallsCreated { get; set; }
        public int FloorsCreated { get; set; }
        public int CeilingsCreated { get; set; }
        public int RevealsCreated { get; set; }
        public int RoomsHeightAdjusted { get; set; }
        public int ElementsWithRoomData { get; set; }
        public int WallJoins { get; set; }
        public List<string> RoomsWithoutSlab { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
    }
}
