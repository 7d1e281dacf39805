/*
 * Finds the model column a prediction's scores table should join to, either from scores_table or
 * from the one key column covering every scored value. It then builds a DAX query for the join
 * counts and decides from those counts whether the link is one-to-one. It also writes an example
 * data_model line in JSON. Resolve's entity feeds CountQuery, Decide and Example, and Decide's
 * one-to-one choice is what Example takes.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Engine;

namespace TorbeRex.Studio.Core.Prediction;

/// Checks ScoresTable joins its model table to the scored table's key. Resolves one model column for a
/// schema table -> (table, column), counts the join's four outcomes, and tells one-to-one from one-to-many.
public sealed record ScoresEntity(string Table, string Column, string How)
{
    /// <summary>
    /// For table Sales and column Id this gives 'Sales'[Id]; ColumnText sees the unquoted name and
    /// adds only [Id].
    /// </summary>
    public string Ref => ScoresLink.TableText(Table) + ScoresLink.ColumnText(Table, Column);
}

public sealed record ScoresCounts(long Scores, long ScoreKeys, long Rows, long Keys, long Unmatched)
{
    /// <summary>
    /// True when no key repeats among the score rows.
    /// </summary>
    public bool ScoresUnique => ScoreKeys == Scores;
    /// <summary>
    /// Distinct keys must equal the matched rows: with 10 rows, 2 unmatched and 8 keys this is
    /// true.
    /// </summary>
    public bool EntityUnique => Keys == Rows - Unmatched;
}

public sealed record ScoresLinkPlan(ScoresEntity Entity, bool OneToOne, string Why, ScoresCounts Counts, string? Note);

public sealed record ScoresRelationship(string Outcome, string Text)
{
    private readonly string? name;
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Cardinality { get; init; } = "";
    public string CrossFilter { get; init; } = "";
    public bool Active { get; init; }
    public string Name
    {
        // Without an explicit name, From "'Sales'.[Id]" is cut at ".[" and stripped of spaces and
        // quotes to "Sales". To is cut the same way, and "Sales -> Target" passes through
        // FileGen.Column.
        get => name ?? FileGen.Column(From.Split(new[] { ".[" }, StringSplitOptions.None)[0].Trim().Trim('\'')
            + " -> " + To.Split(new[] { ".[" }, StringSplitOptions.None)[0].Trim().Trim('\''));
        init => name = value;
    }
    public long? Unmatched { get; init; }
    public string? Example { get; init; }
    public IReadOnlyList<WorkingQuery> Works { get; init; } = Array.Empty<WorkingQuery>();
    public IReadOnlyList<FailedQuery> Failed { get; init; } = Array.Empty<FailedQuery>();
    public string? Fix { get; init; }
}

public sealed record WorkingQuery(string What, string Dax, string? Checked = null);
public sealed record FailedQuery(string What, string Dax, string Code, string Message, string? Fix = null);

public static partial class ScoresLink
{
    /// <summary>
    /// Single quotes are doubled, so O'Brien becomes 'O''Brien', and a null table becomes ''.
    /// </summary>
    public static string TableText(string table) => "'" + (table ?? "").Replace("'", "''") + "'";

    public static string ColumnText(string table, string column) => (table ?? "").StartsWith("'") ? table + "[" + column + "]" : "[" + column + "]";

    /// Pick the one model column: named in scores_table (exact, both cases), else covering every scored key.
    public static ScoresEntity? Resolve(ModelInfo model, string scoresTable, string key, string keyColumn, PredictionDefinition def, out string? why)
    {
        // A null model is treated as one with no tables, so both searches below find nothing.
        why = null; var tables = model?.Tables ?? new List<TableInfo>();
        // A column counts as a key when flagged IsKey, or when a fact table names it id in any
        // case.
        bool KeyOf(TableInfo m, ColumnInfo c) => c.IsKey || (m.IsFact && c.Name.Equals("id", StringComparison.OrdinalIgnoreCase));
        var scores = (scoresTable ?? "").Trim();
        if (scores.Length > 0)
        {
            // At most one column per table and two tables are kept. That is enough to tell a
            // single match from zero or several, and only a single match resolves.
            var hit = tables.SelectMany(m => m.Columns.Where(c => Match(m, c, scores, key, keyColumn, def)).Select(c => (m, c)).Take(1)).Take(2).ToList();
            if (hit.Count == 1) return new ScoresEntity(hit[0].m.Name, hit[0].c.Name, "by scores_table");
            why = "prediction names scores_table '" + scores + "' that is not a key or id column on one model table";
            return null;
        }
        // The missing-key marker is dropped, and values compare case-sensitively.
        var wanted = new HashSet<string>((def.ScoredValues().Select(s => s.Value) ?? Enumerable.Empty<string>()).Where(k => k != PredictionDefinition.MissingKey), StringComparer.Ordinal);
        // A key covers the scored if a sample confirms it, or, when the schema is unsampled, when its name holds
        // the column's name or the other way round: "material_id" for "material".
        bool Covers(TableInfo t, ColumnInfo c) => EntityCovers(t, c, key, wanted, model);
        // Every qualifying column in every table is gathered, so two covering columns leave the
        // choice open.
        var cover = tables.SelectMany(m => m.Columns.Where(c => KeyOf(m, c)).Where(c => Covers(m, c)).Select(c => (m, c))).ToList();
        if (cover.Count == 1) return new ScoresEntity(cover[0].m.Name, cover[0].c.Name, "covers the scored");
        why = cover.Count == 0
            ? "no key or id column spans every scored " + key + " value on one pass"
            : cover.Count + " columns cover every scored " + key + " value: " + string.Join(", ", cover.Select(h => h.m.Name + "[" + h.c.Name + "]")) + "; scores_table decides";
        return null;
    }

    public static string CountQuery(string prediction, string key, ScoresEntity e)
    {
        var q = new[] { "scores", "keys", "rows", "entity", "unmatched" }.Select(n => prediction + "[" + n + "]").ToArray();
        var rel = TableText(prediction) + ColumnText(prediction, key);
        // Builds one row of five values: score rows, distinct score keys, rows, distinct values of
        // the prediction's key column, and score rows whose related entity is blank.
        return "EVALUATE ROW(\n  \"a\", COUNTROWS(" + q[0] + "),\n  \"b\", COUNTROWS(DISTINCT(" + q[0] + ")),\n  \"c\", COUNTROWS(" + q[2] + "),\n  \"d\", COUNTROWS(VALUES(" + rel + ")),\n  \"e\", COUNTROWSX(" + q[0] + ", ISBLANK(RELATED(" + e.Ref + "))))";
    }

    /// scores_table, one model one-to-one; elsewhere the many relationship plus the dashboard note.
    public static ScoresLinkPlan Decide(ScoresEntity e, ScoresCounts c)
    {
        // Any unmatched row forces a one-to-many link with an explanatory note, whatever the
        // uniqueness counts say.
        if (c.Unmatched > 0) return new ScoresLinkPlan(e, false, "unmatched", c,
            c.Unmatched + " scored rows match no " + e.Ref + " and stay unplaced. Left many: an inner-join file carries only the matched entities, so the link is no longer one per entity.");
        // One-to-one needs unique scores, unique matched entities and an entity chosen through
        // scores_table; a column found by covering alone stays many.
        if (c.ScoresUnique && c.EntityUnique && e.How == "by scores_table") return new ScoresLinkPlan(e, true, "scores_table", c, null);
        return new ScoresLinkPlan(e, false, c.ScoresUnique ? "one fact, one key column" : "duplicates", c, null);
    }

    /// A data model line you can write and verify.
    public static string Example(string scoresTable, string key, ScoresEntity e, JsonObject? schema, bool oneToOne)
    {
        // Escapes a value for use inside a JSON string literal, without the surrounding quotes.
        static string J(string s) => JsonEncodedText.Encode(s ?? "", JavaScriptEncoder.UnsafeRelaxedJsonEscaping).Value;
        var scored = JsonObject.Parse("{\"columns\":[{\"name\":\"" + J(key) + "\"},{\"name\":\"" + J(e.Column) + "\"}]}");
        string? m = null;
        // Only a one-to-one link gets a from table, named as the quoted entity table with the key
        // in parentheses and set to directLake mode.
        var from = oneToOne ? JsonObject.Parse("{\"name\":\"'" + J(e.Table) + "' (" + J(key) + ")\",\"mode\":\"directLake\",\"columns\":[{\"name\":\"" + J(e.Column) + "\"}]}") : null;
        var args = "{\"tableName\":\"" + J(scoresTable) + "\",\"column\":\"" + J(key) + "\",\"related\":\"" + J(e.Column) + "\",\"oneToOne\":" + (oneToOne ? "true" : "false")
            + ",\"model\":" + (m ?? "null") + ",\"scored\":" + scored + ",\"from\":" + (from?.ToJsonString() ?? "null") + "}";
        return "data_model: " + args;
    }
}
