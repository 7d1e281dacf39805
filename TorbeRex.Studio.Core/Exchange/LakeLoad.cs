using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorbeRex.Studio.Core.Lakes;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Exchange;

/// <summary>The lakes a query body writes to, and the writes into queries it may not make.</summary>
public sealed record LakesUse(string Query, List<string> Lakes, List<string> IntoQueries)
{
    /// <summary>Whether the body writes to any lake.</summary>
    public bool Has => Lakes.Count > 0;

    /// <summary>Refuse a body that writes into another query: a query is read, never written to.</summary>
    public void AssertReadOnly()
    {
        if (IntoQueries.Count > 0)
            throw new InvalidDataException("the query " + Query + " writes into " + string.Join(", ", IntoQueries)
                + ", which is a query: a query is only read. Write into a lake the group declares.");
    }
}

/// <summary>A catalog spelled in a load, and what it would be.</summary>
public sealed record CatalogHit(string Text, string Problem);

/// <summary>
/// A LakeLoad body read as M. A load is written <c>Lake.Table + rows</c>: the rows go into the
/// table of the lake the group calls by that name. Connections are named, never spelled by address.
/// </summary>
public static partial class LakeLoad
{
    // Each write: a dotted name (Lake.Table, or Catalog.Lake.Table) that rows are added to.
    [GeneratedRegex(@"(?<![\w.#])(?<to>[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)+)\s*\+(?!\+)")]
    private static partial Regex Write();

    /// <summary>
    /// Matched on the masked text, so a name in a comment or a text literal is never a write. Each
    /// write comes back split at its dots.
    /// </summary>
    private static IEnumerable<string[]> Writes(string m) =>
        Write().Matches(MashupParser.Mask(m)).Select(w => w.Groups["to"].Value.Split('.'));

    /// <summary>The lakes <paramref name="m"/> writes to; names of other queries (and itself) are not lakes.</summary>
    public static LakesUse LakesUsed(string m, IReadOnlyDictionary<string, string> others, string self)
    {
        LakesUse use = new(self, new(), new());
        // The lake is the part just before the table: Sales.Orders gives Sales, and
        // Cat.Sales.Orders also gives Sales. Each lake is kept once, compared without case. A name
        // that is another query or this one goes to IntoQueries instead.
        foreach (string lake in Writes(m).Select(w => w.Length > 2 ? w[^2] : w[0]).Distinct(StringComparer.OrdinalIgnoreCase))
            (others.Keys.Contains(lake, StringComparer.OrdinalIgnoreCase) || string.Equals(lake, self, StringComparison.OrdinalIgnoreCase)
                ? use.IntoQueries : use.Lakes).Add(lake);
        return use;
    }

    /// <summary>The connections of <paramref name="model"/> that <paramref name="m"/> reads, by their names.</summary>
    public static List<LakeLoadSource> SourcesUsed(string m, IEnumerable<LakeLoadSource> model)
    {
        string mask = MashupParser.Mask(m);
        // A connection counts only when its name stands whole in the masked text: not inside a
        // longer or dotted name, and not in a text or comment.
        return model.Where(s => Regex.IsMatch(mask, @"(?<![\w.#])" + Regex.Escape(s.Name) + @"(?!\w)")).ToList();
    }

    /// <summary>The first load that spells a catalog before its lake, or null.</summary>
    public static CatalogHit? FirstCatalog(string m) =>
        Writes(m).Where(w => w.Length > 2).Select(w => new CatalogHit(string.Join(".", w[..^2]), "a second catalog for the lake " + w[^2])).FirstOrDefault();

    /// <summary>The step a <c>let … in</c> query returns; "" for a query that is not one.</summary>
    public static string Leaf(string m, string query) =>
        LetIn().Match(MashupParser.Mask(m)) is { Success: true } l ? m.Substring(l.Groups["leaf"].Index, l.Groups["leaf"].Length).Trim('#', '"') : "";

    /// <summary>
    /// The match is greedy across lines, so the leaf follows the body's last in, and only space may
    /// come after it. A quoted leaf is blank in the mask, so its name is read from the original
    /// text: #"Added Rows" gives Added Rows.
    /// </summary>
    [GeneratedRegex(@"^\s*let\b.*\bin\s+(?<leaf>#""[^""]*""|\w+)\s*$", RegexOptions.Singleline)]
    private static partial Regex LetIn();

    // The load at the start of the leaf's expression (the whole body for a query that is not a let).
    private static Match LeafLoad(string m, string query)
    {
        string mask = MashupParser.Mask(m), leaf = Leaf(m, query);
        int from = 0;
        // The step is found where its name follows a comma or space and is given an =, not an ==.
        // With no leaf or no such step, the search starts at the body's start.
        if (leaf != "" && Regex.Match(mask, @"[,\s]" + Regex.Escape(MaskedName(leaf)) + @"\s*=(?!=)") is { Success: true } step)
            from = step.Index + step.Length;
        // \G holds the match at from, so only a load that opens the expression counts. The
        // trailing space is part of the match, so it goes with the load.
        return new Regex(@"\G\s*(?<to>[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)+)\s*\+(?!\+)\s*").Match(mask, from);
    }

    // A step's name as the masked text shows it: a quoted one keeps only its quotes.
    private static string MaskedName(string leaf) => Regex.IsMatch(leaf, @"^\w+$") ? leaf : "#\"" + new string(' ', leaf.Length) + "\"";

    /// <summary>Where the query's own load writes: the lake and table of its leaf's load, or null.</summary>
    public static LakeDestination? LoadsInto(string m, string query) =>
        LeafLoad(m, query) is { Success: true } l && l.Groups["to"].Value.Split('.') is var to ? new(to[^2], to[^1]) : null;

    /// <summary>The query with its leaf's load taken off: the rows stay, written nowhere.</summary>
    internal static string WithoutLoad(string m, string query) =>
        LeafLoad(m, query) is { Success: true } l ? m.Remove(l.Index, l.Length).Insert(l.Index, " ") : m;

    /// <summary>Refuse a body that writes to a lake other than the one the group calls the destination's by.</summary>
    public static void SendHere(string m, LakeDestination destination, string workspace, string? lakeName,
        IReadOnlyDictionary<string, string> others, string query)
    {
        // Every lake written must be the one the group calls it. With lakeName null, any write at
        // all throws. Writes into other queries are left to AssertReadOnly.
        foreach (string lake in LakesUsed(m, others, query).Lakes)
            if (!string.Equals(lake, lakeName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("the query " + query + " writes to the lake " + lake + ", but its group in " + workspace
                    + (lakeName is null ? " has no lake at the address of " + destination.Name : " calls the lake of " + destination.Name + " " + lakeName) + ".");
    }

    /// <summary>The group a picker tag names: the project's group of that name, else a new one.</summary>
    public static LakeLoadItem FromPickerTag(string projectFolder, bool powerBiProject, string tag) =>
        LakeLoadItem.InProject(projectFolder).FirstOrDefault(g => string.Equals(g.Name, tag, StringComparison.OrdinalIgnoreCase))
        ?? LakeLoadItem.New(projectFolder, powerBiProject, tag);

    /// <summary>The group a Dataflow Gen2 item is loaded by: named by the item (else its workspace, else its root).</summary>
    public static LakeLoadItem DataflowGen2(string projectFolder, bool powerBiProject, string root, string? workspace, string? item) =>
        FromPickerTag(projectFolder, powerBiProject, item ?? workspace ?? root);
}

/// <summary>The lake a <c>Lakehouse.Contents</c> argument points at.</summary>
public sealed record Lakehouse(string Prefix);

/// <summary>Lowering lake spellings to their addresses.</summary>
public static class LakeLowering
{
    /// <summary>The lake a text argument addresses (scheme://host/lake, the path under it left off); null for any other argument.</summary>
    public static Lakehouse? ParseLakehouse(string arg) =>
        arg.Trim() is var t && t.Length > 2 && t[0] == '"' && t[^1] == '"' && Uri.TryCreate(t[1..^1], UriKind.Absolute, out Uri? u) && !u.IsFile
            ? new(u.GetLeftPart(UriPartial.Authority) + "/" + u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
            : null;
}

/// <summary>The lake addresses a project has consented to, in its <c>.torberex/lake-consents.json</c> list.</summary>
public static class LakeConsent
{
    /// <summary>Whether the project consented to the lake at <paramref name="prefix"/>.</summary>
    public static bool Approved(string projectFolder, string prefix)
    {
        string file = Path.Join(projectFolder, TorbeRexProject.FileName, "lake-consents.json");
        // No file means no consent, and a top level that is not an array counts as an empty list.
        // Trailing slashes are ignored on both sides, and case is not compared.
        return File.Exists(file) && (JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? new()).Any(c =>
            string.Equals(c?.GetValue<string>().TrimEnd('/'), prefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>What a check of M text found: each problem, in words.</summary>
public sealed record Compiled(List<string> Problems)
{
    /// <summary>Tell each problem as a warning; the text is still written.</summary>
    public void Warn()
    {
        foreach (string p in Problems) Trace.TraceWarning("M: " + p);
    }
}

/// <summary>A first check of a newcomer's M.</summary>
public static class Onboarding
{
    /// <summary>Check <paramref name="m"/>: its brackets close, its texts end, a <c>let</c> has its <c>in</c>.</summary>
    public static Compiled Compile(string m)
    {
        string mask = MashupParser.Mask(m);
        List<string> problems = new();
        Stack<char> open = new();
        // Brackets are matched on the masked text, so ones in texts or comments are ignored. A
        // closer is checked against the opener it pops; a wrong pair is reported, and both are
        // dropped.
        foreach (char c in mask)
            if (c is '(' or '[' or '{') open.Push(c);
            else if (c is ')' or ']' or '}' && (open.Count == 0 || "([{"[")]}".IndexOf(c)] != open.Pop()))
                problems.Add("a " + c + " closes nothing it opened");
        // Only the innermost unclosed bracket is reported, however many stay open.
        if (open.Count > 0) problems.Add("a " + open.Peek() + " is never closed");
        // The mask keeps each literal's own quotes and blanks doubled ones, so a closed literal
        // adds two. An odd count means a literal runs to the end.
        if (mask.Count(c => c == '"') % 2 == 1) problems.Add("a text is never ended");
        // Any in outside texts and comments satisfies this, wherever it stands.
        if (Regex.IsMatch(mask, @"^\s*let\b") && !Regex.IsMatch(mask, @"\bin\b")) problems.Add("a let has no in");
        return new(problems);
    }
}
