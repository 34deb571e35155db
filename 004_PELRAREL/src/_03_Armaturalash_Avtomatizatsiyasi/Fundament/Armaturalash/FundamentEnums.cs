namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    /// <summary>Арматуралаш режими: плита, тасмасимон (лента) ёки алоҳида турувчи (устун ости) фундамент.</summary>
    public enum FundamentRejim
    {
        Plita,
        Lenta,
        Ustunli
    }

    /// <summary>Элемент тури бўйича аниқланган фундамент (FundamentGeometryService.DetectType).</summary>
    public enum FundamentTuri
    {
        Ustunli,
        Plita,
        Lentali,
        Boshqa
    }

    /// <summary>
    /// Пастки ва юқори тўрни боғловчи каркас: «лягушка» (Z-шаклли таянч стерженлар) ёки тик
    /// каркаслар (фазовий каркас).
    /// </summary>
    public enum FundamentFrameKind
    {
        Lyagushka,
        Karkas
    }
}
