namespace TorbeRex.Studio.Core.Lakes;

/// <summary>A table in the lake, as the catalog knows it.</summary>
public sealed record LakeTable(
    string? Schema,
    string? Table,
    long Rows,
    long Files,
    long Bytes,
    DateTimeOffset? Changed)
{
    /// <summary>
    /// With no schema the name is the table alone; with one, schema "sales" and table "orders" give
    /// "sales.orders".
    /// </summary>
    public string? Name => string.IsNullOrEmpty(Schema) ? Table : Schema + "." + Table;
}

/// <summary>A version of the lake.</summary>
public sealed record LakeVersion(
    long Version,
    DateTimeOffset? Time,
    string? Author,
    string? Message,
    string? Extra,
    string? Changes);

/// <summary>An option the lake declares, its value, and where the setting lives.</summary>
public sealed record LakeOption(
    string? Option,
    string? Value,
    string? Scope,
    string? ScopeEntry);

/// <summary>A data file under the lake, and its delete file if it has one.</summary>
public sealed record LakeFile(
    string? File,
    long Bytes,
    string? DeleteFile,
    long? DeleteBytes);
