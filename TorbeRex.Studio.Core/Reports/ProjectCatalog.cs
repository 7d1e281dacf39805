using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorbeRex.Reports;

/// <summary>
/// A folder of reports: a project folder holding <c>*.Report</c> folders, or a report's own folder
/// (the one holding <c>pages/</c>).
/// </summary>
public sealed record ReportFolder(string Path);

/// <summary>A report of a folder: its name, the folder holding its <c>pages/</c>, and its .pbix beside it if any.</summary>
public sealed record CatalogReport(string Name, string Path, string? Pbix);

/// <summary>A report's pages in order, and their rendered bodies (a JSON array of <c>html</c>/<c>text</c>) where there are any.</summary>
public sealed record CatalogPages(IReadOnlyList<string> Pages, string? Html);

/// <summary>The reports and pages a folder holds, as page import reads and writes them.</summary>
public static partial class ProjectCatalog
{
    /// <summary>The rendered body of a page, beside its <c>page.json</c>.</summary>
    public const string PageHtml = "page.html";

    /// <summary>The folder's reports: itself when it holds <c>pages/</c>, else each <c>*.Report</c> in it.</summary>
    public static IReadOnlyList<CatalogReport> Reports(ReportFolder from)
    {
        // A folder that holds pages/ itself, or under definition/, counts as one report, and its
        // *.Report subfolders are then not looked at.
        var own = PagesHolder(from.Path);

        // The trailing separator is trimmed so GetFileName gives the folder's name rather than an
        // empty string: "C:\p\Sales.Report\" gives "Sales.Report".
        var folders = own is not null
            ? [(Folder: from.Path.TrimEnd('\\', '/'), Pages: own)]
            : Directory.Exists(from.Path)
                ? Directory.GetDirectories(from.Path, "*.Report").Order().Select(f => (Folder: f, Pages: PagesHolder(f))).Where(f => f.Pages is not null).ToList()
                : [];

        return folders.Select(f =>
        {
            var name = System.IO.Path.GetFileName(f.Folder);
            // The ".Report" suffix is dropped in any case: "Sales.REPORT" gives "Sales". A
            // report's own folder without the suffix keeps its full name.
            name = name.EndsWith(".Report", StringComparison.OrdinalIgnoreCase) ? name[..^".Report".Length] : name;
            // The .pbix is looked for beside the report folder, in its parent: "C:\p\Sales.Report"
            // gives "C:\p\Sales.pbix".
            var pbix = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(f.Folder)!, name + ".pbix");

            return new CatalogReport(name, f.Pages!, File.Exists(pbix) ? pbix : null);
        }).ToList();
    }

    /// <summary>The folder holding a report's <c>pages/</c>: the report folder or its <c>definition</c>.</summary>
    private static string? PagesHolder(string folder) =>
        new[] { folder, System.IO.Path.Combine(folder, "definition") }.FirstOrDefault(f => Directory.Exists(System.IO.Path.Combine(f, "pages")));

    /// <summary>Whether a report called <paramref name="name"/> is <paramref name="project"/>'s, or a copy of it (<c> 2</c>, <c> 3</c>, ...).</summary>
    public static bool CopyNamed(string name, string project) =>
        name.Equals(project, StringComparison.OrdinalIgnoreCase)
        || (name.StartsWith(project + " ", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[(project.Length + 1)..], out _));

    /// <summary><paramref name="report"/>'s pages, with the rendered bodies when <paramref name="page"/> is one of them.</summary>
    public static CatalogPages Pages(CatalogReport report, string page)
    {
        var pages = PageOrder(report.Path);

        // There is one body path per page, in page order, so the rendered array lines up index for
        // index with Pages.
        var bodies = pages.Select(p => System.IO.Path.Combine(report.Path, "pages", p, PageHtml)).ToList();

        // Bodies are given only when the asked page is among them (in any case) and at least one
        // page.html exists. A page without one still takes its slot as {"text": ""}: pages A and
        // B, with only B rendered, give [{"text":""},{"html":...}].
        var html = pages.Contains(page, StringComparer.OrdinalIgnoreCase) && bodies.Any(File.Exists)
            ? new JsonArray(bodies.Select(b => (JsonNode)(File.Exists(b) ? new JsonObject { ["html"] = File.ReadAllText(b) } : new JsonObject { ["text"] = "" })).ToArray()).ToJsonString()
            : null;

        return new CatalogPages(pages, html);
    }

    /// <summary>The pages of every report under <paramref name="reportsPath"/>.</summary>
    public static CatalogPages Pages(string reportsPath) =>
        new(Reports(new ReportFolder(reportsPath)).SelectMany(r => PageOrder(r.Path)).ToList(), null);

    /// <summary>The page folders of a report in the order its <c>pages.json</c> gives, the rest after it by name.</summary>
    internal static List<string> PageOrder(string holder)
    {
        var folder = System.IO.Path.Combine(holder, "pages");
        // Page folders are sorted by name, which gives the order for those pages.json does not
        // list.
        var found = Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(f => System.IO.Path.GetFileName(f)).Order().ToList() : [];
        var order = System.IO.Path.Combine(folder, "pages.json");
        // pageOrder entries with no folder are dropped. A pages.json without pageOrder lists
        // nothing.
        var listed = File.Exists(order)
            ? JsonNode.Parse(File.ReadAllText(order))?["pageOrder"]?.AsArray().Select(p => p!.GetValue<string>()).Where(found.Contains).ToList() ?? []
            : [];

        // Listed pages come first, then the rest by name: folders A, B, C with pageOrder [C, A]
        // give C, A, B.
        return [.. listed, .. found.Except(listed)];
    }

    /// <summary>
    /// The body with its page references (<c>data-open</c>, <c>data-tooltip-page</c>,
    /// <c>data-drill-command</c>) given back the quotes and ampersands the rendering escaped.
    /// </summary>
    public static string RestoringReferences(string html) =>
        ReferenceAttribute().Replace(html, m => m.Groups[1].Value + m.Groups[2].Value.Replace("&#39;", "'").Replace("&amp;", "&") + "\"");

    /// <summary>
    /// Group 1 is the attribute with its opening quote, and group 2 is the value up to the next
    /// double quote. The replacement adds the closing quote back. "&amp;amp;" is undone last, so
    /// "&amp;amp;#39;" becomes "&amp;#39;" rather than "'".
    /// </summary>
    [GeneratedRegex(@"(data-(?:open|tooltip-page|drill-command)="")([^""]*)""")]
    private static partial Regex ReferenceAttribute();
}

/// <summary>The colours a visual sets for itself.</summary>
public static class ReportColours
{
    /// <summary>The groups of a visual's container objects that set a colour, copied.</summary>
    public static JsonObject Copy(JsonObject? visualContainerObjects)
    {
        var copy = new JsonObject();

        // Null objects are read as none, giving an empty copy.
        foreach (var (group, value) in visualContainerObjects ?? [])
        {
            // A group is kept whole when a colour sits anywhere inside it, and its other
            // properties come with it.
            if (Colours(value).Any())
            {
                // The value is cloned because a node that already has a parent cannot be added to
                // another object.
                copy[group] = value!.DeepClone();
            }
        }

        return copy;
    }

    /// <summary>Every colour a visual's own objects set.</summary>
    public static IReadOnlyList<string> Read(JsonNode? visual) => Colours(visual?["visual"]?["objects"]).ToList();

    /// <summary>
    /// Any property named "color", in any case, counts; its value is returned as JSON text and not
    /// searched further. Objects and arrays are searched at every depth.
    /// </summary>
    private static IEnumerable<string> Colours(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => p.Key.Equals("color", StringComparison.OrdinalIgnoreCase) && p.Value is not null
            ? [p.Value.ToJsonString()]
            : Colours(p.Value)),
        JsonArray a => a.SelectMany(Colours),
        _ => []
    };
}

/// <summary>Text as a report stores it.</summary>
public static partial class ReportText
{
    /// <summary>The text with its JSON escapes (<c>\n</c>, <c>\"</c>, <c>\u00e9</c>, ...) decoded.</summary>
    public static string DecodeJsonEscapes(this string s) =>
        JsonEscape().Replace(s, m => m.Groups[1].Success
            ? ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()
            : m.Groups[2].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", "b" => "\b", "f" => "\f", var c => c });

    /// <summary>A rendered page's own markup: what its <c>body</c> holds (all of it where there is none), trimmed.</summary>
    public static string ExtractText(this string html) =>
        (Body().Match(html) is { Success: true } body ? body.Groups[1].Value : html).Trim();

    [GeneratedRegex(@"\\u([0-9a-fA-F]{4})|\\([""\\/bfnrt])")]
    private static partial Regex JsonEscape();

    /// <summary>
    /// Singleline lets the body span lines. The match is greedy, so it runs to the last
    /// &lt;/body&gt;.
    /// </summary>
    [GeneratedRegex(@"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Body();
}
