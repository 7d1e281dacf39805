/*
 * Wraps the local report engine's HTTP API for queries, model metadata, sources, credentials,
 * comments, map tiles and rendered output. Each public method builds a JSON body, sends it through
 * the class's request helpers (or straight through the HTTP client for health, tiles, interrupt
 * and lifecycle calls), and maps the parsed reply into records, JSON nodes, strings or bytes.
 * Query methods clone the root element before reading rows, because the parsed document is
 * disposed when the method returns while the rows are still in use. WaitHealthyAsync polls /health
 * so a cold engine is waited out instead of failing the first request. Dispose sends an interrupt
 * with a bounded wait, then releases the HTTP client and the lock.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Dax;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// Client for the local report engine: queries, model metadata, sources,
/// credentials, comments, map tiles and rendered output.
/// </summary>
public sealed partial class EngineClient : IDisposable
{
    /// <summary>Header carrying a DAX query's drafts flag to the engine's <c>/dax</c> handler.</summary>
    public const string DraftsHeaderName = "X-TorbeRex-Drafts";

    /// <summary>
    /// Secret value sent as the X-TorbeRex-Key header and exposed through Key. The key parameter of
    /// SetCredentialByKeyAsync and the pattern variable in GetCredentialsAsync shadow this field.
    /// </summary>
    private readonly string key;

    /// <summary>
    /// Root of the engine's address. Health, interrupt and lifecycle calls combine it with new
    /// Uri(BaseAddress, path). Each of those paths starts with a slash, so it replaces any path
    /// that BaseAddress carries.
    /// </summary>
    public Uri BaseAddress { get; }
    /// <summary>Per-process secret header value.</summary>
    public string Key => key;

    public async Task<string> ReportViewUrlAsync(string page, CancellationToken ct = default)
    {
        // Returns the engine's URL for the named page. A JSON null url throws EngineException,
        // while a missing url property throws from GetProperty.
        using var doc = await PostAsync("/tool/report-view-url",
            new JsonObject { ["page"] = page }, ct: ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("url").GetString()
            ?? throw new EngineException("The engine did not return a report URL.");
    }

    public async Task<ExcelPass> ExcelPassAsync(CancellationToken ct = default)
    {
        // Posts an empty object and requires url, bundle and fileName. Each JSON null raises its
        // own EngineException message, so the caller can tell which part the engine left out.
        using var doc = await PostAsync("/tool/excel-pass-bundle",
            new JsonObject(), ct: ct).ConfigureAwait(false);
        return new ExcelPass(
            doc.RootElement.GetProperty("url").GetString()
                ?? throw new EngineException("The engine did not return a shareable URL."),
            doc.RootElement.GetProperty("bundle").GetString()
                ?? throw new EngineException("The engine did not return a source bundle."),
            doc.RootElement.GetProperty("fileName").GetString()
                ?? throw new EngineException("The engine did not return a source bundle file name."));
    }

    /// <summary>
    /// Plain GET that returns the body as text. It goes straight to the HTTP client, so it adds the
    /// key header itself.
    /// </summary>
    public async Task<string> GetTextAsync(string path, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.TryAddWithoutValidation("X-TorbeRex-Key", key);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so an error's text can become the exception
        // message. For an empty or whitespace body, the response's reason phrase is used instead.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new EngineException($"{(String.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : text)}");
        return text;
    }

    /// <summary>
    /// Poll the engine until it answers its health check, so a cold start is
    /// waited out instead of failing the first request.
    /// </summary>
    public async Task WaitHealthyAsync(CancellationToken ct = default)
    {
        // Throws once Dispose has run, rather than polling with a disposed client.
        ObjectDisposedException.ThrowIf(disposed, this);
        // Makes up to 100 attempts spaced by 80 ms, so there are at least 8 seconds (100 × 80 ms)
        // of delay before giving up, plus each request's own time. A non-success status and a
        // refused connection are both retried. Cancellation of ct is not caught and ends the wait
        // early.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var response = await Http.GetAsync(new Uri(BaseAddress, "/health"), ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
                // Not listening yet; try again shortly.
            }
            await Task.Delay(80, ct).ConfigureAwait(false);
        }
        throw new EngineException($"The {bridgeName} engine did not become ready. Wait a moment, then retry.",
            bridgeName, recoverable: true);
    }

    /// <summary>Read the model schema served over the connection.</summary>
    public async Task<ModelInfo> GetModelAsync(CancellationToken ct = default)
    {
        // The same /model endpoint serves both overloads; this one sends no view_as and reads the
        // schema as served.
        using var doc = await PostAsync("/model", new JsonObject(), ct: ct).ConfigureAwait(false);
        return ModelInfo.Read(doc.RootElement);
    }

    /// <summary>
    /// Read the schema seen by one RLS role.
    /// </summary>
    public async Task<ModelInfo> GetModelAsync(ViewAs viewAs, CancellationToken ct = default)
    {
        // Adding view_as asks for the schema as that role sees it. ModelInfo.Read parses both
        // replies the same way.
        using var doc = await PostAsync("/model", new JsonObject { ["view_as"] = viewAs.ToJson() }, ct: ct).ConfigureAwait(false);
        return ModelInfo.Read(doc.RootElement);
    }

    /// <summary>Run a DAX query against the connection's model.</summary>
    public Task<QueryResult> DaxAsync(string dax, CancellationToken ct = default)
        => DaxAsync(dax, default!, ct);

    /// <summary>
    /// Each shorter overload forwards to the next with the remaining flags false, ending at the
    /// seven-argument version. The two-argument overload passes a null view-as (default!), which
    /// the body below sends as a JSON null view_as.
    /// </summary>
    public Task<QueryResult> DaxAsync(string dax, ViewAs viewAs, CancellationToken ct = default)
        => DaxAsync(dax, viewAs, timings: false, plan: false, fresh: false, ct);

    public Task<QueryResult> DaxAsync(string dax, ViewAs viewAs, bool timings, CancellationToken ct = default)
        => DaxAsync(dax, viewAs, timings, plan: false, fresh: false, ct);
    public Task<QueryResult> DaxAsync(string dax, ViewAs viewAs, bool timings, bool plan, CancellationToken ct = default)
        => DaxAsync(dax, viewAs, timings, plan, fresh: false, ct);
    /// <param name="timings">ask the engine to time the query and attach a <c>trace</c>.</param>
    /// <param name="plan">ask the engine to return the query plan.</param>
    /// <param name="fresh">bypass the engine's result cache and run the query again.</param>
    public Task<QueryResult> DaxAsync(string dax, ViewAs viewAs, bool timings, bool plan, bool fresh, CancellationToken ct = default)
        => DaxAsync(dax, viewAs, timings, plan, fresh, drafts: false, ct);

    /// <param name="drafts">sent as the <see cref="DraftsHeaderName"/> header for this query only.</param>
    public async Task<QueryResult> DaxAsync(string dax, ViewAs viewAs, bool timings, bool plan, bool fresh, bool drafts,
        CancellationToken ct = default)
    {
        // The drafts flag travels as a request header, not in the JSON body. When drafts is false,
        // no extra header is passed.
        using var doc = await PostAsync("/dax", new JsonObject
        {
            ["dax"] = dax,
            ["view_as"] = viewAs?.ToJson(),
            ["timings"] = timings,
            ["plan"] = plan,
            ["fresh"] = fresh,
        }, drafts ? new KeyValuePair<string, string>(DraftsHeaderName, "1") : null, ct).ConfigureAwait(false);
        var root = doc.RootElement.Clone();   // the rows outlive the document
        // A missing note property throws from GetProperty, and a JSON null note becomes an empty
        // string. Two codes are rewritten into readable text before being shown.
        var note = root.GetProperty("note").GetString() ?? "";
        if (note == "unverified-substitutes")
            note = "possible substitutes, unverified (not engine-confirmed)";
        else if (note == "unrecognized")
            note = "unrecognized (not in any documented type)";
        var details = new List<string>();
        // The bare "safety" note is held back here and appears as "safety bound" only when the
        // engine sent no other notes. For example, note "safety" with notes [] gives ["safety
        // bound"], and note "safety" with notes ["x"] gives ["x"]. Note "unrecognized" with notes
        // ["a", ""] gives ["unrecognized (not in any documented type)", "a"], with the empty entry
        // dropped.
        if (!string.IsNullOrEmpty(note) && note != "safety") details.Add(note);
        var notes = root.TryGetProperty("notes", out var moreNotes)
            ? moreNotes.EnumerateArray()
                .Select(element => element.GetString() ?? "")
                .Where(text => text.Length > 0)
                .ToArray()
            : [];
        if (notes.Length > 0) details.AddRange(notes);
        else if (note == "safety") details.Add("safety bound");
        // When a vertipaq object is present, its traceSummary is required, and GetProperty throws
        // if it is absent.
        string? vertipaqTrace = root.TryGetProperty("vertipaq", out var vertipaq)
            ? vertipaq.GetProperty("traceSummary").GetString()
            : null;
        // types, rows and elapsed_ms are required and throw when absent; the other fields are
        // optional. trace is parsed only when it is an object, and plan is kept only when it is an
        // object or an array. Each row stays as raw JsonElement cells taken from the cloned root.
        return new QueryResult
        {
            EngineTypes = root.GetProperty("types").EnumerateArray().Select(t => t.GetString() ?? "").ToList(),
            Rows = root.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().ToArray()).ToList(),
            ElapsedMs = root.GetProperty("elapsed_ms").GetDouble(),
            Backend = root.TryGetProperty("backend", out var b) ? b.GetString() : null,
            Details = WithVertiPaqTrace(details, vertipaqTrace, 8),
            Trace = root.TryGetProperty("trace", out var t) && t.ValueKind == JsonValueKind.Object ? ServerTimings.From(t) : null,
            TraceError = root.TryGetProperty("trace_error", out var te) ? te.GetString() : null,
            Plan = root.TryGetProperty("plan", out var planElement) && planElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? planElement : null,
        };
    }

    /// <summary>Format a DAX expression with the engine's formatter.</summary>
    public async Task<string> FormatDaxAsync(string dax, DaxStyle? style = null, CancellationToken ct = default)
    {
        // A null style is sent as an empty object. If the engine answers with a JSON null
        // formatted, the input text is returned unchanged.
        using var doc = await PostAsync("/format-dax", new JsonObject { ["dax"] = dax, ["style"] = style?.ToJson() ?? new JsonObject()}, ct: ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("formatted").GetString() ?? dax;
    }

    /// <summary>
    /// Check a DAX expression without running it. Returns <c>null</c> when it is valid.
    /// </summary>
    /// <remarks><paramref name="kind"/>: "measure" (a measure body) or "column"
    /// (a calculated-column body over <paramref name="table"/>).</remarks>
    public async Task<DaxIssue?> CheckDaxAsync(string dax, string kind = "measure", string? table = null,
        CancellationToken ct = default)
    {
        // table is added only when given, so a measure check sends just dax and kind.
        var body = new JsonObject { ["dax"] = dax, ["kind"] = kind };
        if (table is not null) body["table"] = table;
        using var doc = await PostAsync("/dax/check", body, ct: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // Any present error property counts as an issue. start and end default to 0 and message to
        // empty when omitted, and the checked text is kept with the issue.
        if (!root.TryGetProperty("error", out var code)) return null;   // valid, or nothing to judge
        return new DaxIssue(
            code.GetString() ?? "",
            root.TryGetProperty("start", out var s) ? s.GetInt32() : 0,
            root.TryGetProperty("end", out var e) ? e.GetInt32() : 0,
            root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
            dax);
    }

    /// <summary>Run a DuckDB SQL query against the embedded file store, without the model.
    /// Same as <see cref="DuckDbAsync(string,int,bool,CancellationToken)"/> with <c>model=false</c>.</summary>
    public Task<QueryResult> DuckDbAsync(string sql, int limit = 1000, CancellationToken ct = default)
        => DuckDbAsync(sql, limit, model: false, ct);

    /// <param name="limit">0 = no cap; a negative limit is sent as 0.</param>
    public async Task<QueryResult> DuckDbAsync(string sql, int limit, bool model, CancellationToken ct = default)
    {
        // Only types, rows and elapsed_ms are read, so a DuckDB result carries no details,
        // backend, trace or plan. With model false the query runs without the model, as the
        // summary above says.
        using var doc = await PostAsync("/duckdb", new JsonObject { ["sql"] = sql, ["limit"] = Math.Max(limit, 0), ["model"] = model }, ct: ct).ConfigureAwait(false);
        var root = doc.RootElement.Clone();   // the rows outlive the document
        return new QueryResult
        {
            EngineTypes = root.GetProperty("types").EnumerateArray().Select(t => t.GetString() ?? "").ToList(),
            Rows = root.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().ToArray()).ToList(),
            ElapsedMs = root.GetProperty("elapsed_ms").GetDouble(),
        };
    }

    // ------------------------------------------------------------------
    // Power Query (let … in #"Output", M)
    // ------------------------------------------------------------------

    /// <summary>
    /// Evaluate an M query up to <paramref name="step"/> and return that step's rows and the
    /// query's step names. <paramref name="others"/> carries the model's other queries so
    /// references to them resolve.
    /// </summary>
    public async Task<MPreview> MPreviewAsync(string m, string step, int limit = 1000,
        IEnumerable<(string Name, string Body)>? others = null, CancellationToken ct = default)
    {
        // others is sent as an array of name and body objects only when supplied; an empty
        // sequence still sends an empty array.
        var body = new JsonObject { ["m"] = m, ["step"] = step, ["limit"] = limit };
        if (others is not null)
        {
            var pairs = new JsonArray();
            foreach (var (name, text) in others) pairs.Add(new JsonObject { ["name"] = name, ["body"] = text });
            body["others"] = pairs;
        }
        // The timing is measured on this side. It covers the request, the parsing, the clone and
        // the initializer reads that come before ElapsedMs, unlike DaxAsync, which takes the
        // engine's own elapsed_ms.
        var stopwatch = Stopwatch.StartNew();
        using var doc = await PostAsync("/m-preview", body, ct: ct).ConfigureAwait(false);
        var root = doc.RootElement.Clone();   // the rows outlive the document
        // StoppedAfter stays null when the engine omits stopped_after. types, rows, rendered,
        // output_step and steps are required.
        return new MPreview
        {
            EngineTypes = root.GetProperty("types").EnumerateArray().Select(t => t.GetString() ?? "").ToList(),
            Rows = root.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().ToArray()).ToArray(),
            ElapsedMs = stopwatch.Elapsed.TotalMilliseconds,
            Rendered = root.GetProperty("rendered").GetString() ?? "",
            OutputStep = root.GetProperty("output_step").GetString() ?? "",
            Steps = root.GetProperty("steps").EnumerateArray().Select(s => s.GetString() ?? "").ToList(),
            StoppedAfter = root.TryGetProperty("stopped_after", out var sa) ? sa.GetString() : null,
        };
    }

    /// <summary>
    /// Connect the engine's source at <paramref name="url"/>; returns a one-line summary.
    /// Same as the token overload with no token.
    /// </summary>
    public async Task<string> ConnectSourceAsync(string name, string url, CancellationToken ct = default)
        => await ConnectSourceAsync(name, url, token: null, ct).ConfigureAwait(false);

    /// <summary>
    /// Connect with optional Entra token metadata; the token's timeout fields are added
    /// only when <paramref name="token"/> is given.
    /// </summary>
    public async Task<string> ConnectSourceAsync(string name, string url, EntraToken? token, CancellationToken ct = default)
    {
        // EntraToken.StampTimeout writes the token fields onto the same body. A JSON null summary
        // yields "Connected.".
        var body = new JsonObject { ["name"] = name, ["url"] = url };
        if (token != null) EntraToken.StampTimeout(body, token);
        using var doc = await PostAsync("/connect-source", body, ct: ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("summary").GetString() ?? "Connected.";
    }

    /// <summary>
    /// Swap the bearer token on a live external connection and reload only it, not a full
    /// reconnect.
    /// </summary>
    public async Task SetTokenAsync(string url, EntraToken token, CancellationToken ct = default)
    {
        // The token is always stamped here, unlike ConnectSourceAsync, where it is optional. The
        // reply document is parsed and dropped.
        var body = new JsonObject { ["url"] = url };
        EntraToken.StampTimeout(body, token);
        using var doc = await PostAsync("/connections/set-token", body, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ask the engine to load one optional driver.
    /// </summary>
    public async Task<(bool Loaded, string Message)> DriverAsync(string name, CancellationToken ct = default)
    {
        var body = new JsonObject { ["driver"] = name };
        using var doc = await PostAsync("/driver", body, ct: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // Only a JSON true counts as loaded; false, null, a string or a missing property all give
        // false. The message falls back to a text chosen by that flag when it is missing or null.
        var loaded = root.TryGetProperty("loaded", out var value) && value.ValueKind == JsonValueKind.True;
        var message = root.TryGetProperty("message", out var text)
            ? text.GetString() ?? (loaded ? "Driver loaded." : "Driver still needs setup.")
            : loaded ? "Driver loaded." : "Driver still needs setup.";
        return (loaded, message);
    }

    public async Task<MachineInfo> MachineAsync(CancellationToken ct = default)
    {
        // Sends a null body, whereas most calls here send an empty object.
        using var doc = await PostAsync("/machine", null, ct: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // Driver definitions are read first so each reported driver state can borrow its labels.
        var optional = ReadOptionalDrivers(root);
        var drivers = new List<DriverState>();
        if (root.TryGetProperty("drivers", out var values) && values.ValueKind == JsonValueKind.Object)
            foreach (var driver in values.EnumerateObject())
            {
                // Definitions are matched to reported driver names case-insensitively. With no
                // match, the labels fall back to "Enable and restart" and empty strings.
                var definition = optional.FirstOrDefault(candidate =>
                    candidate.Name.Equals(driver.Name, StringComparison.OrdinalIgnoreCase));
                drivers.Add(new DriverState(driver.Name,
                    driver.Value.GetString() ?? "available for connector detection",
                    definition?.EnableLabel ?? "Enable and restart",
                    definition?.TechnicalExplanation ?? "",
                    definition?.RepairLabel ?? ""));
            }
        // progressiveConnectors is false when absent; when present, GetBoolean requires a JSON
        // boolean.
        return new MachineInfo(
            root.TryGetProperty("progressiveConnectors", out var progressive) && progressive.GetBoolean(),
            optional,
            drivers);
    }

    /// <summary>
    /// Builds the optional driver list from optionalDrivers and returns an empty list when that is
    /// missing or not an array. Entries with no repair statement are skipped. Every kept entry must
    /// have a non-blank name, group, enableLabel, technicalExplanation and repairLabel, or
    /// OptionalValue throws and the whole call fails.
    /// </summary>
    private static IReadOnlyList<OptionalDriverDefinition> ReadOptionalDrivers(JsonElement root)
    {
        if (!root.TryGetProperty("optionalDrivers", out var values) || values.ValueKind != JsonValueKind.Array)
            return [];
        var result = new List<OptionalDriverDefinition>();
        foreach (var value in values.EnumerateArray())
        {
            // A non-empty repairStatements array wins over repairStatement and is joined with ";
            // ", skipping null items. For example, ["SET a", "SET b"] becomes "SET a; SET b".
            var statement = value.TryGetProperty("repairStatement", out var single) ? single.GetString() ?? "" : "";
            if (value.TryGetProperty("repairStatements", out var several) &&
                several.ValueKind == JsonValueKind.Array && several.GetArrayLength() > 0)
                statement = string.Join("; ", several.EnumerateArray().Select(item => item.GetString())
                    .Where(text => text is not null));
            if (string.IsNullOrWhiteSpace(statement))
                continue;
            // A missing primaryRepairMode gives an empty string and a JSON null gives null;
            // neither matches operator-setup below.
            var primaryRepair = value.TryGetProperty("primaryRepairMode", out var primaryValue)
                ? primaryValue.GetString()
                : "";
            // Show the repair statements themselves; the INSTALL step comes first
            // only when no bundled extension is present.
            if (statement.Contains("allow_community_extensions = false",
                    StringComparison.OrdinalIgnoreCase) &&
                statement.Contains("autoinstall_known_extensions = false",
                    StringComparison.OrdinalIgnoreCase))
            {
                // When both settings appear, the statement is replaced by a fixed script. If
                // enableLabel mentions "bundled", the INSTALL line is only a trailing comment;
                // otherwise it becomes the first real step. enableLabel must be present here, or
                // OptionalValue throws.
                statement = OptionalValue(value, "enableLabel").Contains("bundled",
                        StringComparison.OrdinalIgnoreCase)
                    ? "SET allow_community_extensions = false;\nSET autoinstall_known_extensions = false;\n-- For a source bundle with no bundled Extensions folder, first step:\n-- INSTALL uc_catalog FROM community;"
                    : "INSTALL uc_catalog FROM community;\nSET allow_community_extensions = false;\nSET autoinstall_known_extensions = false;";
            }
            else if (primaryRepair is not null &&
                     primaryRepair.Equals("operator-setup", StringComparison.OrdinalIgnoreCase) &&
                     statement.Contains("allow_community_extensions = false",
                         StringComparison.OrdinalIgnoreCase))
            {
                // For operator-setup entries that contain only the first setting, the script
                // always holds both SET lines. The INSTALL hint is added as a trailing comment
                // only when enableLabel does not mention "bundled".
                statement = OptionalValue(value, "enableLabel").Contains("bundled",
                        StringComparison.OrdinalIgnoreCase)
                    ? "SET allow_community_extensions = false;\nSET autoinstall_known_extensions = false;"
                    : "SET allow_community_extensions = false;\nSET autoinstall_known_extensions = false;\n-- For a source bundle with no bundled Extensions folder, run INSTALL uc_catalog FROM community first.";
            }
            result.Add(new OptionalDriverDefinition(OptionalValue(value, "name"),
                OptionalValue(value, "group"), OptionalValue(value, "enableLabel"),
                OptionalValue(value, "technicalExplanation"), statement,
                OptionalValue(value, "repairLabel")));
        }
        return result;
    }

    /// <summary>
    /// Reads a required string property and throws InvalidOperationException when it is missing,
    /// null, empty or whitespace. GetString itself also throws if the value is neither a string nor
    /// null.
    /// </summary>
    private static string OptionalValue(JsonElement definition, string property)
    {
        if (!definition.TryGetProperty(property, out var value))
            throw new InvalidOperationException($"The engine did not provide optional driver '{property}'.");
        var text = value.GetString();
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException($"The engine provided an empty optional driver '{property}'.");
        return text;
    }

    public async Task<List<DaxFunction>> DaxFunctionsAsync(CancellationToken ct = default)
    {
        // Each property of the functions object becomes one entry, with the name from the key and
        // the text from the value. A missing or non-object functions property yields an empty
        // list.
        using var doc = await PostAsync("/formula-contract", new JsonObject(), ct: ct).ConfigureAwait(false);
        var functions = new List<DaxFunction>();
        if (doc.RootElement.TryGetProperty("functions", out var values) && values.ValueKind == JsonValueKind.Object)
            foreach (var entry in values.EnumerateObject())
                functions.Add(new DaxFunction(entry.Name, entry.Value.GetString() ?? ""));
        return functions;
    }

    public async Task<List<MFunction>> MFunctionsAsync(CancellationToken ct = default)
    {
        // Same shape as DaxFunctionsAsync, read from /m-functions.
        using var doc = await PostAsync("/m-functions", new JsonObject(), ct: ct).ConfigureAwait(false);
        var functions = new List<MFunction>();
        if (doc.RootElement.TryGetProperty("functions", out var values) && values.ValueKind == JsonValueKind.Object)
            foreach (var entry in values.EnumerateObject())
                functions.Add(new MFunction(entry.Name, entry.Value.GetString() ?? ""));
        return functions;
    }

    /// <summary>
    /// Read or change the M query result-cache horizon.
    /// Omit <paramref name="seconds"/> for a read-only sample. Zero disables
    /// reuse; <paramref name="clear"/> empties cached entries with that change.
    /// </summary>
    public async Task<LiveCacheInfo> LiveCacheAsync(int? seconds = null, bool clear = false,
        CancellationToken ct = default)
    {
        // An empty body only samples the cache. seconds and clear are added only when given, so
        // passing clear alone still sends it without seconds.
        var body = new JsonObject();
        if (seconds is { } valueSeconds) body["seconds"] = valueSeconds;
        if (clear) body["clear"] = true;
        using var doc = await PostAsync("/live-cache", body, ct: ct).ConfigureAwait(false);
        // ReadNumber is given 5, 24, 200,000 and 8 × 1024 × 1024 = 8,388,608 for the four limit
        // fields and 0 for every counter. fresh is false when absent.
        var result = new LiveCacheInfo(
            doc.RootElement.TryGetProperty("fresh", out var fresh) && fresh.GetBoolean(),
            ReadNumber(doc.RootElement, "maxAgeSeconds", 5),
            ReadNumber(doc.RootElement, "maxQueries", 24),
            ReadNumber(doc.RootElement, "maxRows", 200_000),
            ReadNumber(doc.RootElement, "maxBytes", 8L * 1024 * 1024),
            ReadNumber(doc.RootElement, "queries", 0),
            ReadNumber(doc.RootElement, "rows", 0),
            ReadNumber(doc.RootElement, "bytes", 0),
            ReadNumber(doc.RootElement, "evictions", 0),
            ReadNumber(doc.RootElement, "cleared", 0));
        // The hit, miss, coalescing, request and in-flight counters are set with a with-expression
        // over the constructed record. ResultCache is read from the same root element.
        return result with
        {
            Hits = ReadNumber(doc.RootElement, "hits", 0),
            Misses = ReadNumber(doc.RootElement, "misses", 0),
            Coalesced = ReadNumber(doc.RootElement, "coalesced", 0),
            Active = ReadNumber(doc.RootElement, "active", 0),
            Joined = ReadNumber(doc.RootElement, "joined", 0),
            Requests = ReadNumber(doc.RootElement, "requests", 0),
            InFlight = ReadNumber(doc.RootElement, "inFlight", 0),
            ResultCache = Models.ResultCache.Read(doc.RootElement),
        };
    }

    public async Task<(string ModelText, List<SourceStatus> Sources)> GetSourcesAsync(CancellationToken ct = default)
    {
        // Model.bim is required. In a status entry, a missing name or status throws, while a JSON
        // null falls back to "Source" or "loaded".
        using var doc = await PostAsync("/sources", new JsonObject(), ct: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        var modelText = root.GetProperty("Model.bim").GetString() ?? "";
        var statuses = new List<SourceStatus>();
        if (root.TryGetProperty("statuses", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var s in arr.EnumerateArray())
                statuses.Add(new SourceStatus(s.GetProperty("name").GetString() ?? "Source", s.GetProperty("status").GetString() ?? "loaded",
                    s.TryGetProperty("message", out var m) ? m.GetString() : null,
                    s.TryGetProperty("fixPath", out var f) ? f.GetString() : null));
        return (modelText, statuses);
    }

    /// <summary>
    /// Set the base map tile template and attribution the engine uses behind the model's
    /// layout canvas.
    /// </summary>
    public async Task<JsonObject> SetTilesAsync(string template, string attribution, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/tiles", new JsonObject
        {
            ["template"] = template,
            ["attribution"] = attribution,
        }, ct: ct).ConfigureAwait(false);
        // The root is cloned before JsonObject.Create so the returned node does not depend on the
        // document disposed at the end of the method.
        return JsonObject.Create(doc.RootElement.Clone())!;
    }

    /// <summary>
    /// Read the model's stored comments. <paramref name="scope"/> narrows to one
    /// scope (a table or measure name) — omit it for every comment.
    /// </summary>
    public async Task<JsonArray> CommentsAsync(string? scope, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/comments",
            new JsonObject { ["scope"] = scope }, ct: ct).ConfigureAwait(false);
        // A null scope is sent as an explicit JSON null property. comments is required in the
        // reply and is cloned for the same reason as in SetTilesAsync.
        return JsonArray.Create(doc.RootElement.GetProperty("comments").Clone())!;
    }

    /// <summary>Store or replace a comment. The engine stamps the id and the time.</summary>
    public async Task<JsonObject> CommentAsync(string scope, string cell, string text, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/comment",
            new JsonObject { ["scope"] = scope, ["cell"] = cell, ["text"] = text }, ct: ct).ConfigureAwait(false);
        return JsonObject.Create(doc.RootElement.Clone())!;
    }

    /// <summary>Remove a comment by its id.</summary>
    public async Task RemoveCommentAsync(string scope, string id, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/comment/remove",
            new JsonObject { ["scope"] = scope, ["id"] = id }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Render a Typst document to PDF in the engine and return the PDF bytes.
    /// <paramref name="files"/> carries the images and other files the document refers to.
    /// </summary>
    /// <param name="pdfa">PDF/A-2b compliant output.</param>
    public async Task<byte[]> PdfAsync(string typst, IReadOnlyDictionary<string, byte[]>? files = null,
        bool pdfa = false, CancellationToken ct = default)
    {
        var body = new JsonObject { ["typst"] = typst, ["pdfa"] = pdfa };
        if (files is not null)
        {
            var map = new JsonObject();
            // Each file is base64-encoded under its path key, so a 3-byte image becomes a
            // 4-character string.
            foreach (var (path, bytes) in files) map[path] = System.Convert.ToBase64String(bytes);
            body["files"] = map;
        }
        // The raw response is used because a success carries PDF bytes, not JSON.
        using var r = await PostRawAsync("/pdf", body, ct: ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
        {
            // A failed render comes back as a JSON error body.
            using var error = await ReadJsonAsync(r, ct).ConfigureAwait(false);
            // The error body is parsed and disposed, and this fixed message is thrown in its
            // place.
            throw new EngineException("The engine could not render the PDF.");
        }
        return await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The engine's map tile settings (tile URL template, attribution and status).
    /// </summary>
    public async Task<JsonObject> TilesInfoAsync(CancellationToken ct = default)
    {
        // Uses the GET helper; the root is cloned for the same reason as in SetTilesAsync.
        using var doc = await GetAsync("/tiles-info", ct: ct).ConfigureAwait(false);
        return JsonObject.Create(doc.RootElement.Clone())!;
    }

    public async Task<JsonObject> OptimizeAsync(string name, IReadOnlyDictionary<string, double>? parameters = null, int? version = null, bool drafts = false, CancellationToken ct = default)
    {
        // Only supplied options go into the body: parameters as a name-to-number object, version
        // when pinned, and drafts as a body flag rather than the header that DaxAsync uses.
        var body = new JsonObject { ["name"] = name };
        if (parameters is not null) { var values = new JsonObject(); foreach (var parameter in parameters) values[parameter.Key] = parameter.Value; body["parameters"] = values; }
        if (version is { } pinned) body["version"] = pinned;
        if (drafts) body["drafts"] = true;
        using var response = await PostAsync("/optimize", body, ct: ct).ConfigureAwait(false);
        return JsonObject.Create(response.RootElement.Clone())!;
    }
    /// <summary>
    /// Fetch one map tile's image bytes. A <c>404</c> means there is no tile there and yields an
    /// empty array; any other non-success throws <see cref="EngineException"/>.
    /// </summary>
    public async Task<byte[]> TileAsync(int z, int x, int y, CancellationToken ct = default)
    {
        // The path is relative, so it resolves against the HTTP client's base address. Only the
        // headers are awaited before the status check, so a 404 returns without reading any body.
        using var response = await Http.GetAsync($"/engine/tiles/{z}/{x}/{y}", HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return [];
        if (!response.IsSuccessStatusCode)
            throw new EngineException($"the engine could not draw that tile (status {(int)response.StatusCode})");
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<List<StoredCredential>> GetCredentialsAsync(CancellationToken ct = default)
    {
        using var doc = await PostAsync("/credentials", new JsonObject(), ct: ct).ConfigureAwait(false);
        // credentials is required. Each entry must carry a non-empty sourceKey, or the whole call
        // throws InvalidOperationException. A JSON null source or kind falls back to "Source" or
        // "none", user gives empty when missing or null, and hasSecret is false when absent. The
        // pattern variable key shadows the secret field inside the lambda.
        return doc.RootElement.GetProperty("credentials").EnumerateArray()
            .Select(c => new StoredCredential(c.GetProperty("source").GetString() ?? "Source",
                c.TryGetProperty("sourceKey", out var k) && k.GetString() is { Length: > 0 } key
                    ? key
                    : throw new InvalidOperationException("the engine did not provide a source key"),
                c.GetProperty("kind").GetString() ?? "none", c.TryGetProperty("user", out var u) ? u.GetString() ?? "" : "",
                c.TryGetProperty("hasSecret", out var s) && s.GetBoolean()))
            .ToList();
    }

    /// <summary>
    /// Remove one source's saved credential. Removing a source with none is not an error.
    /// </summary>
    public async Task RemoveCredentialAsync(string sourceKey, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/credentials/remove", new JsonObject { ["sourceKey"] = sourceKey }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Store a source's sign-in. Returns the source key to pass to
    /// <see cref="RemoveCredentialAsync"/> for later removal.
    ///
    /// <paramref name="serverWide"/> stores it in the machine's shared store instead.
    /// </summary>
    public async Task<string> SetCredentialAsync(string urlOrSource, string auth, string user, string secret, bool serverWide = false, CancellationToken ct = default)
    {
        // The url field carries either a URL or a source name. serverWide adds scope "server", and
        // the returned source key is empty if the engine sends a JSON null.
        var body = new JsonObject { ["url"] = urlOrSource, ["auth"] = auth, ["user"] = user, ["secret"] = secret };
        if (serverWide) body["scope"] = "server";
        using var doc = await PostAsync("/credentials", body, ct: ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("sourceKey").GetString() ?? "";
    }

    /// <summary>
    /// Here key is the parameter, an existing source key, which shadows the client's secret field.
    /// A key such as "server/x" is sent with scope "server", matching SetCredentialAsync with
    /// serverWide true.
    /// </summary>
    public async Task SetCredentialByKeyAsync(string key, string auth, string user, string secret, CancellationToken ct = default)
    {
        var body = new JsonObject { ["url"] = key, ["auth"] = auth, ["user"] = user, ["secret"] = secret };
        if (key.StartsWith("server/", StringComparison.Ordinal)) body["scope"] = "server";
        using var doc = await PostAsync("/credentials", body, ct: ct).ConfigureAwait(false);
    }

    public async Task CloseLiveAsync()
    {
        // The wait is bounded by hardInterruptSeconds instead of a caller token, and the call
        // posts an empty JSON object straight through the HTTP client. Hitting the timeout
        // surfaces as a cancellation exception.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(hardInterruptSeconds));
        using var response = await Http.PostAsync(new Uri(BaseAddress, "/engine/lifecycle/workbook-close"),
            new StringContent("{}", Encoding.UTF8, "application/json"), timeout.Token).ConfigureAwait(false);
    }

    /// <summary>Stop the query the engine is running.</summary>
    public async Task InterruptAsync()
    {
        // Posts an empty JSON object directly through the HTTP client, with no cancellation token
        // or timeout of its own. Dispose bounds this wait externally.
        using var response = await Http.PostAsync(new Uri(BaseAddress, "/engine/interrupt"),
            new StringContent("{}", Encoding.UTF8, "application/json")).ConfigureAwait(false);
    }

    /// <remarks>
    /// Returns the number of bytes read from sources during a refresh (0 when the engine
    /// reported none).
    /// </remarks>
    public async Task<double> ReloadAsync(bool refresh = false, CancellationToken ct = default)
    {
        // Runs a reload with keep-going off and returns only the byte count from the summary.
        var result = await ReloadKeepingGoingAsync(refresh, keepGoing: false, ct).ConfigureAwait(false);
        return result.SourceIoBytes;
    }

    /// <summary>
    /// Reload the model's sources, passing the keep-going flag to the engine, and return
    /// the engine's reload summary.
    /// </summary>
    public async Task<ReloadResult> ReloadKeepingGoingAsync(bool refresh, bool keepGoing, CancellationToken ct = default)
    {
        // maxSourceIO is sent only for a refresh, taken from defaults.MaximumSourceIORows.
        JsonObject reloadBody = new() { ["refresh"] = refresh, ["keepGoing"] = keepGoing };
        if (refresh)
            reloadBody["maxSourceIO"] = defaults.MaximumSourceIORows;
        using var doc = await PostAsync("/engine/reload", reloadBody, ct: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // An absent secure_data gives an empty status, so Connected is false below. A JSON null
        // gives null and counts as connected, just like "Ok".
        var status = root.TryGetProperty("secure_data", out var secureData) ? secureData.GetString() : "";
        var earlyCacheShare = root.TryGetProperty("catalog_early_cache_share", out var earlyCache) ? earlyCache.GetBoolean() : false;
        var type = root.TryGetProperty("type", out var connection) ? connection.GetString() : "";
        var timeout = root.TryGetProperty("login_timeout_seconds", out var loginTimeout) ? loginTimeout.GetString() ?? "" : "";
        // refresh_paused counts only when it is the string "true".
        var paused = root.TryGetProperty("refresh_paused", out var refreshPaused) && refreshPaused.GetString() == "true";
        // Both extension flags default to true when the engine omits them.
        var extensionInstalled = root.TryGetProperty("extensionInstalled", out var installed)
            ? installed.GetBoolean()
            : true;
        var extensionLoaded = root.TryGetProperty("extensionLoaded", out var loaded) ? loaded.GetBoolean() : true;
        // A workspaceEpoch that is absent or not a number gives 0. A number outside the int range,
        // such as 3,000,000,000, throws OverflowException from the checked cast.
        var workspaceEpoch = root.TryGetProperty("workspaceEpoch", out var workspaceEpochValue)
            && workspaceEpochValue.ValueKind == JsonValueKind.Number
            ? checked((int)workspaceEpochValue.GetInt64())
            : 0;
        // Each text field is null when it is missing, JSON null, empty or whitespace; otherwise it
        // is read a second time from the root.
        var extension = new DuckDbExtensionStatus(
            extensionInstalled,
            extensionLoaded,
            String.IsNullOrWhiteSpace(root.TryGetProperty("extensionMissingPath", out var missingPath) ? missingPath.GetString() : null)
                ? null
                : root.GetProperty("extensionMissingPath").GetString()!,
            String.IsNullOrWhiteSpace(root.TryGetProperty("extensionDiagnostic", out var diagnostic) ? diagnostic.GetString() : null)
                ? null
                : root.GetProperty("extensionDiagnostic").GetString()!,
            String.IsNullOrWhiteSpace(root.TryGetProperty("extensionManualStep", out var manualStep) ? manualStep.GetString() : null)
                ? null
                : root.GetProperty("extensionManualStep").GetString()!,
            String.IsNullOrWhiteSpace(root.TryGetProperty("extensionOldPath", out var oldPath) ? oldPath.GetString() : null)
                ? null
                : root.GetProperty("extensionOldPath").GetString()!,
            String.IsNullOrWhiteSpace(root.TryGetProperty("extensionPrimaryRepairMode", out var primaryRepairMode) ? primaryRepairMode.GetString() : null)
                ? null
                : root.GetProperty("extensionPrimaryRepairMode").GetString()!);
        var result = new ReloadResult
        {
            SourceIoBytes = root.TryGetProperty("sourceIO", out var sourceIO) && sourceIO.TryGetInt64(out var io) ? io : 0,
            Connected = status is "Ok" or null,
            Sources = [],
            SecureStatus = status,
            CatalogEarlyCacheShare = earlyCacheShare,
            ConnectionType = type,
            LoginTimeoutSeconds = timeout,
            RefreshPaused = paused,
            WorkspaceEpoch = workspaceEpoch,
            DuckDbExtension = extension,
        };
        // Sources stays empty unless statuses is a non-empty array. Here a null name or status
        // becomes an empty string, unlike the "Source" and "loaded" fallbacks in GetSourcesAsync.
        if (root.TryGetProperty("statuses", out var statuses) && statuses.ValueKind == JsonValueKind.Array && statuses.GetArrayLength() > 0)
            result = result with
            {
                Sources = [.. statuses.EnumerateArray().Select(source => new SourceStatus(
                    source.GetProperty("name").GetString() ?? "",
                    source.GetProperty("status").GetString() ?? "",
                    source.TryGetProperty("message", out var m) ? m.GetString() : null,
                    source.TryGetProperty("fixPath", out var f) ? f.GetString() : null))],
            };
        return result;
    }

    /// <summary>Allow or forbid load-time scripts on the running engine, without a restart.</summary>
    public async Task AllowScriptsAsync(bool allow, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/engine/allow-load", new JsonObject { ["allow"] = allow }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancel a reload that is in progress.
    /// </summary>
    /// <remarks>Sent outside the one-request-at-a-time lock, which the reload itself holds.</remarks>
    public async Task CancelReloadAsync(CancellationToken ct = default)
    {
        using var response = await PostRawAsync("/engine/cancel", new JsonObject(), ct).ConfigureAwait(false);
        using var answer = await ReadJsonAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>The engine's storage report as JSON text.</summary>
    public async Task<string> StorageJsonAsync(CancellationToken ct = default)
    {
        using var doc = await PostAsync("/storage", new JsonObject(), ct: ct).ConfigureAwait(false);
        // Returns the root's raw JSON text without mapping it to any type.
        return doc.RootElement.GetRawText();
    }

    public void Dispose()
    {
        // The flag makes repeat calls return at once. It is set before the interrupt, so
        // WaitHealthyAsync rejects any call from here on.
        if (disposed) return;
        disposed = true;
        try
        {
            // Stop any running query before the connection goes away.
            using var hard = new CancellationTokenSource(TimeSpan.FromSeconds(hardInterruptSeconds));
            // Blocks for at most hardInterruptSeconds while waiting for the interrupt; WaitAsync
            // stops only the wait, not the request. Any failure, including the timeout, is
            // swallowed so the disposal below still runs.
            InterruptAsync().WaitAsync(hard.Token).GetAwaiter().GetResult();
        }
        catch { }
        Http.Dispose();
        sync.Dispose();
    }
}
