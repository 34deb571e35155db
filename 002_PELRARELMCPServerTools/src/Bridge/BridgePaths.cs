namespace PELRAREL.MCP.Server.Bridge;

/// <summary>
/// Folders shared with the PelraRel add-in. Read on every call, so they follow the user's
/// profile folders as the process sees them.
/// </summary>
public static class BridgePaths
{
    /// <summary>
    /// The add-in's AiBridgeServer.RootDirectory: %AppData%\PelraRel\AiBridge (~/.config/PelraRel/AiBridge
    /// on Linux). Each running Revit writes its discovery record here as bridge-&lt;processId&gt;.json;
    /// a disabled.txt here turns the add-in's bridge off.
    /// </summary>
    public static string BridgeDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "AiBridge");

    /// <summary>
    /// The knowledge folder the add-in's NormCheckService reads its norms/ from:
    /// %LocalAppData%\PELRAREL\MCP\Knowledge.
    /// </summary>
    public static string KnowledgeDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELRAREL", "MCP", "Knowledge");
}
