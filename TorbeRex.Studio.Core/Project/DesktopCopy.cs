using System.IO.Compression;

namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// A copy of the rows Power BI Desktop holds: a folder with a file per table, named after it.
/// Also what a project's copies and shares leave behind, and taking a shared project out of its zip.
/// </summary>
public sealed class DesktopCopy(string folder)
{
    /// <summary>The project's report file (its report book).</summary>
    public const string ReportFile = "report.ddb";

    /// <summary>What stays on this computer: Power BI's local caches and settings, and the published record.</summary>
    public static IReadOnlyCollection<string> Exclude { get; } = [".pbi", "localSettings.json", "cache.abf", "published.json"];

    public string Folder => folder;

    /// <summary>The table files of the copy.</summary>
    public IEnumerable<string> Tables => Directory.Exists(folder) ? Directory.GetFiles(folder).Order() : [];

    /// <summary>Whether <paramref name="relative"/> (a path inside a project) is left behind by <see cref="Exclude"/>.</summary>
    internal static bool Excluded(string relative) =>
        relative.Split('/', '\\').Any(part => Exclude.Contains(part, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Takes the project out of the .openbimodel <paramref name="file"/> into a folder of its own under
    /// <paramref name="parent"/>'s <c>.openbimodel</c>, and returns the Power BI item at its top
    /// (.pbip, .pbix, .pbit or .model.tmsl), or <c>null</c> where it has none.
    /// </summary>
    public static string? Extract(string file, string parent)
    {
        // "Sales.openbimodel" extracts into parent/.openbimodel/Sales.
        var folder = Path.Combine(parent, ".openbimodel", Path.GetFileNameWithoutExtension(file));

        // ExtractToDirectory throws when a file it would write already exists, so an earlier
        // extraction is removed first.
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        ZipFile.ExtractToDirectory(file, folder);

        // Only top-level files are looked at. They are sorted so an archive holding several items
        // gives the same pick each time. ".model.tmsl" is matched on the whole name, because
        // GetExtension returns only ".tmsl".
        return Directory.GetFiles(folder).Order().FirstOrDefault(f =>
            Path.GetExtension(f).ToLowerInvariant() is ".pbip" or ".pbix" or ".pbit" || f.EndsWith(".model.tmsl", StringComparison.OrdinalIgnoreCase));
    }
}
