using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Exchange;
using TorbeRex.Studio.Core.Lakes;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Project;

/// <summary>A project's exported mashup: each query's code by its name, null for one it does not hold.</summary>
public sealed record ExportedMashup(string Folder)
{
    /// <summary>
    /// A query maps to the file "&lt;query&gt;.m" in Folder, named exactly as given; a missing file
    /// reads as null.
    /// </summary>
    public string? this[string query] => File.Exists(Path.Join(Folder, query + ".m")) ? File.ReadAllText(Path.Join(Folder, query + ".m")) : null;
}

/// <summary>The project's own copy of its load code, kept in <c>.torberex/mashup</c>, and the approaches on its trail.</summary>
public sealed partial class StudioProject
{
    /// <summary>The folder (under <c>.torberex</c>) the project's exported mashup is in.</summary>
    public const string Group = "mashup";

    /// <summary>
    /// FileName already ends in a slash, which Path.Join keeps without adding another: ("p",
    /// ".torberex/", "mashup") gives "p/.torberex/mashup".
    /// </summary>
    private static string Exported(string projectFolder, string group) => Path.Join(projectFolder, TorbeRexProject.FileName, group);

    /// <summary>Export one query: its group file's code, copied into the project's mashup (taken out when no group holds it).</summary>
    public static void PutOneQuery(string projectFolder, string query)
    {
        string to = Path.Join(Exported(projectFolder, Group), query + ".m");
        // Group files are matched on their name without extension, ignoring case; the first match
        // in LoadCatalog's order wins.
        if (LoadCatalog.QueryFiles(projectFolder).FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), query, StringComparison.OrdinalIgnoreCase)) is { } from)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // Overwrites an earlier export, so the copy always follows the group file.
            File.Copy(from, to, true);
        }
        else if (File.Exists(to)) File.Delete(to);
    }

    /// <summary>A query's code as the project's <paramref name="group"/> exported it; null when it holds none.</summary>
    public static string? ReadQuery(string projectFolder, string group, string query) => new ExportedMashup(Exported(projectFolder, group))[query];

    /// <summary>The project's exported mashup; null before anything is exported.</summary>
    public static ExportedMashup? ReadExportedMashup(string projectFolder) =>
        System.IO.Directory.Exists(Exported(projectFolder, Group)) ? new(Exported(projectFolder, Group)) : null;

    /// <summary>Export the model note's queries beside the project's own.</summary>
    public static void LoadBesides(string projectFolder, Model project)
    {
        System.IO.Directory.CreateDirectory(Exported(projectFolder, Group));
        // A null query map exports nothing. Existing files of the same name are overwritten, and
        // files for other queries stay.
        foreach (KeyValuePair<string, string> q in project.Mashup.Queries ?? new())
            File.WriteAllText(Path.Join(Exported(projectFolder, Group), q.Key + ".m"), q.Value);
    }

    /// <summary>Record on the trail the approaches and the versions they stand for; with the clock checked, never before the trail's last entry.</summary>
    public static void RecordApproaches(string projectFolder, Weaves approaches, Explicits versions, bool checkClock)
    {
        // Round-trip UTC text has a fixed width, so comparing it ordinally orders it by time, as
        // long as the trail's times were written the same way.
        string now = DateTimeOffset.UtcNow.ToString("o");
        // With no earlier entry, last is null, and CompareOrdinal puts null first, so now is used.
        string? last = StudioTrail.List(StudioTrail.Read(projectFolder), "approaches").LastOrDefault()?["time"]?.GetValue<string>();
        StudioTrail.Append(projectFolder, "approaches", new JsonObject
        {
            ["approaches"] = new JsonArray(approaches.Names.Select(n => (JsonNode?)n).ToArray()),
            ["versions"] = new JsonArray(versions.All.Select(v => (JsonNode?)new JsonObject { ["weave"] = v.Weave, ["step"] = v.Step }).ToArray()),
            ["time"] = checkClock && string.CompareOrdinal(last, now) > 0 ? last : now,
        });
    }
}
