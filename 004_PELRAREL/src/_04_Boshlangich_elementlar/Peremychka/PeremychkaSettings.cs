/*
 * Holds the options a user sets for generating Peremychka elements and their reinforcement, with
 * millimetre defaults, and keeps them between runs in a state file through SimpleStateFile.
 */
namespace PelraRel._04_Boshlangich_elementlar.Peremychka;

public sealed class PeremychkaSettings
{
    public string BaseFamily { get; set; } = "";
    public double HeightMm { get; set; } = 225;
    public double SupportMm { get; set; } = 250;
    public double SupportWideMm { get; set; } = 300;
    public double WideFromMm { get; set; } = 1500;
    public bool SkipExisting { get; set; } = true;
    public bool SelectAfter { get; set; } = true;
    public bool Reinforce { get; set; } = true;
    public string TopBarType { get; set; } = "";
    public int TopCount { get; set; } = 2;
    public string BottomBarType { get; set; } = "";
    public int BottomCount { get; set; } = 2;
    public bool Stirrups { get; set; } = true;
    public string StirrupBarType { get; set; } = "";
    public double StirrupStepMm { get; set; } = 200;
    public bool CreateDocs { get; set; } = false;

    /// <summary>
    /// Converts the opening width from feet to millimetres (304.8 mm per foot) and compares it with
    /// WideFromMm, less 0.5 mm of tolerance. For example, 4.92126 ft is 1500 mm, which is at least
    /// 1499.5, so the result is SupportWideMm (300).
    /// </summary>
    public double SupportFor(double openingWidthFt) =>
        openingWidthFt * 304.8 >= WideFromMm - 0.5 ? SupportWideMm : SupportMm;

    private static string StatePath => PelraRel.Core.Utils.SimpleStateFile.PathOf("PeremychkaState2.txt");

    /// <summary>
    /// Returns defaults when the state file yields null or loading throws.
    /// </summary>
    public static PeremychkaSettings Load()
    {
        try { return PelraRel.Core.Utils.SimpleStateFile.Load<PeremychkaSettings>(StatePath) ?? new PeremychkaSettings(); }
        catch { return new PeremychkaSettings(); }
    }

    /// <summary>
    /// Any exception while saving is swallowed, so a failed write leaves the previous file and
    /// raises no error.
    /// </summary>
    public void Save()
    {
        try { PelraRel.Core.Utils.SimpleStateFile.Save(this, StatePath); } catch { }
    }
}
