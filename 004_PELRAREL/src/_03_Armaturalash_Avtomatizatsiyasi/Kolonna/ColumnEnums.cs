namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>Бўйлама стерженлар юқори учининг тугаши.</summary>
    public enum ColumnRebarTerminationType { CoverOffset, Extension, ToCover }

    /// <summary>Пастки уланиш тури (ҳозирча танлов йўқ).</summary>
    public enum ColumnRebarConnectionType { }

    /// <summary>Қўшимча хомут тури; Auto — панжарага қараб ромб ёки ички хомут.</summary>
    public enum ColumnAdditionalTieType { Auto, Romb, Shpilka, InnerTie }

    /// <summary>Юқори колоннага уланиш тури (формадаги танлов).</summary>
    public enum ColumnJoinType { LapRebar, Coupler }

    /// <summary>Юқори колоннага уланишнинг режалаштирилган усули.</summary>
    public enum ColumnJoinMode { None, Lapped, LapSame, CouplerSame, Crank, BendDowel }
}
