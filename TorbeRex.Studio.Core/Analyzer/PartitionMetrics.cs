using System.Globalization;

namespace TorbeRex.Studio.Core.Analyzer;

/// <summary>One partition of a tabular model: ID, Name, Rows, Segments,
/// Data bytes, Kind, Mode, State, Refreshed, Table.</summary>
public sealed class PartitionMetrics
{
    public TableMetrics? Table { get; set; }
    public string? Name { get; set; }
    public long? Number { get; set; }          // the TOM "ID" column
    public long? Rows { get; set; }
    public int? Segments { get; set; }
    public long? Data { get; set; }            // the TOM "Data" column (bytes)
    public string? Kind { get; set; }
    /// <summary>
    /// Mode and State are raw codes. ModeName and StateName name the known codes, show any other as
    /// its number, and show null as "".
    /// </summary>
    public int? Mode { get; set; }
    public int? State { get; set; }
    public int? Type { get; set; }
    public DateTime? Refreshed { get; set; }

    /// <summary>Name of the partition's table.</summary>
    public string? TableName => Table?.Name;

    /// <summary>
    /// Refreshed is taken as UTC whatever its Kind, then converted to local time. A null stays
    /// null.
    /// </summary>
    public DateTime? RefreshedLocal =>
        Refreshed is { } d
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime()
            : null;

    /// <summary>The partition mode as a display name.</summary>
    public string ModeName => Mode switch
    {
        0 => "Import",
        1 => "DirectQuery",
        2 => "Default",
        3 => "Push",
        4 => "Dual",
        _ => Mode?.ToString(CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>The partition state as a display name.</summary>
    public string StateName => State switch
    {
        0 => "Calculating",
        1 => "Data loaded",
        2 => "Object does not exist",
        3 => "Schema only",
        _ => State?.ToString(CultureInfo.InvariantCulture) ?? "",
    };
}

/// <summary>Size of one hierarchy structure in one table partition.</summary>
public sealed record HierarchyStructure(string Structure, long TablePartition, long Bytes);

/// <summary>Bytes used by one user hierarchy.</summary>
public sealed record UserHierarchyMetrics(string Name, long Bytes);
