using System.Text.Json.Serialization;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>Where a query loads into: the lake, by the name its group calls it, and the table.</summary>
public sealed record LakeDestination(string Name, string Table);

/// <summary>Weaves one after another: the approaches a point of the trail was reached by.</summary>
public sealed record Weaves(IReadOnlyList<string> Names)
{
    /// <summary>
    /// A null left side counts as empty, so null + "a" gives ["a"]; the left side is never changed,
    /// each + builds a new list.
    /// </summary>
    public static Weaves operator +(Weaves? so, string weave) => new([.. so?.Names ?? [], weave]);
}

/// <summary>
/// An account of a change: whose it is (the person's, or the AI's), under which weave, and what
/// it came from (an edit, an extension, a reset).
/// </summary>
public sealed class Version
{
    /// <summary>
    /// JSON reading goes through this constructor, so the stored names must match account, weave
    /// and origin.
    /// </summary>
    [JsonConstructor]
    public Version(string account, string weave, string origin) => (Account, Weave, Origin) = (account, weave, origin);

    /// <summary>The account the explicit versions end on; a reset when it came from Tabular Editor.</summary>
    public Version(Exchange.Explicits all, bool fromTE)
        : this(all.All.LastOrDefault()?.People.LastOrDefault()?.Account ?? Exchange.StudioWeaves.Person,
            all.All.LastOrDefault()?.Weave ?? "", fromTE ? Exchange.StudioTrail.Reset : Edit) { }

    /// <summary>
    /// The origin of an ordinary edit, as opposed to a reset or an extension.
    /// </summary>
    public const string Edit = "edit";

    public string Account { get; }
    public string Weave { get; }
    public string Origin { get; }

    /// <summary>The same account, as it was at <paramref name="origin"/>.</summary>
    public Version Was(string origin) => new(Account, Weave, origin);

    /// <summary>Whether this account came from <paramref name="origin"/>.</summary>
    public bool From(string origin) => Origin == origin;
}

/// <summary>
/// An address: a group's place (<c>scheme:id</c>, parsed), or a point on a project's trail (whose
/// account it is, how many steps deep, the weaves it was reached by).
/// </summary>
public record struct Address
{
    /// <summary>
    /// A trail point for a version starts one step deep, under the version's weave, with the
    /// version as its person.
    /// </summary>
    public Address(Version v) : this() => (Person, Extensions, Steps) = (v, v.Weave, 1);

    /// <summary>
    /// A trail point with no person: only its weave and depth are set.
    /// </summary>
    public Address(string weave, int steps) : this() => (Extensions, Steps) = (weave, steps);

    public string? Scheme { get; init; }
    public string? File { get; init; }
    public string? Root { get; init; }
    public string? Workspace { get; init; }
    public string? Item { get; init; }
    public string? WorkspaceName { get; init; }
    public string? ItemName { get; init; }

    public Version? Person { get; init; }
    public int Steps { get; init; }
    public int ByStep { get; init; }
    public Weaves? ByApproach { get; init; }
    public string? Extensions { get; init; }

    /// <summary>
    /// A group's address: <c>file:///folder</c>, or <c>onelake://host/workspace/item</c>,
    /// <c>s3://bucket/workspace/item</c>. A text that is no address has no scheme.
    /// </summary>
    public static Address Parse(string text)
    {
        // A text that Uri cannot read as absolute gives default: every part null and Steps 0.
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? u)) return default;
        // Empty segments are dropped, so doubled or trailing slashes do not shift workspace and
        // item; each is unescaped, so %20 reads as a space.
        string[] seg = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        // Only the first two segments count; deeper path segments are ignored, and missing ones
        // stay null.
        string? workspace = seg.ElementAtOrDefault(0), item = seg.ElementAtOrDefault(1);
        return new()
        {
            Scheme = u.Scheme, File = u.IsFile ? u.LocalPath : null, Root = u.Host, Workspace = workspace, Item = item,
            WorkspaceName = workspace is null ? null : Path.GetFileNameWithoutExtension(workspace),
            ItemName = item is null ? null : Path.GetFileNameWithoutExtension(item),
        };
    }

    /// <summary>The point the next step links to: one step deeper.</summary>
    public Address Links() => this with { Steps = Steps + 1, ByStep = Steps };
}

/// <summary>A model note's mashup: the queries it holds by name, and its section document.</summary>
public sealed record ModelMashup(Dictionary<string, string>? Queries, string Document);

/// <summary>Where a model note links: the point of the lake load's trail.</summary>
public sealed record ModelLinks(Address? LakeLoad);

/// <summary>A project's model note, as its trail keeps it.</summary>
public sealed record Model(ModelMashup Mashup, ModelLinks Links)
{
    /// <summary>
    /// A new instance on each read: no queries, an empty document, no link.
    /// </summary>
    public static Model Empty => new(new(null, ""), new(null));
}

/// <summary>What a note's queries are against the groups: forgotten, waiting to be checked, stale.</summary>
public sealed record WeaveProblem(List<string> Forgot, List<string> Checks, List<string> Stale);
