/*
 * Tests four query helpers: the dependency graph built from query definitions, its layered layout,
 * the Mask helper, formula search from example values, and ODBC source settings. Each test stands
 * alone. The ODBC test writes its ini files into the profile folder that TestHome points HOME at,
 * so it reads only those files.
 */
using TorbeRex.Studio.Core.Queries;

namespace Studio.Tests;

public class QuerySourcesTests
{
    [Fact]
    public void GraphLinksQueriesByTheirReferencesAndLaysThemOutInLayers()
    {
        // Raw Sales is named with two spaces. Clean refers to it by the quoted #"..." form and to
        // Rate by its bare name. Report refers to Clean as [Clean]. The word Customers appears
        // only inside a string literal in Raw Sales.
        var graph = QueryDependencyGraph.Build([
            new("Raw  Sales", "let Source = Csv.Document(\"Customers\") in Source", true, Load: false),
            new("Clean", "let Source = #\"Raw  Sales\", Kept = Rate in Kept", true),
            new("Rate", "0.2", true, IsParameter: true),
            new("Report", "SELECT * FROM [Clean]", false),
            new("Customers", "x", true, IsFunction: true)]);
        // Labels keep the input order, and the double space in "Raw  Sales" shows as one space.
        Assert.Equal(["Raw Sales", "Clean", "Rate", "Report", "Customers"], graph.Nodes.Select(n => n.Label));
        // Load: false gives ConnectionOnly, IsParameter gives Parameter and IsFunction gives
        // Function. The others are Query whatever their third argument, since Report passes false
        // there.
        Assert.Equal([DependencyKind.ConnectionOnly, DependencyKind.Query, DependencyKind.Parameter, DependencyKind.Query, DependencyKind.Function],
            graph.Nodes.Select(n => n.Kind));
        // Customers is mentioned in Raw Sales only as quoted text, and that must not make an edge
        // from the Customers node.
        Assert.DoesNotContain(graph.Edges, e => e.From == "query:Customers");
        // Upstream is transitive: Report reaches Rate and Raw Sales through Clean. Ids keep the
        // raw name with both spaces. Clean is filtered out and the rest sorted ordinally before
        // comparing.
        Assert.Equal(["query:Rate", "query:Raw  Sales"], graph.Upstream("query:Report").Where(id => id != "query:Clean").Order(StringComparer.Ordinal));
        // Downstream follows the edges the other way: Rate feeds Clean, and through it Report.
        Assert.Equal(["query:Clean", "query:Report"], graph.Downstream("query:Rate").Order());

        // The chain Raw Sales or Rate, then Clean, then Report puts Report in layer 2. Left to
        // right, three layers give a width of 3 node widths plus two 60 gaps. The expected height
        // of 3 node heights plus two 40 gaps means the fullest layer holds three nodes.
        var (placed, width, height) = QueryDependencyLayout.Place(graph, DependencyDirection.LeftToRight);
        Assert.Equal(2, placed.Single(p => p.Node.Label == "Report").Layer);
        Assert.Equal((3 * QueryDependencyLayout.Width + 2 * 60, 3 * QueryDependencyLayout.Height + 2 * 40), (width, height));
    }

    [Fact]
    public void MaskShowsTheValueAfterAPrefix()
    {
        // With a "query:" prefix the text after it comes back; text with no prefix comes back
        // unchanged.
        Assert.Equal("Sales", QueryDependencyGraph.Mask("query:Sales"));
        Assert.Equal("plain", QueryDependencyGraph.Mask("plain"));
    }

    [Fact]
    public void ColumnFromExamplesFindsTheCheapestFormulaThatGivesEveryExample()
    {
        // Builds one row as a column-to-value dictionary with the two text columns First and Last.
        ColumnFromExamples.IRow Row(string first, string last) =>
            new ColumnFromExamples.Row(new Dictionary<string, string?> { ["First"] = first, ["Last"] = last });
        var rows = new[] { Row("ada", "Lovelace"), Row("alan", "Turing") };
        // Find takes name and type pairs, the rows, and the wanted output keyed by row index. It
        // returns entries whose Key is the formula text and whose Value evaluates it on a row,
        // with the cheapest first.
        var found = ColumnFromExamples.Find([("First", "Text"), ("Last", "Text")], rows,
            new Dictionary<int, string> { [0] = "Ada Lovelace", [1] = "Alan Turing" });
        // "ada" has to become "Ada", so the formula needs Text.Proper on First but takes Last as
        // it stands.
        Assert.Equal("Text.Proper([First]) & \" \" & [Last]", found[0].Key);
        Assert.Equal("Alan Turing", found[0].Value(rows[1]));
        // An example for row 5, past the two rows given, yields no formula at all.
        Assert.Empty(ColumnFromExamples.Find([("First", "Text")], rows, new Dictionary<int, string> { [5] = "x" }));
        // Proper capitalizes each letter after a start, apostrophe, space or hyphen and lowers the
        // others.
        Assert.Equal("O'Neil Mc-Coy", ColumnFromExamples.Proper("o'NEIL mc-coy"));
    }

    [Fact]
    public void OdbcSourcesReadTheIniFilesAndTheUrlKeys()
    {
        File.WriteAllText(Path.Combine(TestHome.Folder, ".odbcinst.ini"), "[ODBC Drivers]\nPg=Installed\n[Pg]\nDriver=/usr/lib/psqlodbc.so\n");
        File.WriteAllText(Path.Combine(TestHome.Folder, ".odbc.ini"), "[ODBC Data Sources]\nsales=Pg\n[sales]\nDriver=/usr/lib/psqlodbc.so\n");
        // Dsns pairs each name under [ODBC Data Sources] with its driver, and Drivers lists the
        // entries under [ODBC Drivers].
        Assert.Contains(("sales", "Pg"), OdbcSources.Dsns());
        Assert.Contains("Pg", OdbcSources.Drivers());

        // BuildUrl packs an optional DSN, an optional connection string and extra key pairs into
        // one URL; Split unpacks the same three parts.
        var url = OdbcSources.BuildUrl(null, "Driver={Pg};Server=db.local;Port=5432", [("timeout", "30")]);
        var (dsn, cs, extras) = OdbcSources.Split(url);
        Assert.Equal((null, "Driver={Pg};Server=db.local;Port=5432"), (dsn, cs));
        Assert.Equal([("timeout", "30")], extras!);
        // NameFor shows the Server value of a connection string, the DSN name for a DSN, or a
        // generic label when the string has no Server key.
        Assert.Equal("ODBC · db.local", OdbcSources.NameFor(url));
        Assert.Equal("sales", OdbcSources.NameFor(OdbcSources.BuildUrl("sales", null)));
        Assert.Null(OdbcSources.ConnectionString(OdbcSources.BuildUrl("sales", null)));
        Assert.Equal("ODBC · custom connection string", OdbcSources.NameFor(OdbcSources.BuildUrl(null, "Host=x")));
        // IsAthena is true for a URL built from the DSN "Simba Athena".
        Assert.True(OdbcSources.IsAthena(OdbcSources.BuildUrl("Simba Athena", null)));
    }
}
