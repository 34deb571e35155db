/*
 * Picks the bar type and count that give the least longitudinal steel area not below the
 * requirement, with bars laid out as four corners plus pairs on the sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRAREL.Structural.Integration
{
    public static class RectangularColumnRebarSelector
    {
        public static RebarLayoutSelection Select(
            double requiredAreaMm2,
            IReadOnlyList<RebarCandidate> candidates,
            RebarSelectionSettings? settings = null)
        {
            // A null settings argument means the defaults: diameters from 10 to 40 mm and totals
            // from 4 to 24.
            settings ??= new RebarSelectionSettings();
            // A zero or negative requirement becomes 1 mm², so the smallest allowed layout passes.
            if (requiredAreaMm2 <= 0) requiredAreaMm2 = 1;
            if (candidates == null || candidates.Count == 0)
                throw new InvalidOperationException("Rebar candidate yo‘q.");

            RebarLayoutSelection? best = null;

            foreach (var rebar in candidates)
            {
                if (rebar == null || rebar.DiameterMm < settings.MinDiameterMm || rebar.DiameterMm > settings.MaxDiameterMm)
                    continue;

                // For example, 16 mm gives π·16²/4 ≈ 201.06 mm² per bar.
                double barArea = Math.PI * rebar.DiameterMm * rebar.DiameterMm / 4.0;

                // Never starts below 4 bars, the four corners.
                for (int total = Math.Max(4, settings.MinTotalBars); total <= settings.MaxTotalBars; total++)
                {
                    if (settings.RequireEvenTotalBarCount && total % 2 != 0)
                        continue;

                    int extra = total - 4;
                    // Because extra must be even, only totals 4, 6, 8 and so on reach the area
                    // check.
                    if (extra < 0 || extra % 2 != 0)
                        continue;

                    int nTotal = extra / 2;
                    int ax = nTotal / 2;
                    // The pairs are split between the sides, with the odd pair going to Y; for
                    // example total 10 gives 3 pairs, so ax=1 and ay=2.
                    int ay = nTotal - ax;
                    double provided = total * barArea;
                    // For example, with 16 mm and 1000 mm² required, 4 bars give 804.2 and are
                    // skipped, and 6 bars give 1206.4 and are accepted.
                    if (provided + 1e-9 < requiredAreaMm2)
                        continue;

                    var candidate = new RebarLayoutSelection
                    {
                        RebarTypeIdValue = rebar.RebarTypeIdValue,
                        RebarTypeName = rebar.Name,
                        DiameterMm = rebar.DiameterMm,
                        TotalBarCount = total,
                        AsCountX = ax,
                        AsCountY = ay,
                        RequiredAreaMm2 = requiredAreaMm2,
                        ProvidedAreaMm2 = provided
                    };

                    // Across diameters the lowest provided area wins, and within 1e-9 the smaller
                    // bar count wins; otherwise the earlier candidate stays.
                    if (best == null
                        || candidate.ProvidedAreaMm2 < best.ProvidedAreaMm2 - 1e-9
                        || (Math.Abs(candidate.ProvidedAreaMm2 - best.ProvidedAreaMm2) < 1e-9 && candidate.TotalBarCount < best.TotalBarCount))
                    {
                        best = candidate;
                    }

                    // For a given diameter, smaller total count is sufficient.
                    break;
                }
            }

            // No diameter in range reached the requirement within MaxTotalBars.
            if (best == null)
                throw new InvalidOperationException($"Required As={requiredAreaMm2:0.##} mm² учун layout топилмади.");

            return best;
        }
    }
}
