using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorbeRex.Studio.Core.Queries;

/// <summary>Power Query M text: quoting, splitting, and the expressions of steps.</summary>
public static partial class PowerQuery
{
    /// <summary>A text as an M string literal.</summary>
    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>The text cut at each separator outside brackets, braces, parentheses and string literals.</summary>
    public static IReadOnlyList<string> SplitTopLevel(string text, char separator)
    {
        var parts = new List<string>();
        // Depth counts all three bracket kinds together, without checking that they pair. ("a,
        // f(b, c)", ',') gives "a" and " f(b, c)", not trimmed.
        int depth = 0, start = 0;
        var inString = false;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"') inString = !inString;   // a doubled quote closes and opens again
            else if (inString) continue;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == separator && depth == 0) { parts.Add(text[start..i]); start = i + 1; }
        }
        // The last part is always added, so empty text gives one empty part.
        parts.Add(text[start..]);
        return parts;
    }

    /// <summary>
    /// \w takes letters, digits and underscore: "Step1" stays bare, and "Changed Type" becomes
    /// #"Changed Type".
    /// </summary>
    [GeneratedRegex(@"^\w+$")]
    private static partial Regex Word();

    /// <summary>
    /// Indent leaves the first line as it is, since that line follows the binding: ("a\nb", "  ")
    /// gives "a\n  b".
    /// </summary>
    public static class Steps
    {
        /// <summary>The M of a structured step over the previous step's expression; null when the op has none.
        /// Only a source stands first.</summary>
        public static string? Expression(string op, JsonObject args, string? previousBody) =>
            Transformations.All.TryGetValue(op, out var spec) && spec.M is { } m
            && (previousBody is not null || op == StepOps.Source)
                ? m(args, previousBody ?? "") : null;

        /// <summary>A step name as M: bare when a plain word, else <c>#"…"</c>.</summary>
        public static string Ident(string name) => Word().IsMatch(name) ? name : "#" + Quote(name);

        /// <summary>Continuation lines set under a binding: each not yet indented gets the indent,
        /// so printing a printed body again changes nothing.</summary>
        public static string Indent(string text, string indent) => string.Join("\n", text.Split('\n')
            .Select((line, i) => i == 0 || line.Trim().Length == 0 || line.StartsWith(indent) ? line : indent + line));
    }
}
