/*
 * Builds column bar settings from a copy of a template and a reinforcement candidate: the template
 * supplies all other settings, and the candidate's total bar count decides the intermediate bar
 * counts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;

namespace PELRAREL.Structural.Integration;

public sealed class BelmeZaColumnSettingsMapperV25
{
    public ColumnRebarSettings Map(
        ColumnReinforcementCandidateV24 candidate,
        RebarBarType longitudinalBarType,
        ColumnRebarSettings template)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        if (longitudinalBarType is null) throw new ArgumentNullException(nameof(longitudinalBarType));
        if (template is null) throw new ArgumentNullException(nameof(template));

        var s = CloneTemplate(template);

        s.CreateAu = true;
        s.AuBarTypeId = longitudinalBarType.Id;

        s.CreateAs = candidate.TotalBars > 4;
        s.AsBarTypeId = longitudinalBarType.Id;

        // Four bars are treated as corners, the rest are split into pairs, and the pairs are
        // shared between X and Y, with Y getting the odd pair. For example, TotalBars 12 gives 8
        // remaining, 4 pairs, AsCountX 2 and AsCountY 2; TotalBars 10 gives 6, 3 pairs, X 1 and Y
        // 2; TotalBars 11 loses one bar to integer division and ends like 10.
        var remainingBars = Math.Max(0, candidate.TotalBars - 4);
        var perSidePairs = remainingBars / 2;

        s.AsCountX = perSidePairs / 2;
        s.AsCountY = perSidePairs - s.AsCountX;

        return s;
    }

    private static ColumnRebarSettings CloneTemplate(ColumnRebarSettings s)
    {
        return BelmeZaColumnFormTemplateProvider.Clone(s);
    }
}
