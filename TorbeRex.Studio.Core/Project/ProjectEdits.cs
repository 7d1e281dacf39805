namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// An edit to a measure. New values replace the measure's own; a <c>null</c> keeps what is there, so a small
/// tweak does not need the whole picture resent. <see cref="Table"/> and <see cref="Name"/> are the measure's
/// own: <see cref="OldName"/> renames it.
/// Immutable, and with value equality, so comparing two answers does not need writing the comparison.
/// </summary>
public sealed record MeasureEdit(string Table, string Name, string? Expression = null, string? Format = null,
    string? Folder = null, string? Description = null, bool? Hidden = null, string? OldName = null);

/// <summary>
/// An edit to a column. New values replace the column's own; a <c>null</c> keeps what is there.
/// <see cref="Table"/> and <see cref="Column"/> are the column's own: <see cref="NewName"/> renames it.
/// Immutable, and with value equality, so comparing two answers does not need writing the comparison.
/// </summary>
public sealed record ColumnEdit(string Table, string Column)
{
    /// <summary>
    /// A null on any of these leaves the column's value untouched.
    /// </summary>
    public string? Format { get; init; }
    public string? Folder { get; init; }
    public string? Description { get; init; }
    public string? DataCategory { get; init; }
    public string? SortBy { get; init; }
    public string? SummarizeBy { get; init; }
    /// <summary>
    /// Nullable, so "leave as is" (null) differs from "show" (false).
    /// </summary>
    public bool? Hidden { get; init; }
    public string? Expression { get; init; }
    /// <summary>
    /// Null keeps the name; record equality compares these init properties along with Table and
    /// Column.
    /// </summary>
    public string? NewName { get; init; }
}

/// <summary>
/// What to add as a relationship. Each end is named '<c>Table.Column</c>'; <see cref="ManyToMany"/> wins over
/// <see cref="OneToOne"/>, and neither set leaves the default many-to-one.
/// Immutable, and with value equality, so comparing two answers does not need writing the comparison.
/// </summary>
public sealed record RelationshipDef(string? Name, string FromTable, string FromColumn, string ToTable, string ToColumn,
    bool Active = true, bool BothDirections = false, bool ManyToMany = false, bool? OneToOne = null);
