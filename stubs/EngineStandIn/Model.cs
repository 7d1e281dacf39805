// Part of the stand-in for the TorbeRex report engine (see Program.cs): the model, DAX, M, sources and credentials.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorbeRex.StandIn;

public sealed partial class EngineStandIn
{
    // The DAX and M this stand-in evaluates; /formula-contract and /m-functions list them.
    private static readonly Dictionary<string, string> DaxFunctions = new()
    {
        ["TOPN"] = "TOPN(<n>, <table>)", ["ROW"] = "ROW(<name>, <expression>)", ["COUNTROWS"] = "COUNTROWS(<table>)",
    };
    /// <summary>
    /// Only these four M functions are evaluated here; Power Query M defines many more, and a call
    /// to any other function fails in EvalM with a 400 "m" failure.
    /// </summary>
    private static readonly Dictionary<string, string> MFunctions = new()
    {
        ["#table"] = "#table(columns as list, rows as list) as table",
        ["Table.FirstN"] = "Table.FirstN(table as table, count as number) as table",
        ["Table.SelectColumns"] = "Table.SelectColumns(table as table, columns as list) as table",
        ["Table.RemoveColumns"] = "Table.RemoveColumns(table as table, columns as list) as table",
    };
    private const string TableRef = @"(?<t>'[^']+'|\w+)";
    /// <summary>
    /// Only three query forms are answered here: a bare table, TOPN(n, table) with no ordering, and
    /// ROW("name", COUNTROWS(table)). DAX accepts any table expression after EVALUATE, but any
    /// other text after EVALUATE ends in a 400 "unsupported" failure.
    /// </summary>
    private static readonly (string Form, Regex Re)[] DaxForms =
    [
        ("scan", new($"^{TableRef}$")),
        ("topn", new($@"^TOPN\s*\(\s*(?<n>\d+)\s*,\s*{TableRef}\s*\)$", RegexOptions.IgnoreCase)),
        ("count", new($@"^ROW\s*\(\s*""[^""]*""\s*,\s*COUNTROWS\s*\(\s*{TableRef}\s*\)\s*\)$", RegexOptions.IgnoreCase)),
    ];

    private IEnumerable<JsonObject> Tables() => model["tables"]!.AsArray().OfType<JsonObject>();
    private static IEnumerable<JsonObject> Columns(JsonObject t) => t["columns"]!.AsArray().OfType<JsonObject>();
    private static JsonArray Data(JsonObject t) => t["data"]?.AsArray() ?? [];
    private JsonObject? Find(string name) => Tables().FirstOrDefault(t => Text(t, "name").Equals(name.Trim('\''), StringComparison.OrdinalIgnoreCase));

    private JsonObject Table(string name, string? roles = null)
    {
        var t = Find(name) ?? throw new EngineFailure(400, "unknown-table", $"the model has no table {name}");
        return Visible(t, roles) ? t : throw new EngineFailure(403, "role", $"table {name} is not visible to role {roles}");
    }

    private static string? Roles(JsonObject b) => b["view_as"]?["roles"]?.GetValue<string>() is { Length: > 0 } r ? r : null;

    // A role sees the tables the model lists for it; no role sees them all.
    private bool Visible(JsonObject t, string? roles) => roles is null || roles.Split(',').Any(r =>
        model["roles"]?[r.Trim()]?.AsArray().Any(n => n?.GetValue<string>() == Text(t, "name")) == true);

    private JsonObject ModelAnswer(string? roles) => new()
    {
        ["name"] = Text(model, "name"), ["culture"] = Text(model, "culture"),
        ["tables"] = new JsonArray([.. Tables().Where(t => Visible(t, roles)).Select(t => new JsonObject
        {
            ["name"] = Text(t, "name"), ["isFact"] = (bool?)t["isFact"] ?? false, ["rows"] = Data(t).Count,
            ["columns"] = new JsonArray([.. Columns(t).Select((c, i) => new JsonObject
            {
                ["name"] = Text(c, "name"), ["type"] = Text(c, "type"), ["isKey"] = (bool?)c["isKey"] ?? false,
                ["cardinality"] = Data(t).Select(r => r?[i]?.ToJsonString()).Distinct().Count(),
            })]),
            ["measures"] = t["measures"]?.DeepClone() ?? new JsonArray(),
        })]),
        ["relationships"] = model["relationships"]?.DeepClone() ?? new JsonArray(),
    };

    // One column written against several tables: the engine refuses the model's queries.
    private JsonObject? RelationshipProblem()
    {
        var bad = (model["relationships"]?.AsArray() ?? []).OfType<JsonObject>()
            .GroupBy(r => $"'{Text(r, "fromTable")}'[{Text(r, "fromColumn")}]")
            .FirstOrDefault(g => g.Select(r => Text(r, "toTable")).Distinct().Count() > 1);
        if (bad is null) return null;
        var names = bad.Select(r => Text(r, "name")).ToList();
        return new()
        {
            ["from"] = bad.Key,
            ["relationships"] = new JsonArray([.. bad.Select(r => new JsonObject
                { ["name"] = Text(r, "name"), ["from"] = bad.Key, ["to"] = $"'{Text(r, "toTable")}'[{Text(r, "toColumn")}]" })]),
            ["fix"] = new JsonObject
            {
                ["text"] = $"Keep one of {string.Join(", ", names)} and delete the others.",
                ["deletable"] = new JsonArray([.. names.Skip(1).Select(n => (JsonNode)n)]),
            },
        };
    }

    private JsonObject Dax(JsonObject b)
    {
        if (RelationshipProblem() is { } problem)
            throw new EngineFailure(409, "relationships", $"{problem["from"]} is written against several tables.", problem);
        var watch = Stopwatch.StartNew();
        var roles = Roles(b);
        var dax = Regex.Replace(Text(b, "dax").Trim(), @"\s+", " ");
        if (!dax.StartsWith("EVALUATE ", StringComparison.OrdinalIgnoreCase))
            throw new EngineFailure(400, "syntax", "a query starts with EVALUATE");
        var (form, match) = DaxForms.Select(f => (f.Form, f.Re.Match(dax[9..].Trim()))).FirstOrDefault(f => f.Item2.Success);
        if (match is null)
            throw new EngineFailure(400, "unsupported", $"this engine evaluates a table, TOPN(n, table) or ROW(\"name\", COUNTROWS(table)), not {dax[9..]}");
        var t = Table(match.Groups["t"].Value, roles);
        var cacheKey = dax + "\0" + roles;
        var cached = (bool?)b["fresh"] != true && daxCache.ContainsKey(cacheKey);
        if (cached) daxHits++;
        else
        {
            daxMisses++;
            daxCache[cacheKey] = form == "count"
                ? (new JsonArray("Int64"), new JsonArray(new JsonArray(Data(t).Count)))
                : (new JsonArray([.. Columns(t).Select(c => (JsonNode)Text(c, "type"))]),
                    new JsonArray([.. Data(t).Take(form == "topn" ? int.Parse(match.Groups["n"].Value) : int.MaxValue).Select(r => r!.DeepClone())]));
        }
        var (types, rows) = daxCache[cacheKey];
        var (ms, name, scanned) = (watch.Elapsed.TotalMilliseconds, Text(t, "name"), Data(t).Count);
        var answer = new JsonObject
        {
            ["note"] = "", ["types"] = types.DeepClone(), ["rows"] = rows.DeepClone(), ["elapsed_ms"] = ms,
            ["backend"] = cached ? "result cache" : "stand-in",
        };
        if ((bool?)b["drafts"] == true) answer["notes"] = new JsonArray("drafts included");
        if ((bool?)b["timings"] == true)
        {
            answer["trace"] = new JsonObject
            {
                ["ms"] = ms,
                ["timings"] = new JsonObject
                {
                    ["seMs"] = ms, ["seCpuMs"] = ms, ["seQueries"] = cached ? 0 : 1, ["seCacheHits"] = cached ? 1 : 0,
                    ["events"] = new JsonArray(new JsonObject
                    {
                        ["line"] = 1, ["subclass"] = cached ? "CacheMatch" : "Scan", ["job"] = "1", ["operation"] = "Scan", ["step"] = form,
                        ["objectType"] = "Table", ["objectName"] = name, ["durationMs"] = ms, ["cpuMs"] = ms, ["rows"] = scanned,
                    }),
                },
            };
            answer["vertipaq"] = new JsonObject { ["traceSummary"] = $"{(cached ? "CACHE" : "SCAN")} '{name}': {scanned} rows\nRESULT: {rows.Count} rows" };
        }
        if ((bool?)b["plan"] == true)
            answer["plan"] = new JsonArray(new JsonObject { ["op"] = "scan", ["table"] = name, ["rows"] = scanned }, new JsonObject { ["op"] = form, ["rows"] = rows.Count });
        return answer;
    }

    // One line when it fits; otherwise each argument of a call on its own line, indented by its depth.
    private static string FormatDax(string dax, int indent, int width)
    {
        var flat = Regex.Replace(Regex.Replace(Regex.Replace(dax.Trim(), @"\s+", " "), @"\( | \)", m => m.Value.Trim()), @"\b([A-Za-z]\w*)\s*\(", m => m.Groups[1].Value.ToUpperInvariant() + "(");
        if (flat.Length <= width) return flat;
        var s = new StringBuilder();
        var depth = 0;
        char? close = null;
        foreach (var ch in flat)
        {
            if (close is not null) { s.Append(ch); if (ch == close) close = null; continue; }
            if (ch == ' ' && s.Length > 0 && s[^1] is ' ' or '\n') continue;
            _ = ch switch
            {
                '"' or '\'' or '[' => s.Append(close = ch == '[' ? ']' : ch),
                '(' => s.Append("(\n").Append(' ', ++depth * indent),
                ')' => s.Append('\n').Append(' ', --depth * indent).Append(')'),
                ',' => s.Append(",\n").Append(' ', depth * indent),
                _ => s.Append(ch),
            };
        }
        return Regex.Replace(s.ToString(), @"\n *\n", "\n");
    }

    private JsonObject CheckDax(JsonObject b)
    {
        var dax = Text(b, "dax");
        JsonObject Issue(string code, int start, int end, string message) => new() { ["error"] = code, ["start"] = start, ["end"] = end, ["message"] = message };
        var open = new Stack<int>();
        char? close = null;
        for (var i = 0; i < dax.Length; i++)
        {
            if (close is not null) { if (dax[i] == close) close = null; }
            else if (dax[i] is '"' or '\'' or '[') close = dax[i] == '[' ? ']' : dax[i];
            else if (dax[i] == '(') open.Push(i);
            else if (dax[i] == ')' && !open.TryPop(out _)) return Issue("syntax", i, i + 1, "this ')' closes nothing");
        }
        if (open.Count > 0) return Issue("syntax", open.Peek(), open.Peek() + 1, "this '(' is never closed");
        // Any function other than TOPN, ROW and COUNTROWS is reported as unknown here, although
        // DAX defines many more.
        foreach (Match f in Regex.Matches(dax, @"\b([A-Za-z][\w.]*)\s*\("))
            if (!DaxFunctions.ContainsKey(f.Groups[1].Value.ToUpperInvariant()))
                return Issue("unknown-function", f.Index, f.Index + f.Groups[1].Length, $"{f.Groups[1].Value} is not a function this engine knows");
        foreach (Match r in Regex.Matches(dax, @"(?:'(?<t>[^']+)'|(?<t>\w+))?\[(?<c>[^\]]+)\]"))
        {
            var table = r.Groups["t"].Success ? r.Groups["t"].Value : Text(b, "kind") == "column" ? Text(b, "table") : null;
            var c = r.Groups["c"].Value;
            bool Has(JsonObject t) => Columns(t).Any(x => Text(x, "name") == c) || (t["measures"]?.AsArray() ?? []).Any(m => Text(m, "name") == c);
            if (table is null ? !Tables().Any(Has) : Find(table) is not { } t || !Has(t))
                return Issue("unknown-name", r.Index, r.Index + r.Length, $"{r.Value} names nothing in the model");
        }
        return [];
    }

    private sealed record MTable(JsonArray Columns, JsonArray Types, List<JsonArray> Rows);

    // Evaluates the query's steps in order up to the one asked for; a step that fails stops it after the last good one.
    private JsonObject MPreview(JsonObject b)
    {
        var cacheKey = b.ToJsonString();
        if (liveSeconds > 0 && mCache.TryGetValue(cacheKey, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromSeconds(liveSeconds))
        {
            mHits++;
            return hit.Answer.DeepClone().AsObject();
        }
        mMisses++;
        var others = (b["others"]?.AsArray() ?? []).ToDictionary(o => Text(o, "name"), o => Text(o, "body"));
        var (steps, output) = Let(Text(b, "m"));
        var step = Text(b, "step") is { Length: > 0 } asked ? asked : output;
        var upTo = steps.FindIndex(p => p.Name == step);
        if (upTo < 0) throw new EngineFailure(400, "unknown-step", $"the query has no step {step}");
        var env = new Dictionary<string, MTable>();
        string? stopped = null;
        for (var i = 0; i <= upTo && stopped is null; i++)
            try { env[steps[i].Name] = EvalM(steps[i].Expr, env, others, 0); }
            catch (Exception) when (i > 0) { stopped = steps[i - 1].Name; }
        var table = env[stopped ?? step];
        var answer = new JsonObject
        {
            ["types"] = table.Types.DeepClone(),
            ["rows"] = new JsonArray([.. table.Rows.Take((int?)b["limit"] ?? 1000).Select(r => r.DeepClone())]),
            ["rendered"] = "let\n" + string.Join(",\n", steps.Take(upTo + 1).Select(p => $"    {MName(p.Name)} = {p.Expr}")) + $"\nin\n    {MName(step)}",
            ["output_step"] = output,
            ["steps"] = new JsonArray([.. steps.Select(p => (JsonNode)p.Name)]),
        };
        if (stopped is not null) answer["stopped_after"] = stopped;
        if (liveSeconds > 0) mCache[cacheKey] = (DateTime.UtcNow, answer.DeepClone().AsObject());
        return answer;
    }

    private static (List<(string Name, string Expr)> Steps, string Output) Let(string m)
    {
        var let = Regex.Match(m, @"^\s*let\s+(?<steps>.*)\s+in\s+(?<out>[^\n]+?)\s*$", RegexOptions.Singleline);
        if (!let.Success) throw new EngineFailure(400, "syntax", "an M query here is let ... in <step>");
        return ([.. Split(let.Groups["steps"].Value).Select(s => s.Split('=', 2)).Select(p => (Unquote(p[0]), p[1].Trim()))], Unquote(let.Groups["out"].Value));
    }

    private static string Unquote(string name) => name.Trim() is var n && n.StartsWith("#\"") ? n[2..^1] : n;
    private static string MName(string name) => Regex.IsMatch(name, @"^[A-Za-z_]\w*$") ? name : $"#\"{name}\"";

    // Splits at the commas outside brackets and strings.
    private static List<string> Split(string s)
    {
        var (parts, depth, quoted, start) = (new List<string>(), 0, false, 0);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '"') quoted = !quoted;
            else if (quoted) continue;
            else if (s[i] is '(' or '{' or '[') depth++;
            else if (s[i] is ')' or '}' or ']') depth--;
            else if (s[i] == ',' && depth == 0) { parts.Add(s[start..i].Trim()); start = i + 1; }
        }
        parts.Add(s[start..].Trim());
        return parts;
    }

    private MTable EvalM(string expr, Dictionary<string, MTable> env, Dictionary<string, string> others, int depth)
    {
        var name = Unquote(expr);
        if (env.TryGetValue(name, out var known)) return known;
        if (others.TryGetValue(name, out var query) && depth < 8)
        {
            var (steps, output) = Let(query);
            var own = new Dictionary<string, MTable>();
            foreach (var (n, e) in steps) own[n] = EvalM(e, own, others, depth + 1);
            return own[output];
        }
        if (Find(name) is { } t)
            return new([.. Columns(t).Select(c => (JsonNode)Text(c, "name"))], [.. Columns(t).Select(c => (JsonNode)Text(c, "type"))], [.. Data(t).OfType<JsonArray>()]);
        var call = Regex.Match(expr.Trim(), @"^(?<f>#table|Table\.\w+)\s*\((?<args>.*)\)$", RegexOptions.Singleline);
        var f = call.Groups["f"].Value;
        if (!call.Success || !MFunctions.ContainsKey(f)) throw new EngineFailure(400, "m", $"this engine cannot evaluate {expr}");
        var args = Split(call.Groups["args"].Value);
        if (f == "#table")
        {
            var rows = List(args[1]).OfType<JsonArray>().ToList();
            // Column types here are guessed from the first row's values ("number", "text",
            // "logical" or "any"). In Power Query M, #table with a plain list of column names
            // gives every column type any.
            return new(List(args[0]), [.. (rows.FirstOrDefault() ?? []).Select(v => (JsonNode)MType(v))], rows);
        }
        var src = EvalM(args[0], env, others, depth);
        // The count is read with int.Parse, so only a whole-number literal works here. In Power
        // Query M, Table.FirstN's second argument may also be a condition function.
        if (f == "Table.FirstN") return src with { Rows = [.. src.Rows.Take(int.Parse(args[1]))] };
        var named = List(args[1]).Select(n => n!.GetValue<string>()).ToHashSet();
        var keep = Enumerable.Range(0, src.Columns.Count).Where(i => named.Contains(src.Columns[i]!.GetValue<string>()) == (f == "Table.SelectColumns")).ToList();
        return new([.. keep.Select(i => src.Columns[i]!.DeepClone())], [.. keep.Select(i => src.Types[i]!.DeepClone())],
            [.. src.Rows.Select(r => new JsonArray([.. keep.Select(i => r[i]?.DeepClone())]))]);
    }

    // An M list of literals is JSON once its braces are brackets.
    private static JsonArray List(string m) => JsonNode.Parse(m.Replace('{', '[').Replace('}', ']'))!.AsArray();

    private static string MType(JsonNode? v) => v?.GetValueKind() switch
    {
        JsonValueKind.Number => "number", JsonValueKind.String => "text", JsonValueKind.True or JsonValueKind.False => "logical", _ => "any",
    };

    private static string SourceKey(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.Length > 0 ? u.Host : url;

    // A source is a file in the store, a load-time script, or a web source that needs a credential or a live token.
    private (string Status, string? Message, string? Fix, long Bytes) State(JsonObject source, long maxLines)
    {
        var url = Text(source, "url");
        if (url.StartsWith("script:"))
            return allowScripts ? ("loaded", null, null, 0) : ("blocked", "load-time scripts are not allowed on this engine", null, 0);
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && !u.IsFile)
        {
            var key = SourceKey(url);
            return (long?)source["expires"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() || credentials.ContainsKey(key) || credentials.ContainsKey("server/" + key)
                ? ("loaded", null, null, 0) : ("needs-credentials", $"{key} needs a sign-in", key, 0);
        }
        var path = Path.Combine(store, u?.IsFile == true ? u.LocalPath : url);
        return File.Exists(path)
            ? ("loaded", null, null, File.ReadLines(path).Take((int)Math.Min(maxLines, int.MaxValue)).Sum(l => l.Length + 1L))
            : ("failed", $"{path} is not there", path, 0);
    }

    private List<JsonNode> Statuses(long maxLines, out long io)
    {
        var (list, read) = (new List<JsonNode>(), 0L);
        foreach (var (name, source) in sources)
        {
            if (reloading?.IsCancellationRequested == true) throw new EngineFailure(409, "cancelled", "the reload was cancelled");
            var (status, message, fix, bytes) = State(source, maxLines);
            read += bytes;
            list.Add(new JsonObject { ["name"] = name, ["status"] = status, ["message"] = message, ["fixPath"] = fix });
        }
        io = read;
        return list;
    }

    private static EngineFailure NeedsCredentials(string message, string? key) => new(401, "needs-credentials", message, new() { ["sourceKey"] = key });

    private JsonObject ConnectSource(JsonObject b)
    {
        var source = new JsonObject { ["url"] = Text(b, "url"), ["token"] = b["token"]?.DeepClone(), ["expires"] = b["expires"]?.DeepClone() };
        var (status, message, fix, bytes) = State(source, long.MaxValue);
        if (status == "needs-credentials") throw NeedsCredentials(message!, fix);
        if (status != "loaded") throw new EngineFailure(400, status, message!);
        sources[Text(b, "name")] = source;
        return new() { ["summary"] = $"{Text(b, "name")}: connected, {bytes} bytes" + (source["token"] is null ? "" : ", with a token") };
    }

    private JsonObject SetToken(JsonObject b)
    {
        var source = sources.Values.FirstOrDefault(s => Text(s, "url") == Text(b, "url"))
            ?? throw new EngineFailure(404, "no-connection", $"no live connection to {Text(b, "url")}");
        (source["token"], source["expires"]) = (b["token"]?.DeepClone(), b["expires"]?.DeepClone());
        return new() { ["status"] = State(source, 0).Status };
    }

    private JsonObject Credentials(JsonObject b)
    {
        if (b["url"] is null) return new() { ["credentials"] = new JsonArray([.. credentials.Values.Select(c => c.DeepClone())]) };
        if (Text(b, "url").Length == 0) throw new EngineFailure(400, "source", "a credential names no source");
        var key = SourceKey(Text(b, "url"));
        if (Text(b, "scope") == "server" && !key.StartsWith("server/")) key = "server/" + key;
        credentials[key] = new()
        {
            ["source"] = Text(b, "url"), ["sourceKey"] = key, ["kind"] = Text(b, "auth"), ["user"] = Text(b, "user"), ["hasSecret"] = Text(b, "secret").Length > 0,
        };
        return new() { ["sourceKey"] = key };
    }

    // A reload reads every source (at most maxSourceIO lines of a file); without keepGoing the first failure stops it,
    // and a cancel stops it before the next source.
    private JsonObject Reload(JsonObject b)
    {
        var statuses = Statuses((bool?)b["refresh"] == true ? (long?)b["maxSourceIO"] ?? long.MaxValue : 0, out var io);
        var bad = statuses.FirstOrDefault(s => Text(s, "status") != "loaded");
        if (bad is not null && (bool?)b["keepGoing"] != true)
            throw Text(bad, "status") == "needs-credentials" ? NeedsCredentials(Text(bad, "message"), Text(bad, "fixPath"))
                : new EngineFailure(409, "reload", $"{Text(bad, "name")}: {Text(bad, "message")}");
        var answer = new JsonObject
        {
            ["secure_data"] = bad is null ? "Ok" : "Partial", ["refresh_paused"] = "false", ["workspaceEpoch"] = ++epoch,
            ["sourceIO"] = io, ["statuses"] = new JsonArray([.. statuses]),
        };
        if (sources.Values.Select(s => (long?)s["expires"]).OfType<long>().DefaultIfEmpty().Min() is > 0 and var expires)
            answer["login_timeout_seconds"] = (expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
        return answer;
    }
}
