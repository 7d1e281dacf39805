using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>A lake a .LakeLoad declares — by the <c>name</c> it is called and the URL it points at.</summary>
public sealed record LakeRef(string Name, string Url);

/// <summary>
/// A <c>.LakeLoad</c> query group. In a PowerBI project it is a bi-dir
/// <c>.SemanticModel/definition/tables/NAME.json</c>; in a plain folder it is
/// <c>Name.LakeLoad/item.json + Name.m</c>. Either way it carries the lakes it loads into, the
/// connections it reads from, and the queries — each query's own code its own file, beside this one.
/// </summary>
public sealed partial class LakeLoadItem
{
    /// <summary>Suffix a plain project's group folders carry, so TE recognises them as groups.</summary>
    public const string Suffix = ".LakeLoad";

    /// <summary>The folder the group lives in.</summary>
    public string Folder { get; }

    /// <summary>The group's name — the Query Group name on disk.</summary>
    public string Name { get; set; }

    /// <summary>The lakes this group loads into (its own list, shared with no other group).</summary>
    public List<LakeRef> Lakes { get; }

    /// <summary>The connections this group reads from (its <c>dataSources</c>, shared by its queries).</summary>
    public JsonArray DataSources { get; set; }

    /// <summary>The <c>definition/tables/NAME.json</c>'s other properties (annotations, and such).</summary>
    public JsonObject Other { get; }

    /// <summary>The weave — each declared copy of the lakes' mashup, self-contained and sandboxed.</summary>
    public MashupDocument Mashup { get; }

    /// <summary>The project's home group — the bi-dir <c>.SemanticModel/definition/tables/NAME.json</c>.</summary>
    public static string Home(string projectFolder, bool powerBiProject) =>
        powerBiProject
            ? Path.Join(projectFolder, new DirectoryInfo(projectFolder).Name + ".SemanticModel", "definition", "tables",
                LoadCatalog.GroupName + ".json")
            : FolderFor(projectFolder, false, LoadCatalog.GroupName);

    /// <summary>The folder a named group lives in.</summary>
    public static string FolderFor(string projectFolder, bool powerBiProject, string name) =>
        powerBiProject
            ? Path.Join(projectFolder, new DirectoryInfo(projectFolder).Name + ".SemanticModel", "definition", "tables",
                name + ".json")
            : Path.Join(projectFolder, name + Suffix);

    /// <summary>Every group that is in play — the home one, and each named group.</summary>
    public static List<LakeLoadItem> InProject(string projectFolder)
    {
        List<LakeLoadItem> groups = new();
        // The tables folder is worked out for a Power BI layout even in a plain project. When that
        // folder is absent, its loop is skipped.
        string tables = Path.GetDirectoryName(Home(projectFolder, true))!, plainHome = Home(projectFolder, false);
        // A Power BI project's groups, the home one too, are the folders NAME.json in its tables/ with an item.json.
        foreach (string dir in Directory.Exists(tables) ? Directory.GetDirectories(tables, "*.json") : [])
            if (File.Exists(Path.Join(dir, "item.json"))) groups.Add(new(dir, Path.GetFileNameWithoutExtension(dir), true));
        if (File.Exists(plainHome))
            groups.Add(new(Path.GetDirectoryName(plainHome)!, Path.GetFileNameWithoutExtension(plainHome), false));
        // Only top-level folders whose names end in ".LakeLoad", in any case, are groups.
        foreach (string dir in Directory.GetDirectories(projectFolder))
        {
            if (!dir.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // An item.json marks an advanced group. Otherwise the item is the folder's own name
            // plus ".json", such as "Sales.LakeLoad.json".
            bool advanced = File.Exists(Path.Join(dir, "item.json"));
            string item = advanced ? Path.Join(dir, "item.json") : Path.Join(dir, Path.GetFileName(dir) + ".json");
            // A folder holding neither item file is skipped. The name drops the suffix, so
            // "Sales.LakeLoad" gives "Sales".
            if (File.Exists(item)) groups.Add(new(dir, Path.GetFileName(dir)[..^Suffix.Length], advanced));
        }
        return groups;
    }

    /// <summary>Open a group's folder.</summary>
    public static LakeLoadItem Open(string folder)
    {
        // The item file is chosen by the same rule InProject uses.
        bool advanced = File.Exists(Path.Join(folder, "item.json"));
        string item = advanced ? Path.Join(folder, "item.json")
            : Path.Join(folder, Path.GetFileName(folder) + ".json");
        JsonObject j = JsonFiles.ReadJson(item);
        // An advanced group is named by its folder, a plain one by its item file without ".json".
        // In a plain project both end in the suffix, which the next line strips.
        string group = advanced ? Path.GetFileName(folder) : Path.GetFileNameWithoutExtension(item);
        // A plain project's group folder carries the suffix; the group's name does not (as InProject and New).
        LakeLoadItem li = new(folder, group.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) ? group[..^Suffix.Length] : group);
        // These nodes are removed from j before being put into Other, because a JsonNode can have
        // only one parent, and the loop below then never sees them.
        if (j["annotations"] is JsonArray a) { j.Remove("annotations"); li.Other["annotations"] = a; }
        if (j["queryGroup"] is JsonObject qg) { j.Remove("queryGroup"); li.Other["queryGroup"] = qg; }
        // Every key not handled here is cloned into Other, so unknown properties survive Save.
        foreach (KeyValuePair<string, JsonNode?> kv in j)
            if (kv.Key == "this") li.Mashup.Parse(kv.Value);
            else if (kv.Key == "lakes")
            {
                // A "lakes" value that is not a list fails the whole open.
                if (kv.Value is not JsonArray la)
                    throw new InvalidDataException("the lakes a .LakeLoad declares must be a list, under \"lakes\".");
                foreach (JsonNode? n in la)
                {
                    if (n is not JsonObject o) throw new InvalidDataException("each lake must be { \"name\", \"url\" }.");
                    // GetValue<string> throws when "name" is present but is not a string.
                    string name = o["name"]?.GetValue<string>() ?? "";
                    if (name == "") throw new InvalidDataException("each lake declares its name, under \"name\".");
                    // NO default url: an empty one is a closed lake, not one at the store's root.
                    string url = o["url"]?.GetValue<string>() ?? "";
                    // Names clash ignoring case, so "Main" and "main" cannot both be declared.
                    if (li.Lakes.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException($"the lake \"{name}\" is declared twice in one group.");
                    li.Lakes.Add(new(name, url));
                }
            }
            else if (kv.Key == "dataSources") li.DataSources = kv.Value as JsonArray ?? new JsonArray();
            else li.Other[kv.Key] = kv.Value?.DeepClone();
        // The group's code is its own files, every one of them quoted into the weave.
        li.Mashup.SetQueries(LoadCatalog.ReadQueries(folder));
        return li;
    }

    /// <summary>A new group.</summary>
    public static LakeLoadItem New(string projectFolder, bool powerBiProject, string name)
    {
        // In a Power BI project, the folder made here is named NAME.json.
        string folder = FolderFor(projectFolder, powerBiProject, name);
        Directory.CreateDirectory(folder);
        LakeLoadItem li = new(folder, name);
        li.Mashup.Parse(null);
        return li;
    }

    /// <summary>A lake this group declares, by its name.</summary>
    public LakeRef? Lake(string name) =>
        Lakes.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tell a lake, by its name and the url it points at. The url is never closed over — the group
    /// consents to it by the URL, and the name is only what the code calls it here. Declaring the
    /// same lake twice would be two copies of one lake's access, so the rewrite is refused.
    /// </summary>
    public void DeclareLake(string name, string url)
    {
        // This uses the same case-insensitive rule as Open, so a name refused here would also fail
        // when the group is read back.
        if (Lakes.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"the lake \"{name}\" is already declared in group \"{Name}\".");
        Lakes.Add(new(name, url));
    }

    /// <summary>Tell a connection, by its name. A connection is read from, mentioned once.</summary>
    public void DeclareDataSource(string name, string url, string provider)
    {
        // Names match ignoring case. When a source of that name already exists, the url and
        // provider given here are ignored.
        foreach (JsonNode? n in DataSources)
            if (n is JsonObject o && string.Equals(o["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
                return;
        DataSources.Add(LakeDeploy.DataSourceJson(name, url, provider));
    }

    /// <summary>Forget a lake no query in the group loads into. Connections and the weave stay.</summary>
    public void ForgetUnusedLakes()
    {
        // ToList is needed because removing from Lakes while its Where is still enumerating would
        // throw.
        var gone = Lakes.Where(l => !LakeLoadWriter.Uses(Mashup.ReadQuery(LoadCatalog.Main), LoadCatalog.GroupQueries(Folder), LoadCatalog.GroupName).Contains(l.Name)).ToList();
        foreach (LakeRef l in gone) Lakes.Remove(l);
    }

    /// <summary>item.json — the group with no code in it, which is each query's own file.</summary>
    public string ItemJson()
    {
        JsonObject j = new();
        JsonArray la = new();
        foreach (LakeRef l in Lakes) la.Add(new JsonObject { ["name"] = l.Name, ["url"] = l.Url });
        j["lakes"] = la;
        // Cloned because the nodes stay owned by DataSources and Other, and a node cannot sit
        // under two parents.
        j["dataSources"] = DataSources.DeepClone();
        foreach (KeyValuePair<string, JsonNode?> kv in Other) j[kv.Key] = kv.Value?.DeepClone();
        j["this"] = Mashup.ToJson();
        return j.ToJsonString(JsonFiles.WriteOpts);
    }

    /// <summary>Save the group back onto its files.</summary>
    public void Save()
    {
        // The group is always written as item.json, even when it was read from NAME.json, so after
        // saving it opens as an advanced group.
        using (JsonDocument item = JsonDocument.Parse(ItemJson()))
            JsonFiles.WriteJson(Path.Join(Folder, "item.json"), item.RootElement);
        // A group advanced after being imported has no folder structure; the code goes next to its item.
        foreach (KeyValuePair<string, string> q in LoadCatalog.GroupQueries(Folder))
        {
            string path = Path.Join(Folder, q.Value + ".m");
            // An existing .m file is never overwritten; only missing ones are written from the
            // weave. An empty query gives an empty file, and any other gets a trailing newline.
            if (!File.Exists(path)) File.WriteAllText(path, Mashup.ReadQuery(q.Key) is { Length: > 0 } m ? m + "\n" : "");
        }
    }

    /// <summary>A group with nothing declared yet, in <paramref name="folder"/>.</summary>
    internal LakeLoadItem(string folder, string name)
    {
        Folder = folder;
        Name = name;
        Lakes = new();
        DataSources = new();
        Other = new();
        Mashup = new();
    }

    /// <summary>
    /// The group in <paramref name="folder"/>, read from its item when it has one (an advanced group's
    /// item.json, else its own NAME.json) and from its query files; the folder is made when it is new.
    /// </summary>
    internal LakeLoadItem(string folder, string name, bool advanced) : this(folder, name)
    {
        // The folder is made even when the group is only being read.
        Directory.CreateDirectory(folder);
        // item.json is used whenever it exists, whatever advanced says.
        string item = Path.Join(folder, advanced || File.Exists(Path.Join(folder, "item.json")) ? "item.json" : Path.GetFileName(folder) + ".json");
        if (!File.Exists(item))
        {
            // With no item file, only the query files are read, and the group has no lakes or
            // connections.
            Mashup.SetQueries(LoadCatalog.ReadQueries(folder));
            return;
        }
        // Open reads the folder a second time. Its name is discarded, so this group keeps the name
        // it was given, and the tuple replaces the empty collections set by the other constructor.
        LakeLoadItem read = Open(folder);
        (Lakes, DataSources, Other, Mashup) = (read.Lakes, read.DataSources, read.Other, read.Mashup);
    }
}
