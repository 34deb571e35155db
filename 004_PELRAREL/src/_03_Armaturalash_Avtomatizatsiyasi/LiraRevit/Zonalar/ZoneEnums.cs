namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>Плита арматураси қатлами: X↓, Y↓, X↑, Y↑ (SlabLayers.All тартиби).</summary>
    public enum SlabLayer { XD, YD, XU, YU }

    /// <summary>Зоналаш детализацияси.</summary>
    public enum ZoneDetailLevel { Fine, Medium, Coarse }

    /// <summary>Талаб чўққиларини ўртачалаш режими (формадаги рўйхат тартиби).</summary>
    public enum AveragingMode { Off, AdditionalOnly, WithBackground }

    /// <summary>Қайта ҳисоблашда зона/қирра билан нима қилиниши.</summary>
    public enum ZoneUpdateAction { Unchanged, Changed, Added, Removed, Replaced, Legacy }

    /// <summary>Қирра арматураси тури.</summary>
    public enum EdgeKind { UBar, Stirrup, Frame, Tie, KeyU }
}
