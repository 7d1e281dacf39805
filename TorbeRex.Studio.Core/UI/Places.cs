using TorbeRex.Studio.Core.Server;

namespace TorbeRex.Studio.Core.UI;

/// <summary>Where an item stands, in words.</summary>
public static class Places
{
    /// <summary>The published record against the server's latest version of the item (0: the server holds none).</summary>
    public static string Relationship(PublishedTo? published, int latest) => (published, latest) switch
    {
        (null, 0) => "Not published",
        (null, _) => $"Version {latest} is on the server; nothing was published from here",
        (_, 0) => $"{published.Shown}: version {published.Version} was published from here, but the server holds no version",
        _ when latest > published.Version => $"{published.Shown}: the server has version {latest}, newer than version {published.Version} published from here",
        _ when latest == published.Version => $"{published.Shown}: up to date with version {latest} on the server",
        _ => $"{published.Shown}: version {published.Version} was published from here; the server's latest is {latest}",
    };
}
