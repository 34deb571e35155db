namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar;

/// <summary>
/// Зоналаш — плита қирраларининг параметрлари: П-симонлар, контур ва обрамление, хомут.
/// </summary>
public sealed class EdgeParams
{
    // ===== П-СИМОНЛАР =====
    public bool UBars = true;
    /// <summary>
    /// Lengths in this class are in millimetres.
    /// </summary>
    public double UDia = 12.0;
    public double UStep = 200.0;
    public bool UAroundHoles = true;
    public double ULegMm;

    // ===== КОНТУР ВА ОБРАМЛЕНИЕ =====
    public bool Framing = true;
    public double MinHoleMm = 300.0;
    public double FrameOffsetMm = 50.0;
    public double FrameGapMm = 50.0;
    /// <summary>
    /// Upper limit on framing bars placed along one side of a hole.
    /// </summary>
    public int MaxFrameBarsPerSide = 4;
    public double SideCoverMm = 40.0;

    // ===== ХОМУТ =====
    public bool TieZonesToFraming;
    public bool StirrupsInNarrow = true;
    public double TieFactor = 3.0;
    /// <summary>
    /// Zero is the default; the meaning of zero is decided by the code that reads it.
    /// </summary>
    public double TieMaxMm = 0;
}
