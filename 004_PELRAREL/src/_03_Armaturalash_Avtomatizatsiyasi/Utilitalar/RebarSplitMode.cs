namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar;

/// <summary>Нахлест узунлиги: меъёр бўйича (бетон ва арматура синфидан), d кўпайтмаси ёки муфта (учма-уч).</summary>
public enum RebarSplitMode
{
    Norm,
    LapFactor,
    Coupler
}
