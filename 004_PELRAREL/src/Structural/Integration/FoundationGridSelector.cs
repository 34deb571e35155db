/*
 * Picks a bar type and spacing for a foundation grid that meets a required steel area per metre.
 * Every candidate bar type is tried at spacings from the maximum down to the minimum, and the
 * smallest provided area that still meets the requirement wins. It throws when no combination
 * does.
 */
using System;
using System.Collections.Generic;

namespace PELRAREL.Structural.Integration;

public sealed class FoundationGridSelection
{
    public long   RebarTypeIdValue        { get; set; }
    public string RebarTypeName           { get; set; } = "";
    public double DiameterMm              { get; set; }
    public double SpacingMm               { get; set; }
    public double RequiredAreaMm2PerM     { get; set; }
    public double ProvidedAreaMm2PerM     { get; set; }

    /// <summary>
    /// The 1e-9 tolerance keeps a rounding-level shortfall from failing the check.
    /// </summary>
    public bool Passed => ProvidedAreaMm2PerM + 1e-9 >= RequiredAreaMm2PerM;
}

public static class FoundationGridSelector
{
    public static FoundationGridSelection Select(
        double                    requiredAreaMm2PerM,
        IReadOnlyList<RebarCandidate> candidates,
        double                    minSpacingMm  = 100.0,
        double                    maxSpacingMm  = 300.0,
        double                    spacingStepMm = 10.0)
    {
        // A zero or negative requirement is replaced by 1 mm²/m, so a grid is still chosen.
        if (requiredAreaMm2PerM <= 0.0) requiredAreaMm2PerM = 1.0;

        FoundationGridSelection? best = null;

        foreach (var c in candidates)
        {
            if (c is null || c.DiameterMm <= 0.0) continue;

            // For example, a 12 mm bar has about 113.1 mm². For 400 mm²/m, spacing 300 gives 377
            // and 290 gives 390, both too little, while 280 gives about 403.9 and passes.
            // spacingStepMm must be positive, or the loop never ends.
            double aBarMm2 = Math.PI * c.DiameterMm * c.DiameterMm / 4.0;
            // Spacing orqali: a [mm2/m] = aBar * 1000 / s[mm]
            for (double s = maxSpacingMm; s >= minSpacingMm; s -= spacingStepMm)
            {
                double provided = aBarMm2 * 1000.0 / s;
                if (provided + 1e-9 < requiredAreaMm2PerM) continue;

                var cand = new FoundationGridSelection
                {
                    RebarTypeIdValue        = c.RebarTypeIdValue,
                    RebarTypeName           = c.Name,
                    DiameterMm              = c.DiameterMm,
                    SpacingMm               = s,
                    RequiredAreaMm2PerM     = requiredAreaMm2PerM,
                    ProvidedAreaMm2PerM     = provided,
                };

                // The smallest provided area wins, and near-equal areas prefer the wider spacing.
                // Spacing falls as the loop runs, so the first passing spacing of each bar type is
                // already its best, and later ones only matter when comparing bar types.
                if (best is null ||
                    cand.ProvidedAreaMm2PerM < best.ProvidedAreaMm2PerM - 1e-9 ||
                    (Math.Abs(cand.ProvidedAreaMm2PerM - best.ProvidedAreaMm2PerM) < 1e-9 && cand.SpacingMm > best.SpacingMm))
                {
                    best = cand;
                }
            }
        }

        if (best is null)
            throw new InvalidOperationException(
                $"Foundation As={requiredAreaMm2PerM:0.#} mm2/m учун grid топилмади.");

        return best;
    }
}
