namespace PelraRel._09_Arxitektura.OgrajdenieHisobi.Models
{
    /// <summary>
    /// Profile cross-section shapes, in the order the generator form lists them (the form casts
    /// its combo index to this enum).
    /// </summary>
    public enum ProfileShapeKind
    {
        RoundTube,
        SquareTube,
        RectangularTube,
        SolidRound,
        SolidRectangle
    }
}
