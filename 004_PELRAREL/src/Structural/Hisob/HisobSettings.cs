/*
 * Stores design settings in a separate text state file for each HisobTuri and falls back to
 * defaults when nothing can be read. Load and save errors are swallowed.
 */
using PelraRel.Core.Utils;

namespace PELRAREL.Structural.Hisob {
public class HisobSettings {
    /// <summary>
    /// The file name embeds the enum name, for example Hisob_Plita.txt.
    /// </summary>
    private static string PathFor(HisobTuri t)
        => SimpleStateFile.PathOf("Hisob_" + t + ".txt");

    public static HisobSettings Load(HisobTuri t) {
        try {
            var s = SimpleStateFile.Load<HisobSettings>(PathFor(t));
            if (s != null) return s;
        } catch { }
        var d = new HisobSettings();
        // Type-specific cover (20 for Plita and Devor, 40 for Fundament, otherwise 25) applies
        // only to these fallback defaults, never to a loaded file.
        if (t == HisobTuri.Plita || t == HisobTuri.Devor) d.CoverMm = 20;
        if (t == HisobTuri.Fundament) d.CoverMm = 40;
        return d;
    }
    public void Save(HisobTuri t) {
        try { SimpleStateFile.Save(this, PathFor(t)); } catch { }
    }
    public string ConcreteClass { get; set; } = "B25";
    public string RebarClass { get; set; } = "A500";
    public string StirrupClass { get; set; } = "A240";
    public double CoverMm { get; set; } = 25;
    public double BarDiameterMm { get; set; } = 16;
    public double StirrupDiameterMm { get; set; } = 8;
    public int StirrupLegs { get; set; } = 2;
    public double MeshDiameterMm { get; set; } = 12;
    public double FactorDead { get; set; } = 1.1;
    public double FactorLive { get; set; } = 1.2;
    public double FactorSnow { get; set; } = 1.4;
    public bool SelfWeight { get; set; } = true;
    public int BeamScheme { get; set; } = 1;
    public double WallL0Factor { get; set; } = 1.0;
    public double SoilRKPa { get; set; } = 250;
    public double LoadFactorAverage { get; set; } = 1.15;
    public double FoundationDepthM { get; set; } = 1.5;
    public bool WriteResult { get; set; } = true;
}
}
