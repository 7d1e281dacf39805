/*
 * Builds a dependency graph of queries from their text and walks it. Build makes one node per
 * query, with a kind chosen from its flags. It then scans each query's text for names that match
 * another query and adds an edge from the referenced query to the one that references it. Upstream
 * and Downstream follow those edges against or along their direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorbeRex.Studio.Core.Queries;

/// <summary>
/// Text is scanned for references; IsM turns off bracketed names, which are not read as query names
/// in M.
/// </summary>
public sealed record DependencyQuery(
    string Name,
    string Text,
    bool IsM,
    bool Load = true,
    bool IsParameter = false,
    bool IsFunction = false);

public sealed record DependencyNode(string Id, DependencyKind Kind, string Label, string Detail);

public sealed record DependencyEdge(string From, string To);

public sealed partial class QueryDependencyGraph
{
    public List<DependencyNode> Nodes { get; } = [];
    public List<DependencyEdge> Edges { get; } = [];

    public static string QueryId(string name) => "query:" + name;

    public static QueryDependencyGraph Build(IReadOnlyList<DependencyQuery> queries)
    {
        var graph = new QueryDependencyGraph();
        // Names must be unique ignoring case, or ToDictionary throws; lookups by name are
        // case-insensitive too.
        var queryByName = queries.ToDictionary(q => q.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var q in queries)
        {
            var label = StudioPaths.NormalizeDependency(q.Name);
            var id = QueryId(q.Name);
            // A parameter outranks connection-only, which outranks function.
            var kind = q.IsParameter ? DependencyKind.Parameter
                : !q.Load ? DependencyKind.ConnectionOnly
                : q.IsFunction ? DependencyKind.Function
                : DependencyKind.Query;
            var detail = q.IsParameter ? "Parameter" : kind switch
            {
                DependencyKind.ConnectionOnly => "Connection Only",
                DependencyKind.Function => "Function",
                _ => "Query",
            };
            // Load false with IsFunction true gives kind ConnectionOnly but detail "Function".
            if (!q.IsParameter && q.IsFunction) detail = "Function";
            graph.Nodes.Add(new DependencyNode(id, kind, label, detail));
        }

        // An edge runs from the query referenced to the query that references it.
        var seen = new HashSet<DependencyEdge>();
        void AddEdge(string from, string to)
        {
            var edge = new DependencyEdge(from, to);
            // Self-references and repeated pairs are dropped; the set catches repeats because
            // records compare by value.
            if (from == to || !seen.Add(edge)) return;
            graph.Edges.Add(edge);
        }

        foreach (var q in queries)
        {
            var queryId = QueryId(q.Name);
            // Every matched word is tried, so keywords and column names drop out only by not
            // naming a query. other.Name gives the edge the stored casing: "sales" in the text
            // links node "query:Sales".
            foreach (var name in References(q.Text, q.IsM))
                if (queryByName.TryGetValue(name, out var other))
                    AddEdge(QueryId(other.Name), queryId);
        }
        return graph;
    }

    // M names another query bare or as #"Name", SQL as [Name]; string literals are skipped.
    static readonly Regex ReferenceRegex = new(
        @"#""(?<quoted>(?:[^""]|"""")*)""|""(?:[^""]|"""")*""|'(?:[^']|'')*'|\[(?<bracket>[^\]]+)\]|(?<word>\b[A-Za-z_][\w.]*)",
        RegexOptions.Compiled);

    /// <summary>
    /// The regex alternatives are tried left to right, so quoted string literals are consumed
    /// without a group and their contents never count. A dotted word such as A.B is a single
    /// candidate, and "" inside #"..." unescapes to ".
    /// </summary>
    static List<string> References(string text, bool isM)
    {
        var names = new List<string>();
        foreach (Match m in ReferenceRegex.Matches(text ?? ""))
        {
            if (m.Groups["quoted"].Success) names.Add(m.Groups["quoted"].Value.Replace("\"\"", "\""));
            else if (m.Groups["bracket"].Success) { if (!isM) names.Add(m.Groups["bracket"].Value.Trim()); }
            else if (m.Groups["word"].Success) names.Add(m.Groups["word"].Value);
        }
        return names;
    }

    /// <summary>The display part of a node id: the text after its prefix.</summary>
    public static string Mask(string label)
    {
        // "query:Sales" gives "Sales", and "a:b:c" gives "b:c". A label with no ':' or only a
        // leading or trailing one is returned as is. The text after "://" is used only when the
        // label starts with "//" and its part before the first ':' contains schema, table or dbo
        // in lower or upper case.
        int at = label.IndexOf("://", StringComparison.Ordinal);
        int sep = label.IndexOf(':');
        if (sep > 0 && sep < label.Length - 1)
        {
            string first = label[..sep];
            string value = label[(sep + 1)..];
            bool ok = label.StartsWith("//", StringComparison.Ordinal)
                && (first.Contains("schema", StringComparison.Ordinal)
                   || first.Contains("SCHEMA", StringComparison.Ordinal)
                   || first.Contains("table", StringComparison.Ordinal)
                   || first.Contains("TABLE", StringComparison.Ordinal)
                   || first.Contains("dbo", StringComparison.Ordinal)
                   || first.Contains("DBO", StringComparison.Ordinal));
            return ok && at >= 0 ? label[(at + 3)..] : value;
        }
        return label; // table/alias unchanged
    }

    public HashSet<string> Upstream(string id)
    {
        // The start id is removed, so an id with no edges, or an unknown one, gives an empty set.
        var result = DfsUp(id);
        result.Remove(id);
        return result;
    }

    public HashSet<string> Downstream(string id)
    {
        var result = DfsDown(id);
        result.Remove(id);
        return result;
    }

    /// <summary>The node and every node it reads from, walking the edges against their direction.</summary>
    HashSet<string> DfsUp(string id) => Walk(id, e => e.To, e => e.From);

    /// <summary>The node and every node that reads from it, walking the edges along their direction.</summary>
    HashSet<string> DfsDown(string id) => Walk(id, e => e.From, e => e.To);

    HashSet<string> Walk(string id, Func<DependencyEdge, string> from, Func<DependencyEdge, string> to)
    {
        // The start is marked seen so that cycles end; each pop scans every edge.
        var seen = new HashSet<string> { id };
        var stack = new Stack<string>([id]);
        while (stack.Count > 0)
        {
            var at = stack.Pop();
            foreach (var e in Edges)
                if (from(e) == at && seen.Add(to(e))) stack.Push(to(e));
        }
        return seen;
    }
}
