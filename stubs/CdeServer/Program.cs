// Stand-in for the CDE server (PelraRel CDE / СОД): the real server cannot be had, so this small program answers the
// add-in's CdeApiClient. It keeps users, projects (with their ISO 19650 folders WIP / Shared / Published / Archive),
// documents, versions and their files, work plans, parameter rules and their runs, work zones, and opening tasks with
// their history on disk under the
// folder given on its command line, and answers from what it holds. It listens on 127.0.0.1 only.
//
//   dotnet CdeServer.dll <data folder> <port> [user:password ...]
//
// The routes the web site would offer (new project, work plan, zone) are here too, so a project can be set up.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: CdeServer <data folder> <port> [user:password ...]");
    return 2;
}

var store = new Store(args[0]);
foreach (string up in args.Skip(2))
{
    int i = up.IndexOf(':');
    if (i > 0) store.AddUser(up[..i], up[(i + 1)..]);
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + port);

var tokens = new ConcurrentDictionary<string, string>();
string UserOf(HttpContext c)
{
    string h = c.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && tokens.TryGetValue(h[7..], out string u) ? u : null;
}
IResult Err(int code, string text) => Results.Json(new { error = text }, statusCode: code);

// Every route but login needs a token from login.
app.Use(async (c, next) =>
{
    if (c.Request.Path.StartsWithSegments("/api") && c.Request.Path != "/api/auth/login" && UserOf(c) == null)
    {
        c.Response.StatusCode = 401;
        await c.Response.WriteAsJsonAsync(new { error = "Not signed in." });
        return;
    }
    await next();
});

app.MapPost("/api/auth/login", (JsonObject b) =>
{
    string user = (string)b["userName"], password = (string)b["password"];
    if (!store.CheckUser(user, password)) return Err(401, "Login or password is wrong.");
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = user;
    return Results.Json(new { token, userName = user });
});

// ---- projects ----
app.MapGet("/api/projects", () => store.List("projects"));
app.MapPost("/api/projects", (JsonObject b) => store.CreateProject((string)b["code"], (string)b["name"]));
app.MapGet("/api/projects/{id:guid}", (Guid id) =>
{
    var p = store.Find("projects", id);
    return p == null ? Err(404, "No such project.") : Results.Json(new { project = p, folders = store.Where("folders", "projectId", id) });
});

// ---- documents and versions ----
app.MapGet("/api/projects/{id:guid}/documents", (Guid id) => store.Where("documents", "projectId", id));
app.MapPost("/api/projects/{id:guid}/documents", async (Guid id, HttpContext c) =>
{
    if (store.Find("projects", id) == null) return Err(404, "No such project.");
    string fileName = Path.GetFileName(c.Request.Query["fileName"].ToString());
    if (fileName.Length == 0) return Err(400, "fileName is required.");
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    return Results.Json(store.AddVersion(id, fileName, c.Request.Query["discipline"], c.Request.Query["comment"], UserOf(c), ms.ToArray()));
});
app.MapGet("/api/documents/{id:guid}/versions", (Guid id) => store.Where("versions", "documentId", id));
app.MapGet("/api/documents/{id:guid}/versions/{no:int}/content", (Guid id, int no) =>
{
    string file = store.VersionFile(id, no);
    return file == null ? Err(404, "No such version.") : Results.File(File.ReadAllBytes(file), "application/octet-stream");
});
app.MapPost("/api/documents/{id:guid}/status", (Guid id, JsonObject b) =>
{
    string error = store.Promote(id, (string)b["status"]);
    return error == null ? Results.Json(store.Find("documents", id)) : Err(409, error);
});
app.MapGet("/api/documents/{id:guid}/lock", (Guid id) =>
{
    var l = store.Where("locks", "documentId", id).FirstOrDefault(x => (DateTime)x["expiresAtUtc"] > DateTime.UtcNow);
    return Results.Json(new { locked = l != null, item = l });
});

// ---- work plan ----
app.MapPut("/api/projects/{id:guid}/workplan", (Guid id, JsonObject b) => store.SetPlan(id, (string)b["section"], b["sheets"].AsArray()));
app.MapGet("/api/projects/{id:guid}/workplan", (Guid id) => store.Where("workplan", "projectId", id));
app.MapPost("/api/projects/{id:guid}/workplan/sync", (Guid id, JsonObject b) =>
    store.SyncPlan(id, (string)b["section"], (string)b["model"], b["sheets"].AsArray()));

// ---- parameter rules ----
app.MapGet("/api/projects/{id:guid}/rules", (Guid id) => store.Where("rules", "projectId", id));
app.MapPost("/api/projects/{id:guid}/rules/defaults", (Guid id) => store.DefaultRules(id));
app.MapPost("/api/projects/{id:guid}/rule-runs", (Guid id, JsonObject b) => store.Add("ruleRuns", Stamp(b, id)));
app.MapGet("/api/projects/{id:guid}/rule-runs", (Guid id) => store.Where("ruleRuns", "projectId", id));

// ---- work zones ----
app.MapGet("/api/projects/{id:guid}/zones", (Guid id) => store.Where("zones", "projectId", id));
app.MapPost("/api/projects/{id:guid}/zones", (Guid id, JsonObject b) => store.Add("zones", Stamp(b, id)));
app.MapPost("/api/zones/{id:guid}/elements", (Guid id, JsonObject b) =>
{
    var z = store.Update("zones", id, x => { foreach (var kv in b) x[kv.Key] = kv.Value?.DeepClone(); });
    return z == null ? Err(404, "No such zone.") : Results.Json(z);
});

// ---- opening tasks ----
app.MapGet("/api/projects/{id:guid}/openings", (Guid id, HttpContext c) =>
{
    string source = c.Request.Query["sourceModel"], status = c.Request.Query["status"];
    return store.Where("openings", "projectId", id)
        .Where(x => string.IsNullOrEmpty(source) || (string)x["sourceModel"] == source)
        .Where(x => string.IsNullOrEmpty(status) || (string)x["status"] == status)
        .OrderBy(x => (int)x["number"]).ToList();
});
app.MapPost("/api/projects/{id:guid}/openings/sync", (Guid id, JsonObject b, HttpContext c) =>
{
    if (store.Find("projects", id) == null) return Err(404, "No such project.");
    string source = (string)b["sourceModel"];
    if (string.IsNullOrEmpty(source)) return Err(400, "sourceModel is required.");
    return Results.Json(store.SyncOpenings(id, source, (double)b["toleranceMm"], b["items"].AsArray(), UserOf(c)));
});
app.MapPost("/api/openings/{id:guid}/decision", (Guid id, JsonObject b, HttpContext c) =>
{
    bool approve = (bool)b["approve"];
    string reason = ((string)b["reason"] ?? "").Trim();
    if (!approve && reason.Length == 0) return Err(400, "A rejection needs a reason.");
    string error = store.MoveOpening(id, s => s == "Cut" || s == "Cancelled" ? "A task that is " + s + " cannot be decided." : null,
        approve ? "Approved" : "Rejected", UserOf(c), approve ? "" : reason);
    return error == null ? Results.Json(store.Find("openings", id)) : Err(409, error);
});
app.MapPost("/api/openings/{id:guid}/cut", (Guid id, HttpContext c) =>
{
    string error = store.MoveOpening(id, s => s != "Approved" ? "Only an approved task can be cut; this one is " + s + "." : null, "Cut", UserOf(c), "");
    return error == null ? Results.Json(store.Find("openings", id)) : Err(409, error);
});
app.MapGet("/api/openings/{id:guid}/history", (Guid id) => store.Where("openingEvents", "taskId", id).OrderBy(x => (DateTime)x["atUtc"]).ToList());
app.MapPost("/api/openings/{id:guid}/comments", (Guid id, JsonObject b, HttpContext c) =>
{
    if (store.Find("openings", id) == null) return Err(404, "No such task.");
    return Results.Json(store.Add("openingEvents", Store.Event(id, UserOf(c), "Comment", null, null, (string)b["text"])));
});

static JsonObject Stamp(JsonObject b, Guid projectId)
{
    b["id"] = Guid.NewGuid();
    b["projectId"] = projectId;
    b["createdAtUtc"] = DateTime.UtcNow;
    return b;
}

Console.WriteLine("CDE stand-in listening on http://127.0.0.1:" + port + ", data in " + Path.GetFullPath(args[0]));
app.Run();
return 0;

/// <summary>What the server holds: one JSON list per kind of record, and the version files, under the data folder.</summary>
sealed class Store
{
    private static readonly string[] States = { "WIP", "Shared", "Published", "Archive" };
    private readonly string _root;
    private readonly object _lock = new object();

    public Store(string root)
    {
        _root = root;
        Directory.CreateDirectory(Path.Combine(root, "files"));
    }

    // ---- lists on disk ----

    private string FileOf(string kind) => Path.Combine(_root, kind + ".json");

    private JsonArray Load(string kind)
    {
        string f = FileOf(kind);
        return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)).AsArray() : new JsonArray();
    }

    private void Save(string kind, JsonArray list) =>
        File.WriteAllText(FileOf(kind), list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    public JsonArray List(string kind) { lock (_lock) return Load(kind); }

    public JsonObject Find(string kind, Guid id)
    {
        lock (_lock) return Load(kind).Select(x => x.AsObject()).FirstOrDefault(x => (Guid)x["id"] == id);
    }

    public List<JsonObject> Where(string kind, string field, Guid value)
    {
        lock (_lock) return Load(kind).Select(x => x.AsObject()).Where(x => x[field] != null && (Guid)x[field] == value).ToList();
    }

    public JsonObject Add(string kind, JsonObject item)
    {
        lock (_lock)
        {
            var list = Load(kind);
            list.Add(item);
            Save(kind, list);
            return (JsonObject)item.DeepClone();
        }
    }

    public JsonObject Update(string kind, Guid id, Action<JsonObject> change)
    {
        lock (_lock)
        {
            var list = Load(kind);
            var item = list.Select(x => x.AsObject()).FirstOrDefault(x => (Guid)x["id"] == id);
            if (item == null) return null;
            change(item);
            Save(kind, list);
            return (JsonObject)item.DeepClone();
        }
    }

    // ---- users ----

    public void AddUser(string user, string password)
    {
        lock (_lock)
        {
            var list = Load("users");
            foreach (var u in list.Where(x => (string)x["userName"] == user).ToList()) list.Remove(u);
            list.Add(new JsonObject { ["userName"] = user, ["password"] = password });
            Save("users", list);
        }
    }

    public bool CheckUser(string user, string password)
    {
        lock (_lock) return Load("users").Any(x => (string)x["userName"] == user && (string)x["password"] == password);
    }

    // ---- projects, documents, versions ----

    public JsonObject CreateProject(string code, string name)
    {
        var p = new JsonObject { ["id"] = Guid.NewGuid(), ["code"] = code, ["name"] = name };
        Add("projects", p);
        foreach (string s in States)
            Add("folders", new JsonObject { ["id"] = Guid.NewGuid(), ["projectId"] = (Guid)p["id"], ["code"] = s, ["name"] = s, ["state"] = s });
        return p;
    }

    private Guid FolderOf(Guid projectId, string state) =>
        Where("folders", "projectId", projectId).Where(f => (string)f["state"] == state).Select(f => (Guid)f["id"]).First();

    /// <summary>A file of a name already in the project becomes that document's next version; a new name a new WIP document.</summary>
    public JsonObject AddVersion(Guid projectId, string fileName, string discipline, string comment, string user, byte[] content)
    {
        lock (_lock)
        {
            var docs = Load("documents");
            var doc = docs.Select(x => x.AsObject()).FirstOrDefault(x => (Guid)x["projectId"] == projectId
                && string.Equals((string)x["fileName"], fileName, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                doc = new JsonObject
                {
                    ["id"] = Guid.NewGuid(), ["projectId"] = projectId, ["folderId"] = FolderOf(projectId, "WIP"),
                    ["fileName"] = fileName, ["discipline"] = discipline ?? "", ["status"] = "WIP", ["currentVersion"] = 0
                };
                docs.Add(doc);
            }
            Guid docId = (Guid)doc["id"];
            int no = (int)doc["currentVersion"] + 1;
            string path = Path.Combine("files", docId.ToString("N"), "v" + no);
            Directory.CreateDirectory(Path.Combine(_root, Path.GetDirectoryName(path)));
            File.WriteAllBytes(Path.Combine(_root, path), content);
            doc["currentVersion"] = no;
            doc["updatedAtUtc"] = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(discipline)) doc["discipline"] = discipline;
            Save("documents", docs);
            var versions = Load("versions");
            versions.Add(new JsonObject
            {
                ["id"] = Guid.NewGuid(), ["documentId"] = docId, ["versionNo"] = no, ["storagePath"] = path,
                ["uploadedBy"] = user, ["comment"] = comment ?? "", ["uploadedAtUtc"] = DateTime.UtcNow
            });
            Save("versions", versions);
            return (JsonObject)doc.DeepClone();
        }
    }

    public string VersionFile(Guid documentId, int no)
    {
        var v = Where("versions", "documentId", documentId).FirstOrDefault(x => (int)x["versionNo"] == no);
        return v == null ? null : Path.Combine(_root, (string)v["storagePath"]);
    }

    /// <summary>ISO 19650: WIP → Shared → Published, Published → Archive; the document moves to that state's folder.</summary>
    public string Promote(Guid documentId, string status)
    {
        var doc = Find("documents", documentId);
        if (doc == null) return "No such document.";
        int from = Array.IndexOf(States, (string)doc["status"]), to = Array.IndexOf(States, status ?? "");
        if (to < 0 || to != from + 1) return "A document in " + doc["status"] + " cannot go to " + status + ".";
        Guid folder = FolderOf((Guid)doc["projectId"], status);
        Update("documents", documentId, d => { d["status"] = status; d["folderId"] = folder; d["updatedAtUtc"] = DateTime.UtcNow; });
        return null;
    }

    // ---- work plan ----

    public List<JsonObject> SetPlan(Guid projectId, string section, JsonArray sheets)
    {
        lock (_lock)
        {
            var plan = Load("workplan");
            foreach (var x in plan.Where(x => (Guid)x["projectId"] == projectId && (string)x["section"] == section).ToList()) plan.Remove(x);
            foreach (var s in sheets)
                plan.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid(), ["projectId"] = projectId, ["section"] = section,
                    ["number"] = (string)s["number"], ["name"] = (string)s["name"], ["state"] = "planned"
                });
            Save("workplan", plan);
        }
        return Where("workplan", "projectId", projectId);
    }

    /// <summary>
    /// Matches the model's sheets to the section's plan by sheet number: a planned sheet found in the model becomes
    /// "created" (or "views" when views are placed on it) and counts as started the first time; one not found, "missing".
    /// </summary>
    public JsonObject SyncPlan(Guid projectId, string section, string model, JsonArray sheets)
    {
        lock (_lock)
        {
            var byNumber = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sheets) byNumber[((string)s["number"] ?? "").Trim()] = s;
            var plan = Load("workplan");
            int matched = 0, started = 0, missing = 0;
            var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in plan.Select(x => x.AsObject()).Where(x => (Guid)x["projectId"] == projectId && (string)x["section"] == section))
            {
                string number = ((string)item["number"] ?? "").Trim();
                planned.Add(number);
                if (byNumber.TryGetValue(number, out JsonNode s))
                {
                    matched++;
                    string was = (string)item["state"];
                    if (was == "planned" || was == "missing") started++;
                    item["state"] = (int)s["viewCount"] > 0 ? "views" : "created";
                    item["viewCount"] = (int)s["viewCount"];
                    item["model"] = model;
                }
                else
                {
                    missing++;
                    item["state"] = "missing";
                }
            }
            Save("workplan", plan);
            var unplanned = byNumber.Keys.Where(n => !planned.Contains(n)).OrderBy(n => n).Select(n => (JsonNode)n).ToArray();
            return new JsonObject { ["matched"] = matched, ["started"] = started, ["missing"] = missing, ["unplanned"] = new JsonArray(unplanned) };
        }
    }

    // ---- opening tasks ----

    private static readonly string[] TaskFields = { "mark", "hostKind", "hostText", "level", "elevationText", "system" };
    private static readonly string[] SizeFields = { "widthMm", "heightMm", "depthMm" };

    public static JsonObject Event(Guid taskId, string user, string kind, string from, string to, string text) => new JsonObject
    {
        ["id"] = Guid.NewGuid(), ["taskId"] = taskId, ["atUtc"] = DateTime.UtcNow, ["userName"] = user, ["kind"] = kind,
        ["fromValue"] = from, ["toValue"] = to, ["text"] = text ?? ""
    };

    private static double Dist(JsonNode a, JsonNode b) =>
        Math.Sqrt(new[] { "cx", "cy", "cz" }.Sum(k => Math.Pow((double)a[k] - (double)b[k], 2)));

    /// <summary>
    /// The MEP model's whole set of tasks: each sent task takes the number of the model's task at the same place (the
    /// same element first, then the nearest) within the tolerance, else a new number in the project. A decided task
    /// that moved or changed size goes back to review (Changed); a cancelled one comes back as New; a model's task not
    /// sent any more is cancelled. Cut tasks stay as they are.
    /// </summary>
    public List<JsonObject> SyncOpenings(Guid projectId, string source, double toleranceMm, JsonArray items, string user)
    {
        lock (_lock)
        {
            var list = Load("openings");
            var events = Load("openingEvents");
            var all = list.Select(x => x.AsObject()).Where(x => (Guid)x["projectId"] == projectId).ToList();
            var mine = all.Where(x => (string)x["sourceModel"] == source && (string)x["status"] != "Cut").ToList();
            var matched = new HashSet<JsonObject>();
            int next = all.Select(x => (int)x["number"]).DefaultIfEmpty(0).Max() + 1;
            void Log(JsonObject t, string kind, string from, string to) => events.Add(Event((Guid)t["id"], user, kind, from, to, ""));
            foreach (JsonObject item in items.Select(x => x.AsObject()))
            {
                var task = mine.Where(x => !matched.Contains(x) && (string)x["hostKind"] == (string)item["hostKind"] && Dist(x, item) <= toleranceMm)
                    .OrderBy(x => (string)x["sourceUid"] == (string)item["sourceUid"] ? 0 : 1).ThenBy(x => Dist(x, item)).FirstOrDefault();
                if (task == null)
                {
                    task = new JsonObject
                    {
                        ["id"] = Guid.NewGuid(), ["projectId"] = projectId, ["number"] = next++, ["sourceModel"] = source,
                        ["status"] = "New", ["decisionReason"] = "", ["decidedBy"] = "", ["cutBy"] = ""
                    };
                    foreach (var kv in item) task[kv.Key] = kv.Value?.DeepClone();
                    list.Add(task);
                    Log(task, "Created", null, null);
                    matched.Add(task);
                    continue;
                }
                matched.Add(task);
                bool moved = Dist(task, item) > 0.5;
                bool resized = SizeFields.Any(k => Math.Abs((double)task[k] - (double)item[k]) > 0.5) || (bool)task["round"] != (bool)item["round"];
                string was = (string)task["status"];
                foreach (var kv in item) task[kv.Key] = kv.Value?.DeepClone();
                if (moved) Log(task, "Moved", null, null);
                if (resized) Log(task, "Resized", null, null);
                string now = was == "Cancelled" ? "New" : (moved || resized) && (was == "Approved" || was == "Rejected") ? "Changed" : was;
                if (now != was)
                {
                    task["status"] = now;
                    Log(task, now == "New" ? "Restored" : "Changed", was, now);
                }
            }
            foreach (var task in mine.Where(x => !matched.Contains(x) && (string)x["status"] != "Cancelled"))
            {
                Log(task, "Cancelled", (string)task["status"], "Cancelled");
                task["status"] = "Cancelled";
            }
            Save("openings", list);
            Save("openingEvents", events);
            return list.Select(x => x.AsObject()).Where(x => (Guid)x["projectId"] == projectId && (string)x["sourceModel"] == source)
                .OrderBy(x => (int)x["number"]).Select(x => (JsonObject)x.DeepClone()).ToList();
        }
    }

    /// <summary>A decision or a cut: refused with the check's text, else the status changes and the history says who did it.</summary>
    public string MoveOpening(Guid id, Func<string, string> check, string to, string user, string reason)
    {
        lock (_lock)
        {
            var task = Find("openings", id);
            if (task == null) return "No such task.";
            string from = (string)task["status"], error = check(from);
            if (error != null) return error;
            Update("openings", id, t =>
            {
                t["status"] = to;
                if (to == "Cut") t["cutBy"] = user;
                else { t["decidedBy"] = user; t["decisionReason"] = reason; }
            });
            Add("openingEvents", Event(id, user, to, from, to, reason));
            return null;
        }
    }

    // ---- rules ----

    /// <summary>The standard set: material, mark, room number.</summary>
    public List<JsonObject> DefaultRules(Guid projectId)
    {
        (string name, string category, string parameter, string severity)[] set =
        {
            ("Материал", "OST_Walls", "STRUCTURAL_MATERIAL_PARAM", "Warning"),
            ("Марка", "OST_StructuralColumns", "ALL_MODEL_MARK", "Error"),
            ("Марка", "OST_StructuralFraming", "ALL_MODEL_MARK", "Error"),
            ("Хона рақами", "OST_Rooms", "ROOM_NUMBER", "Error"),
        };
        foreach (var r in set)
            Add("rules", new JsonObject
            {
                ["id"] = Guid.NewGuid(), ["projectId"] = projectId, ["name"] = r.name, ["category"] = r.category,
                ["parameter"] = r.parameter, ["severity"] = r.severity, ["pattern"] = ""
            });
        return Where("rules", "projectId", projectId);
    }
}
