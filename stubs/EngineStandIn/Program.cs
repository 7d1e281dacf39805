// Stands in for the TorbeRex report engine, the local process EngineClient talks to, which cannot be had here.
// It answers every path EngineClient calls from the request, from a small model file (tables, columns, data,
// measures, relationships, roles) and from what earlier calls left (sources, credentials, comments, tiles, caches).
// /duckdb runs in DuckDB with the model's tables loaded, /pdf in typst from PATH; the file store is the model's folder.
// Start: dotnet run --project stubs/EngineStandIn -- --port 5199 --key secret --model stubs/EngineStandIn/sample/model.json
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DuckDB.NET.Data;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TorbeRex.StandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string Arg(string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault()
            ?? throw new ArgumentException($"--{name} is required");
        await using var engine = await EngineStandIn.StartAsync(int.Parse(Arg("port")), Arg("key"), Arg("model"));
        Console.WriteLine($"stand-in engine listening on {engine.Address}");
        await engine.App.WaitForShutdownAsync();
    }
}

/// <summary>An engine error in the engine's shape: an HTTP status and <c>{"status":"fail","error":{...}}</c>.</summary>
public sealed class EngineFailure(int status, string code, string message, JsonObject? more = null) : Exception(message)
{
    public int Status => status;
    public JsonObject Body()
    {
        var error = more ?? [];
        error["code"] = code;
        error["message"] = Message;
        return new JsonObject { ["status"] = "fail", ["error"] = error };
    }
}

public sealed partial class EngineStandIn : IAsyncDisposable
{
    private readonly string key, store;
    private readonly JsonObject model;
    private readonly object gate = new();
    private readonly List<string> log = [];
    private readonly Dictionary<string, JsonObject> sources = [], credentials = [];
    private readonly List<JsonObject> comments = [];
    private readonly Dictionary<string, (JsonArray Types, JsonArray Rows)> daxCache = [];
    private readonly Dictionary<string, (DateTime At, JsonObject Answer)> mCache = [];
    private readonly HashSet<string> loadedDrivers = [];
    private long daxHits, daxMisses, mHits, mMisses, mCleared, liveSeconds = 5;
    private int epoch;
    private bool allowScripts;
    private string? tileTemplate, tileAttribution;
    private DuckDBCommand? running;
    private CancellationTokenSource? reloading;

    public WebApplication App { get; private set; } = null!;
    public Uri Address { get; private set; } = null!;

    private EngineStandIn(string key, string modelPath)
    {
        this.key = key;
        model = JsonNode.Parse(File.ReadAllText(modelPath))!.AsObject();
        store = Path.GetDirectoryName(Path.GetFullPath(modelPath))!;
    }

    /// <summary>Starts the stand-in on 127.0.0.1 at <paramref name="port"/> (0 picks a free one).</summary>
    public static async Task<EngineStandIn> StartAsync(int port, string key, string modelPath)
    {
        var engine = new EngineStandIn(key, modelPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        engine.App = builder.Build();
        engine.Map(engine.App);
        await engine.App.StartAsync();
        engine.Address = new Uri(engine.App.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First());
        return engine;
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();

    private void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            lock (log) log.Add($"{context.Request.Method} {context.Request.Path}");
            if (context.Request.Headers["X-TorbeRex-Key"] != key)
                await Answer(context, new EngineFailure(401, "key", "the request does not carry this engine's X-TorbeRex-Key"));
            else await next(context);
        });
        app.MapGet("/health", () => Results.Json(new JsonObject { ["ok"] = true, ["epoch"] = epoch }));
        app.MapGet("/engine/log", () => { lock (log) return Results.Text(string.Join('\n', log)); });
        app.MapGet("/tiles-info", () => Results.Json(TilesInfo()));
        app.MapGet("/engine/tiles/{z:int}/{x:int}/{y:int}", (int z, int x, int y) => Tile(z, x, y));
        app.MapPost("/pdf", async (HttpRequest r) => await Pdf(await Body(r)));
        // Outside the lock: it stops the query another request is running.
        app.MapPost("/engine/interrupt", () => { running?.Cancel(); return Results.Json(new JsonObject { ["interrupted"] = running is not null }); });
        // Outside the lock too: the reload it cancels holds it, and stops before its next source.
        app.MapPost("/engine/cancel", () => { reloading?.Cancel(); return Results.Json(reloading is null
            ? new JsonObject { ["cancelled"] = false, ["reason"] = "no reload is running" } : new JsonObject { ["cancelled"] = true }); });
        Post(app, "/tool/report-view-url", b => new() { ["url"] = new Uri(Address, "/report?page=" + Uri.EscapeDataString(Text(b, "page"))).AbsoluteUri });
        Post(app, "/tool/excel-pass-bundle", _ => ExcelBundle());
        Post(app, "/model", b => ModelAnswer(Roles(b)));
        Post(app, "/dax", Dax);
        Post(app, "/format-dax", b => new() { ["formatted"] = FormatDax(Text(b, "dax"),
            (int?)b["style"]?["indent"] ?? 4, (int?)b["style"]?["lineWidth"] ?? 80) });
        Post(app, "/dax/check", CheckDax);
        Post(app, "/formula-contract", _ => new() { ["functions"] = ToObject(DaxFunctions) });
        Post(app, "/m-functions", _ => new() { ["functions"] = ToObject(MFunctions) });
        Post(app, "/duckdb", DuckDb);
        Post(app, "/m-preview", MPreview);
        Post(app, "/live-cache", LiveCache);
        Post(app, "/connect-source", ConnectSource);
        Post(app, "/connections/set-token", SetToken);
        Post(app, "/sources", b => new() { ["Model.bim"] = model.ToJsonString(), ["statuses"] = new JsonArray([.. Statuses(0, out _)]) });
        Post(app, "/credentials", Credentials);
        Post(app, "/credentials/remove", b => new() { ["removed"] = credentials.Remove(Text(b, "sourceKey")) });
        Post(app, "/driver", Driver);
        Post(app, "/machine", _ => Machine());
        Post(app, "/comments", b => new() { ["comments"] = new JsonArray([.. comments.Where(c => b["scope"] is null
            || Text(c, "scope") == Text(b, "scope")).Select(c => c.DeepClone())]) });
        Post(app, "/comment", Comment);
        Post(app, "/comment/remove", b => new() { ["removed"] = comments.RemoveAll(c => Text(c, "scope") == Text(b, "scope") && Text(c, "id") == Text(b, "id")) });
        Post(app, "/tiles", b => { (tileTemplate, tileAttribution) = (Text(b, "template"), Text(b, "attribution")); return TilesInfo(); });
        Post(app, "/engine/reload", b => { reloading = new(); try { return Reload(b); } finally { reloading = null; } });
        Post(app, "/engine/allow-load", b => new() { ["allow"] = allowScripts = (bool?)b["allow"] ?? false });
        Post(app, "/engine/lifecycle/workbook-close", _ => { var n = sources.Count; sources.Clear(); return new() { ["closed"] = n }; });
        Post(app, "/storage", _ => Storage());
        Post(app, "/optimize", Optimize);
    }

    // Every JSON path answers in one place: an EngineFailure becomes its error, any other fault a plain engine error.
    private void Post(WebApplication app, string path, Func<JsonObject, JsonObject> handler)
        => app.MapPost(path, async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            if (c.Request.Headers["X-TorbeRex-Drafts"] == "1") body["drafts"] = true;
            try
            {
                JsonObject answer;
                lock (gate) answer = handler(body);
                await c.Response.WriteAsJsonAsync(answer);
            }
            catch (Exception e) { await Answer(c, e as EngineFailure ?? new EngineFailure(400, "engine", e.Message)); }
        });

    private static async Task Answer(HttpContext c, EngineFailure f)
    {
        c.Response.StatusCode = f.Status;
        await c.Response.WriteAsJsonAsync(f.Body());
    }

    private static async Task<JsonObject> Body(HttpRequest r)
    {
        var text = await new StreamReader(r.Body).ReadToEndAsync();
        return text.Length == 0 ? [] : JsonNode.Parse(text) as JsonObject ?? [];
    }

    private static string Text(JsonNode? n, string name) => n?[name]?.GetValue<string>() ?? "";
    private static JsonObject ToObject(IEnumerable<KeyValuePair<string, string>> map) => new(map.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value)));

    private JsonObject ExcelBundle() => new()
    {
        ["url"] = new Uri(Address, "/bundle/" + Uri.EscapeDataString(Text(model, "name")) + ".bundle.json").AbsoluteUri,
        ["bundle"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(model.ToJsonString())),
        ["fileName"] = Text(model, "name") + ".bundle.json",
    };

    private JsonObject TilesInfo() => new()
    {
        ["template"] = tileTemplate, ["attribution"] = tileAttribution, ["status"] = tileTemplate is null ? "no tiles" : "set",
    };

    // A tile is the file the template names for it; none there (or off the map) is a 404.
    private IResult Tile(int z, int x, int y)
    {
        if (tileTemplate is null || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z) return Results.NotFound();
        var path = Path.Combine(store, tileTemplate.Replace("file://", "").Replace("{z}", $"{z}").Replace("{x}", $"{x}").Replace("{y}", $"{y}"));
        return File.Exists(path) ? Results.File(File.ReadAllBytes(path), "image/png") : Results.NotFound();
    }

    private async Task<IResult> Pdf(JsonObject b)
    {
        // typst 0.10.0, the one npm serves here, has no --pdf-standard.
        if ((bool?)b["pdfa"] == true) return Results.Json(new EngineFailure(400, "pdfa", "this engine's typst cannot write PDF/A").Body(), statusCode: 400);
        var dir = Directory.CreateTempSubdirectory("standin-pdf-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(dir, "main.typ"), Text(b, "typst"));
            foreach (var (name, data) in b["files"]?.AsObject() ?? [])
            {
                var path = Path.GetFullPath(Path.Combine(dir, name));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, Convert.FromBase64String(data!.GetValue<string>()));
            }
            var start = new ProcessStartInfo("typst", ["compile", "--root", dir, "main.typ", "out.pdf"]) { WorkingDirectory = dir, RedirectStandardError = true };
            using var p = Process.Start(start)!;
            var errors = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 ? Results.File(await File.ReadAllBytesAsync(Path.Combine(dir, "out.pdf")), "application/pdf")
                : Results.Json(new EngineFailure(400, "typst", errors.Trim()).Body(), statusCode: 400);
        }
        finally { Directory.Delete(dir, true); }
    }

    private JsonObject Comment(JsonObject b)
    {
        var comment = comments.FirstOrDefault(c => Text(c, "scope") == Text(b, "scope") && Text(c, "cell") == Text(b, "cell"));
        if (comment is null) comments.Add(comment = new() { ["id"] = Guid.NewGuid().ToString("N")[..8], ["scope"] = Text(b, "scope"), ["cell"] = Text(b, "cell") });
        comment["text"] = Text(b, "text");
        comment["time"] = DateTime.UtcNow.ToString("O");
        return comment.DeepClone().AsObject();
    }

    private JsonObject Storage() => new()
    {
        ["tables"] = new JsonArray([.. Tables().Select(t => new JsonObject
        {
            ["name"] = Text(t, "name"), ["rows"] = Data(t).Count, ["bytes"] = Data(t).ToJsonString().Length,
        })]),
        ["files"] = new JsonArray([.. new DirectoryInfo(store).GetFiles().Select(f => new JsonObject { ["name"] = f.Name, ["bytes"] = f.Length })]),
        ["sources"] = sources.Count,
        ["epoch"] = epoch,
    };

    // Optimize: the row of the table that scores highest on the weighted columns, at the engine's current version.
    private JsonObject Optimize(JsonObject b)
    {
        var t = Table(Text(b, "name"));
        if ((int?)b["version"] is { } v && v != epoch) throw new EngineFailure(409, "version", $"version {v} is not the current one ({epoch})");
        var names = Columns(t).Select(c => Text(c, "name")).ToList();
        var weights = (b["parameters"]?.AsObject() ?? []).Select(p => (Index: names.IndexOf(p.Key), Weight: (double)p.Value!)).ToList();
        if (weights.Any(w => w.Index < 0))
            throw new EngineFailure(400, "parameter", "a parameter names no column of " + Text(t, "name"));
        var best = Data(t).OfType<JsonArray>().MaxBy(r => weights.Sum(w => w.Weight * (double)r[w.Index]!))
            ?? throw new EngineFailure(400, "empty", Text(t, "name") + " has no rows");
        return new()
        {
            ["name"] = Text(t, "name"), ["version"] = epoch, ["drafts"] = (bool?)b["drafts"] ?? false,
            ["best"] = new JsonObject(names.Select((n, i) => KeyValuePair.Create(n, best[i]?.DeepClone()))),
            ["score"] = weights.Sum(w => w.Weight * (double)best[w.Index]!),
        };
    }

    private JsonObject LiveCache(JsonObject b)
    {
        if ((long?)b["seconds"] is { } s) liveSeconds = s;
        if ((bool?)b["clear"] == true) { mCleared += mCache.Count; mCache.Clear(); }
        return new()
        {
            ["fresh"] = liveSeconds == 0, ["maxAgeSeconds"] = liveSeconds, ["queries"] = mCache.Count,
            ["rows"] = mCache.Values.Sum(e => e.Answer["rows"]!.AsArray().Count), ["hits"] = mHits, ["misses"] = mMisses,
            ["requests"] = mHits + mMisses, ["cleared"] = mCleared,
            ["resultCache"] = new JsonObject { ["entries"] = daxCache.Count, ["hits"] = daxHits, ["misses"] = daxMisses },
        };
    }

    private JsonObject DuckDb(JsonObject b)
    {
        var limit = (int?)b["limit"] ?? 1000;
        using var db = Open();
        if ((bool?)b["model"] == true) LoadModel(db);
        var watch = Stopwatch.StartNew();
        using var command = db.CreateCommand();
        command.CommandText = Text(b, "sql");
        running = command;
        try
        {
            using var r = command.ExecuteReader();
            var rows = new JsonArray();
            while ((limit == 0 || rows.Count < limit) && r.Read())
                rows.Add(new JsonArray([.. Enumerable.Range(0, r.FieldCount).Select(i => Value(r, i))]));
            return new()
            {
                ["types"] = new JsonArray([.. Enumerable.Range(0, r.FieldCount).Select(i => (JsonNode)r.GetDataTypeName(i))]),
                ["rows"] = rows, ["elapsed_ms"] = watch.Elapsed.TotalMilliseconds,
            };
        }
        finally { running = null; }
    }

    // HUGEINT sums come back as BigInteger: written as the JSON number they are.
    private static JsonNode? Value(DuckDBDataReader r, int i) => r.IsDBNull(i) ? null
        : r.GetValue(i) is System.Numerics.BigInteger big ? JsonNode.Parse(big.ToString()) : JsonSerializer.SerializeToNode(r.GetValue(i));

    // DuckDB in memory, reading files from the store, never fetching extensions.
    private DuckDBConnection Open()
    {
        var db = new DuckDBConnection("DataSource=:memory:");
        db.Open();
        Run(db, $"SET file_search_path = '{store.Replace("'", "''")}'; SET autoinstall_known_extensions = false;");
        return db;
    }

    private static void Run(DuckDBConnection db, string sql, params object?[] values)
    {
        using var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var v in values) c.Parameters.Add(new DuckDBParameter(v ?? DBNull.Value));
        c.ExecuteNonQuery();
    }

    private void LoadModel(DuckDBConnection db)
    {
        foreach (var t in Tables())
        {
            var columns = Columns(t).ToList();
            Run(db, $"CREATE TABLE \"{Text(t, "name")}\" ({string.Join(", ", columns.Select(c => $"\"{Text(c, "name")}\" {SqlType(Text(c, "type"))}"))})");
            foreach (var row in Data(t).OfType<JsonArray>())
                Run(db, $"INSERT INTO \"{Text(t, "name")}\" VALUES ({string.Join(", ", columns.Select(_ => "?"))})",
                    [.. row.Select(v => v?.GetValueKind() switch
                    {
                        JsonValueKind.Number => v.GetValue<double>() is var d && d == Math.Floor(d) ? (object)(long)d : d,
                        JsonValueKind.True or JsonValueKind.False => v.GetValue<bool>(),
                        JsonValueKind.String => v.GetValue<string>(),
                        _ => null,
                    })]);
        }
    }

    private static string SqlType(string type) => type.ToLowerInvariant() switch
    {
        "int64" => "BIGINT", "double" or "decimal" => "DOUBLE", "boolean" => "BOOLEAN", "datetime" => "TIMESTAMP", _ => "VARCHAR",
    };

    private JsonObject Machine()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT extension_name, installed, loaded, description FROM duckdb_extensions() ORDER BY 1";
        using var r = c.ExecuteReader();
        JsonObject drivers = [];
        JsonArray optional = [];
        while (r.Read())
        {
            var name = r.GetString(0);
            if (r.GetBoolean(2) || loadedDrivers.Contains(name)) drivers[name] = "loaded";
            else if (r.GetBoolean(1)) drivers[name] = "installed";
            else optional.Add(new JsonObject
            {
                ["name"] = name, ["group"] = "duckdb", ["enableLabel"] = "Install and restart",
                ["technicalExplanation"] = r.IsDBNull(3) || r.GetString(3).Length == 0 ? $"DuckDB extension {name}" : r.GetString(3),
                ["repairStatement"] = $"INSTALL {name};", ["repairLabel"] = "Install",
            });
        }
        return new() { ["drivers"] = drivers, ["optionalDrivers"] = optional };
    }

    private JsonObject Driver(JsonObject b)
    {
        var name = Text(b, "driver");
        using var db = Open();
        try { Run(db, $"LOAD \"{name.Replace("\"", "")}\""); }
        catch (DuckDBException e) { return new() { ["loaded"] = false, ["message"] = e.Message }; }
        loadedDrivers.Add(name);
        return new() { ["loaded"] = true, ["message"] = $"{name} loaded." };
    }
}
