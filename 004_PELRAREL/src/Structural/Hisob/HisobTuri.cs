namespace PELRAREL.Structural.Hisob
{
    /// <summary>The element kind a calculation button works on.</summary>
    public enum HisobTuri
    {
        Balka,
        Plita,
        Devor,
        Fundament
    }
}
