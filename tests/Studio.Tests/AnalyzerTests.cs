/*
 * Checks the memory analyzer's metric classes. ModelMetrics.Finish derives each table's share of
 * the model and each column's share of its table. It also fills in the model title, each column's
 * DAX name and a readable encoding note. Static helpers format names and sizes.
 */
using TorbeRex.Studio.Core.Analyzer;

namespace Studio.Tests;

public class AnalyzerTests
{
    [Fact]
    public void FinishSharesEachTableAndColumnOfTheModel()
    {
        // The table parts add up to 2048 + 1024 + 1024 = 4096 of a 4096-byte model, which gives a
        // PercentModel of 1.0. The column's 1024 + 1024 = 2048 of those 4096 gives a PercentTable
        // of 0.5.
        var model = new ModelMetrics { Memory = new MemoryMetrics { ModelSize = 4096 } };
        var sales = new TableMetrics { Name = "Sales", Data = 2048, Dictionary = 1024, Relationships = 1024 };
        sales.Columns.Add(new ColumnMetrics { Table = sales, Name = "Amount", Data = 1024, Dictionary = 1024, EncodingRaw = "RLE", Bits = 5, BitsMin = 3 });
        model.Tables.Add(sales);
        model.Finish();
        Assert.Equal(1.0, sales.PercentModel);
        Assert.Equal(0.5, sales.Columns[0].PercentTable);
        Assert.Equal("4.0 KB across 1 tables", model.Title);
        Assert.Equal("'Sales'[Amount]", sales.Columns[0].DaxName);
        Assert.Equal("run-length, 3-5 bits", sales.Columns[0].Encoding);
    }

    [Fact]
    public void FinishFallsBackToTheMeasuredSizeWhenTheModelSizeIsUnknown()
    {
        // ModelSize is left unset here. The asserted 200 equals Ids plus Metadata, so the 100-byte
        // table comes out as half the model.
        var model = new ModelMetrics { Memory = new MemoryMetrics { Ids = 100, Metadata = 100 } };
        model.Tables.Add(new TableMetrics { Data = 100 });
        model.Finish();
        Assert.Equal(200, model.Memory.ModelSize);
        Assert.Equal(0.5, model.Tables[0].PercentModel);
    }

    [Fact]
    public void NamesAndNotes()
    {
        // DAX quoting doubles a single quote inside the table name and a closing bracket inside
        // the column name.
        Assert.Equal("'O''Brien'[A]]B]", ModelMetrics.DaxName("O'Brien", "A]B"));
        Assert.Equal("single value", new ColumnMetrics { Cardinality = 1 }.Encoding);
        Assert.Equal("512 B", ModelMetrics.Size(512));
        // Mode 7 has no known name, so ModeName falls back to the number as text.
        Assert.Equal(("DirectQuery", "Schema only", "7"), (new PartitionMetrics { Mode = 1, State = 3 }.ModeName,
            new PartitionMetrics { State = 3 }.StateName, new PartitionMetrics { Mode = 7 }.ModeName));
        Assert.Equal("clean", new RelationshipMetrics { Checked = true, MissingKeys = 0, InvalidRows = 0 }.CheckNote);
        Assert.Equal("not checked \u2014 DirectQuery", new RelationshipMetrics { NotChecked = "DirectQuery" }.CheckNote);
    }
}
