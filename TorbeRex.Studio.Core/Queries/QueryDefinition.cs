namespace TorbeRex.Studio.Core.Queries;

using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One applied step. <c>Op</c> names a spec in <see cref="Transformations"/>
/// (<c>"source"</c> is the single reserved exception — the first step — for
/// queries wrapping arbitrary SQL); <c>Args</c> is the op's own JSON payload.
/// </summary>
public sealed class QueryStep
{
    public required string Name { get; set; }
    public string? Op { get; set; }     // null ⇒ raw M body
    public JsonObject? Args { get; set; }
    public string? Body { get; set; }      // raw M body, set when editing via M
    public string Description => Transformations.Describe(this);   // human-readable, for UI lists
    public QueryStep Clone() => new()
    {
        Name = Name, Op = Op, Args = Args?.DeepClone() as JsonObject, Body = Body,
    };
}

/// <summary>
/// A query definition: ordered <see cref="Steps"/> compiled by reading them
/// in order and rebasing each on the previous step, wrapped in a clean outer
/// SELECT. Steps with no structured <see cref="QueryStep.Op"/> (parsed from
/// opaque text) carry their SQL/M verbatim in <see cref="QueryStep.Body"/>.
/// </summary>
public sealed class QueryDefinition
{
    const string FirstStepName = "Source";

    public string Name { get; set; } = "Query";
    public List<QueryStep> Steps { get; } = new();
    /// <summary>Print Power Query M instead of SQL.</summary>
    public QueryLanguage Language { get; set; } = QueryLanguage.Sql;

    public bool IsM => Language == QueryLanguage.M;

    /// <summary>Name of the step the query returns; empty means the last step.</summary>
    public string Result { get; set; } = "";

    /// <summary>The query's own M script, when it is held as text rather than steps.</summary>
    public string? Script { get; set; }

    /// <summary>The query itself when it has steps; null for a query with none.</summary>
    public QueryDefinition? WithSteps => Steps.Count > 0 ? this : null;

    /// <summary>The query as a DataMashup query: its steps printed as M.</summary>
    public string ToDataMashupQuery() => ToM();

    /// <summary>
    /// A query loaded from stored M: ≥2 top-level steps re-open as editable
    /// steps (compile-verified); anything else — a single-expression M, or
    /// steps we can't verify — stays an opaque body.
    /// </summary>
    public static QueryDefinition FromM(string name, IEnumerable<(string Name, string Expression)> steps)
    {
        // Materialized once because the steps are counted, projected twice and indexed from the
        // end.
        var list = steps.ToList();
        if (list.Count >= 2)
        {
            var def = new QueryDefinition { Name = name, Language = QueryLanguage.M };
            def.Steps.AddRange(list.Select(s => new QueryStep { Name = s.Name, Body = s.Expression }));
            try
            {
                // The steps are kept as editable only when printing them back gives this exact
                // let…in text, or when the printed text ends with the last step's identifier. Any
                // exception thrown while printing falls through to the opaque form below.
                if (def.ToM() == $"let{Environment.NewLine}{string.Join("," + Environment.NewLine,
                        list.Select(s => "    " + (Regex.IsMatch(s.Name, @"^\w+$") ? s.Name : "#" + PowerQuery.Quote(s.Name)) + " = " + s.Expression))}{Environment.NewLine}in    #\"{list[^1].Name}\""
                    || def.ToM().EndsWith(PowerQuery.Steps.Ident(list[^1].Name)))
                    return def;
            }
            catch { }
        }
        // Fallback: a single "Source" step whose body holds each binding as its own let…in
        // expression, one per line.
        return new QueryDefinition { Name = name, Language = QueryLanguage.M,
            Steps = { new QueryStep { Name = FirstStepName, Body = string.Join(Environment.NewLine,
                list.Select(s => $"let #\"{s.Name}\" = {s.Expression} in #\"{s.Name}\"")) } } };
    }

    /// <summary>Split a top-level <c>let … in</c> document into steps; null when not that shape.</summary>
    public static QueryDefinition? ParseM(string name, string m)
    {
        // Matches "let", the bindings (lazily), "in", then one word that may be written as #"…",
        // at the very end. For example, "let a = 1, b = a in b" captures "a = 1, b = a".
        const string Bindings = @"let\s+(?<steps>.*?)\s+in\s+#?""?\w+""?\s*$";
        var doc = Regex.Match(m.Trim(), Bindings, RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (!doc.Success) return null;
        var parts = PowerQuery.SplitTopLevel(doc.Groups["steps"].Value, ',');
        // A single binding is left opaque, the same rule FromM applies.
        if (parts.Count < 2) return null;
        var def = new QueryDefinition { Name = name, Language = QueryLanguage.M };
        foreach (var part in parts)
        {
            var eq = part.IndexOf('=');
            // No '=' at all, or '=' in the first position, means the part has no step name.
            if (eq < 1) return null;
            // The split is at the first '=', so a body that contains '=' (for example a
            // comparison) keeps it.
            var target = part[..eq].Trim().Trim('#').Trim('"');
            if (!Regex.IsMatch(target, @"^\w+$")) return null;   // keep quoting to one clean form
            def.Steps.Add(new QueryStep { Name = target, Body = part[(eq + 1)..].Trim() });
        }
        // The printed form must reproduce the trimmed input exactly, so differences in spacing,
        // quoting or case return null.
        try { return def.ToM() == m.Trim() ? def : null; }        // not equivalent ⇒ embedded
        catch { return null; }
    }

    /// <summary>Steps + result, one named op per line (a step held as M: its body as a JSON string) — stable for stored <c>QueryText</c>.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        // An M body is written as a JSON string literal so that its newlines and quotes stay on
        // one line. Parse reads it back through the quoted body group of StepLine.
        foreach (var step in Steps)
            sb.AppendLine($"[{step.Name}] " + (step.Body is { } m ? JsonValue.Create(m).ToJsonString() : $"{step.Op} {step.Args?.ToJsonString()}"));
        // With an empty Result the trailing space is trimmed away on reparse, the result pattern
        // finds no name, and Result stays empty.
        sb.Append("result ").Append(Result);
        return sb.ToString();
    }

    /// <summary>
    /// Each op step's M is built from the previous step's expression text, not from its name. A
    /// body step replaces that text for the steps after it. This throws for a step that has neither
    /// a body nor an op with an M form.
    /// </summary>
    public string ToM()
    {
        const string Indent = "    ";
        var bindings = new List<string>();
        string? raw = null;
        foreach (var step in Steps)
        {
            // A body takes precedence over Op and Args.
            if (step.Body is not null) raw = step.Body;
            else if (step.Op is not null && PowerQuery.Steps.Expression(
                         step.Op, step.Args ?? new JsonObject(), raw) is string expr)
                raw = expr;
            else throw new InvalidOperationException($"Step '{step.Name}' has no Power Query form.");
            bindings.Add($"{Indent}{PowerQuery.Steps.Ident(step.Name)} = {PowerQuery.Steps.Indent(raw, Indent)}");
        }
        // An empty Result means the last step, so this requires at least one step.
        var result = Result.Length == 0 ? Steps[^1].Name : Result;
        var bodyText = string.Join("," + Environment.NewLine, bindings);
        return $"let{Environment.NewLine}{bodyText}{Environment.NewLine}in{Environment.NewLine}{Indent}{PowerQuery.Steps.Ident(result)}";
    }

    /// <summary>Wrap opaque SQL (a connection's base query) as the first step.</summary>
    public static QueryDefinition FromSource(string name, string sourceSql, JsonObject sourceArgs) => new()
    {
        Name = name,
        Steps = { new QueryStep { Name = FirstStepName, Op = StepOps.Source, Args = WithSql(sourceArgs, sourceSql) } },
    };

    static JsonObject WithSql(JsonObject args, string sql) { args["sql"] = sql; return args; }

    /// <summary>
    /// A negative upTo means all steps, and a larger value is capped at the step count. The first
    /// step must carry Args["sql"].
    /// </summary>
    public string ToSql(int upTo = -1)
    {
        var count = upTo < 0 ? Steps.Count : Math.Min(upTo, Steps.Count);
        if (count == 0) throw new InvalidOperationException("Query has no steps.");
        // The trailing semicolon and whitespace are stripped so the SQL can nest inside the
        // parentheses. For example, "SELECT 1;  " becomes "SELECT 1".
        var source = Steps[0].Args!["sql"]!.GetValue<string>().TrimEnd().TrimEnd(';');
        var cte = new StringBuilder("WITH [").Append(FirstStepName).Append("] AS (").Append(source).Append(')');
        for (int i = 1; i < count; i++)
        {
            var step = Steps[i];
            // Each CTE reads from its predecessor's bracketed name. The earlier names let custom
            // SQL decide whether it is a full statement.
            cte.Append(",\n[").Append(step.Name).Append("] AS (")
               .Append(Transformations.ToSqlBody(step.Op!, step.Args!, $"[{Steps[i - 1].Name}]",
                            Steps[..i].Select(s => s.Name))).Append(')');
        }
        // The outer SELECT reads the last included step.
        return $"{cte}\nSELECT *\nFROM [{Steps[count - 1].Name}]";
    }

    // ---- persistence-as-text ----
    private static readonly Regex StepLine = new(@"^(\[(?<name>[^\]]+)\]\s+)?((?<op>\w+)\s+(?<json>\{.*\})|(?<body>"".*""))\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Reads step lines until the first line that does not match, then an optional "derived" block,
    /// then the result name from the end of the text.
    /// </summary>
    public static QueryDefinition Parse(string name, string sql)
    {
        var def = new QueryDefinition { Name = name };
        // CRLF is normalized so the per-line patterns, which end in $, match.
        var lines = sql.Replace("\r\n", "\n").Split('\n');
        string? mainCte = null;
        int i = 0;
        for (; i < lines.Length; i++)
        {
            var m = StepLine.Match(lines[i]);
            if (!m.Success) break;
            var named = m.Groups["name"].Success ? m.Groups["name"].Value : null;
            if (m.Groups["body"].Success)   // a step held as M
            {
                // The JSON string literal is decoded back into the M body. An unnamed body step
                // defaults to "Source", made unique.
                def.Steps.Add(new QueryStep { Name = def.UniqueName(named ?? FirstStepName), Body = JsonNode.Parse(m.Groups["body"].Value)!.GetValue<string>() });
                continue;
            }
            // The first op line becomes the source step whatever op word it carries.
            if (def.Steps.Count == 0)   // first CTE = the source step
            {
                def.AddStep(StepOps.Source, (JsonObject)JsonNode.Parse(m.Groups["json"].Value)!, named ?? FirstStepName);
                mainCte = (def.Steps[0].Args!["name"] as JsonValue)?.GetValue<string>()?.Trim('[', ']', '"', '`', ' ') ?? FirstStepName;
                continue;
            }
            var op = m.Groups["op"].Value;
            // Any later op must be a known spec. Otherwise parsing fails with FormatException.
            if (!Transformations.All.ContainsKey(op)) throw new FormatException($"Unknown step '{op}'.");
            var args = (JsonObject)JsonNode.Parse(m.Groups["json"].Value)!;
            // An unnamed step is named after its columnName when it has one, or "Source"
            // otherwise, and the name is made unique.
            var stepName = named ?? def.UniqueName((args["columnName"] as JsonValue)?.GetValue<string>() is { } c
                ? StudioPaths.GeneratedIdentifier(c) : FirstStepName);
            def.AddStep(op, args, stepName);
        }
        // optional derived-column tail
        if (i < lines.Length && Regex.IsMatch(lines[i], @"^\s*derived\s*$", RegexOptions.IgnoreCase))
        {
            // Skips the "derived" header line.
            i++;
            while (i < lines.Length)
            {
                // Line shape: [col] = expr, optionally followed by AS "out", ending in ';'. For
                // example, [Price] = [Price] * 2 AS "Doubled"; gives the expression "[Price] * 2"
                // with Doubled as the output. Without AS, the output is the source column.
                var m = Regex.Match(lines[i], @"^\[(?<col>[^\]]+)\]\s*=\s*(?<expr>.*?)(\s+AS\s+""?(?<out>[^"";]+)""?\s*)?;$");
                if (!m.Success) break;
                var outColumn = m.Groups["out"].Success ? m.Groups["out"].Value : m.Groups["col"].Value;
                var outName = StudioPaths.GeneratedIdentifier(outColumn);
                // Only the step name is made unique. The column name is stored as generated.
                def.AddStep("derivedColumn", new JsonObject
                {
                    ["newColumnName"] = StudioPaths.GeneratedIdentifier(outColumn),
                    ["transform"] = m.Groups["expr"].Value,
                }, def.UniqueName(outName));
                i++;
            }
        }
        // trailing result selection, or the result line ToText writes
        var m2 = Regex.Match(sql.TrimEnd().Replace("\r\n", "\n"), @"(?is)(\bselect\b[\s\S]*?\bfrom\s*\[(?<n>[^\]]+)\]\s*;?|(^|\n)result (?<n>[^\n]+))\s*$");
        // Takes either a trailing SELECT … FROM [name] or the "result name" line that ToText
        // writes. The match must sit at the end of the text.
        if (m2.Success) def.Result = m2.Groups["n"].Value.Trim();
        return def;
    }

    public QueryStep AddStep(string op, JsonObject args, string? name = null)
    {
        // Names are unique case-insensitively, so a second unnamed step becomes "Source_2".
        var step = new QueryStep { Name = UniqueName(name ?? FirstStepName), Op = op, Args = args };
        Steps.Add(step);
        return step;
    }

    public void RemoveStep(int index)
    {
        if (index == 0) throw new InvalidOperationException("The source step cannot be removed.");
        // Steps accept arbitrary preceding SQL, so always re-anchor each
        // successor's from-column to its new predecessor (no "is it still
        // valid?" check — every step kind re-reads its own column name fresh).
        var removed = Steps[index].Name;
        Steps.RemoveAt(index);
        // Index index-1 is the predecessor both before and after RemoveAt.
        if (Result == removed) Result = Steps[index - 1].Name;
        for (int i = Math.Max(index, 1); i < Steps.Count; i++)
        {
            // Only steps with Args are touched, and a step whose Args lacked fromColumn gains one.
            // Every later step is re-anchored, not just the next one.
            Steps[i].Args?["fromColumn"] = Steps[i - 1].Name;   // an M step has no args:
            Repoint(Steps[i], removed, Steps[index - 1].Name);   // its body names the step before instead
        }
    }

    /// <summary>A step's M body naming <paramref name="to"/> where it named <paramref name="from"/>.</summary>
    static void Repoint(QueryStep step, string from, string to) => step.Body = step.Body is null ? null
        : Regex.Replace(step.Body, $@"(?<!\w){Regex.Escape(PowerQuery.Steps.Ident(from))}(?!\w)", _ => PowerQuery.Steps.Ident(to));

    public void RenameStep(int index, string newName)
    {
        if (index == 0) throw new InvalidOperationException("The source step cannot be renamed.");
        var old = Steps[index].Name;
        // A rename that changes only case keeps the new casing with no suffix. Any other name goes
        // through UniqueName, which also counts this step's current name as taken.
        newName = string.Equals(newName, old, StringComparison.OrdinalIgnoreCase) ? newName : UniqueName(newName);
        Steps[index].Name = newName;
        if (Result == old) Result = newName;
        for (int i = index + 1; i < Steps.Count; i++)
        {
            if (Steps[i].Args?["fromColumn"]?.GetValue<string>() == old)
                Steps[i].Args!["fromColumn"] = newName;
            Repoint(Steps[i], old, newName);
        }
    }

    public void UpdateStep(int index, JsonObject args)
    {
        if (index == 0) throw new InvalidOperationException("The source step cannot be edited.");
        Steps[index].Args = args;
        // Body would otherwise shadow the new Args in ToM and ToText.
        Steps[index].Body = null;   // structured edit ⇒ body recomputed from the spec
    }

    public void SetStepM(int index, string m)
    {
        if (index == 0) throw new InvalidOperationException("The source step cannot be edited.");
        // Args is left in place, but the body wins in ToM and ToText.
        Steps[index].Body = m.Trim();
    }

    /// <summary>
    /// The comparison is case-insensitive. For example, with "Source" and "source_2" taken,
    /// "Source" gives "Source_3".
    /// </summary>
    public string UniqueName(string baseName)
    {
        var taken = Steps.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;
        for (int n = 2; ; n++)
            if (!taken.Contains($"{baseName}_{n}")) return $"{baseName}_{n}";
    }
}
