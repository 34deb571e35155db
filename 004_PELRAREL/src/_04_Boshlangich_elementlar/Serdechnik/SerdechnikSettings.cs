/*
 * Holds the user's defaults for the Сердечник command and stores them in the SerdechnikState.txt
 * state file through SimpleStateFile. Load falls back to the initial values shown here when the
 * file is missing, yields null or fails to read. Save ignores errors.
 */
using PelraRel.Core.Utils;

namespace PelraRel._04_Boshlangich_elementlar.Serdechnik;

/// <summary>Сердечник sozlamalari. Keyingi chaqiruvlarda sukut bo'yicha.</summary>
public sealed class SerdechnikSettings
{
    public string BaseFamily { get; set; } = "";
    public double WidthMm { get; set; } = 130;
    public bool BendToOpening { get; set; } = false;
    public bool SkipExisting { get; set; } = true;
    public bool SelectAfter { get; set; } = true;
    /// <summary>
    /// Has no initializer, so it starts as false.
    /// </summary>
    public bool CreateDocs { get; set; }
    public bool Reinforce { get; set; } = true;
    public bool Stirrups { get; set; } = true;
    public string BarType { get; set; } = "";
    public string StirrupBarType { get; set; } = "";
    public double StirrupStepMm { get; set; } = 200;
    public double FourBarsFromMm { get; set; } = 250;
    public double LapD { get; set; } = 40;
    public double OutletMm { get; set; } = 450;
    public double AnchorD { get; set; } = 40;

    /// <summary>
    /// The path is recomputed through SimpleStateFile.PathOf each time it is accessed.
    /// </summary>
    private static string StatePath => SimpleStateFile.PathOf("SerdechnikState.txt");
    public static SerdechnikSettings Load()
    {
        // Both a null result and an exception give a fresh instance with the property defaults.
        try { return SimpleStateFile.Load<SerdechnikSettings>(StatePath) ?? new SerdechnikSettings(); } catch { return new SerdechnikSettings(); }
    }
    public void Save()
    {
        // Write failures are ignored, so changed settings may not be kept between calls.
        try { SimpleStateFile.Save(this, StatePath); } catch { }
    }
}
