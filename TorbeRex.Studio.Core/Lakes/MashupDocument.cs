using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Exchange;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>
/// A group's weave: its queries as section members. Their code comes from the group's own files;
/// the item's <c>this</c> keeps only each member's name, whether it is shared, and its attributes.
/// </summary>
public sealed class MashupDocument
{
    /// <summary>
    /// Kept in the order read or added; lookups by name ignore case and take the first match.
    /// </summary>
    private readonly List<MashupMember> members = new();

    /// <summary>Read the members an item's <c>this</c> lists; null is a weave with none.</summary>
    public void Parse(JsonNode? node)
    {
        // Parse drops every member, code included, so SetQueries must run after it.
        members.Clear();
        // A member with no "shared" counts as shared; its code stays empty until set.
        foreach (KeyValuePair<string, JsonNode?> m in node as JsonObject ?? new())
            members.Add(new()
            {
                Name = m.Key, Expression = "",
                Shared = (bool?)m.Value?["shared"] ?? true, Attributes = (string?)m.Value?["attributes"],
            });
    }

    /// <summary>Set each query's code (by name).</summary>
    public void SetQueries(IReadOnlyDictionary<string, string> queries)
    {
        // A name the weave does not list is added as a shared member.
        foreach (KeyValuePair<string, string> q in queries) SetQuery(q.Key, q.Value);
    }

    public MashupMember? Member(string name) =>
        members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A query's code; "" for one the weave does not hold.</summary>
    public string ReadQuery(string name) => Member(name)?.Expression ?? "";

    /// <summary>Set a query's code, adding it as a shared member when it is new.</summary>
    public void SetQuery(string name, string m)
    {
        // An existing member keeps the spelling of its name and its attributes; only its code
        // changes.
        if (Member(name) is { } member) member.Expression = m;
        else members.Add(new() { Name = name, Expression = m, Shared = true });
    }

    /// <summary>
    /// The query's own load is tried first; its «loads into» comment only when it has none.
    /// </summary>
    private static LakeDestination? Destination(MashupMember m) =>
        LakeLoad.LoadsInto(m.Expression, m.Name) ?? MashupParser.LoadsInto(m.Expression, m.Name);

    /// <summary>The queries that load into a lake.</summary>
    public IEnumerable<string> DestinationQueries() => members.Where(m => Destination(m) is not null).Select(m => m.Name);

    /// <summary>Where a query loads: its own load, else its «loads into» comment; with the problem of a catalog spelled in it.</summary>
    public DestinationInfo DestinationOf(string name)
    {
        MashupMember? m = Member(name);
        LakeDestination? to = m is null ? null : Destination(m);
        // With no destination, name and table are empty and the problem says so; otherwise the
        // problem is the first spelled catalog's, or null.
        return new(name, to ?? new("", ""), "", to is null ? "the query " + name + " loads into no lake"
            : LakeLoad.FirstCatalog(m!.Expression)?.Problem);
    }

    /// <summary>Take a query's destination off: its «loads into» comment and its leaf's load; the rest stays.</summary>
    public void ClearDestination(string name)
    {
        // The comment comes off first, then the load; a name the weave does not hold changes
        // nothing.
        if (Member(name) is { } m) m.Expression = LakeLoad.WithoutLoad(MashupParser.SetLoadsInto(m.Expression, name, null), name);
    }

    /// <summary>The item's <c>this</c>: each member's name, whether it is shared, and its attributes.</summary>
    public JsonNode ToJson()
    {
        // No code is written here; it lives in the query files.
        JsonObject j = new();
        foreach (MashupMember m in members)
            j[m.Name] = new JsonObject { ["shared"] = m.Shared, ["attributes"] = m.Attributes };
        return j;
    }
}
