namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar
{
    /// <summary>RebarColorService.Run режими: диаметр бўйича, вазифа бўйича ёки рангларни тозалаш.</summary>
    public enum RebarColorMode
    {
        Diameter,
        Role,
        Clear
    }

    /// <summary>Арматура вазифаси (RebarColorService.Classify): хости ва шаклига қараб.</summary>
    public enum RebarRole
    {
        ColumnBar,
        BeamBar,
        SlabMesh,
        Foundation,
        Wall,
        Stirrup,
        Other
    }
}
