namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>LIRA натижалари қатори тегишли бўлган элемент тури.</summary>
    public enum LiraEntity { Column, Beam, Slab, Wall, Foundation }
}
