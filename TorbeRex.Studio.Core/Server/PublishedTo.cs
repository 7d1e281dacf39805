using System.Security.Cryptography;
using System.Text.Json;
using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Studio.Core.Server;

/// <summary>
/// <c>.torberex/published.json</c> — a record that says where an item
/// was published to: server, workspace, item, version, when, and the
/// report pages as they stood at that moment.
/// </summary>
public sealed record PublishedTo(
    string Server,
    string Workspace,
    string? Item,
    int Version,
    DateTimeOffset At,
    Dictionary<string, string> Pages,
    string? Name = null)
{
    /// <summary>The file, where the item's own record lives — the owner's <c>.torberex/</c>.</summary>
    public const string FileName = "published.json";

    /// <summary>What the item is called where it is shown: the server-side name where known.</summary>
    public string Shown => Name ?? Item ?? Workspace;

    /// <summary>
    /// The record sits straight in the project's Owner folder. Read and Write both go through this
    /// path, so they always agree on where it is.
    /// </summary>
    public static string PathOf(StudioProject project) => Path.Combine(project.Owner, FileName);

    /// <summary>
    /// Reads the record. Nothing published: <c>null</c>, which is not
    /// an error.
    /// </summary>
    public static PublishedTo? Read(StudioProject project)
    {
        var path = PathOf(project);
        if (!File.Exists(path)) return null;
        var record = JsonSerializer.Deserialize<PublishedTo>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A file holding only the JSON literal null reads like no file at all: nothing published.
        if (record is null) return null;

        // A record without a name, on a known server, takes the project's name.
        if (record.Name is null && StudioSettings.Load().Server!.Contains(record.Server))
            return record with { Name = project.Name };

        return record;
    }

    /// <summary>
    /// The pages in a reports folder: one entry per report folder that
    /// holds a <c>definition.json</c>, keyed by the folder's name, with a
    /// hash of that definition — so two readings differ exactly where a
    /// report was changed, added or removed.
    /// </summary>
    public static Dictionary<string, string> PagesOf(string reportsFolder)
    {
        // Ordinal keys, so folder names that differ only in case are separate pages.
        var pages = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(reportsFolder)) return pages;
        foreach (var folder in Directory.EnumerateDirectories(reportsFolder))
        {
            var definition = Path.Combine(folder, "definition.json");
            if (!File.Exists(definition)) continue;
            // Hashes the raw bytes, so any edit, even to white space, changes the entry. A folder
            // without definition.json is not a page.
            pages[Path.GetFileName(folder)] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(definition)));
        }
        return pages;
    }

    public void Write(StudioProject project)
    {
        var path = PathOf(project);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Property names are written as declared. Read matches them case-insensitively, so a file
        // with camelCase names reads too.
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
