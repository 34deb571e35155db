/*
 * Immutable holder for four integer values, one each for the bottom and top layers in X and Y,
 * with Total adding them together; nothing here enforces a range on these values.
 */
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Umumiy
{
    public class FoundationReinforcementResult
    {
        public int BottomX { get; }
        public int BottomY { get; }
        public int TopX { get; }
        public int TopY { get; }

        public int Total =>
            BottomX + BottomY + TopX + TopY;

        public FoundationReinforcementResult(
            int bottomX,
            int bottomY,
            int topX,
            int topY)
        {
            BottomX = bottomX;
            BottomY = bottomY;
            TopX = topX;
            TopY = topY;
        }
    }
}
