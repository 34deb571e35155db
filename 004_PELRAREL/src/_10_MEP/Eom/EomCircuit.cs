/*
 * One electrical circuit as plain fields: input data such as panel, number, poles, voltage,
 * installed power Pu, demand factor Kc, cos, parallel runs and length. It also holds result fields
 * and a Warnings list that start unset and are filled by calculation code.
 */
using System.Collections.Generic;

namespace PelraRel._10_MEP.Eom;

public sealed class EomCircuit
{
    public object? Tag;
    public string Panel = "";
    public string Number = "";
    public string Name = "";
    public int Poles = 1;
    public double U;
    public double Pu;
    public double Kc = 1.0;
    public double Cos;
    public int Parallel = 1;
    public double LengthM;
    public bool Lighting;
    public string Cable = "";
    public string CableMark = "";
    public string CableSize = "";
    public bool Emergency;
    public EomPanel? Feeds;
    public double Pr;
    public double Ir;
    /// <summary>
    /// Three-phase circuits use line-to-neutral voltage, for example U = 380 gives 380/√3 ≈ 219.4.
    /// </summary>
    public double UPhase => ThreePhase ? U / System.Math.Sqrt(3) : U;
    /// <summary>
    /// Any circuit with three or more poles counts as three-phase.
    /// </summary>
    public bool ThreePhase => Poles >= 3;
    public double In;
    public double S;
    public double Idop;
    public double DuOwn;
    public double DuTotal;
    public double Zloop;
    public double Ik1;
    public double Rc;
    public double Xc;
    public double MinIn;
    public List<string> Warnings = new();
}
