using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeRex.Reports;
using TorbeRex.Storage;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Project;

/// <summary>What a project could write into a binary (a .openbimodel): the items it can share.</summary>
public sealed record ProjectBinary(IReadOnlyList<ShareItem> Shared);

/// <summary>What <see cref="ShareZip.Write"/> wrote.</summary>
public sealed record ShareZipResult(string File, long Bytes, int Entries, ShareManifest Manifest);

public sealed partial class StudioProject
{
    /// <summary>
    /// The items of the project folder's top, each with its files but <paramref name="exclude"/>'s; a data
    /// folder is labelled by <paramref name="rowsLabel"/> (<see cref="ParquetReader.RowsLabel"/>) with its parquet rows.
    /// </summary>
    public ProjectBinary BinaryWrite(string? rowsLabel, IReadOnlyCollection<string> exclude)
    {
        var items = new List<ShareItem>();

        // A project without a directory shares nothing; items come in name order.
        foreach (var entry in (Directory is null ? [] : System.IO.Directory.GetFileSystemEntries(Directory)).Order())
        {
            // Trimmed so GetFileName returns a folder's own name rather than "".
            var name = Path.GetFileName(entry.TrimEnd('\\', '/'));

            // Only top-level names are matched, by the collection's own comparison.
            if (exclude.Contains(name))
            {
                continue;
            }

            var files = FilesOf(entry);
            var kind = KindOf(name);
            // rowsLabel is a composite format: {0} gets the item's name and {1} the total rows
            // across its parquet files.
            var label = kind is ShareKind.Analytics && rowsLabel is not null
                ? string.Format(rowsLabel, name, files.Where(f => f.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase)).Sum(ParquetReader.Rows))
                : name;

            // The model goes always, and the .pbip, or the .pbix or .pbit with its .pbir, that opens it.
            var required = kind is ShareKind.Model || Path.GetExtension(name).ToLowerInvariant() is ".pbip" or ".pbix" or ".pbit" or ".pbir";

            // Size and file count cover only the files FilesOf keeps, not the excluded ones.
            items.Add(new ShareItem(name, label, kind, files.Sum(f => new FileInfo(f).Length), files.Count, required)
            {
                FullPath = entry,
                Reason = required ? ProjectShare.AlwaysModel : null
            });
        }

        return new ProjectBinary(items);
    }

    /// <summary>The files of a top item (itself, or all under it) but those <see cref="DesktopCopy.Exclude"/> leaves behind.</summary>
    internal List<string> FilesOf(string entry) =>
        (File.Exists(entry) ? [entry] : System.IO.Directory.GetFiles(entry, "*", SearchOption.AllDirectories))
        .Where(f => !DesktopCopy.Excluded(Path.GetRelativePath(Directory!, f))).Order().ToList();

    private static ShareKind KindOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        _ when name + "/" == TorbeRexProject.FileName || name.EndsWith(".model.tmsl", StringComparison.OrdinalIgnoreCase) => ShareKind.Model,
        ".semanticmodel" => ShareKind.Model,
        ".report" => ShareKind.Reports,
        ".pbip" or ".pbix" or ".pbit" or ".ddb" => ShareKind.PowerBi,
        _ => name.Equals("data", StringComparison.OrdinalIgnoreCase) ? ShareKind.Analytics : ShareKind.Own
    };
}

/// <summary>Which review pages a share takes.</summary>
public static class ShareReview
{
    /// <summary>The review pages named in <paramref name="include"/>, and the rest, which stay here (all of them without a list).</summary>
    public static (List<string> Included, List<string> LeftOut) Split(IReadOnlyList<ReviewPage> reviewPages, IReadOnlyCollection<string>? include)
    {
        // Without a list nothing is included and every review page is left out; names match
        // case-insensitively.
        var included = reviewPages.Select(r => r.Name).Where(name => include?.Contains(name, StringComparer.OrdinalIgnoreCase) == true).ToList();

        // Except is case-sensitive and drops duplicates, so a repeated page name is listed once.
        return (included, reviewPages.Select(r => r.Name).Except(included).ToList());
    }
}

public static class ReviewPages
{
    /// <summary>The review pages called by one of <paramref name="names"/>.</summary>
    public static IReadOnlyList<ReviewPage> Filter(IReadOnlyList<ReviewPage> reviewPages, List<string> names) =>
        reviewPages.Where(r => names.Contains(r.Name, StringComparer.OrdinalIgnoreCase)).ToList();
}

/// <summary>Writes a .openbimodel: the project's chosen items, its marker and its <see cref="ProjectShare.ManifestName"/>.</summary>
public static class ShareZip
{
    /// <summary>
    /// Manifest property names are written camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Writes <paramref name="file"/> with the required items and those <paramref name="include"/> names (the data
    /// only with <paramref name="data"/>). The report leaves out the review pages not in <paramref name="pages"/>
    /// and the hidden pages not in <paramref name="hiddenIncluded"/>.
    /// </summary>
    public static ShareZipResult Write(StudioProject p, IReadOnlyList<ShareItem> items, int sharedCount, Func<string, bool> include, bool data,
        string file, string sharedBy, string studio, string? note, List<string> pages, List<string> hiddenIncluded, int reviewPageCount)
    {
        var layout = p.Layout;
        var review = layout.ReviewPages.Select(r => r.Name).ToList();
        // Left out: review pages not chosen, plus hidden pages that are neither review pages nor
        // chosen. Both checks here are case-sensitive.
        var pagesLeftOut = review.Except(pages)
            .Concat(layout.HiddenPages.Where(h => !review.Contains(h) && !hiddenIncluded.Contains(h))).ToList();
        // Every page left out must be a key of PageSection, or the lookup throws.
        var sections = pagesLeftOut.Select(page => layout.PageSection[page]).ToHashSet();
        var written = new List<string>(sharedCount);
        var leftOut = new List<string>();
        // Starts at 1 for the project marker written first.
        var entries = 1;
        ShareManifest manifest;

        // ZipFile.Open in Create mode fails on an existing file, so any earlier file is removed
        // first.
        File.Delete(file);

        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            // The marker goes in as a bare entry, with no contents.
            zip.CreateEntry(TorbeRexProject.FileName);

            foreach (var item in items)
            {
                // The data switch overrides both Required and include: with data false, Analytics
                // never goes in.
                if (!(item.Required || include(item.Name)) || (item.Kind is ShareKind.Analytics && !data))
                {
                    leftOut.Add(item.Name);
                    continue;
                }

                written.Add(item.Name);

                foreach (var path in p.FilesOf(item.FullPath))
                {
                    // Entry names are relative to the project folder and use '/'.
                    var name = Path.GetRelativePath(p.Directory!, path).Replace('\\', '/');

                    // Layout files are parsed and rewritten only when there are pages to drop;
                    // otherwise every file goes in byte for byte.
                    if (sections.Count > 0 && ReportLayouts.IsLayoutFile(path) && JsonNode.Parse(File.ReadAllText(path))?["sections"] is JsonArray all)
                    {
                        // Pages left out go from the report itself, not just from the list.
                        foreach (var section in all.Where(s => sections.Contains(s?["name"]?.GetValue<string>() ?? "")).ToList())
                        {
                            // The matches were copied to a list first, so removing does not change
                            // the array while it is being walked.
                            all.Remove(section);
                        }

                        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                        // Root writes the whole layout document, not just its sections array.
                        writer.Write(all.Root.ToJsonString());
                    }
                    else
                    {
                        zip.CreateEntryFromFile(path, name);
                    }

                    entries++;
                }
            }

            if (review.Count > pages.Count)
            {
                // With 5 review pages and 2 chosen, this reads "3 of 5 review pages".
                leftOut.Add($"{reviewPageCount - pages.Count} of {reviewPageCount} review pages");
            }

            var snapshot = Path.Combine(p.Directory!, TorbeRexSnapshotManifest.FileName);
            // Written last, once leftOut is complete; the snapshot time is recorded only when the
            // data is shared.
            manifest = new ShareManifest(1, p.Name, sharedBy, DateTimeOffset.UtcNow, studio, data,
                data && File.Exists(snapshot) ? File.GetLastWriteTimeUtc(snapshot) : null,
                p.Sources.Select(s => s.Source).Distinct().ToList(), ProjectShare.FileSources(p),
                [.. leftOut, .. pagesLeftOut.Select(page => "page: " + page)], note);

            using (var writer = new StreamWriter(zip.CreateEntry(ProjectShare.ManifestName).Open()))
            {
                writer.Write(JsonSerializer.Serialize(manifest, Options));
            }

            entries++;
        }

        // Read after the archive is disposed, so the length is the finished file's.
        return new ShareZipResult(file, new FileInfo(file).Length, entries, manifest);
    }
}
