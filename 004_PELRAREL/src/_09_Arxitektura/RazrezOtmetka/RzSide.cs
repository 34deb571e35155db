namespace PelraRel._09_Arxitektura.RazrezOtmetka
{
    /// <summary>Отметкалар кесимнинг қайси томонига қўйилади.</summary>
    public enum RzSide
    {
        Left,
        Right,
        Both
    }
}
