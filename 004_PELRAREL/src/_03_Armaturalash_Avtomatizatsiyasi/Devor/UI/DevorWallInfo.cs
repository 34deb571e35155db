/*
 * Plain data holder for a wall's length, height, concrete class, count, thickness (200 mm default)
 * and restored flag.
 */
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.UI
{
    public class DevorWallInfo
    {
        public double LengthMm { get; set; }

        public double HeightMm { get; set; }
        public int ConcreteClass { get; set; }

        public int Count { get; set; } = 1;

        public double ThicknessMm { get; set; } = 200.0;

        public bool Restored { get; set; } = false;

    }
}
