/*
 * Turns design demands plus a generated-rebar snapshot into one update row per demand, in demand
 * order. A host with no recorded rebar gets New. Otherwise the new required longitudinal area is
 * compared with the largest recorded one, and the relative change picks Unchanged, Increased or
 * Decreased. Snapshot hosts without a demand produce no row, and Message is left empty.
 */
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Update;

public sealed class ReinforcementUpdateRow
{
    public int RevitElementId { get; set; }
    public string Kind { get; set; } = "";
    public ReinforcementUpdateAction Action { get; set; }
    public int ExistingGeneratedRebars { get; set; }
    public double OldRequiredAsMm2 { get; set; }
    public double NewRequiredAsMm2 { get; set; }
    public string Message { get; set; } = "";
}

public static class ReinforcementUpdatePlanner
{
    public static IReadOnlyList<ReinforcementUpdateRow> Build(
        IReadOnlyList<FrameRcMemberDesignResult> demands,
        GeneratedRebarSnapshot snapshot,
        double toleranceRatio = 0.01)
    {
        var rows = new List<ReinforcementUpdateRow>();

        foreach (var d in demands)
        {
            // A null snapshot makes every demand New.
            var existing = snapshot?.Records
                .Where(x => x.HostElementId == d.RevitElementId)
                .ToList() ?? new List<GeneratedRebarRecord>();

            if (existing.Count == 0)
            {
                rows.Add(new ReinforcementUpdateRow
                {
                    RevitElementId = d.RevitElementId,
                    Kind = d.Kind.ToString(),
                    Action = ReinforcementUpdateAction.New,
                    NewRequiredAsMm2 = d.RequiredLongitudinalAsMm2,
                    ExistingGeneratedRebars = 0
                });

                continue;
            }

            // Several rebar sets on one host can record different areas; the largest is taken as
            // the old requirement.
            double oldAs = existing.Max(x => x.RequiredAsMm2);
            double newAs = d.RequiredLongitudinalAsMm2;

            // A floor of 1 avoids dividing by zero: old 0 and new 5 give ratio 5, Increased. Old
            // 1000 and new 1008 give 0.008, Unchanged; new 980 gives -0.02, Decreased.
            double denom = Math.Max(1.0, Math.Abs(oldAs));
            double ratio = (newAs - oldAs) / denom;

            ReinforcementUpdateAction action;

            if (Math.Abs(ratio) <= toleranceRatio)
                action = ReinforcementUpdateAction.Unchanged;
            else if (ratio > 0)
                action = ReinforcementUpdateAction.Increased;
            else
                action = ReinforcementUpdateAction.Decreased;

            rows.Add(new ReinforcementUpdateRow
            {
                RevitElementId = d.RevitElementId,
                Kind = d.Kind.ToString(),
                Action = action,
                ExistingGeneratedRebars = existing.Count,
                OldRequiredAsMm2 = oldAs,
                NewRequiredAsMm2 = newAs
            });
        }

        return rows;
    }
}
