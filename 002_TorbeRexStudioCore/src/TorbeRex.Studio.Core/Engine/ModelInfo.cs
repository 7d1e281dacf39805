using System.Collections.Generic;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// Function metadata. MinArgs/MaxArgs may be null.
/// </summary>
public sealed record MFunction(string Name, int? MinArgs, int? MaxArgs);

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
public sealed record ReloadResult(double Ms, IReadOnlyList<string> Failed, string? Error);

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
    public IReadOnlyList<RelationshipInfo>? Relationships { get; init; }
    public StaleDataInfo? StaleData { get; init; }
    // Set when the model could not be loaded.
    public string? LoadError { get; init; }
    public LiveInfo? Live { get; init; }
}
