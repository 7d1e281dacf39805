using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorbeRex.Connections;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Project;

/// <summary>A file of a project: the top folder it is under (empty at top) and its path inside the project.</summary>
public sealed record ProjectFile(string Group, string Name);

/// <summary>A report page put up for review, and its section.</summary>
public sealed record ReviewPage(string Name, string Section);

/// <summary>
/// The pages of a project's report: its review pages, each page's name by section or name, each
/// name's section, and the hidden pages by name.
/// </summary>
public sealed record ReportLayout(
    IReadOnlyList<ReviewPage> ReviewPages,
    IReadOnlyDictionary<string, string> PageNames,
    IReadOnlyDictionary<string, string> PageSection,
    List<string> HiddenPages);

/// <summary>
/// A project on disk: a folder holding <see cref="TorbeRexProject.FileName"/>, its model, its
/// report and its data.
/// </summary>
public sealed partial class StudioProject
{
    /// <summary>
    /// Instances come from Open or Create, which pass a full path.
    /// </summary>
    private StudioProject(string directory, string name)
    {
        Directory = directory;
        Name = name;
    }

    public string Name { get; }

    public string? Directory { get; }

    /// <summary>The project held in <paramref name="folder"/>.</summary>
    public static StudioProject Open(string folder)
    {
        var full = Path.GetFullPath(folder);

        // The marker is a folder, so it is checked with Directory.Exists rather than File.Exists.
        if (!System.IO.Directory.Exists(Path.Combine(full, TorbeRexProject.FileName)))
        {
            throw new ArgumentException($"{folder} is not a project: it has no {TorbeRexProject.FileName}.");
        }

        var file = Path.Combine(full, TorbeRexProject.FileName, "project.json");
        // With no project.json, or no "name" in it, the folder's own name is used.
        var name = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?["name"]?.GetValue<string>() : null;

        return new StudioProject(full, name ?? Path.GetFileName(full));
    }

    /// <summary>Makes <paramref name="folder"/> a project called <paramref name="name"/>.</summary>
    public static StudioProject Create(string folder, string name)
    {
        var full = Path.GetFullPath(folder);

        // CreateDirectory does nothing on an existing marker; project.json is always rewritten
        // with the given name.
        System.IO.Directory.CreateDirectory(Path.Combine(full, TorbeRexProject.FileName));
        File.WriteAllText(Path.Combine(full, TorbeRexProject.FileName, "project.json"), new JsonObject { ["name"] = name }.ToJsonString());

        return new StudioProject(full, name);
    }

    /// <summary>Every file of the project.</summary>
    public IEnumerable<ProjectFile> Files => Directory is null
        ? []
        : System.IO.Directory.EnumerateFiles(Directory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(Directory, file).Replace('\\', '/'))
            .Select(name => new ProjectFile(name.Contains('/') ? name[..name.IndexOf('/')] : "", name));

    /// <summary>Table → source, as the project's source catalog records them.</summary>
    public IReadOnlyList<(string Table, string Source)> Sources => Directory is null
        ? []
        : TorbeRexSourceCatalog.Load(Directory).Tables.Select(t => (t.Table, t.Source)).ToList();

    /// <summary>
    /// Table → source, for what the model's own partitions read: the first quoted argument of a
    /// source function (<c>File.Contents("...")</c>, <c>Sql.Database("...")</c>, ...).
    /// </summary>
    public IEnumerable<(string Table, string Source)> SourcesKeeping()
    {
        if (Directory is null)
        {
            yield break;
        }

        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*", SearchOption.AllDirectories))
        {
            // A .tmdl file gives at most one pair: its first "table" line and the first source
            // call anywhere in the file.
            if (file.EndsWith(".tmdl", StringComparison.OrdinalIgnoreCase))
            {
                var text = File.ReadAllText(file);

                if (TmdlTable().Match(text) is { Success: true } table && SourceIn(text) is { } source)
                {
                    // Group 2 is the name without quotes: "table 'Sales Data'" gives "Sales Data";
                    // the back-reference means a quote must close as it opens.
                    yield return (table.Groups[2].Value, source);
                }
            }
            else if (file.EndsWith("model.bim", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".model.tmsl", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var table in ModelIn(JsonNode.Parse(File.ReadAllText(file)))?["tables"]?.AsArray() ?? [])
                {
                    // A source expression may be stored as an array of lines; they are joined with
                    // "\n" before matching.
                    var expressions = table?["partitions"]?.AsArray()
                        .Select(partition => partition?["source"]?["expression"])
                        .Select(e => e is JsonArray lines ? string.Join("\n", lines) : e?.GetValue<string>());

                    // The first partition whose expression holds a source call gives the table's
                    // source.
                    if (expressions?.Select(e => e is null ? null : SourceIn(e)).FirstOrDefault(s => s is not null) is { } source)
                    {
                        yield return (table!["name"]!.GetValue<string>(), source);
                    }
                }
            }
        }
    }

    /// <summary>The <c>model</c> object of a model.bim or TMSL document, wherever it is nested.</summary>
    internal static JsonObject? ModelIn(JsonNode? node) => node switch
    {
        JsonObject o when o["model"] is JsonObject model => model,
        JsonObject o => o.Select(p => ModelIn(p.Value)).FirstOrDefault(m => m is not null),
        _ => null
    };

    private static string? SourceIn(string expression) =>
        SourceCall().Match(expression) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>The report's layout: its <c>report.json</c>, under the project's own report folder or the first there is.</summary>
    public ReportLayout Layout
    {
        get
        {
            // The report named after the project is tried first; FirstOrDefault(File.Exists) skips
            // it when it is missing and takes the first report.json found anywhere.
            var report = Directory is null
                ? null
                : new[] { Path.Combine(Directory, Name + ".Report", "report.json") }
                    .Concat(System.IO.Directory.EnumerateFiles(Directory, "report.json", SearchOption.AllDirectories))
                    .FirstOrDefault(File.Exists);

            // Case-insensitive, so PageNamed finds a page by any casing of its name or section.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var hidden = new List<string>();

            foreach (var section in report is null ? [] : JsonNode.Parse(File.ReadAllText(report))?["sections"]?.AsArray() ?? [])
            {
                var id = section?["name"]?.GetValue<string>() ?? "";
                var shown = section?["displayName"]?.GetValue<string>() ?? id;

                // Both the section id and the display name map to the display name; a later
                // section with the same display name overwrites the earlier one's section.
                names[id] = shown;
                names[shown] = shown;
                sections[shown] = id;

                // A hidden page says so in its config: "visibility": 1.
                if (section?["config"]?.GetValue<string>() is { } config && JsonNode.Parse(config)?["visibility"]?.GetValue<int>() == 1)
                {
                    // "config" is itself a JSON string, so it is parsed a second time to read
                    // "visibility".
                    hidden.Add(shown);
                }
            }

            // No review pages until something makes them.
            return new ReportLayout(
                [],
                names,
                sections,
                hidden);
        }
    }

    /// <summary>The name of the page <paramref name="page"/> names by its name or its section.</summary>
    public string PageNamed(string page) => Layout.PageNames.TryGetValue(page, out var name) ? name : page;

    /// <summary>
    /// Multiline, so "^" and "$" match each line: a line that is only "table &lt;name&gt;", with
    /// the name optionally in single quotes.
    /// </summary>
    [GeneratedRegex(@"^table\s+('?)(.+?)\1\s*$", RegexOptions.Multiline)]
    private static partial Regex TmdlTable();

    /// <summary>
    /// Captures the first double-quoted argument, which cannot contain a quote:
    /// File.Contents("C:\data\sales.csv") gives C:\data\sales.csv.
    /// </summary>
    [GeneratedRegex(@"\w+\.(?:Contents|Files|Database|Databases|Workbook)\(\s*""([^""]+)""")]
    private static partial Regex SourceCall();
}
