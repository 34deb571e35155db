using System.Collections.Generic;

namespace PELRAREL.Structural.Workflow;

/// <summary>
/// Forces are in kN and kNm, and areas in mm².
/// </summary>
public sealed class ShnqColumnPreviewRowV24
{
    public int RevitElementId { get; set; }
    public double NKN { get; set; }
    public double MKNm { get; set; }
    /// <summary>
    /// AmplifiedMKNm sits beside MKNm as a separate field.
    /// </summary>
    public double AmplifiedMKNm { get; set; }
    public double MCapacityKNm { get; set; }
    public int TotalBars { get; set; }
    public double BarDiameterMm { get; set; }
    public double AsTotalMm2 { get; set; }
    public string Status { get; set; } = "";
}

public sealed class ShnqColumnPreviewV24
{
    public int PassCount { get; set; }
    public int ErrorCount { get; set; }
    public List<ShnqColumnPreviewRowV24> Rows { get; set; } = new();
}
