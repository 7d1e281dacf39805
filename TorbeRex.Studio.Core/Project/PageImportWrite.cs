using System.Text.Json.Nodes;
using TorbeRex.Reports;

namespace TorbeRex.Studio.Core.Project;

/// <summary>A page written into a report folder: its name and its folder.</summary>
public sealed record WrittenPage(string Page, string Folder);

public static partial class PageImport
{
    /// <summary>
    /// Writes <paramref name="pages"/> into <paramref name="to"/>'s first report (or its own <c>pages/</c>):
    /// each page's folder copied from where it came from, renamed and retitled, with its body beside it,
    /// placed in the page order after <paramref name="after"/> (at the end where it is not there).
    /// </summary>
    private static List<WrittenPage> WriteImportedPages(IEnumerable<(CopiedPage From, string Name, string? Title, string Html)> pages,
        ReportFolder to, string? after, string reason, bool overwrite)
    {
        // Pages go into the folder's first report, or into the folder itself where it has none.
        var holder = ProjectCatalog.Reports(to).FirstOrDefault()?.Path ?? to.Path;
        var order = ProjectCatalog.PageOrder(holder);
        // With order [A, B, C] and after "B", at is 2. An unknown or null "after" appends at the
        // end.
        var at = after is not null && order.IndexOf(after) is >= 0 and var i ? i + 1 : order.Count;
        var written = new List<WrittenPage>();

        foreach (var (from, name, title, html) in pages)
        {
            var folder = Path.Combine(holder, "pages", name);

            // A page already there under the name is replaced (the import always overwrites).
            if (Directory.Exists(folder))
            {
                // The old folder goes entirely, so files of the replaced page do not linger beside
                // the copy.
                Directory.Delete(folder, recursive: true);
            }

            // A missing source still leaves an empty page folder.
            CopyFolder(Path.Combine(from.Reports, "pages", from.Page), folder);

            var label = Path.Combine(folder, "page.json");
            var page = File.Exists(label) ? JsonNode.Parse(File.ReadAllText(label))!.AsObject() : new JsonObject();

            page["name"] = name;
            page["displayName"] = title ?? name;
            // Annotations are replaced, not added to: the page keeps one marker of its origin,
            // project/page.
            page["annotations"] = new JsonArray(new JsonObject { ["name"] = "TorbeRex." + reason, ["value"] = $"{from.Project}/{from.Page}" });

            File.WriteAllText(label, page.ToJsonString());
            File.WriteAllText(Path.Combine(folder, ProjectCatalog.PageHtml), html);

            // With order [A, X, B, C], at 3 and X being written again: X sat before at, so at
            // becomes 2. Removing X gives [A, B, C], and inserting it gives [A, B, X, C]. at++
            // puts the next page right after it.
            if (order.IndexOf(name) is >= 0 and var was && was < at) at--;
            order.Remove(name);
            order.Insert(Math.Min(at++, order.Count), name);
            written.Add(new WrittenPage(name, folder));
        }

        // pages.json is rewritten holding only pageOrder.
        File.WriteAllText(Path.Combine(holder, "pages", "pages.json"),
            new JsonObject { ["pageOrder"] = new JsonArray(order.Select(p => (JsonNode)p!).ToArray()) }.ToJsonString());

        return written;
    }

    /// <summary>Copies <paramref name="from"/> and all under it to <paramref name="to"/>, when it exists; makes <paramref name="to"/> either way.</summary>
    internal static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);

        if (!Directory.Exists(from))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Subfolders are kept by the relative path, and files already in the target are
            // overwritten.
            File.Copy(file, target, overwrite: true);
        }
    }
}
