namespace PELRAREL.Structural.Core
{
    /// <summary>Beam end fixity; any condition other than fixed-fixed and cantilever is taken as simply supported.</summary>
    public enum BeamSupportCondition
    {
        SimplySupported,
        FixedFixed,
        Cantilever
    }

    /// <summary>Column end fixity for the effective length factor (pinned-pinned 1.0, fixed-pinned 0.7, fixed-fixed 0.5, cantilever 2.0).</summary>
    public enum ColumnEndCondition
    {
        PinnedPinned,
        FixedPinned,
        FixedFixed,
        Cantilever
    }

    public enum LoadCaseType
    {
        Permanent,
        Variable,
        Snow,
        Wind,
        Seismic
    }
}
