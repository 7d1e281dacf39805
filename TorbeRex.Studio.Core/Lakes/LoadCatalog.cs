using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>A group's queries on disk: each query's code is its own <c>NAME.m</c> file beside the group's item.</summary>
public static class LoadCatalog
{
    /// <summary>The name of a project's home group.</summary>
    public const string GroupName = "LakeLoad";

    /// <summary>The name of a group's main query.</summary>
    public const string Main = "Main";

    /// <summary>Each query's code in <paramref name="folder"/>, by its name.</summary>
    public static IReadOnlyDictionary<string, string> ReadQueries(string folder) =>
        (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.m") : [])
            .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => File.ReadAllText(f).TrimEnd('\r', '\n'), StringComparer.OrdinalIgnoreCase);

    /// <summary>The group's queries (its files', and those its item.json weave lists), query name → file stem.</summary>
    public static IReadOnlyDictionary<string, string> GroupQueries(string folder)
    {
        // Names compare ignoring case, so a file main.m and a weave entry Main count as one query;
        // the file's spelling wins.
        Dictionary<string, string> all = ReadQueries(folder).Keys.ToDictionary(q => q, q => q, StringComparer.OrdinalIgnoreCase);
        // A missing item.json or one with no "this" object adds nothing; an item.json that is not
        // a JSON object throws from ReadJson.
        if (File.Exists(Path.Join(folder, "item.json")) && JsonFiles.ReadJson(Path.Join(folder, "item.json"))["this"] is JsonObject weave)
            foreach (KeyValuePair<string, JsonNode?> m in weave) all.TryAdd(m.Key, m.Key);
        return all;
    }

    /// <summary>Every query file of a project's groups (none of the project's own <c>.torberex</c> folder).</summary>
    internal static IEnumerable<string> QueryFiles(string projectFolder) =>
        Directory.EnumerateFiles(projectFolder, "*.m", SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(projectFolder, f).StartsWith(TorbeRexProject.FileName.TrimEnd('/')));
}

/// <summary>Reading and writing a group's JSON.</summary>
public static class JsonFiles
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII letters and characters such as &lt; and + unescaped, so
    /// written files read as typed.
    /// </summary>
    public static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The JSON object a file holds.</summary>
    public static JsonObject ReadJson(string path) =>
        JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException(path + " does not hold a JSON object.");

    /// <summary>
    /// Every written file ends with one newline.
    /// </summary>
    public static void WriteJson(string path, JsonElement json) => File.WriteAllText(path, JsonSerializer.Serialize(json, WriteOpts) + "\n");
}

/// <summary>What a deploy is told of a group.</summary>
public static class LakeDeploy
{
    /// <summary>A connection as a group's <c>dataSources</c> list holds it.</summary>
    public static JsonNode DataSourceJson(string name, string url, string provider) =>
        new JsonObject { ["name"] = name, ["url"] = url, ["provider"] = provider };
}
