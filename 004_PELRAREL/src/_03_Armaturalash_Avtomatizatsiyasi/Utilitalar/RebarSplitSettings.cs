namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar;

/// <summary>Settings for splitting rebars into pieces.</summary>
public class RebarSplitSettings
{
    public RebarSplitMode Mode;

    public int ConcreteClass;

    /// <summary>Stock bar length, mm.</summary>
    public double StockLengthMm = 11700;

    /// <summary>Lap length as a multiple of bar diameter.</summary>
    public double LapFactor = 40;

    /// <summary>
    /// Null until a run stores settings here; it lives only as long as the loaded add-in.
    /// </summary>
    public bool Stagger = true;

    /// <summary>
    /// Remembered between runs.
    /// </summary>
    public static RebarSplitSettings Last;
}
