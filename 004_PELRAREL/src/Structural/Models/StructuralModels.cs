/*
 * Plain data types for structural calculations: material strengths and stiffness in MPa, a
 * rectangular section in millimetres with derived properties, load values, two load factors with
 * defaults, and a result holder for messages and named values.
 */
namespace PELRAREL.Structural.Models;

public sealed class ConcreteMaterial
{
    public string Name { get; set; } = "Concrete";
    public double RbMPa { get; set; }              // МПа
    public double ElasticModulusMPa { get; set; }  // МПа
    public double DensityKgM3 { get; set; } = 2500;// кг/м3
}

public sealed class ReinforcementMaterial
{
    public string Name { get; set; } = "Rebar";
    public double RsMPa { get; set; }      // МПа
    public double ElasticModulusMPa { get; set; } = 200000;
}

public sealed class RectSection
{
    public double WidthMm { get; set; }       // b
    public double HeightMm { get; set; }      // h
    public double CoverMm { get; set; } = 40; // а

    /// <summary>
    /// For example, with b 300 and h 500, the area is 150000 mm², Ix = 300·500³/12 = 3.125e9 mm⁴,
    /// Wx = 300·500²/6 = 12.5e6 mm³, and the effective depth is 500 − 40 = 460 mm.
    /// </summary>
    public double AreaMm2 => WidthMm * HeightMm;
    public double IxMm4 => WidthMm * Math.Pow(HeightMm, 3) / 12.0;
    public double WxMm3 => WidthMm * Math.Pow(HeightMm, 2) / 6.0;
    /// <summary>
    /// Floored at 1 mm, so a cover equal to or greater than the height still gives a positive
    /// depth.
    /// </summary>
    public double EffectiveDepthMm => Math.Max(1, HeightMm - CoverMm);
}

public sealed class LoadSet
{
    public double PermanentKN { get; set; }
    public double VariableKN { get; set; }
    public double PermanentKNPerM { get; set; }
    public double VariableKNPerM { get; set; }
    public double PermanentKNPerM2 { get; set; }
    public double VariableKNPerM2 { get; set; }
}

public sealed class DesignFactors
{
    public double GammaG { get; set; } = 1.1;
    public double GammaQ { get; set; } = 1.3;
}

public sealed class CalculationResult
{
    public bool Passed { get; set; }
    public string ElementType { get; set; } = "";
    public List<string> Messages { get; set; } = new();
    public Dictionary<string, double> Values { get; set; } = new();
}
