/*
 * Default cable and calculation parameters for the electrical calculation.
 */
namespace PelraRel._10_MEP.Eom;

public sealed class EomSettings
{
    public string CableMark = "ВВГнг(А)-LS";
    public string EmergencyMark = "ВВГнг(А)-FRLS";
    public bool Selectivity = true;
    public double BreakerReserve = 1.0;
    public double ProtectionK = 1.0;
    public double LayingK = 1.0;
    public double DuLimit = 5.0;
    public double RTempK = 1.2;
    public double PanelKc = 1.0;
    public double CosDefault = 0.9;
    public char Characteristic = 'C';
    public double SourceZ = 0.03;
    public double MinSLight = 1.5;
    public double MinSPower = 2.5;
    public int MaxParallel = 6;
    public double RootDu;

    /// <summary>
    /// 'B' gives 5 and 'D' gives 20. Lower case is accepted, and every other letter, including the
    /// default 'C', gives 10.
    /// </summary>
    public double TripMultiple => char.ToUpperInvariant(Characteristic) switch
    {
        'B' => 5,
        'D' => 20,
        _ => 10,
    };
}
