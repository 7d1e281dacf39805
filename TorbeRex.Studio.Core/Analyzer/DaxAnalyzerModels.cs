/*
 * Plain data holders for storage measurements of a tabular model: per-segment column storage,
 * per-relationship cardinality, size and integrity results, and memory outside column data. Apart
 * from settable fields, the classes only derive display text and totals from their own values and
 * share no state.
 */
namespace TorbeRex.Studio.Core.Analyzer;

/// <summary>One segment of one partition, with its column storage metrics.</summary>
public sealed class SegmentMetrics
{
    public long Number { get; set; }
    public long TablePartition { get; set; }
    public string? Partition { get; set; }
    public long Rows { get; set; }
    public long Bytes { get; set; }
    public string? Encoding { get; set; }
    public int Bits { get; set; }
    public int BookmarkBits { get; set; }
    public string? State { get; set; }
    public long? Runs { get; set; }
}

/// <summary>One relationship between two columns: cardinalities, storage
/// split and the results of its integrity check.</summary>
public sealed class RelationshipMetrics
{
    public string? Name { get; set; }
    public long? Id { get; set; }
    public string? FromTable { get; set; }
    public string? FromColumn { get; set; }
    public string? ToTable { get; set; }
    public string? ToColumn { get; set; }
    public string? FromCardinality { get; set; }
    public string? ToCardinality { get; set; }
    public bool Active { get; set; }
    public string? CrossFilter { get; set; }
    public long? FromColumnCardinality { get; set; }
    public long? ToColumnCardinality { get; set; }
    public long BytesFrom { get; set; }
    public long BytesTo { get; set; }
    /// <summary>
    /// Sum of both sides' bytes only; BuiltOnUse is kept separate and not added here.
    /// </summary>
    public long Bytes => BytesFrom + BytesTo;
    public long BuiltOnUse { get; set; }
    public bool Checked { get; set; }
    public long? MissingKeys { get; set; }
    public long? InvalidRows { get; set; }
    public List<string>? Samples { get; set; }
    public string? NotChecked { get; set; }

    public string From => $"{FromTable}[{FromColumn}]";
    public string To => $"{ToTable}[{ToColumn}]";
    /// <summary>
    /// Joins the two sides with an arrow, e.g. Sales[Key]→Date[Key]; a null table or column leaves
    /// an empty part.
    /// </summary>
    public string Title => $"{From}\u2192{To}";
    /// <summary>
    /// The two cardinalities concatenated with no separator; empty when both are null.
    /// </summary>
    public string Cardinality => $"{FromCardinality}{ToCardinality}";

    /// <summary>
    /// Null for a null or empty list, so callers can hide the cell; otherwise one sample per line.
    /// </summary>
    public string? SampleText
        => Samples is not { Count: > 0 } s ? null : string.Join("\n", s);

    /// <summary>
    /// A NotChecked reason wins over everything else. "clean" needs Checked plus both counts
    /// exactly zero: with MissingKeys 0 and InvalidRows null the note is null, not "clean".
    /// </summary>
    public string? CheckNote
        => NotChecked != null
            ? "not checked \u2014 " + NotChecked
            : (Checked && MissingKeys == 0 && InvalidRows == 0 ? "clean" : null);
}

/// <summary>Memory used by the model beyond its column data.</summary>
public sealed class MemoryMetrics
{
    public long Ids { get; set; }
    public long Zones { get; set; }
    public long Decimals { get; set; }
    public long ReverseIndexes { get; set; }
    /// <summary>
    /// Sum of the four structures above; MeasuredSize adds caches, compiled DAX and metadata but
    /// leaves out LiveCacheBytes.
    /// </summary>
    public long BuiltOnUse => Ids + Zones + Decimals + ReverseIndexes;
    public long EngineCaches { get; set; }
    public long CompiledDax { get; set; }
    public long Metadata { get; set; }
    public int LiveCacheEntries { get; set; }
    public long LiveCacheBytes { get; set; }
    /// <summary>The model's size as the engine reports it; zero when it is not known.</summary>
    public long ModelSize { get; set; }
    /// <summary>What was measured here, summed.</summary>
    public long MeasuredSize => BuiltOnUse + EngineCaches + CompiledDax + Metadata;
}
