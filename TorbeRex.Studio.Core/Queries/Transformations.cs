/*
 * Maps each step op to three renderings of one step: a line of words, a SQL body that reads the
 * previous step's CTE, and an M expression that wraps the previous step's expression. Each
 * renderer is a lambda over the step's JSON args and reads them through the helpers below, which
 * throw FormatException when a required arg is missing. Type and function words are translated
 * through two lookup tables. Id brackets SQL names and PowerQuery.Quote quotes M names. Describe
 * and ToSqlBody look ops up in All, and PowerQuery.Steps.Expression does the same for the M form.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Queries;

/// <summary>What a step op does: its words for a list, its SQL over the previous step's CTE (given the
/// earlier step names), and its M over the previous step's expression. A null form means the op has none.</summary>
public sealed record TransformSpec(
    Func<JsonObject, string> Describe,
    Func<JsonObject, string, IEnumerable<string>, string>? Sql,
    Func<JsonObject, string, string?>? M);

/// <summary>The spec of every op a step may name.</summary>
public static class Transformations
{
    /// <summary>
    /// Type words a ChangeType step's type arg may hold, each with its SQL cast target and its M
    /// type; "integer", for one, becomes CAST(... AS BIGINT) and Int64.Type. Lookups use the
    /// indexer, so a word not listed here throws KeyNotFoundException when the form is built, and
    /// keys match case-sensitively.
    /// </summary>
    static readonly Dictionary<string, (string Sql, string M)> Types = new()
    {
        ["text"] = ("VARCHAR", "type text"), ["number"] = ("DOUBLE", "type number"),
        ["integer"] = ("BIGINT", "Int64.Type"), ["logical"] = ("BOOLEAN", "type logical"),
        ["date"] = ("DATE", "type date"), ["datetime"] = ("TIMESTAMP", "type datetime"),
    };
    /// <summary>
    /// Function words for Text and GroupBy steps, with their SQL and M names. In a group, count is
    /// handled apart: SQL COUNT(*) and M Table.RowCount(_) take the whole group rather than a
    /// column.
    /// </summary>
    static readonly Dictionary<string, (string Sql, string M)> Functions = new()
    {
        ["upper"] = ("UPPER", "Text.Upper"), ["lower"] = ("LOWER", "Text.Lower"), ["trim"] = ("TRIM", "Text.Trim"),
        ["sum"] = ("SUM", "List.Sum"), ["min"] = ("MIN", "List.Min"), ["max"] = ("MAX", "List.Max"),
        ["average"] = ("AVG", "List.Average"), ["count"] = ("COUNT", "Table.RowCount"),
    };
    /// <summary>
    /// Operators a Filter step may name. Each is spelled the same in SQL and M, so the checked text
    /// goes into both forms unchanged.
    /// </summary>
    static readonly HashSet<string> Comparisons = new() { "=", "<>", "<", "<=", ">", ">=" };

    /// <summary>
    /// A form set to null is one the op lacks: Sql has no M and M has no SQL. Rename with
    /// columnName A and newName B gives SELECT * RENAME ([A] AS [B]) FROM prev and
    /// Table.RenameColumns(prev, {{"A", "B"}}), where the pair list is wrapped in an outer list.
    /// For Sql, given an earlier step Orders, text holding [orders] is taken as a whole query,
    /// while a + 1 AS b becomes SELECT a + 1 AS b FROM prev.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, TransformSpec> All = new Dictionary<string, TransformSpec>
    {
        [StepOps.Source] = new(a => "Source", (a, _, _) => Text(a, "sql"), (a, _) => a["m"]?.GetValue<string>()),
        [StepOps.RemoveColumns] = new(a => "Remove " + string.Join(", ", Columns(a)),
            (a, from, _) => $"SELECT * EXCLUDE ({SqlColumns(a)}) FROM {from}",
            (a, p) => $"Table.RemoveColumns({p}, {MList(Columns(a))})"),
        [StepOps.KeepColumns] = new(a => "Keep " + string.Join(", ", Columns(a)),
            (a, from, _) => $"SELECT {SqlColumns(a)} FROM {from}",
            (a, p) => $"Table.SelectColumns({p}, {MList(Columns(a))})"),
        [StepOps.Rename] = new(a => $"Rename {Column(a)} to {Text(a, "newName")}",
            (a, from, _) => $"SELECT * RENAME ({Id(Column(a))} AS {Id(Text(a, "newName"))}) FROM {from}",
            (a, p) => $"Table.RenameColumns({p}, {{{MList([Column(a), Text(a, "newName")])}}})"),
        [StepOps.ChangeType] = new(a => $"Change {Column(a)} to {Text(a, "type")}",
            (a, from, _) => $"SELECT * REPLACE (CAST({Id(Column(a))} AS {Types[Text(a, "type")].Sql}) AS {Id(Column(a))}) FROM {from}",
            (a, p) => $"Table.TransformColumnTypes({p}, {{{{{PowerQuery.Quote(Column(a))}, {Types[Text(a, "type")].M}}}}})"),
        [StepOps.Filter] = new(a => $"Keep rows where {Column(a)} {Comparison(a)} {a["value"]?.ToJsonString()}",
            (a, from, _) => $"SELECT * FROM {from} WHERE {Id(Column(a))} {Comparison(a)} {SqlValue(a["value"])}",
            (a, p) => $"Table.SelectRows({p}, each [{Column(a)}] {Comparison(a)} {MValue(a["value"])})"),
        [StepOps.Sort] = new(a => $"Sort by {Column(a)}" + (Descending(a) ? " descending" : ""),
            (a, from, _) => $"SELECT * FROM {from} ORDER BY {Id(Column(a))} {(Descending(a) ? "DESC" : "ASC")}",
            (a, p) => $"Table.Sort({p}, {{{{{PowerQuery.Quote(Column(a))}, Order.{(Descending(a) ? "Descending" : "Ascending")}}}}})"),
        [StepOps.Top] = new(a => $"Keep the first {Count(a)} rows",
            (a, from, _) => $"SELECT * FROM {from} LIMIT {Count(a)}",
            (a, p) => $"Table.FirstN({p}, {Count(a)})"),
        [StepOps.Distinct] = new(a => "Remove duplicate rows",
            (a, from, _) => $"SELECT DISTINCT * FROM {from}",
            (a, p) => $"Table.Distinct({p})"),
        [StepOps.Replace] = new(a => $"Replace \"{Text(a, "find")}\" with \"{Text(a, "replaceWith")}\" in {Column(a)}",
            (a, from, _) => $"SELECT * REPLACE (REPLACE({Id(Column(a))}, {SqlValue(a["find"])}, {SqlValue(a["replaceWith"])}) AS {Id(Column(a))}) FROM {from}",
            (a, p) => $"Table.ReplaceValue({p}, {MValue(a["find"])}, {MValue(a["replaceWith"])}, Replacer.ReplaceText, {MList([Column(a)])})"),
        [StepOps.Split] = new(a => $"Split {Column(a)} by \"{Text(a, "delimiter")}\"",
            (a, from, _) => $"SELECT * EXCLUDE ({Id(Column(a))}), " + string.Join(", ", SplitNames(a).Select((n, i) =>
                $"split_part({Id(Column(a))}, {SqlValue(a["delimiter"])}, {i + 1}) AS {Id(n)}")) + $" FROM {from}",
            (a, p) => $"Table.SplitColumn({p}, {PowerQuery.Quote(Column(a))}, Splitter.SplitTextByDelimiter({MValue(a["delimiter"])}), {MList(SplitNames(a))})"),
        [StepOps.AddColumn] = Added("columnName", "expression"),
        ["derivedColumn"] = Added("newColumnName", "transform"),
        [StepOps.GroupBy] = new(a => "Group by " + string.Join(", ", Columns(a)),
            (a, from, _) => $"SELECT {string.Join(", ", Columns(a).Select(Id).Concat(Aggregates(a).Select(g =>
                $"{Functions[g.Function].Sql}({(g.Function == "count" ? "*" : Id(g.Column))}) AS {Id(g.As)}")))} FROM {from} GROUP BY {SqlColumns(a)}",
            (a, p) => $"Table.Group({p}, {MList(Columns(a))}, {{{string.Join(", ", Aggregates(a).Select(g =>
                $"{{{PowerQuery.Quote(g.As)}, each {Functions[g.Function].M}({(g.Function == "count" ? "_" : $"[{g.Column}]")})}}"))}}})"),
        [StepOps.Unpivot] = new(a => "Unpivot " + string.Join(", ", Columns(a)),
            (a, from, _) => $"SELECT * FROM {from} UNPIVOT ({Id(Named(a, "value", "Value"))} FOR {Id(Named(a, "attribute", "Attribute"))} IN ({SqlColumns(a)}))",
            (a, p) => $"Table.Unpivot({p}, {MList(Columns(a))}, {PowerQuery.Quote(Named(a, "attribute", "Attribute"))}, {PowerQuery.Quote(Named(a, "value", "Value"))})"),
        [StepOps.Text] = new(a => $"{Text(a, "function")} {Column(a)}",
            (a, from, _) => $"SELECT * REPLACE ({Functions[Text(a, "function")].Sql}({Id(Column(a))}) AS {Id(Column(a))}) FROM {from}",
            (a, p) => $"Table.TransformColumns({p}, {{{{{PowerQuery.Quote(Column(a))}, {Functions[Text(a, "function")].M}}}}})"),
        // Custom SQL names the earlier steps it reads; naming none, it is the select list over the previous step.
        [StepOps.Sql] = new(a => "Custom SQL",
            (a, from, earlier) => earlier.Any(n => Text(a, "sql").Contains($"[{n}]", StringComparison.OrdinalIgnoreCase))
                ? Text(a, "sql") : $"SELECT {Text(a, "sql")} FROM {from}",
            null),
        // Scores of a model: the score column of a scores table, joined on the key.
        [StepOps.Score] = new(a => $"Score {Column(a)} from {Text(a, "table")}",
            (a, from, _) => $"SELECT p.*, s.{Id(Column(a))} FROM {from} AS p LEFT JOIN {Id(Text(a, "table"))} AS s ON s.{Id(Text(a, "key"))} = p.{Id(Text(a, "key"))}",
            (a, p) => $"Table.ExpandTableColumn(Table.NestedJoin({p}, {MList([Text(a, "key")])}, {PowerQuery.Steps.Ident(Text(a, "table"))}, "
                + $"{MList([Text(a, "key")])}, \"Scores\", JoinKind.LeftOuter), \"Scores\", {MList([Column(a)])})"),
        // Custom M sees the previous step as _.
        [StepOps.M] = new(a => "Custom M", null, (a, p) => $"let _ = {p} in {Text(a, "m")}"),
    };

    /// <summary>A step in words, for a list.</summary>
    public static string Describe(QueryStep step) =>
        step.Op is null ? "Custom M" : All.TryGetValue(step.Op, out var spec) ? spec.Describe(step.Args ?? new()) : step.Op;

    /// <summary>The SQL body of a step over the previous step's CTE.</summary>
    public static string ToSqlBody(string op, JsonObject args, string fromCte, IEnumerable<string> earlierStepNames) =>
        (All.TryGetValue(op ?? "", out var spec) ? spec.Sql : null)?.Invoke(args, fromCte, earlierStepNames)
        ?? throw new InvalidOperationException($"Step op '{op}' has no SQL form.");

    /// <summary>
    /// Builds the spec shared by AddColumn and derivedColumn, which keep the new name and the
    /// expression under different arg keys. The expression text goes unchanged into both SQL and M,
    /// after each. With Total and [Qty] * 2 the forms are SELECT *, [Qty] * 2 AS [Total] FROM prev
    /// and Table.AddColumn(prev, "Total", each [Qty] * 2).
    /// </summary>
    static TransformSpec Added(string nameKey, string exprKey) => new(a => $"Add {Text(a, nameKey)} = {Text(a, exprKey)}",
        (a, from, _) => $"SELECT *, {Text(a, exprKey)} AS {Id(Text(a, nameKey))} FROM {from}",
        (a, p) => $"Table.AddColumn({p}, {PowerQuery.Quote(Text(a, nameKey))}, each {Text(a, exprKey)})");

    /// <summary>
    /// A required string arg: a missing key or a JSON null throws FormatException naming the key.
    /// </summary>
    static string Text(JsonObject a, string key) =>
        a[key]?.GetValue<string>() ?? throw new FormatException($"The step has no '{key}'.");
    /// <summary>
    /// An optional string arg, with the fallback used when it is absent. Unpivot falls back to
    /// Attribute and Value, and a count aggregate falls back to an empty column.
    /// </summary>
    static string Named(JsonObject a, string key, string fallback) => a[key]?.GetValue<string>() ?? fallback;
    static string Column(JsonObject a) => Text(a, "columnName");
    /// <summary>
    /// An absent descending flag sorts ascending.
    /// </summary>
    static bool Descending(JsonObject a) => a["descending"]?.GetValue<bool>() ?? false;
    /// <summary>
    /// The row count is required and goes as given into LIMIT and Table.FirstN.
    /// </summary>
    static int Count(JsonObject a) => a["count"]?.GetValue<int>() ?? throw new FormatException("The step has no 'count'.");
    /// <summary>
    /// An unknown operator throws FormatException; a missing one throws from Text first.
    /// </summary>
    static string Comparison(JsonObject a) => Comparisons.Contains(Text(a, "operator")) ? Text(a, "operator")
        : throw new FormatException($"Unknown comparison '{Text(a, "operator")}'.");
    /// <summary>
    /// The enumerable is lazy, so each form that names the columns reads the array again.
    /// </summary>
    static IEnumerable<string> Columns(JsonObject a) =>
        (a["columns"] as JsonArray ?? throw new FormatException("The step has no 'columns'.")).Select(n => n!.GetValue<string>());
    /// <summary>
    /// New columns are named after the source with a 1-based suffix, matching split_part's 1-based
    /// index. Column Name with no parts arg gives Name.1 and Name.2.
    /// </summary>
    static IEnumerable<string> SplitNames(JsonObject a) =>
        Enumerable.Range(1, a["parts"]?.GetValue<int>() ?? 2).Select(i => $"{Column(a)}.{i}");
    /// <summary>
    /// A missing aggregates array yields none. Each entry needs function and newColumnName, while
    /// columnName may be left out.
    /// </summary>
    static IEnumerable<(string Function, string Column, string As)> Aggregates(JsonObject a) =>
        (a["aggregates"] as JsonArray ?? new JsonArray()).Select(n => n!.AsObject()).Select(g =>
            (Text(g, "function"), Named(g, "columnName", ""), Text(g, "newColumnName")));

    /// <summary>
    /// Brackets a SQL identifier and doubles any closing bracket inside it, so a]b becomes [a]]b].
    /// </summary>
    static string Id(string name) => "[" + name.Replace("]", "]]") + "]";
    static string SqlColumns(JsonObject a) => string.Join(", ", Columns(a).Select(Id));
    /// <summary>
    /// An M list of quoted texts: A and B give {"A", "B"}.
    /// </summary>
    static string MList(IEnumerable<string> items) => "{" + string.Join(", ", items.Select(PowerQuery.Quote)) + "}";
    /// <summary>
    /// A JSON string becomes a single-quoted SQL literal with inner quotes doubled, so it's becomes
    /// 'it''s'. Numbers and booleans keep their JSON text, and an absent or null value becomes
    /// NULL.
    /// </summary>
    static string SqlValue(JsonNode? v) => v?.GetValueKind() == JsonValueKind.String
        ? "'" + v.GetValue<string>().Replace("'", "''") + "'" : v?.ToJsonString() ?? "NULL";
    /// <summary>
    /// The M counterpart: strings go through PowerQuery.Quote, and an absent or null value becomes
    /// null.
    /// </summary>
    static string MValue(JsonNode? v) => v?.GetValueKind() == JsonValueKind.String
        ? PowerQuery.Quote(v.GetValue<string>()) : v?.ToJsonString() ?? "null";
}
