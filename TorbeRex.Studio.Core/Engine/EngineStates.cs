namespace TorbeRex.Studio.Core.Engine;

/// <summary>A driver the engine can load on request, and how to repair it when it cannot.</summary>
public sealed record OptionalDriverDefinition(string Name, string Group, string EnableLabel, string TechnicalExplanation,
    string RepairStatement, string RepairLabel);

/// <summary>One driver on the machine and its state as the engine reports it.</summary>
public sealed record DriverState(string Name, string Status, string EnableLabel, string TechnicalExplanation, string RepairLabel);

/// <summary>The M query result cache: its limits, what it holds, and how it was used.</summary>
public sealed record LiveCacheInfo(bool Fresh, long MaxAgeSeconds, long MaxQueries, long MaxRows, long MaxBytes,
    long Queries, long Rows, long Bytes, long Evictions, long Cleared)
{
    /// <summary>
    /// These are set only through initializers. Any counter the engine leaves out stays 0, so 0
    /// cannot be told from absent.
    /// </summary>
    public long Hits { get; init; }
    public long Misses { get; init; }
    public long Coalesced { get; init; }
    public long Active { get; init; }
    public long Joined { get; init; }
    public long Requests { get; init; }
    public long InFlight { get; init; }
    /// <summary>
    /// Defaults to new(0, 0, 0) rather than null, so readers need no null check.
    /// </summary>
    public Models.ResultCache ResultCache { get; init; } = new(0, 0, 0);
}

/// <summary>The engine's DuckDB extension after a reload, and what to do when it is missing.</summary>
public sealed record DuckDbExtensionStatus(bool Installed, bool Loaded, string? MissingPath, string? Diagnostic,
    string? ManualStep, string? OldPath, string? PrimaryRepairMode);
