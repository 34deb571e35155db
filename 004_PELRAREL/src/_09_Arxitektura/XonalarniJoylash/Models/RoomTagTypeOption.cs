namespace PelraRel._09_Arxitektura.XonalarniJoylash.Models
{
    public sealed class RoomTagTypeOption
    {
        /// <summary>
        /// Holds the raw element id value, which is turned back into an ElementId for the chosen
        /// tag type.
        /// </summary>
        public long TypeIdValue { get; set; }

        // Combo Box ko‘rinadigan nomi: FamilyName + Type Name
        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName ?? string.Empty;
        }
    }
}
