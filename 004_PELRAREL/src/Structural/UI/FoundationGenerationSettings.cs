/*
 * Holds foundation rebar generation options in millimetres: covers of 50/40/50, spacing from 100
 * to 300 in steps of 10, and a top-grid flag.
 */
using System.Windows.Forms;

namespace PELRAREL.Structural.UI;

public sealed class FoundationGenerationSettings
{
    public double BottomCoverMm { get; set; } = 50;
    public double TopCoverMm { get; set; } = 40;
    public double SideCoverMm { get; set; } = 50;
    public double MinSpacingMm { get; set; } = 100;
    public double MaxSpacingMm { get; set; } = 300;
    public double SpacingStepMm { get; set; } = 10;
    public bool GenerateTopGridWhenRequiredIsZero { get; set; } = true;
}
