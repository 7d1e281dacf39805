using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Lakes;
using TorbeRex.Studio.Core.Projects;
using Version = TorbeRex.Studio.Core.Lakes.Version;

namespace TorbeRex.Studio.Core.Exchange;

/// <summary>The weaves: the accounts a change of load code can be under.</summary>
public static class StudioWeaves
{
    /// <summary>
    /// StudioWeaves.Person is the account that Person(weave) gives, and DataMashup is the weave
    /// that Product and Project use.
    /// </summary>
    public const string DataMashup = "DataMashup", TableDataMashup = "TableDataMashup", TePqEdits = "TePqEdits",
        Uncertain = "Uncertain", Person = "Person";
}

/// <summary>The weave a kind of mashup is written under.</summary>
public static class MashupWeaves
{
    /// <summary>The weave of <typeparamref name="T"/>: its name without the version (DataMashupV1 is DataMashup).</summary>
    public static string WeaveOf<T>() => typeof(T).Name[..^2];
}

/// <summary>Explicit versions one after another.</summary>
public sealed record Explicits(IReadOnlyList<StudioTrailV2.Explicit> All)
{
    /// <summary>
    /// Builds a new list each time and never changes the left side, so ExplicitVersions stays
    /// empty.
    /// </summary>
    public static Explicits operator +(Explicits so, StudioTrailV2.Explicit next) => new([.. so.All, next]);
}

/// <summary>Explains a doubt, given how many changes it is about.</summary>
public sealed record TrailExplanation(Func<int, string> Text);

/// <summary>An account of the note at an approach's step.</summary>
public sealed record ApproachMarker(Model Account);

/// <summary>
/// The project's trail, kept in <c>.torberex/trail.json</c>: each step of load code and whose
/// account it is, the doubts the changes raise, the approaches. Its model note is <c>.torberex/model.json</c>.
/// </summary>
public static class StudioTrail
{
    public const string Reset = "reset";

    internal static string FileIn(string folder, string name) => Path.Join(folder, TorbeRexProject.FileName, name);

    /// <summary>
    /// A project with no trail reads as an empty object, and nothing is created.
    /// </summary>
    internal static JsonObject Read(string folder) =>
        File.Exists(FileIn(folder, "trail.json")) ? JsonFiles.ReadJson(FileIn(folder, "trail.json")) : new JsonObject();

    /// <summary>Add an entry (stamped with the time) to one of the trail's lists.</summary>
    internal static void Append(string folder, string list, params JsonObject[] entries)
    {
        // Each call reads and rewrites the whole file.
        JsonObject trail = Read(folder);
        // A list that is absent, or is not an array, is replaced by a new empty one.
        JsonArray to = trail[list] as JsonArray ?? (JsonArray)(trail[list] = new JsonArray());
        foreach (JsonObject e in entries)
        {
            // A time the caller set is kept. Round-trip UTC text has a fixed width, so Doubt can
            // order times by ordinal comparison.
            e["time"] ??= DateTimeOffset.UtcNow.ToString("o");
            to.Add(e);
        }
        // With no entries the file is still written, and FileOf relies on this to begin an empty
        // trail.
        Directory.CreateDirectory(Path.GetDirectoryName(FileIn(folder, "trail.json"))!);
        File.WriteAllText(FileIn(folder, "trail.json"), trail.ToJsonString(JsonFiles.WriteOpts) + "\n");
    }

    /// <summary>
    /// An absent list yields nothing, and entries that are not objects are skipped.
    /// </summary>
    internal static IEnumerable<JsonObject> List(JsonObject trail, string list) => (trail[list] as JsonArray ?? new()).OfType<JsonObject>();

    private static JsonObject Step(string? query, string? code, Version v) =>
        new() { ["query"] = query, ["code"] = code, ["account"] = v.Account, ["weave"] = v.Weave, ["origin"] = v.Origin };

    /// <summary>The folder whose trail has the query in it, or null.</summary>
    public static string? InvolvedInFolder(string projectFolder, string query) =>
        List(Read(projectFolder), "steps").Any(s => string.Equals((string?)s["query"], query, StringComparison.OrdinalIgnoreCase)) ? projectFolder : null;

    /// <summary>Bring the trail current: a step, the person's, for each query whose code is not the one it last recorded.</summary>
    public static void Product(string folder) => Product(folder, Person(StudioWeaves.DataMashup));

    internal static void Product(string folder, Version by)
    {
        // A query gets a step only when its file's code, with trailing line ends trimmed, differs
        // from the code of its last step. A query never recorded always gets one. Names compare
        // without case.
        List<JsonObject> steps = List(Read(folder), "steps").ToList();
        Append(folder, "steps", LoadCatalog.QueryFiles(folder)
            .Select(f => (Query: Path.GetFileNameWithoutExtension(f), Code: File.ReadAllText(f).TrimEnd('\r', '\n')))
            .Where(q => (string?)steps.LastOrDefault(s => string.Equals((string?)s["query"], q.Query, StringComparison.OrdinalIgnoreCase))?["code"] != q.Code)
            .Select(q => Step(q.Query, q.Code, by)).ToArray());
    }

    /// <summary>Record a query's code as the person's step on the trail, before it is written out.</summary>
    public static void Project(string folder, string query, string m) => Append(folder, "steps", Step(query, m, Person(StudioWeaves.DataMashup)));

    /// <summary>The person's account, under <paramref name="weave"/>.</summary>
    public static Version Person(string weave) => new(StudioWeaves.Person, weave, Version.Edit);

    /// <summary>Record an account on the trail, with no code of its own.</summary>
    public static void Record(string projectFolder, Version v) => Append(projectFolder, "steps", Step(null, null, v));

    private sealed record Note(Address At, Model Model, bool FromTE);

    /// <summary>
    /// No note file gives null.
    /// </summary>
    private static Note? ReadNote(string projectFolder) => File.Exists(FileIn(projectFolder, "model.json"))
        ? JsonSerializer.Deserialize<Note>(File.ReadAllText(FileIn(projectFolder, "model.json"))) : null;

    /// <summary>The point of the trail the project's model note is at; null without a note.</summary>
    public static Address? ModelingIn(string projectFolder) => ReadNote(projectFolder)?.At;

    /// <summary>The model note at <paramref name="at"/> and whether it came from Tabular Editor; with none, an empty one that is not Studio's to write.</summary>
    public static (Model, bool) ReadOrExtending(string projectFolder, Address? at) =>
        at is not null && ReadNote(projectFolder) is { } note ? (note.Model, note.FromTE) : (Model.Empty, true);

    /// <summary>Write the project's model note, at the point <paramref name="at"/>.</summary>
    public static void Place(string projectFolder, Address at, Model project)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileIn(projectFolder, "model.json"))!);
        // A note that Studio places is always marked as not from Tabular Editor.
        File.WriteAllText(FileIn(projectFolder, "model.json"), JsonSerializer.Serialize(new Note(at, project, false), JsonFiles.WriteOpts));
    }

    /// <summary>Whether the trail at <paramref name="at"/> is fewer than <paramref name="depth"/> steps deep.</summary>
    public static bool TrailShallowerBy(Address at, int depth) => at.Steps < depth;

    /// <summary>Whether the folder's trail is fewer than <paramref name="depth"/> steps deep.</summary>
    public static bool TrailShallowerBy(string folder, int depth) => List(Read(folder), "steps").Count() < depth;

    /// <summary>The note's ledger of query code; null for a note that keeps none.</summary>
    public static Dictionary<string, string>? Ledger(Model project) => project.Mashup.Queries;

    /// <summary>The point of the trail the note is involved in.</summary>
    public static Address? InvolvedIn(Model project) => project.Links.LakeLoad;

    public static TrailExplanation Explanation(Func<int, string> text) => new(text);

    /// <summary>Raise a doubt about the changes under <paramref name="v"/>'s account since the last doubt.</summary>
    public static void Doubt(string projectFolder, Version v, TrailExplanation explanation)
    {
        JsonObject trail = Read(projectFolder);
        // Steps count from the latest doubt of any account. With no doubt yet, since is "", so
        // every timed step is later.
        string since = (string?)List(trail, "doubts").LastOrDefault()?["time"] ?? "";
        // Counted by account alone, whatever the weave, with case compared.
        int n = List(trail, "steps").Count(s => (string?)s["account"] == v.Account && string.CompareOrdinal((string?)s["time"], since) > 0);
        // At least 1, so the explanation is never told of zero changes.
        Append(projectFolder, "doubts", new JsonObject
            { ["account"] = v.Account, ["weave"] = v.Weave, ["text"] = explanation.Text(Math.Max(n, 1)) });
    }

    /// <summary>Whether code is left of the weave: blank code left it nothing.</summary>
    public static bool WeaveRemains(string code, string weave) => code.Trim().Length > 0;

    public static StudioTrailV2.Explicit Label(string weave, uint step, bool explicitly, Version v) =>
        new() { Weave = weave, Step = (int)step, Explicitly = explicitly, People = { v } };

    /// <summary>
    /// A null weave becomes "", and People is empty unless the point names a person.
    /// </summary>
    public static StudioTrailV2.Explicit Label(string? weave, int step, bool explicitly, Address? at) =>
        new() { Weave = weave ?? "", Step = step, Explicitly = explicitly, People = at?.Person is { } p ? new() { p } : new() };

    /// <summary>The note as the account at the approach's step <paramref name="byStep"/>; null past the trail's steps.</summary>
    public static ApproachMarker? ApproachEditMarker(string projectFolder, int byStep, TrailOf trail, Model project) =>
        byStep >= 0 && byStep < trail.Steps.Count && project.Links.LakeLoad is { } at
            ? new(project with { Links = new(at with { ByStep = byStep }) }) : null;

    /// <summary>The note's queries no group holds, the doubts waiting, and the queries whose group code moved on.</summary>
    public static WeaveProblem DiscoverMakesSense(string projectFolder, Model project)
    {
        // Query files are keyed without case, and their code is trimmed at both ends, as the
        // note's code is before comparing.
        Dictionary<string, string> held = new(StringComparer.OrdinalIgnoreCase);
        foreach (string f in LoadCatalog.QueryFiles(projectFolder)) held[Path.GetFileNameWithoutExtension(f)] = File.ReadAllText(f).Trim();
        Dictionary<string, string> note = project.Mashup.Queries ?? new();
        // Every doubt on the trail is listed, and none is cleared here.
        return new(note.Keys.Where(q => !held.ContainsKey(q)).ToList(),
            List(Read(projectFolder), "doubts").Select(d => (string?)d["text"] ?? "").ToList(),
            note.Where(q => held.TryGetValue(q.Key, out string? code) && code != q.Value.Trim()).Select(q => q.Key).ToList());
    }

    /// <summary>Where a trail begins: its account, the explicit versions, and what it extends.</summary>
    public sealed class Located
    {
        public required Version When { get; init; }
        public required Explicits All { get; init; }
        public required Extended Extending { get; init; }

        /// <summary>Begin the project's trail here, and record its queries under this account.</summary>
        public void Product(string projectFolder)
        {
            // The located entry goes in before the queries' steps. People from all explicit
            // versions are flattened, with repeats kept.
            Append(projectFolder, "located", new JsonObject
            {
                ["account"] = When.Account, ["weave"] = When.Weave,
                ["people"] = new JsonArray(All.All.SelectMany(e => e.People).Select(p => (JsonNode?)p.Account).ToArray()),
                ["extending"] = new JsonObject { ["origin"] = Extending.When.Origin, ["checked"] = Extending.Checked },
            });
            // Only queries whose code changed since their last step get a step, under When's
            // account.
            StudioTrail.Product(projectFolder, When);
        }
    }

    /// <summary>What a trail extends: from which account, and whether it was checked against a source.</summary>
    public sealed class Extended
    {
        public required Version When { get; init; }
        public bool Checked { get; init; }
    }
}

/// <summary>A trail read back: the weave of its last step, and how many steps it has.</summary>
public sealed class TrailExtension
{
    public required string Last { get; init; }
    public int Steps { get; set; }
}

/// <summary>A note's trail: its steps (the weaves of each) and the step it is at.</summary>
public sealed record TrailOf(List<TrailStep> Steps, int ByStep);

public sealed record TrailStep(List<string> Versions);

/// <summary>The trail's second form: explicit versions, and the trail read from its file.</summary>
public static class StudioTrailV2
{
    /// <summary>
    /// The empty start that + builds on.
    /// </summary>
    public static readonly Explicits ExplicitVersions = new([]);

    public const string Extend = "extend";

    /// <summary>One explicit version: the people whose account it is, under a weave, at a step.</summary>
    public sealed class Explicit
    {
        public List<Version> People { get; init; } = new();
        public string Weave { get; init; } = "";
        public int Step { get; init; }
        public bool Explicitly { get; init; }
    }

    /// <summary>The project's trail file (begun empty when it has none).</summary>
    public static string FileOf(string projectFolder)
    {
        string file = StudioTrail.FileIn(projectFolder, "trail.json");
        // An Append with no entries writes a trail with an empty steps list.
        if (!File.Exists(file)) StudioTrail.Append(projectFolder, "steps");
        return file;
    }

    /// <summary>The trail a file holds; null when it has no steps.</summary>
    public static TrailExtension? ReadExtension(string fileText) =>
        StudioTrail.List(JsonNode.Parse(fileText) as JsonObject ?? new(), "steps").ToList() is { Count: > 0 } steps
            ? new() { Last = (string?)steps[^1]["weave"] ?? "", Steps = steps.Count } : null;

    /// <summary>Whether the trail's last weave is <paramref name="weave"/>.</summary>
    public static bool Ours(string last, string weave) => last == weave;

    /// <summary>The trail the note's point describes: a step per approach it was reached by.</summary>
    public static TrailOf Of(Model project) => new(
        (project.Links.LakeLoad?.ByApproach?.Names ?? []).Select(w => new TrailStep(new() { w })).ToList(),
        project.Links.LakeLoad?.ByStep ?? 0);

    /// <summary>The queries the note has passed.</summary>
    public static IEnumerable<string> Passed(Model project) => project.Mashup.Queries?.Keys ?? Enumerable.Empty<string>();
}

/// <summary>When Studio may write over code.</summary>
public static class StudioWritePolicy
{
    /// <summary>Whether each passed query's code, as <paramref name="read"/> gives it, stands in the document.</summary>
    public static bool ContentMatches(Func<string, string?> read, string document, IEnumerable<string> passed) =>
        passed.All(q => read(q) is { } code && document.Contains(code.Trim()));
}
