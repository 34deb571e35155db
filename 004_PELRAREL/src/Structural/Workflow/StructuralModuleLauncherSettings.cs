namespace PELRAREL.Structural.Workflow;

public sealed class StructuralModuleLauncherSettings
{
    /// <summary>
    /// By default the action is a full building run with both the frame and foundation calculations
    /// enabled.
    /// </summary>
    public StructuralModuleAction Action { get; set; } = StructuralModuleAction.FullBuilding;
    public bool RunFrameCalculation { get; set; } = true;
    public bool RunFoundationCalculation { get; set; } = true;
}
