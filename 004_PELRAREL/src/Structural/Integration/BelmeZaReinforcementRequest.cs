/*
 * Flattens design results into request objects for the reinforcement side. Each request copies the
 * element id, the member kind as text, the design forces and the required areas, one request per
 * result in input order.
 */
using System.Collections.Generic;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Integration;

public sealed class BelmeZaReinforcementRequest
{
    public int RevitElementId { get; set; }
    public string ElementKind { get; set; } = "";
    public double NDesignKN { get; set; }
    public double VDesignKN { get; set; }
    public double MDesignKNm { get; set; }
    public double RequiredLongitudinalAsMm2 { get; set; }
    public double RequiredAswPerSmm2PerMm { get; set; }
}

public static class BelmeZaReinforcementRequestFactory
{
    /// <summary>
    /// Empty input gives an empty list. A null list, or a null entry in it, throws
    /// NullReferenceException inside the loop.
    /// </summary>
    public static IReadOnlyList<BelmeZaReinforcementRequest> Create(
        IReadOnlyList<FrameRcMemberDesignResult> results)
    {
        var list = new List<BelmeZaReinforcementRequest>();

        foreach (var r in results)
        {
            list.Add(new BelmeZaReinforcementRequest
            {
                RevitElementId = r.RevitElementId,
                ElementKind = r.Kind.ToString(),
                NDesignKN = r.NDesignKN,
                VDesignKN = r.VDesignKN,
                MDesignKNm = r.MDesignKNm,
                RequiredLongitudinalAsMm2 = r.RequiredLongitudinalAsMm2,
                RequiredAswPerSmm2PerMm = r.RequiredAswPerSmm2PerMm
            });
        }

        return list;
    }
}
