using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorbeRex.Reports;

namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// A report page as it was copied: where it came from, its title and body, and the presets and descriptions
/// of its visuals.
/// </summary>
public sealed record CopiedPage(string Project, string Reports, string Page, string Title, string? Html)
{
    public bool Hidden { get; init; }
    public JsonObject? Presets { get; init; }
    public JsonObject? Descriptions { get; init; }
}

/// <summary>
/// A set of copied pages, as it is stored to be pasted elsewhere.
/// </summary>
public sealed record CopiedPages(IReadOnlyList<CopiedPage> Pages)
{
    /// <summary>
    /// The format name a set of copied pages is stored under.
    /// </summary>
    public const string Format = "TorbeRex.Pages";

    /// <summary>
    /// What the set is called where it is shown: the title of its one page, or how many pages it holds.
    /// </summary>
    public string Label => Pages.Count == 1 ? Pages[0].Title : $"{Pages.Count} pages";

    /// <summary>
    /// The set as JSON, under <see cref="Format"/>.
    /// </summary>
    public string ToJson()
    {
        // The presets and descriptions are cloned because a JsonNode can have only one parent.
        // Attaching the page's own objects would tie them to this array and make a second ToJson
        // throw.
        var pages = new JsonArray();
        foreach (var page in Pages)
        {
            pages.Add(new JsonObject
            {
                ["project"] = page.Project,
                ["reports"] = page.Reports,
                ["page"] = page.Page,
                ["title"] = page.Title,
                ["html"] = page.Html,
                ["hidden"] = page.Hidden,
                ["presets"] = page.Presets?.DeepClone(),
                ["descriptions"] = page.Descriptions?.DeepClone(),
            });
        }

        return new JsonObject { ["format"] = Format, ["pages"] = pages }.ToJsonString();
    }

    /// <summary>
    /// A set read back from <see cref="ToJson"/>, or <c>null</c> for text that is not one.
    /// </summary>
    public static CopiedPages? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            // The format name must match exactly. A non-string "format" makes GetValue throw
            // InvalidOperationException, which is caught below and gives null.
            if (root?["format"]?.GetValue<string>() != Format || root["pages"] is not JsonArray items) return null;

            var pages = new List<CopiedPage>();
            // Entries that are not objects are skipped. Missing strings become empty and a missing
            // "hidden" becomes false.
            foreach (var item in items.OfType<JsonObject>())
            {
                pages.Add(new CopiedPage(
                    item["project"]?.GetValue<string>() ?? string.Empty,
                    item["reports"]?.GetValue<string>() ?? string.Empty,
                    item["page"]?.GetValue<string>() ?? string.Empty,
                    item["title"]?.GetValue<string>() ?? string.Empty,
                    item["html"]?.GetValue<string>())
                {
                    Hidden = item["hidden"]?.GetValue<bool>() ?? false,
                    Presets = item["presets"]?.DeepClone() as JsonObject,
                    Descriptions = item["descriptions"]?.DeepClone() as JsonObject,
                });
            }

            return new CopiedPages(pages);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed JSON or values of the wrong kind give null instead of throwing.
            return null;
        }
    }
}

/// <summary>
/// A page that was put into a report folder, and where it came from.
/// </summary>
public sealed record ImportedPage(string Project, string From, string Page, string Title);

/// <summary>
/// What an import did: the pages it put in, the files it wrote and anything worth telling.
/// </summary>
public sealed record PageImportResult(IReadOnlyList<ImportedPage> Pages, IReadOnlyList<string> Files,
    IReadOnlyList<string> Notes);

/// <summary>
/// Copies report pages out of one report folder and into another.
/// </summary>
public static partial class PageImport
{
    /// <summary>
    /// A page of a report, read from disk wherever it can be read and from the rendered pages wherever it
    /// cannot, or <c>null</c> where there is no such page.
    /// </summary>
    public static CopiedPage? Of(ReportFolder from, string project, string page)
    {
        // The report named as the project's copy comes first, else the folder's first report.
        var reports = ProjectCatalog.Reports(from);
        var mine = reports.FirstOrDefault(r => ProjectCatalog.CopyNamed(r.Name, project)) ?? reports.FirstOrDefault();
        if (mine is null) return null;

        var rendered = ProjectCatalog.Pages(mine, page);
        // The rendered HTML is a JSON array with one entry per page. An entry's "html" string is
        // used when it has one, else its "text".
        var bodies = rendered.Html is null ? null : JsonDocument.Parse(rendered.Html)
            .RootElement.EnumerateArray()
            .Select(p => p.TryGetProperty("html", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString() ?? string.Empty
                : p.GetProperty("text").GetString() ?? string.Empty)
            .ToArray();

        var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (mine.Pbix is not null && PbitFile.DataModelSchema(mine.Pbix) is { } schema)
        {
            try
            {
                // Sections are taken by position, and a hidden section i marks "ReportSection{i}".
                // That mark only hides a page whose rendered name is exactly that.
                var pages = JsonNode.Parse(schema)?["sections"]?.AsArray()
                    .Where(s => s is not null).Cast<JsonNode>().ToArray() ?? Array.Empty<JsonNode>();
                for (var i = 0; i < pages.Length; i++)
                {
                    // "config" is itself JSON held in a string, so it is parsed a second time.
                    // Only the three visibility literals below count as hidden.
                    var dp = pages[i]!["config"]?.ToString() is { } cfg
                        && JsonNode.Parse(cfg)?["objects"]?["displayPreference"]?[0]?["properties"]?["visibility"]
                            ?["expr"]?["Literal"]?["Value"]?.GetValue<string>() is { } value
                        && (value == "'HideInReadingMode'" || value == "'HideInViewMode'" || value == "'HideInBoth'");
                    if (dp) hidden.Add($"ReportSection{i}");
                }
            }
            catch (JsonException)
            {
                // A package without a readable report layout marks no page as hidden.
            }
        }

        // The lookup ignores case. The same index serves both rendered.Pages and bodies, so the
        // two must stay in the same order.
        var index = -1;
        for (var n = 0; n < rendered.Pages.Count; n++)
        {
            if (string.Equals(rendered.Pages[n], page, StringComparison.OrdinalIgnoreCase)) { index = n; break; }
        }
        if (index < 0) return null;

        var folder = Path.Combine(mine.Path, "pages", rendered.Pages[index]);
        var label = Path.Combine(folder, "page.json");
        string? title = null, content = null;
        var presets = new JsonObject();
        var descriptions = new JsonObject();

        // Without a page.json, only the rendered body is kept, and there are no title, presets or
        // descriptions from disk.
        if (File.Exists(label))
        {
            // The layout carries the title above the content, so the content has to be cut back out
            // rather than passed along whole. A page whose content did not carry its title unchanged
            // keeps it where it is.
            var js = File.ReadAllText(label);
            // A page.json that is not an object throws out of this method. Only the hidden-page
            // block above catches JSON errors.
            var fields = JsonNode.Parse(js)?.AsObject()
                ?? throw new JsonException($"'{label}' is not a JSON object.");
            title = fields["displayName"]?.GetValue<string>();
            // Title "Sales" with extracted text "Sales Overview by region" gives content "Overview
            // by region". Content is then plain text, not the rendered HTML.
            if (title?.DecodeJsonEscapes() is { Length: > 0 } core
                && (bodies?[index] ?? string.Empty).ExtractText() is { Length: > 0 } extracted
                && extracted.StartsWith(core, StringComparison.Ordinal))
            {
                content = extracted[core.Length..].TrimStart(' ', '\t', '\r', '\n');
            }
            else
            {
                content = bodies?[index];
            }

            // The content extracted above is what a page is judged against, so the visuals have to be
            // read out after it, or their own text would count toward a verdict about the page.
            var visuals = Path.Combine(folder, "visuals");
            if (Directory.Exists(visuals))
            {
                foreach (var visual in Directory.EnumerateDirectories(visuals))
                {
                    var json = Path.Combine(visual, "visual.json");
                    if (!File.Exists(json)) continue;

                    var node = JsonNode.Parse(File.ReadAllText(json));
                    // A smart narrative the content does not reference by data-visual="name" is
                    // left out. With no content at all, it is kept.
                    if (node?["howCreated"]?.GetValue<string>() == "smartNarrative"
                        && content is not null && !content.Contains($"data-visual=\"{node["name"]?.GetValue<string>()}\"", StringComparison.Ordinal))
                        continue;

                    var preset = ReportColours.Copy(node?["visual"]?["visualContainerObjects"] as JsonObject);
                    // A visual with no colours of its own gets a drillthrough entry for each page
                    // the content links to, except the project's own copy.
                    if (ReportColours.Read(node).Count == 0 && content is not null)
                    {
                        foreach (var reference in LinkedPages(content))
                        {
                            if (!ProjectCatalog.CopyNamed(reference, project))
                                preset[reference] = new JsonObject { ["drillthrough"] = new JsonArray(new JsonObject()) };
                        }
                    }
                    // Only presets that are not empty are kept, keyed by the visual's folder name.
                    if (preset.Count > 0) presets[Path.GetFileName(visual)] = preset;

                    // A visual that shows its title but not its description keeps the title's text as its
                    // description.
                    var comments = node?["comments"]?["commentsContainerObjects"]?[0]?["properties"];
                    // The Literal values are compared as the strings "true" and "false".
                    if (comments?["title"]?["show"]?["expr"]?["Literal"]?["Value"]?.GetValue<string>() == "true"
                        && comments["description"]?["show"]?["expr"]?["Literal"]?["Value"]?.GetValue<string>() == "false"
                        && comments["title"]?["text"]?["expr"]?["Literal"]?["Value"]?.GetValue<string>()?.DecodeJsonEscapes()
                            is { Length: > 0 } titled)
                    {
                        descriptions[Path.GetFileName(visual)] = titled;
                    }
                }
            }
        }
        else if (rendered.Html is not null)
        {
            content = bodies?[index];
        }

        // A page with no displayName keeps its page name as its title.
        return new CopiedPage(
            Project: mine.Name,
            Reports: mine.Path,
            Page: rendered.Pages[index],
            Title: title ?? rendered.Pages[index],
            Html: content)
        {
            Hidden = hidden.Contains(rendered.Pages[index]),
            Presets = presets,
            Descriptions = descriptions,
        };
    }

    private readonly record struct Reference(int Start, int Length, string Value);

    /// <summary>
    /// The references a body makes, where a command has been given: <c>data-open="..."</c>,
    /// <c>data-tooltip-page="..."</c> and <c>data-drill-command="...drill(...)"</c>, each matched on the
    /// quoted part alone.
    /// </summary>
    public static IEnumerable<string> LinkedPages(string html)
    {
        foreach (var item in References(html))
        {
            // "&amp;" is decoded last, so "&amp;quot;" becomes "&quot;" and not '"'.
            yield return item.Value
                .Replace("&#39;", "'", StringComparison.Ordinal)
                .Replace("&quot;", "\"", StringComparison.Ordinal)
                .Replace("&amp;", "&", StringComparison.Ordinal);
        }
    }

    private static IEnumerable<Reference> References(string text)
    {
        // Only opening tags whose name starts with a lowercase letter are scanned. Closing tags
        // and comments never match.
        foreach (Match tag in Regex.Matches(text, @"<[a-z][^>]*>"))
        {
            foreach (var attribute in new[] { "data-open=\"", "data-tooltip-page=\"", "data-drill-command=\"" })
            {
                // Only the first occurrence of each attribute in a tag is read.
                var from = tag.Value.IndexOf(attribute, StringComparison.Ordinal);
                if (from < 0) continue;

                var start = from + attribute.Length;
                var end = tag.Value.IndexOf('"', start);
                if (end < 0) continue;

                var value = tag.Value[start..end];
                if (attribute != "data-drill-command=\"") { yield return new(tag.Index + start, end - start, value); continue; }

                // Each drill('Page') or drill("Page") call gives one reference. Its start is an
                // offset into the whole text.
                foreach (Match command in Regex.Matches(value, @"drill\(\s*(?:'([^']*)'|""([^""]*)"")"))
                {
                    var group = command.Groups[1].Success ? command.Groups[1] : command.Groups[2];
                    yield return new(tag.Index + start + group.Index, group.Length, group.Value);
                }
            }
        }
    }

    /// <summary>
    /// Puts pages of another project into a report folder of this one.
    /// </summary>
    public static PageImportResult Import(IReadOnlyList<CopiedPage> pages, ReportFolder to, string? after = null)
    {
        // A page whose name the folder (or a page pasted before it) already holds, and which is not named after
        // its project, comes in under its project's name instead, numbered where that is taken too.
        var names = to is null ? new HashSet<string>() : ProjectCatalog.Pages(to.Path).Pages.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every page's name is reserved as it is planned, so later pages see earlier ones.
        // "Overview" from project "Sales", when taken, becomes "Sales", then "Sales 2". A page
        // already named after its project keeps its name even when taken.
        var planned = pages
            .Select(p => new Planned(
                p,
                !names.Add(p.Page) && !string.Equals(p.Page, p.Project, StringComparison.OrdinalIgnoreCase)
                    ? Enumerable.Range(1, int.MaxValue).Select(n => n == 1 ? p.Project : $"{p.Project} {n}").First(names.Add)
                    : p.Page,
                p.Title)
            {
                Html = p.Html is null ? null : ProjectCatalog.RestoringReferences(p.Html),
            })
            .ToArray();

        // With no folder, the names above start empty, and nothing is written.
        if (to is null)
        {
            // Without a folder to write to, nothing is imported.
            return new(Array.Empty<ImportedPage>(), Array.Empty<string>(), Array.Empty<string>());
        }

        if (planned.Length == 0)
            return new(Array.Empty<ImportedPage>(), Array.Empty<string>(), Array.Empty<string>());

        var written = WriteImportedPages(planned.Select(p => (p.From, p.Name, p.Title, p.Html!)), to, after, "Import", overwrite: true)
            .Select(w => (w.Page, w.Folder))
            .ToList();

        // Zip pairs plans with written pages by position. This relies on one written page per
        // plan, in the same order.
        return new(
            planned.Zip(written, (p, w) => new ImportedPage(
                Project: p.From.Project,
                From: p.From.Reports,
                Page: w.Page,
                Title: p.Title ?? p.From.Page)).ToArray(),
            Array.Empty<string>(),
            Array.Empty<string>());
    }

    private sealed class Planned(CopiedPage from, string name, string? title)
    {
        public CopiedPage From { get; } = from;
        public string Name { get; } = name;
        public string? Title { get; } = title;
        public string? Html { get; set; }
    }
}
