using TorbeRex.Studio.Core.Engine;

namespace TorbeRex.Studio.Core.Prediction;

/// <summary>A prediction as written: the key values it scored, each with its score.</summary>
public sealed record PredictionDefinition(IReadOnlyList<ScoredValue> Scores)
{
    /// <summary>What a scored row whose key was blank carries as its key.</summary>
    public const string MissingKey = "(blank)";

    /// <summary>Each scored key value once.</summary>
    public IEnumerable<ScoredValue> ScoredValues() => Scores.DistinctBy(s => s.Value);
}

/// <summary>
/// One key value as the prediction scored it, with its score.
/// </summary>
public sealed record ScoredValue(string Value, double Score);

/// <summary>Names for the files the studio writes.</summary>
public static class FileGen
{
    /// <summary>A column name a model file takes: no brackets, single spaces.</summary>
    public static string Column(string text)
        => string.Join(' ', text.Replace('[', '(').Replace(']', ')').Split(' ', StringSplitOptions.RemoveEmptyEntries));
}

public static partial class ScoresLink
{
    /// <summary>scores_table names the model table, or 'Table'[Column]; the column is that one, else its key (a fact's id) or the key's own name.</summary>
    private static bool Match(TableInfo m, ColumnInfo c, string scores, string key, string keyColumn, PredictionDefinition def)
    {
        // A '[' counts only when the text ends in ']' and something stands before the bracket.
        // "'Sales'[id]" gives table "Sales" and column "id", while "[id]" is taken whole as a
        // table name.
        var i = scores.EndsWith(']') ? scores.IndexOf('[') : -1;
        var table = (i > 0 ? scores[..i] : scores).Trim().Trim('\'');
        var column = i > 0 ? scores[(i + 1)..^1] : null;
        // With no column given, a key column, a fact's "id", or a column named after keyColumn or
        // key all match.
        return m.Name.Equals(table, StringComparison.OrdinalIgnoreCase) && (column is null
            ? c.IsKey || (m.IsFact && c.Name.Equals("id", StringComparison.OrdinalIgnoreCase)) || c.Name.Equals(keyColumn, StringComparison.OrdinalIgnoreCase) || c.Name.Equals(key, StringComparison.OrdinalIgnoreCase)
            : c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The schema holds no sample, so the names decide: one holds the other; and the column has room for every scored value.</summary>
    private static bool EntityCovers(TableInfo t, ColumnInfo c, string key, HashSet<string> wanted, ModelInfo? model)
        => (c.Name.Contains(key, StringComparison.OrdinalIgnoreCase) || key.Contains(c.Name, StringComparison.OrdinalIgnoreCase))
           && (c.Cardinality <= 0 || c.Cardinality >= wanted.Count);
}
