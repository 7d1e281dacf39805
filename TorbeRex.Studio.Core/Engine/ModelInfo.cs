using System.Collections.Generic;
using System.Text.Json;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// Function metadata. MinArgs/MaxArgs may be null.
/// </summary>
public sealed record MFunction(string Name, int? MinArgs, int? MaxArgs)
{
    /// <summary>As the engine lists it: the name and its syntax.</summary>
    public MFunction(string name, string syntax) : this(name, null, null) => Syntax = syntax;
    /// <summary>
    /// Only the two-argument constructor sets Syntax. A record built from the primary constructor
    /// keeps "", and the two-argument one leaves MinArgs and MaxArgs null.
    /// </summary>
    public string Syntax { get; } = "";
}

/// <summary>A model measure, optionally with its DAX expression.</summary>
public sealed record MeasureInfo(
    string Table,
    string Name,
    string Expression,
    string Format,
    string Folder,
    string Description,
    bool Hidden)
{
    // Informational metadata: execution mode (Remote), override flag, the
    // owning connection's ProjectSets, and the resolver's verdict.
    public bool Remote { get; init; }
    public bool Override { get; init; }
    public IReadOnlyList<string>? ProjectSets { get; init; }
    public string? Problem { get; init; }
    public string? Warning { get; init; }
}

/// <summary>
/// Result of re-running model metadata. Failed lists the items that failed
/// without aborting the reload.
/// </summary>
public sealed record ReloadResult(double Ms, IReadOnlyList<string> Failed, string? Error)
{
    /// <summary>The engine's reload summary.</summary>
    public ReloadResult() : this(0, [], null) { }
    /// <summary>
    /// Everything below is init-only. The parameterless constructor gives Ms 0, no failures and no
    /// error, and these keep their defaults unless set.
    /// </summary>
    public long SourceIoBytes { get; init; }
    public bool Connected { get; init; }
    public IReadOnlyList<SourceStatus> Sources { get; init; } = [];
    public string? SecureStatus { get; init; }
    public bool CatalogEarlyCacheShare { get; init; }
    public string? ConnectionType { get; init; }
    /// <summary>
    /// Held as text, defaulting to "", not as a number.
    /// </summary>
    public string LoginTimeoutSeconds { get; init; } = "";
    public bool RefreshPaused { get; init; }
    public int WorkspaceEpoch { get; init; }
    public DuckDbExtensionStatus? DuckDbExtension { get; init; }
}

/// <summary>
/// Live status. Source names the live source and Address its host.
/// Problems counts open errors.
/// </summary>
public sealed record LiveInfo(string Source, string? Address)
{
    public int Problems { get; init; }
    public bool DefinitionsHidden { get; init; }
    public string? Server { get; init; }
    public string? Definitions { get; init; }
}

/// <summary>
/// One model relationship. BothDirections = bidirectional cross-filtering,
/// otherwise one-way.
/// </summary>
public sealed record RelationshipInfo(
    string Name,
    string FromTable,
    string FromColumn,
    string ToTable,
    string ToColumn,
    bool Active,
    bool BothDirections,
    bool ManyToMany,
    bool OneToOne);

/// <summary>
/// Stale-data signals — the model is no longer in lockstep with its data.
/// This record is only the transfer shape; the host composes the advice.
/// </summary>
public sealed record StaleDataInfo(
    string Code,
    string Message,
    string Fix,
    string Tables,
    string Functions);

/// <summary>
/// Tabular-model metadata extracted by the engine.
/// </summary>
public sealed record ModelInfo(
    string Name,
    string Culture,
    IReadOnlyList<TableInfo> Tables)
{
    /// <summary>
    /// Read always sets this, possibly to an empty list. It is null only on a ModelInfo built
    /// another way.
    /// </summary>
    public IReadOnlyList<RelationshipInfo>? Relationships { get; init; }
    /// <summary>
    /// Read never sets StaleData or Live. Both stay null on a model read from /model.
    /// </summary>
    public StaleDataInfo? StaleData { get; init; }
    // Set when the model could not be loaded.
    public string? LoadError { get; init; }
    public LiveInfo? Live { get; init; }

    /// <summary>Reads the engine's <c>/model</c> answer: tables with their columns and measures, and the relationships.</summary>
    public static ModelInfo Read(JsonElement root) => new(Text(root, "name"), Text(root, "culture"),
        [.. Items(root, "tables").Select(t => new TableInfo(Text(t, "name"), Flag(t, "hidden"), Number(t, "rows"),
            [.. Items(t, "columns").Select(c => new ColumnInfo(Text(c, "name"), Text(c, "type"), Flag(c, "hidden"), Flag(c, "calculated"),
                Number(c, "cardinality")) { IsKey = Flag(c, "isKey") })],
            [.. Items(t, "measures").Select(m => Text(m, "name"))]) { IsFact = Flag(t, "isFact") })])
    {
        // A relationship without "active" counts as active. The other flags count as false when
        // absent. A loadError that is JSON null gives null, and a present but non-boolean "active"
        // throws.
        Relationships = [.. Items(root, "relationships").Select(r => new RelationshipInfo(Text(r, "name"), Text(r, "fromTable"),
            Text(r, "fromColumn"), Text(r, "toTable"), Text(r, "toColumn"), !r.TryGetProperty("active", out var a) || a.GetBoolean(),
            Flag(r, "bothDirections"), Flag(r, "manyToMany"), Flag(r, "oneToOne")))],
        LoadError = root.TryGetProperty("loadError", out var e) ? e.GetString() : null,
    };

    /// <summary>
    /// A missing or non-array property gives an empty sequence, so absent lists read as empty
    /// rather than failing.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
    /// <summary>
    /// Missing or JSON null gives "". A value of another kind, such as a number, throws
    /// InvalidOperationException.
    /// </summary>
    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
    /// <summary>
    /// Missing gives false. A present value that is not true or false, including null, throws.
    /// </summary>
    private static bool Flag(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.GetBoolean();
    /// <summary>
    /// Missing gives 0. A non-number throws, and so does a number that does not fit a long.
    /// </summary>
    private static long Number(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetInt64() : 0;
}
