namespace TorbeRex.Storage;

/// <summary>Reads what a project's parquet files hold, with Parquet.Net.</summary>
public static class ParquetReader
{
    /// <summary>How a data item is labelled with its rows: <c>{0}</c> the item, <c>{1}</c> the rows its parquet files hold.</summary>
    public static string? RowsLabel() => "{0} ({1:N0} rows)";

    /// <summary>The rows <paramref name="file"/> holds, from its footer.</summary>
    public static long Rows(string file) => RowsAsync(file).GetAwaiter().GetResult();

    /// <summary>
    /// Rows blocks the calling thread on this.
    /// </summary>
    private static async Task<long> RowsAsync(string file)
    {
        await using var reader = await Parquet.ParquetReader.CreateAsync(file);

        // Taken from the footer metadata; a file without metadata counts as 0 rows.
        return reader.Metadata?.NumRows ?? 0;
    }
}

/// <summary>The record a project keeps when it holds a snapshot of its model's rows.</summary>
public static class TorbeRexSnapshotManifest
{
    public const string FileName = ".torberex/snapshot.json";
}
