namespace PelraRel._09_Arxitektura.XonalarniJoylash.Models
{
    /// <summary>The order in which new rooms of a level get their numbers (RoomOrderService).</summary>
    public enum RoomOrderMode
    {
        Clockwise,
        CounterClockwise,
        Rows,
        Columns
    }
}
