using System.Text.RegularExpressions;
using TorbeRex.Studio.Core.Lakes;

namespace TorbeRex.Studio.Core.Exchange;

/// <summary>A piece of an M text, by where it starts and how long it is.</summary>
public sealed record MashupPart(int Start, int Length);

/// <summary>One step of the path under a connection's address (a database, a schema...).</summary>
public sealed record PathSegment(string Name);

/// <summary>Reading M text: its calls and their arguments, its literals, and the «loads into» comment.</summary>
public static partial class MashupParser
{
    /// <summary>The text with its comments and the insides of its string literals blanked, each character kept in place.</summary>
    internal static string Mask(string m)
    {
        char[] c = m.ToCharArray();
        for (int i = 0; i < c.Length; i++)
            if (c[i] == '"')
                for (i++; i < c.Length; i++)
                {
                    // A quote not followed by another closes the literal, as does the end of the
                    // text. The outer quotes stay, so "a""b" masks to "    ".
                    if (c[i] == '"' && (i + 1 == c.Length || c[i + 1] != '"')) break;
                    if (c[i] == '"') c[i++] = ' ';   // a doubled quote is one quote inside the literal
                    c[i] = ' ';
                }
            else if (c[i] == '/' && i + 1 < c.Length && c[i + 1] is '/' or '*')
            {
                int end = c[i + 1] == '/' ? m.IndexOf('\n', i) : m.IndexOf("*/", i + 2) is var e and >= 0 ? e + 2 : -1;
                for (end = end < 0 ? c.Length : end; i < end; i++) c[i] = ' ';
                // Step back so the loop's i++ lands on the first character after the comment,
                // which may open a literal.
                i--;
            }
        return new string(c);
    }

    /// <summary>Each call of <paramref name="function"/>: where its opening parenthesis is, and its first argument's text.</summary>
    public static IEnumerable<(int, string?)> CallsOf(string m, string function)
    {
        foreach (Match call in Regex.Matches(Mask(m), @"(?<![\w.#])" + Regex.Escape(function) + @"\s*\("))
        {
            // The match ends on the opening parenthesis, so at is its index.
            int at = call.Index + call.Length - 1;
            yield return (at, ArgTextsOf(m, at).FirstOrDefault());
        }
    }

    /// <summary>The arguments of the call whose opening parenthesis is at <paramref name="at"/>, each trimmed.</summary>
    internal static List<MashupPart> Args(string m, int at)
    {
        string mask = Mask(m);
        List<MashupPart> args = new();
        int depth = 0, start = at + 1;
        // Starting at the opening parenthesis makes it depth 1, and only commas at that depth
        // split arguments. A call that is never closed yields none of the text after its last
        // comma.
        for (int i = at; i < mask.Length; i++)
        {
            if (mask[i] is '(' or '[' or '{') depth++;
            else if (mask[i] is ')' or ']' or '}') depth--;
            if ((mask[i] == ',' && depth == 1) || depth == 0)
            {
                string piece = m[start..i];
                // Empty pieces are dropped, so f() has no arguments. Start skips leading space: "
                // x " at 10 becomes Start 11, Length 1.
                if (piece.Trim() != "") args.Add(new(start + piece.Length - piece.TrimStart().Length, piece.Trim().Length));
                start = i + 1;
            }
            if (depth == 0) break;
        }
        return args;
    }

    /// <summary>The texts of the arguments of the call at <paramref name="at"/>, as written.</summary>
    public static IEnumerable<string?> ArgTextsOf(string m, int at) =>
        Args(m, at).Select(p => m.Substring(p.Start, p.Length));

    /// <summary>A part's value when it is a text literal; null for any other expression.</summary>
    public static string? Text(string m, MashupPart part)
    {
        string t = m.Substring(part.Start, part.Length);
        // Only one whole literal counts: "a" & "b" still has quotes inside once masked, so it
        // gives null. Doubled quotes come back single.
        return t.Length >= 2 && t[0] == '"' && t[^1] == '"' && !Mask(t)[1..^1].Contains('"') ? t[1..^1].Replace("\"\"", "\"") : null;
    }

    /// <summary>Where the query's «loads into» comment says it loads (<c>// loads into Lake.Table</c>), or null.</summary>
    public static LakeDestination? LoadsInto(string m, string query) =>
        LoadsIntoComments(m, query).Select(c => c.Groups["to"].Value.Split('.')).Select(to => new LakeDestination(to[^2], to[^1])).FirstOrDefault();

    /// <summary>The query's code with its «loads into» comment set to <paramref name="into"/>, or taken off for null.</summary>
    public static string SetLoadsInto(string m, string query, string? into)
    {
        // Removed from the last back, so earlier matches keep their indexes. The new comment goes
        // first in the text.
        foreach (Match c in LoadsIntoComments(m, query).Reverse()) m = m.Remove(c.Index, c.Length);
        return into is null ? m : "// loads into " + into + "\n" + m;
    }

    // A comment that names another query is that query's, not this one's.
    private static IEnumerable<Match> LoadsIntoComments(string m, string query) =>
        LoadsIntoComment().Matches(m).Where(c => c.Groups["q"].Value is var q && (q == "" || string.Equals(q, query, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The comment must fill its line, may name a query first, and needs a dotted target. Its line
    /// end is taken with it, so removing it leaves no blank line.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*//[ \t]*(?:(?<q>[^\s/]+)[ \t]+)?loads into[ \t]+(?<to>\w+(?:\.\w+)+)[ \t]*\r?\n?", RegexOptions.Multiline)]
    private static partial Regex LoadsIntoComment();
}

/// <summary>The connections a call opens.</summary>
public static class RelationQuery
{
    /// <summary>The connection of the call at <paramref name="at"/>: its address (the first argument) and the path under it (the rest).</summary>
    public static IEnumerable<(MashupPart, List<PathSegment>)> ConnectionsOf(string m, int at)
    {
        List<MashupPart> args = MashupParser.Args(m, at);
        // Text literals in the path are unquoted; other expressions are kept as written. A call
        // with no arguments yields nothing.
        if (args.Count > 0)
            yield return (args[0], args.Skip(1).Select(a => new PathSegment(MashupParser.Text(m, a) ?? m.Substring(a.Start, a.Length))).ToList());
    }
}
