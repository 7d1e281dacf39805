/*
 * Describes a model's tables and columns as plain data. Each table carries its columns and measure
 * names, and init-only extras hold details, flags and error or warning text.
 */
namespace TorbeRex.Studio.Core.Engine;

public sealed record TableInfo(
    string Name,
    bool Hidden,
    long Rows,
    IReadOnlyList<ColumnInfo> Columns,
    IReadOnlyList<string> Measures)
{
    public string? Description { get; init; }
    public string? DataCategory { get; init; }
    public bool Calculated { get; init; }
    public string? Expression { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check when nothing
    /// sets it.
    /// </summary>
    public IReadOnlyList<MeasureInfo> MeasureDetails { get; init; } = Array.Empty<MeasureInfo>();
    public bool Live { get; init; } = true;
    public string? Error { get; init; }
    /// <summary>A fact table: its <c>id</c> column is a key.</summary>
    public bool IsFact { get; init; }
    /// <summary>
    /// A negative row count shows as "?". Otherwise the digits get the current culture's group
    /// separators, so 1234567 reads 1,234,567 in an English culture.
    /// </summary>
    public string RowsText => Rows >= 0 ? Rows.ToString("N0") : "?";
}

public sealed record ColumnInfo(
    string Name,
    string Type,
    bool Hidden,
    bool Calculated,
    long Cardinality)
{
    public string? Format { get; init; }
    public string? Description { get; init; }
    public string? Folder { get; init; }
    public string? DataCategory { get; init; }
    public string? SortBy { get; init; }
    public bool IsKey { get; init; }
    public string? Expression { get; init; }
    public bool Override { get; init; }
    public IReadOnlyList<string> ProjectSets { get; init; } = Array.Empty<string>();
    public string? Problem { get; init; }
    public string? Warning { get; init; }
}
