/*
 * Searches for Power Query M expressions that reproduce the example values for a new column. Find
 * first builds a pool of costed pieces from the columns: the raw value of every column, and for
 * text columns also case changes, trims, text before or after common delimiters, and the first or
 * last one to four characters. It then walks the first example depth first, chaining up to three
 * pieces joined by fixed separators, each of which must match the next stretch of the target. It
 * keeps the chains that produce every example and returns the cheapest distinct ones. Proper gives
 * the value for Text.Proper pieces.
 */
using System.Text;

namespace TorbeRex.Studio.Core.Queries;

/// <summary>
/// Finds Power Query formulas for a new column from a few example values:
/// column values, case changes and slices of them, joined by simple
/// separators, that give every example exactly. The cheapest come first.
/// </summary>
public static class ColumnFromExamples
{
    public interface IRow
    {
        string this[string column] { get; }
    }

    /// <summary>A row whose cells are looked up by column name; a missing cell reads as empty.</summary>
    public sealed class Row(IReadOnlyDictionary<string, string?> cells) : IRow
    {
        /// <summary>
        /// A missing column and a null cell both read as "", so pieces never see null.
        /// </summary>
        public string this[string column] => cells.TryGetValue(column, out var value) ? value ?? "" : "";
    }

    /// <summary>A formula found: its M expression, a description, its M type, and what it gives for a row.</summary>
    public sealed record Formula(string Key, string Description, string Type, Func<IRow, string> Value);

    /// <summary>
    /// Cost ranks the results: a raw column costs 1, a case change or trim costs 2, and a slice
    /// costs 3.
    /// </summary>
    private sealed record Piece(string Key, string Description, Kind Kind, int Cost, Func<IRow, string> Value);

    /// <summary>
    /// Kind decides whether a piece needs Text.From when concatenated, and whether a lone piece
    /// keeps Int64.Type.
    /// </summary>
    private enum Kind
    {
        Text = 0,
        Whole = 1,
        Other = 2,
    }

    public static List<Formula> Find(IReadOnlyList<(string column, string type)> columns, IReadOnlyList<IRow> rows,
                                     IReadOnlyDictionary<int, string> examples, int max = 5)
    {
        // Indices outside the rows and empty values are dropped. For example, {5:"x", -1:"y",
        // 2:""} over four rows keeps nothing, so the result is [].
        var wanted = examples
            .Where(e => e.Key >= 0 && e.Key < rows.Count && !string.IsNullOrEmpty(e.Value))
            .OrderBy(e => e.Key)
            .Select(e => (row: rows[e.Key], value: e.Value))
            .ToList();
        if (wanted.Count == 0 || max <= 0) return [];

        var pieces = new List<Piece>();
        var delimiters = new[] { " ", ",", "-", "_", "/", "." };
        foreach (var (column, type) in columns)
        {
            var name = column;
            var reference = $"[{column}]";
            // Any other type, such as "Decimal", becomes Other and contributes only its raw
            // reference.
            var kind = type switch
            {
                "Text" => Kind.Text,
                "Whole" or "Int64" => Kind.Whole,
                _ => Kind.Other,
            };
            pieces.Add(new(reference, column, kind, 1, r => r[name]));
            if (kind != Kind.Text) continue;

            pieces.Add(new($"Text.Upper({reference})", $"{column} in upper case", kind, 2, r => r[name].ToUpperInvariant()));
            pieces.Add(new($"Text.Lower({reference})", $"{column} in lower case", kind, 2, r => r[name].ToLowerInvariant()));
            pieces.Add(new($"Text.Proper({reference})", $"{column} capitalized", kind, 2, r => Proper(r[name])));
            pieces.Add(new($"Text.Trim({reference})", $"{column} trimmed", kind, 2, r => r[name].Trim()));

            foreach (var delimiter in delimiters)
            {
                var literal = Quote(delimiter);
                pieces.Add(new($"Text.BeforeDelimiter({reference}, {literal})", $"{column} before \"{delimiter}\"", kind, 3,
                    r => r[name].IndexOf(delimiter, StringComparison.Ordinal) is var at and >= 0 ? r[name][..at] : r[name]));
                pieces.Add(new($"Text.AfterDelimiter({reference}, {literal})", $"{column} after \"{delimiter}\"", kind, 3,
                    r => r[name].IndexOf(delimiter, StringComparison.Ordinal) is var at and >= 0 ? r[name][(at + delimiter.Length)..] : ""));
            }

            for (var n = 1; n <= 4; n++)
            {
                // The copy matters because the for variable is shared across iterations; without
                // it, every lambda would read 5.
                var count = n;
                pieces.Add(new($"Text.Start({reference}, {count})", $"first {count} of {column}", kind, 3,
                    r => r[name].Length <= count ? r[name] : r[name][..count]));
                pieces.Add(new($"Text.End({reference}, {count})", $"last {count} of {column}", kind, 3,
                    r => r[name].Length <= count ? r[name] : r[name][^count..]));
            }
        }

        // The empty separator lets pieces abut with nothing between them.
        var separators = new[] { "", " ", ", ", "-", "_", "/", ".", ": " };
        // Only the first example drives the search; the other examples are checked in Consider.
        var (first, target) = wanted[0];
        var found = new List<(int cost, Formula formula)>();
        var chain = new List<(Piece piece, string separator)>();
        Extend(0);

        // When two chains produce the same M, DistinctBy keeps the cheapest and shortest one.
        return found
            .OrderBy(f => f.cost).ThenBy(f => f.formula.Key.Length)
            .DistinctBy(f => f.formula.Key)
            .Take(max)
            .Select(f => f.formula)
            .ToList();

        // Grows the chain of pieces along the first example, at most three
        // pieces long, and tries every chain that reaches its end.
        void Extend(int at)
        {
            foreach (var piece in pieces)
            {
                // Empty values are skipped, so every step consumes at least one character of the
                // target.
                var value = piece.Value(first);
                if (value.Length == 0 || target.Length - at < value.Length
                    || string.CompareOrdinal(target, at, value, 0, value.Length) != 0) continue;

                var end = at + value.Length;
                if (end == target.Length)
                {
                    chain.Add((piece, ""));
                    Consider();
                    chain.RemoveAt(chain.Count - 1);
                    continue;
                }
                // With two pieces already in the chain, this third piece may only finish the
                // target, which caps chains at three pieces.
                if (chain.Count == 2) continue;

                foreach (var separator in separators)
                {
                    // The separator must leave at least one character after it, so a chain never
                    // ends on a separator: "Ada-" cannot come from "Ada" followed by "-".
                    if (target.Length - end <= separator.Length
                        || string.CompareOrdinal(target, end, separator, 0, separator.Length) != 0) continue;
                    chain.Add((piece, separator));
                    Extend(end + separator.Length);
                    chain.RemoveAt(chain.Count - 1);
                }
            }
        }

        // Keeps the chain as a formula if it gives every example.
        void Consider()
        {
            // The chain is copied because it is mutated after Consider returns, while the closure
            // keeps the copy.
            var parts = chain.ToArray();
            Func<IRow, string> value = row => string.Concat(parts.Select(p => p.piece.Value(row) + p.separator));
            if (wanted.Any(w => value(w.row) != w.value)) return;

            var whole = parts.Length == 1 && parts[0].piece.Kind == Kind.Whole;
            // For example, [First], " ", [Last] becomes [First] & " " & [Last]. Only a lone Whole
            // piece stays numeric.
            var m = whole
                ? parts[0].piece.Key
                : string.Join(" & ", parts.SelectMany(p => p.separator.Length == 0
                    ? new[] { AsText(p.piece) }
                    : new[] { AsText(p.piece), Quote(p.separator) }));
            var description = string.Join(" + ", parts.Select(p => p.separator.Length == 0
                ? p.piece.Description
                : $"{p.piece.Description} + \"{p.separator}\""));
            // For example, raw(1) + separator(1) + raw(1) = 3, the same as a single Text.Start.
            var cost = parts.Sum(p => p.piece.Cost + (p.separator.Length == 0 ? 0 : 1));
            found.Add((cost, new Formula(m, description, whole ? "Int64.Type" : "type text", value)));
        }

        static string AsText(Piece piece) => piece.Kind == Kind.Text ? piece.Key : $"Text.From({piece.Key})";

        // An embedded quote is doubled, as M string literals require.
        static string Quote(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Capitalizes every word the way Power Query's <c>Text.Proper</c> does.</summary>
    public static string Proper(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var result = new StringBuilder(s.Length);
        var wordStart = true;
        foreach (var c in s)
        {
            result.Append(wordStart ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            // Any non-letter starts a new word, including digits, so "o'neil 2nd" becomes "O'Neil
            // 2Nd".
            wordStart = !char.IsLetter(c);
        }
        return result.ToString();
    }
}
