/*
 * Exposes Revit inspection and modeling operations as MCP tools, each forwarding in one expression
 * to RevitBridgeClient.CallAsync with a command name and an argument dictionary. The code here
 * checks no ranges or counts; it forwards values as given and only replaces null arrays with empty
 * ones. Attribute flags separate read-only queries from calls that change the model, view graphics
 * or delete elements.
 */
using System.ComponentModel;
using PELRAREL.MCP.Server.Bridge;
using ModelContextProtocol.Server;

namespace PELRAREL.MCP.Server.Tools;

/// <summary>
/// Every method returns the bridge's string reply unchanged and passes the caller's cancellation
/// token through.
/// </summary>
[McpServerToolType]
public static class RevitModelingTools
{
    /// <summary>
    /// Takes no arguments, so only the command name and token are sent.
    /// </summary>
    [McpServerTool(ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the active view: name, type, scale, detail level, associated level and its elevation (mm), view template, phase.")]
    public static Task<string> get_view_info(CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("get_view_info", cancellationToken: cancellationToken);

    /// <summary>
    /// A null category is still sent under the "category" key rather than omitted; limit defaults
    /// to 100 and is forwarded without clamping.
    /// </summary>
    [McpServerTool(ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists elements visible in the active view: counts per category and up to 'limit' (max 500) element summaries. Optional 'category' filter (e.g. OST_Walls).")]
    public static Task<string> get_view_elements(string? category = null, int limit = 100, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("get_view_elements",
            new Dictionary<string, object?> { ["category"] = category, ["limit"] = limit },
            cancellationToken);

    /// <summary>
    /// Parameterless like get_view_info; flagged read-only and idempotent.
    /// </summary>
    [McpServerTool(ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Model health/complexity overview: model element counts per category, levels, grids, views, sheets, families, linked models and the number of Revit warnings.")]
    public static Task<string> get_model_statistics(CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("get_model_statistics", cancellationToken: cancellationToken);

    /// <summary>
    /// category is required while level may be null; both are sent under their own names.
    /// </summary>
    [McpServerTool(ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Material takeoff for one category (e.g. OST_StructuralFoundation, OST_Floors, OST_Walls): volume m3 and area m2 per material. Optional exact level name.")]
    public static Task<string> get_material_quantities(
        string category, string? level = null, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("get_material_quantities",
            new Dictionary<string, object?> { ["category"] = category, ["level"] = level },
            cancellationToken);

    /// <summary>
    /// Parameterless query; the result depends only on the current model.
    /// </summary>
    [McpServerTool(ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists grids (axes) with names and start/end points in mm.")]
    public static Task<string> get_grids(CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("get_grids", cancellationToken: cancellationToken);

    /// <summary>
    /// Marked non-idempotent because each successful call adds a level; elevation is sent in
    /// millimetres under "elevation_mm".
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Creates a level at elevation_mm with optional name. Refuses if a level already exists within 1 mm of that elevation (rename that one with set_parameter instead).")]
    public static Task<string> create_level(
        double elevation_mm, string? name = null, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_level",
            new Dictionary<string, object?> { ["elevation_mm"] = elevation_mm, ["name"] = name },
            cancellationToken);

    /// <summary>
    /// Parameters are named start_mm and end_mm but sent as "start" and "end"; array lengths are
    /// not checked here.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Creates one straight grid from start_mm [x,y] to end_mm [x,y], optional name.")]
    public static Task<string> create_grid(
        double[] start_mm, double[] end_mm, string? name = null, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_grid",
            new Dictionary<string, object?> { ["start"] = start_mm, ["end"] = end_mm, ["name"] = name },
            cancellationToken);

    /// <summary>
    /// Null spacing arrays become empty arrays so both keys always carry an array; letters stays
    /// null when omitted, and the origin and extension defaults of 0, 0 and 2000 are always sent.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Creates an orthogonal grid system. x_spacings_mm = spans between numbered axes 1,2,3... along X (e.g. [6000,6000,4500] gives 4 axes); y_spacings_mm = spans between lettered axes А,Б,В... along Y. Axes extend extension_mm (default 2000) beyond the outer axes. Optional origin and custom letters string.")]
    public static Task<string> create_grid_system(
        double[]? x_spacings_mm = null,
        double[]? y_spacings_mm = null,
        double origin_x_mm = 0,
        double origin_y_mm = 0,
        double extension_mm = 2000,
        string? letters = null,
        CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_grid_system",
            new Dictionary<string, object?>
            {
                ["x_spacings_mm"] = x_spacings_mm ?? [],
                ["y_spacings_mm"] = y_spacings_mm ?? [],
                ["origin_x_mm"] = origin_x_mm,
                ["origin_y_mm"] = origin_y_mm,
                ["extension_mm"] = extension_mm,
                ["letters"] = letters,
            },
            cancellationToken);

    /// <summary>
    /// All seven options are always sent, with defaults of 3000 for height_mm, 0 for base_offset_mm
    /// and false for structural; level and type may be null.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Creates a straight basic wall from start_mm [x,y] to end_mm [x,y] on 'level' (exact name; default = active view level) with wall 'type' name (default first basic type), height_mm (default 3000), base_offset_mm, structural flag.")]
    public static Task<string> create_wall(
        double[] start_mm, double[] end_mm,
        string? level = null, string? type = null,
        double height_mm = 3000, double base_offset_mm = 0, bool structural = false,
        CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_wall",
            new Dictionary<string, object?>
            {
                ["start"] = start_mm, ["end"] = end_mm, ["level"] = level, ["type"] = type,
                ["height_mm"] = height_mm, ["base_offset_mm"] = base_offset_mm,
                ["structural"] = structural,
            },
            cancellationToken);

    /// <summary>
    /// Points may have two or three values, and they are sent under "start" and "end" as given.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Creates a structural beam (Structural Framing) from start_mm to end_mm ([x,y] or [x,y,z] relative to the level) on 'level' with framing 'type' (type name or 'Family: Type').")]
    public static Task<string> create_beam(
        double[] start_mm, double[] end_mm,
        string? level = null, string? type = null, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_beam",
            new Dictionary<string, object?> { ["start"] = start_mm, ["end"] = end_mm, ["level"] = level, ["type"] = type },
            cancellationToken);

    /// <summary>
    /// The jagged points array is sent whole under "points"; base_level is required and top_level
    /// may be null.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Places structural columns at points_mm (list of [x,y], max 500) from base_level up to top_level (top offset 0) with column 'type'. Tip: use get_grids to compute grid intersections.")]
    public static Task<string> create_column(
        double[][] points_mm, string base_level, string? top_level = null, string? type = null,
        CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_column",
            new Dictionary<string, object?> { ["points"] = points_mm, ["base_level"] = base_level, ["top_level"] = top_level, ["type"] = type },
            cancellationToken);

    /// <summary>
    /// structural defaults to true here, unlike create_wall's false; the boundary polygon is sent
    /// as given under "boundary".
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFIES THE MODEL. Creates a floor/slab from a closed polygon boundary_mm (list of [x,y], at least 3, closed automatically) on 'level' with floor 'type', offset_mm from level, structural flag (default true).")]
    public static Task<string> create_floor(
        double[][] boundary_mm, string? level = null, string? type = null,
        double offset_mm = 0, bool structural = true, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("create_floor",
            new Dictionary<string, object?>
            {
                ["boundary"] = boundary_mm, ["level"] = level, ["type"] = type,
                ["offset_mm"] = offset_mm, ["structural"] = structural,
            },
            cancellationToken);

    /// <summary>
    /// The only tool flagged Destructive; the id array goes out unchanged, with no count limit
    /// applied here.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("DELETES ELEMENTS. Deletes up to 200 elements by id. Refuses pinned elements, views, sheets and levels. Reports how many dependent elements (tags, hosted rebar) were deleted too. Always confirm the list with the user first.")]
    public static Task<string> delete_elements(long[] ids, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("delete_elements", new Dictionary<string, object?> { ["ids"] = ids }, cancellationToken);

    /// <summary>
    /// Null ids become an empty array; r, g and b default to 230, 60 and 60 and are sent even when
    /// coloring by parameter, without range checks here.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Changes graphics in the ACTIVE VIEW only (view overrides, model data unchanged). Either color 'ids' with r,g,b, or color all elements of 'category' in the view by the values of 'by_parameter' (one color per value, max 40 values) and return a legend.")]
    public static Task<string> color_elements(
        long[]? ids = null, string? category = null, string? by_parameter = null,
        int r = 230, int g = 60, int b = 60, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("color_elements",
            new Dictionary<string, object?>
            { ["ids"] = ids ?? [], ["category"] = category, ["by_parameter"] = by_parameter, ["r"] = r, ["g"] = g, ["b"] = b },
            cancellationToken);

    /// <summary>
    /// Null ids become an empty array, which the description defines as resetting every element in
    /// the active view.
    /// </summary>
    [McpServerTool(ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Removes graphic overrides in the active view for 'ids' (or for all elements in the view if no ids).")]
    public static Task<string> reset_element_colors(long[]? ids = null, CancellationToken cancellationToken = default)
        => RevitBridgeClient.CallAsync("reset_element_colors",
            new Dictionary<string, object?> { ["ids"] = ids ?? [] }, cancellationToken);
}
