namespace TorbeRex.Studio.Core.Analyzer;

/// <summary>
/// everything the engine answers with, typed once. <c>model_size</c>
/// leaves its bytes keyed "Table[Column].(Segment)" and "[Column]".
/// </summary>
public sealed partial class ModelMetrics
{
    public string? Model { get; set; }
    public string? Project { get; set; }
    public string? Label { get; set; }            // the model name, for reports
    public string? Server { get; set; }
    public string? Database { get; set; }
    public int? Compatibility { get; set; }
    public string? Culture { get; set; }
    public DateTime? Refreshed { get; set; }
    public DateTime Read { get; set; }
    public MetricsOrigin Origin { get; set; }
    public bool VertiPaq { get; set; }
    public string? File { get; set; }

    public List<TableMetrics> Tables { get; } = [];
    public List<RelationshipMetrics> Relationships { get; } = [];
    public List<string> Notes { get; } = [];
    public int DmvQueries { get; set; }
    public int DaxQueries { get; set; }
    public double Milliseconds { get; set; }
    public MemoryMetrics? Memory { get; set; }

    public string? Json { get; set; }

    /// <summary>the normalized .vpax document.</summary>
    public object? VpaxModel { get; set; }

    /// <summary>
    /// The model total is the sum of TableMetrics.Total, so it changes when any table's parts
    /// change.
    /// </summary>
    public long Total => Tables.Sum(t => t.Total);
    public IEnumerable<ColumnMetrics> AllColumns => Tables.SelectMany(t => t.Columns);
    public int ColumnCount => Tables.Sum(t => t.Columns.Count);
    /// <summary>
    /// RowNumberColumns counts the columns matched by ColumnMetrics.RowNumber, across all tables.
    /// </summary>
    public int RowNumberColumns => Tables.SelectMany(t => t.Columns).Count(c => c.RowNumber);

    /// <summary>the one-line answer.</summary>
    public string Title => $"{Size(Total)} across {Tables.Count} tables";


    /// <summary>fill the derived share against what was measured, not what was summed</summary>
    public void Finish()
    {
        // This must run after Tables and Memory are filled in. With no Memory at all, model stays
        // 0 and every share below becomes 0.
        var model = Memory?.ModelSize ?? 0;
        // Running Finish again is harmless, because ModelSize is only replaced while it is zero or
        // less.
        if (Memory is not null && model <= 0)
        {
            // model_size was not known - an engine without a .bim side,
            // or one that failed - and its columns reread "0.0%" against a
            // _model_size of zero. Measured is the honest fallback
            Memory.ModelSize = Memory.MeasuredSize;
            model = Memory.ModelSize;
        }
        foreach (var t in Tables)
        {
            // Shares are fractions, not percentages. A 256 MB table in a 1024 MB model gets 0.25,
            // and a share can pass 1 when the tables sum past the model size.
            t.PercentModel = model > 0 ? (double)t.Total / model : 0;
            // The floor of 1 makes an empty table divide by 1, so its columns get 0 instead of
            // NaN.
            var tableTotal = Math.Max(1L, t.Total);
            foreach (var c in t.Columns)
            {
                // For example, a 30 MB column in a 120 MB table gets 0.25.
                c.PercentTable = (double)c.Total / tableTotal;
                c.PercentModel = model > 0 ? (double)c.Total / model : 0;
            }
        }
    }
}

public sealed partial class TableMetrics
{
    public ModelMetrics? Model { get; set; }
    public string? Name { get; set; }
    public string? Kind { get; set; }             // Import, DirectQuery, Calculated
    public bool Hidden { get; set; }
    public bool Private { get; set; }
    public bool DirectQuery { get; set; }
    public long Rows { get; set; }

    /// <summary>
    /// the engine's own question: rows on the many side of a relationship
    /// with no match on the one.
    /// </summary>
    public long? RiViolations { get; set; }
    public long Data { get; set; }
    public long Dictionary { get; set; }
    public long Hierarchies { get; set; }
    public long UserHierarchies { get; set; }    // User Hierarchy Storage
    public long Relationships { get; set; }
    public double PercentModel { get; set; }

    public List<ColumnMetrics> Columns { get; } = [];
    public List<PartitionMetrics> Partitions { get; } = [];
    public List<UserHierarchyMetrics> UserHierarchyList { get; } = [];

    /// <summary>
    /// This counts the segment entries of all columns, so every column's segments are counted
    /// separately.
    /// </summary>
    public int Segments => Columns.SelectMany(c => c.Segments).Count();

    /// <summary>a column computed on demand rather than stored - its
    /// dictionary paid when a query needs it, not at load.</summary>
    public long BuiltOnUse => Columns.Sum(c => c.BuiltOnUse);

    /// <summary>what to compress, given what this table is.</summary>
    public string? Encoding
    {
        get
        {
            var b = new List<string>();
            // Both kind spellings get the same advice.
            if (Kind is "Calculated" or "CalculatedTable")
                b.Add("hand- or calendar-made - DATATABLE or CALENDAR wastes its rows as dictionary");
            // The thresholds are strict: more than 5,000,000 rows for DirectQuery and more than
            // 2,000,000 otherwise. A table of exactly 2,000,000 import rows gets no advice.
            if (Rows > (DirectQuery ? 5_000_000 : 2_000_000))
                b.Add(DirectQuery
                    ? "a five-million-row cache for DirectQuery is heavy for a refresh - filter the source and rebuild its aggregations"
                    : "past two million rows a table is worth splitting over segments");
            // This is null when there is no advice, and otherwise the items are joined with "; ".
            return b.Count == 0 ? null : string.Join("; ", b);
        }
    }
}

public sealed class ColumnMetrics
{
    public TableMetrics? Table { get; set; }
    public string? Name { get; set; }
    public string? Kind { get; set; }             // Data, Calculated, RowNumber
    /// <summary>
    /// A column counts as a row-number column by its Kind or by this exact Name, in either case.
    /// </summary>
    public bool RowNumber => Kind == "RowNumber" || Name == "RowNumber-2662979B";
    public string? DataType { get; set; }
    public bool Hidden { get; set; }
    public long? Cardinality { get; set; }
    public long Data { get; set; }
    public long Dictionary { get; set; }
    public long Hierarchies { get; set; }
    public long Total => Data + Dictionary + Hierarchies;
    public string? EncodingRaw { get; set; }
    public int? Bits { get; set; }
    public int? BitsMin { get; set; }
    public long? Runs { get; set; }
    public string? DictionaryKind { get; set; }

    // null when column_reorder could not be asked; null is "not known", not false.
    public bool? ZoneMaps { get; set; }
    /// <summary>
    /// There are three states: null, "present" and "absent". Null stays distinct from "absent".
    /// </summary>
    public string? ZoneMapsText => ZoneMaps is null ? null : ZoneMaps == true ? "present" : "absent";

    public long BuiltOnUse { get; set; }
    public string? Expression { get; set; }
    public string? StorageId { get; set; }

    // this column's share of the table, and of the model
    public double PercentTable { get; set; }
    public double PercentModel { get; set; }

    public List<SegmentMetrics> Segments { get; } = [];
    public List<HierarchyStructure> HierarchyStructures { get; } = [];

    /// <summary>
    /// the encoding, in the words the analyzer used.
    /// </summary>
    public string Encoding => Encodings.Describe(
        EncodingRaw?.Equals("RLE", StringComparison.OrdinalIgnoreCase) ?? false,
        Bits,
        BitsMin,
        Segments.Count,
        Cardinality == 1);

    /// <summary>the DAX reference: 'Table'[Column]</summary>
    public string DaxName => ModelMetrics.DaxName(TableName, Name);
    /// <summary>
    /// With no table this is "", so DaxName gives ''[Column].
    /// </summary>
    public string TableName => Table?.Name ?? "";
}
