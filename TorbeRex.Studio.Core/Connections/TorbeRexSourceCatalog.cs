using System.Text.Json;

namespace TorbeRex.Connections;

/// <summary>A table and where its rows come from.</summary>
public sealed record TableSource(string Table, string Source);

/// <summary>
/// A project's record of its sources: the tables' sources, where rows were copied from, and the
/// item the project was made from.
/// </summary>
public sealed class TorbeRexSourceCatalog
{
    /// <summary>The catalog's file, inside the project folder.</summary>
    public const string FileName = ".torberex/sources.json";

    /// <summary>
    /// Property names are written in camelCase, so renaming a C# property changes the file's keys.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string? Origin { get; set; }

    /// <summary>Origin key → the file or folder the rows were copied from.</summary>
    public Dictionary<string, string> RowsFrom { get; set; } = [];

    public List<TableSource> Tables { get; set; } = [];

    /// <summary>The catalog of the project in <paramref name="directory"/>; an empty one where it has none.</summary>
    public static TorbeRexSourceCatalog Load(string directory)
    {
        var file = Path.Combine(directory, FileName);

        // A missing file, or one holding JSON null, gives an empty catalog. Malformed JSON throws.
        return File.Exists(file) ? JsonSerializer.Deserialize<TorbeRexSourceCatalog>(File.ReadAllText(file), Options) ?? new() : new();
    }

    public void Save(string directory)
    {
        var file = Path.Combine(directory, FileName);

        // This creates the .torberex folder the file name points into.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(this, Options));
    }

    /// <summary>Sets <paramref name="table"/>'s source, in place of any it had.</summary>
    public void Set(string table, string source)
    {
        // The match ignores case, so "Sales" and "sales" are one table. The new entry always goes
        // to the end of the list.
        Tables.RemoveAll(t => t.Table.Equals(table, StringComparison.OrdinalIgnoreCase));
        Tables.Add(new TableSource(table, source));
    }
}
