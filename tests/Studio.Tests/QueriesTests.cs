/*
 * Tests QueryDefinition, a query kept as a list of named steps over a source. It prints as chained
 * SQL CTEs, as an M let expression and as its own text form, and it reads M and text back. The
 * Sales helper builds a source with a filter, a sort and a group step. The tests print, edit,
 * rename or remove these steps and check that later steps and the result follow.
 */
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Queries;
using Xunit;

namespace Studio.Tests;

public class QueriesTests
{
    static QueryDefinition Sales()
    {
        // The source holds SQL and, under m, an inline M table; the SQL's trailing semicolon is
        // dropped when printed.
        var q = QueryDefinition.FromSource("Sales", "SELECT * FROM sales;",
            new JsonObject { ["m"] = "#table({\"Region\", \"Amount\"}, {{\"East\", 5}, {\"West, North\", 2}})" });
        q.AddStep("filter", new JsonObject { ["columnName"] = "Amount", ["operator"] = ">", ["value"] = 3 }, "Big");
        q.AddStep("sort", new JsonObject { ["columnName"] = "Region", ["descending"] = true }, "Sorted");
        q.AddStep("groupBy", new JsonObject { ["columns"] = new JsonArray("Region"), ["aggregates"] = new JsonArray(
            new JsonObject { ["function"] = "sum", ["columnName"] = "Amount", ["newColumnName"] = "Total" }) }, "By Region");
        return q;
    }

    [Fact]
    public void QueryPrintsAsSqlAndMAndReadsBack()
    {
        var q = Sales();
        // Each step becomes a CTE that selects from the one before it, and the query ends by
        // selecting from the last.
        Assert.Equal("WITH [Source] AS (SELECT * FROM sales),\n[Big] AS (SELECT * FROM [Source] WHERE [Amount] > 3),\n"
            + "[Sorted] AS (SELECT * FROM [Big] ORDER BY [Region] DESC),\n"
            + "[By Region] AS (SELECT [Region], SUM([Amount]) AS [Total] FROM [Sorted] GROUP BY [Region])\nSELECT *\nFROM [By Region]",
            q.ToSql());
        Assert.Equal("Keep rows where Amount > 3", q.Steps[1].Description);

        var m = q.ToM();
        Assert.Contains("Big = Table.SelectRows(#table(", m);
        // A step name with a space prints as a quoted #"..." identifier.
        Assert.EndsWith("\nin\n    #\"By Region\"", m);
        Assert.Null(QueryDefinition.ParseM("Sales", m));   // a quoted step name is not kept

        // Without the space the name prints bare, and ParseM can then read the document back.
        q.RenameStep(3, "ByRegion");
        m = q.ToM();
        var back = QueryDefinition.ParseM("Sales", m)!;
        Assert.Equal(q.Steps.Select(s => s.Name), back.Steps.Select(s => s.Name));
        Assert.Equal(m, back.ToM());
        // Rebuilding the query from the parsed names and bodies gives the same M again.
        Assert.Equal(m, QueryDefinition.FromM("Sales", back.Steps.Select(s => (s.Name, s.Body!))).ToM());

        q.SetStepM(2, "Table.Sort(Big, {{\"Region\", Order.Descending}})");
        q.Result = "Big";
        var text = q.ToText();   // names, ops, an M step and the result
        // The text form survives a round trip, including the step given as M and the Result set to
        // Big.
        Assert.Equal(text, QueryDefinition.Parse("Sales", text).ToText());
    }

    [Fact]
    public void ParseReadsDerivedColumnsAndResultButRefusesUnknownOps()
    {
        // Each line is an op followed by its JSON; derived takes the SQL lines after it, and the
        // final SELECT names the result.
        var q = QueryDefinition.Parse("q", "source {\"sql\":\"SELECT 1 AS a\"}\ntop {\"count\":5}\nderived\n"
            + "[a] = a * 2 AS \"Twice a\";\nSELECT * FROM [Source_2];");
        // The second source becomes Source_2 because Source is taken, and the alias Twice a
        // becomes Twice_a.
        Assert.Equal(["Source", "Source_2", "Twice_a"], q.Steps.Select(s => s.Name));
        Assert.Equal("Source_2", q.Result);
        Assert.EndsWith("[Twice_a] AS (SELECT *, a * 2 AS [Twice_a] FROM [Source_2])\nSELECT *\nFROM [Twice_a]", q.ToSql());

        var ex = Assert.Throws<FormatException>(() => QueryDefinition.Parse("q", "source {\"sql\":\"x\"}\npivot {}"));
        Assert.Contains("pivot", ex.Message);
    }

    [Theory]
    [InlineData("remove")]
    [InlineData("rename")]
    [InlineData("update")]
    [InlineData("m")]
    public void SourceStepCannotBeEdited(string edit)
    {
        var q = Sales();
        // Step 0 is the source, and every kind of edit to it throws.
        Assert.Throws<InvalidOperationException>(() =>
        {
            if (edit == "remove") q.RemoveStep(0);
            else if (edit == "rename") q.RenameStep(0, "X");
            else if (edit == "update") q.UpdateStep(0, new JsonObject());
            else q.SetStepM(0, "1");
        });
    }

    [Fact]
    public void RemoveAndRenameReanchorTheNextSteps()
    {
        var q = Sales();
        q.RemoveStep(1);
        // The sort step now reads from Source, the step before the removed filter.
        Assert.Equal("Source", q.Steps[1].Args!["fromColumn"]!.GetValue<string>());
        Assert.Equal("Sorted", q.Steps[2].Args!["fromColumn"]!.GetValue<string>());
        q.RenameStep(1, "By Region");   // taken: made unique
        // Renaming to a taken name adds _2, and the following step's fromColumn follows the new
        // name.
        Assert.Equal("By Region_2", q.Steps[1].Name);
        Assert.Equal("By Region_2", q.Steps[2].Args!["fromColumn"]!.GetValue<string>());
        Assert.Contains("FROM [By Region_2] GROUP BY", q.ToSql());

        var m = QueryDefinition.ParseM("q", "let\n    a = 1,\n    b = a + 1,\n    c = b * 2,\n    d = c + b\nin\n    d")!;
        m.RenameStep(1, "Big");   // steps read from M have no args: their bodies are re-pointed
        m.RemoveStep(2);
        // Removing c re-points d's reference to c at the step before it, Big, so c + b becomes Big
        // + Big.
        Assert.Equal("let\n    a = 1,\n    Big = a + 1,\n    d = Big + Big\nin\n    d", m.ToM());
        m.Result = "d";
        m.RenameStep(2, "Last");   // the result follows its step's new name
        Assert.EndsWith("in\n    Last", m.ToM());
        m.RemoveStep(2);   // and, its step removed, names the step before
        Assert.EndsWith("in\n    Big", m.ToM());
    }

    [Fact]
    public void StepsWithoutAFormFailClearly()
    {
        var q = Sales();
        q.SetStepM(1, "Table.FirstN(Source, 1)");
        Assert.Contains("Big = Table.FirstN(Source, 1)", q.ToM());
        q.UpdateStep(1, new JsonObject());   // a structured edit drops the M body
        // The filter step lost its M body and now has empty args, which leaves nothing to print as
        // M.
        Assert.Throws<FormatException>(() => q.ToM());
        var custom = Sales();
        custom.AddStep("m", new JsonObject { ["m"] = "Table.Buffer(_)" });
        // The _ in a custom step's M stands for the previous step, which is printed here as a let
        // that binds _ to the group.
        Assert.Contains("let _ = Table.Group(", custom.ToM());
        // A raw M step has no SQL form.
        Assert.Throws<InvalidOperationException>(() => custom.ToSql());
    }

    [Theory]
    [InlineData("let a = 1, b = a + 1 in b")]                 // not the printed layout
    [InlineData("let\n    a = 1\nin\n    a")]                 // a single step
    public void ParseMKeepsOnlyDocumentsThatPrintBackUnchanged(string m) =>
        Assert.Null(QueryDefinition.ParseM("q", m));

    [Fact]
    public void ParseMSplitsOnlyTopLevelCommas()
    {
        var q = QueryDefinition.ParseM("q", "let\n    a = f(1, 2),\n    b = {a, \"x,y\"},\n    c = [p = 1, q = 2]\nin\n    c")!;
        // Commas inside parentheses, braces, brackets and quotes stay within one step body.
        Assert.Equal(["f(1, 2)", "{a, \"x,y\"}", "[p = 1, q = 2]"], q.Steps.Select(s => s.Body));
    }
}
