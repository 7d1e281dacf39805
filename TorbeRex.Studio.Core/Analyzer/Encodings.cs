using System.Globalization;

namespace TorbeRex.Studio.Core.Analyzer;

/// <summary>A column's storage in the analyzer's words.</summary>
public static class Encodings
{
    /// <summary>
    /// singleValue wins over everything else. For example, rle with bits 5, bitsMin 3 and 4
    /// segments gives "run-length, 3-5 bits, 4 segments".
    /// </summary>
    public static string Describe(bool rle, int? bits, int? bitsMin, int segmentCount, bool singleValue)
    {
        if (singleValue) return "single value";
        var parts = new List<string> { rle ? "run-length" : "bit-packed" };
        // A bitsMin that is null or equal to bits shows a single width, such as "5 bits". A null
        // bits leaves the width out entirely.
        if (bits is { } high)
            parts.Add(bitsMin is { } low && low != high ? $"{low}-{high} bits" : $"{high} bits");
        // A single segment is not mentioned.
        if (segmentCount > 1) parts.Add($"{segmentCount} segments");
        return string.Join(", ", parts);
    }
}

public sealed partial class ModelMetrics
{
    /// <summary>A size in bytes as a person reads it: 512 B, 1.5 KB, 2.0 MB.</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unit = 0;
        // Math.Abs lets negative sizes scale as well. The loop stops at TB, so larger sizes read
        // as thousands of TB.
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1) { size /= 1024; unit++; }
        // Below 1024 the exact byte count is shown, such as "1023 B". Above it one decimal is
        // shown, so 1536 gives "1.5 KB".
        return unit == 0 ? $"{bytes} B" : size.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>The DAX reference: 'Table'[Column], or 'Table' alone.</summary>
    public static string DaxName(string table, string? column) =>
        $"'{table.Replace("'", "''")}'" + (column is null ? "" : $"[{column.Replace("]", "]]")}]");
}

public sealed partial class TableMetrics
{
    /// <summary>The table's bytes: its columns' data, dictionaries and hierarchies, its user hierarchies and relationships.</summary>
    public long Total => Data + Dictionary + Hierarchies + UserHierarchies + Relationships;
}
