namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Enums
{
    /// <summary>
    /// Which number part is written to the sheet parameter.
    /// </summary>
    public enum PartToParameterVariant
    {
        Part1,
        Part2,
        Part3
    }
}
