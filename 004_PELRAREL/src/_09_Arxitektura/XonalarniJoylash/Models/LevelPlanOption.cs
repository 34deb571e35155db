/*
 * Describes one level and its floor plan view as a choice for the user, plus the base number from
 * which the first new room number on that level is built.
 */
namespace PelraRel._09_Arxitektura.XonalarniJoylash.Models
{
    public sealed class LevelPlanOption
    {
        public long LevelIdValue { get; set; }
        public long ViewIdValue { get; set; }

        public string LevelName { get; set; }
        public string ViewName { get; set; }

        public double ElevationFeet { get; set; }
        public bool Selected { get; set; }

        public int BaseNumber { get; set; }

        public string FirstNumberText
        {
            get
            {
                // A negative BaseNumber shows "-". Otherwise the text is the next number padded to
                // three digits, so 4 gives "005".
                if (BaseNumber < 0) return "-";
                return (BaseNumber + 1).ToString("000");
            }
        }
    }
}
