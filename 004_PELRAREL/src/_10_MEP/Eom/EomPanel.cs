/*
 * A panel node with its outgoing circuits, its optional Feed circuit, totals and a Done flag, all
 * filled by calculation code.
 */
using System.Collections.Generic;

namespace PelraRel._10_MEP.Eom;

public sealed class EomPanel
{
    public object? Tag;
    public string Name = "";
    public double Kc = -1;
    public double ULine = 380;

    public List<EomCircuit> Circuits = new();
    public EomCircuit? Feed;
    public double Pu;
    public double Pr;
    public double Cos;
    public double Ir;
    public double DuIn;
    public double ZIn;
    public bool Done;
    public override string ToString() => Name;
}
