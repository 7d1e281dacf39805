using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Studio.Core.Server;

/// <summary>
/// What the server holds for an item against what was last published
/// from here: the record and the server's versions of the item.
/// </summary>
public sealed record ServerNewer(PublishedTo? Published, IReadOnlyList<ServerItemVersion> Versions)
{
    /// <summary>Whether a version was made in the browser rather than published from a studio.</summary>
    public static bool InBrowser(ServerItemVersion v) => v.By is ServerChangeSource.WebView;

    /// <summary>The relationship between the published record and the server's
    /// latest version, in words.</summary>
    public string Says() => UI.Places.Relationship(Published, Latest);
    /// <summary>
    /// This is the highest N, whatever the order of the list. It is 0 when the server holds no
    /// version, which Relationship reads as "holds none".
    /// </summary>
    public int Latest => Versions.Count == 0 ? 0 : Versions.Max(v => v.N);
}

/// <summary>
/// What pulling a version into a project amounted to: the files added,
/// changed, removed, overwritten and kept, and the server's pages.
/// </summary>
public sealed record PullResult(int Version,
    IReadOnlyList<string> Added, IReadOnlyList<string> Changed, IReadOnlyList<string> Removed,
    IReadOnlyList<string> Overwritten, IReadOnlyList<string> Kept,
    Dictionary<string, string> ServerPages)
{
    /// <summary>
    /// True when any list has an entry, including Kept or Overwritten alone.
    /// </summary>
    public bool Any => Added.Count + Changed.Count + Removed.Count
        + Overwritten.Count + Kept.Count > 0;

    /// <summary>
    /// One phrase per non-empty list, in a fixed order: new, changed,
    /// removed, overwritten, kept. Empty when nothing changed.
    /// </summary>
    public string Says()
    {
        // Added 2 and Kept 1 give two phrases joined by ", ", with the new one first. When all
        // lists are empty the result is "".
        var says = new List<string>();
        if (Added.Count > 0) says.Add(Counts.InWords("new", Added.Count));
        if (Changed.Count > 0) says.Add(Counts.InWords("changed", Changed.Count));
        if (Removed.Count > 0) says.Add(Counts.InWords("removed", Removed.Count));
        if (Overwritten.Count > 0) says.Add(Counts.InWords("overwritten", Overwritten.Count));
        if (Kept.Count > 0) says.Add(Counts.InWords("kept", Kept.Count));
        return string.Join(", ", says);
    }
}
