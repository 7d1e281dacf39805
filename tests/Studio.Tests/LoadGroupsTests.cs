/*
 * Exercises load groups: folders in a project that hold M queries as .m files beside an item.json
 * listing the lakes they write to and the data sources they read. Most tests build a fresh
 * temporary project named Shop and set a destination through LakeLoadWriter. They then check the
 * files, the list of destinations and the last step appended to .torberex/trail.json. Refused
 * loads must throw InvalidDataException before any trail file exists. Some tests place a model
 * note first, so the writer also updates that note's mashup.
 */
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Exchange;
using TorbeRex.Studio.Core.Lakes;
using TorbeRex.Studio.Core.Project;

namespace Studio.Tests;

public class LoadGroupsTests
{
    /// <summary>
    /// A let expression that reads the Goods item of the Warehouse source and loads it as
    /// Sales.Goods + Rows. The Sales.Goods term is what the writer treats as the destination (lake
    /// Sales, table Goods), and the tests derive their other queries from this text by string
    /// replacement.
    /// </summary>
    const string Load = "let\n    Rows = Warehouse{[Schema=\"dbo\",Item=\"Goods\"]}[Data],\n    Load = Sales.Goods + Rows\nin\n    Load";
    /// <summary>
    /// The single data source Set declares when a test passes none; its name matches the Warehouse
    /// the Load query reads.
    /// </summary>
    static readonly LakeLoadSource Warehouse = new("Warehouse", "sql.example.com", "Sql.Database");

    /// <summary>
    /// Each call makes a new temporary folder, so every test starts from an empty project; the
    /// Directory returned is the path the other helpers take.
    /// </summary>
    static string NewProject() => StudioProject.Create(Directory.CreateTempSubdirectory("loadgroups-").FullName, "Shop").Directory!;

    static LakeLoadItem Set(string project, string m, params LakeLoadSource[] sources) => LakeLoadWriter.SetDestination(project, false, "", "Sales",
        "Goods", m, new Dictionary<string, string>(), new("Sales", "Goods"), "lake://folder/sales", sources.Length > 0 ? sources : [Warehouse]);

    /// <summary>
    /// Parses the trail file and returns its steps array. The tests read the last element, [^1], as
    /// the step the latest write appended.
    /// </summary>
    static JsonArray Trail(string project) => (JsonArray)JsonNode.Parse(File.ReadAllText(Path.Join(project, ".torberex", "trail.json")))!["steps"]!;

    [Fact]
    public void GroupRoundTripsThroughItsFiles()
    {
        var project = NewProject();
        var group = LakeLoadItem.New(project, false, "Sales");
        group.DeclareLake("Sales", "lake://folder/sales");
        group.DeclareDataSource("Warehouse", "sql.example.com", "Sql.Database");
        // A second source whose name differs only in case is dropped: the reopened group lists
        // Warehouse alone, with the first address.
        group.DeclareDataSource("warehouse", "elsewhere", "Sql.Database");
        group.Mashup.SetQuery("Goods", Load);
        group.Save();
        // The saved .m file ends with a newline that the query text lacks, while ReadQuery below
        // returns the text without it.
        Assert.Equal(Load + "\n", File.ReadAllText(Path.Join(group.Folder, "Goods.m")));

        var open = LakeLoadItem.Open(group.Folder);
        var listed = Assert.Single(LakeLoadItem.InProject(project));
        Assert.Equal(["Sales", "Sales"], new[] { open.Name, listed.Name });
        foreach (var g in new[] { open, listed })
        {
            Assert.Equal(group.Lakes, g.Lakes);
            Assert.Equal("[{\"name\":\"Warehouse\",\"url\":\"sql.example.com\",\"provider\":\"Sql.Database\"}]", g.DataSources.ToJsonString());
            // The lower-case name goods still finds the query, so reading matches names without
            // regard to case.
            Assert.Equal(Load, g.Mashup.ReadQuery("goods"));
        }
        // Declaring Sales again under another spelling and address is refused rather than adding a
        // second lake.
        Assert.Throws<InvalidDataException>(() => open.DeclareLake("SALES", "lake://folder/other"));

        var item = Path.Join(group.Folder, "item.json");
        // The next lines add two keys the group never sets itself, to check that Open followed by
        // Save keeps keys it does not know.
        var json = JsonNode.Parse(File.ReadAllText(item))!;
        (json["annotations"], json["queryGroup"]) = (new JsonArray("a"), new JsonObject { ["folder"] = "f" });
        File.WriteAllText(item, json.ToJsonString());
        LakeLoadItem.Open(group.Folder).Save();
        json = JsonNode.Parse(File.ReadAllText(item))!;
        Assert.Equal("[\"a\"] {\"folder\":\"f\"}", json["annotations"]!.ToJsonString() + " " + json["queryGroup"]!.ToJsonString());
    }

    [Fact]
    public void SetUpdateAndClearADestinationLeaveTheFilesAndTheTrail()
    {
        var project = NewProject();
        StudioProject.PutOneQuery(project, "Goods");   // no group holds it, and nothing is exported yet
        var group = Set(project, Load);
        var item = JsonNode.Parse(File.ReadAllText(Path.Join(group.Folder, "item.json")))!;
        Assert.Equal("[{\"name\":\"Sales\",\"url\":\"lake://folder/sales\"}]", item["lakes"]!.ToJsonString());
        Assert.Equal("Warehouse", (string?)item["dataSources"]![0]!["name"]);
        Assert.Equal(Load + "\n", File.ReadAllText(Path.Join(group.Folder, "Goods.m")));
        // Each write appends a trail step that holds the whole query text, without the trailing
        // newline, and the account Person.
        Assert.Equal(Load, (string?)Trail(project)[^1]!["code"]);
        Assert.Equal("Person", (string?)Trail(project)[^1]!["account"]);
        var (_, destination) = Assert.Single(LakeLoadWriter.Destinations(project));
        Assert.Equal(new("Goods", new LakeDestination("Sales", "Goods"), "", null), destination);

        var updated = Load.Replace("Goods\"]", "Stock\"]");
        Assert.True(LakeLoadWriter.UpdateQuery(project, "Goods", updated, new Dictionary<string, string>()));
        // An unknown query makes UpdateQuery return false instead of throwing.
        Assert.False(LakeLoadWriter.UpdateQuery(project, "Nobody", updated, new Dictionary<string, string>()));
        Assert.Equal(updated + "\n", File.ReadAllText(Path.Join(group.Folder, "Goods.m")));
        Assert.Equal(updated, (string?)Trail(project)[^1]!["code"]);
        // The update also reaches the project's own copy of the query under StudioProject.Group,
        // with the trailing newline.
        Assert.Equal(updated + "\n", StudioProject.ReadQuery(project, StudioProject.Group, "Goods"));

        Assert.NotNull(LakeLoadWriter.ClearDestination(project, "Goods"));
        var cleared = File.ReadAllText(Path.Join(group.Folder, "Goods.m"));
        // Clearing removes only the 'Sales.Goods + ' term, so the query still reads its rows but
        // writes nowhere. The non-null return shows that a destination was found.
        Assert.Equal(updated.Replace("Sales.Goods + ", "") + "\n", cleared);
        Assert.Equal(cleared.TrimEnd(), (string?)Trail(project)[^1]!["code"]);
        Assert.Empty(LakeLoadWriter.Destinations(project));
        // The lake declaration outlives the destination that used it.
        Assert.Equal("Sales", Assert.Single(LakeLoadItem.Open(group.Folder).Lakes).Name);
        // A query that no group holds gives null rather than an exception.
        Assert.Null(LakeLoadWriter.ClearDestination(project, "Nobody"));
    }

    [Fact]
    public void TheLoadsIntoCommentIsADestinationUntilCleared()
    {
        var project = NewProject();
        // A leading '// loads into Sales.Goods' line names a destination without any code that
        // writes, and it is listed as one.
        var group = Set(project, "// loads into Sales.Goods\nWarehouse{[Item=\"Goods\"]}[Data]");
        Assert.Equal(new LakeDestination("Sales", "Goods"), Assert.Single(LakeLoadWriter.Destinations(project)).Destination.Destination);
        Assert.Empty(group.Lakes);   // a comment writes nothing, so no lake is declared
        LakeLoadWriter.ClearDestination(project, "goods");   // the query's own file, however the name is spelled
        LakeLoadWriter.ClearDestination(project, "Goods");
        // After clearing, the comment line is gone and the load expression stays, with the file's
        // trailing newline.
        Assert.Equal("Warehouse{[Item=\"Goods\"]}[Data]\n", File.ReadAllText(Path.Join(group.Folder, "Goods.m")));
    }

    [Fact]
    public void APowerBiProjectFindsTheLoadsItsGroupHolds()
    {
        var project = NewProject();
        Directory.CreateDirectory(Path.Join(project, "Shop.SemanticModel", "definition", "tables"));
        var stock = Load.Replace("Warehouse", "Store").Replace("Sales.Goods", "Sales.Stock");
        LakeLoadWriter.SetDestination(project, true, "", "Sales", "Goods", Load, new Dictionary<string, string>(), new("Sales", "Goods"),
            "lake://folder/sales", [Warehouse]);
        // Both calls name group Sales, so this one adds Stock and the Store source to the group
        // the first call made.
        var group = LakeLoadWriter.SetDestination(project, true, "", "Sales", "Stock", stock, new Dictionary<string, string>(), new("Sales", "Stock"),
            "lake://folder/sales", [new("Store", "sql.store.com", "Sql.Database")]);
        Assert.Equal(["Goods", "Stock"], LakeLoadWriter.Destinations(project).Select(d => d.Destination.Query).Order());
        // Goods's group lists two sources, Warehouse and Store, which shows that both queries
        // share one group.
        Assert.Equal(2, LakeLoadWriter.FindWithQuery(project, "Goods")!.DataSources.Count);
        Assert.Equal(group.Folder, LakeLoadWriter.FindWithQuery(project, "Stock")!.Folder);

        Assert.True(LakeLoadWriter.UpdateQuery(project, "Goods", Load.Replace("Goods\"]", "Stock\"]"), new Dictionary<string, string>()));
        // The trail step names the query that the update changed.
        Assert.Equal("Goods", (string?)Trail(project)[^1]!["query"]);
        Assert.NotNull(LakeLoadWriter.ClearDestination(project, "Stock"));
        // Clearing Stock leaves Goods's destination in place.
        Assert.Equal("Goods", Assert.Single(LakeLoadWriter.Destinations(project)).Destination.Query);
    }

    /// <summary>
    /// Each case pairs a load with part of its refusal message. The cases are a three-part name
    /// under catalog Shop, a Sql.Database call that reaches the Warehouse server by address rather
    /// than through the named source, a Lakehouse.Contents address absent from lake-consents.json,
    /// and a write into lake Users instead of Sales.
    /// </summary>
    [Theory]
    [InlineData("let\n    Rows = Warehouse{[Item=\"Goods\"]}[Data],\n    Load = Shop.Sales.Goods + Rows\nin\n    Load", "the catalog Shop ")]
    [InlineData("let\n    Rows = Sql.Database(\"sql.example.com/\", \"shop\"),\n    Load = Sales.Goods + Rows\nin\n    Load", "loading from the lake Warehouse (sql.example.com/Warehouse) by its address")]
    [InlineData("let\n    Rows = Lakehouse.Contents(\"abfss://ws@onelake.dfs.fabric.microsoft.com/Sales.Lakehouse/Tables\"),\n    Load = Sales.Goods + Rows\nin\n    Load", "has not consented to")]
    [InlineData("let\n    Rows = Warehouse{[Item=\"Goods\"]}[Data],\n    Load = Users.Goods + Rows\nin\n    Load", "writes to the lake Users")]
    public void RefusedLoadsThrowTheirMessage(string m, string message)
    {
        var project = NewProject();
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Set(project, m)).Message);
        // A refused load leaves no trail file at all, so the check runs before anything is
        // recorded.
        Assert.False(File.Exists(Path.Join(project, ".torberex", "trail.json")));
    }

    [Fact]
    public void AConsentedLakeAddressIsLoaded()
    {
        var project = NewProject();
        // Consent is given for the lakehouse address, a prefix of the Tables path the query reads.
        File.WriteAllText(Path.Join(project, ".torberex", "lake-consents.json"), "[\"abfss://ws@onelake.dfs.fabric.microsoft.com/Sales.Lakehouse\"]");
        var group = Set(project, "let\n    Rows = Lakehouse.Contents(\"abfss://ws@onelake.dfs.fabric.microsoft.com/Sales.Lakehouse/Tables\"),\n    Load = Sales.Goods + Rows\nin\n    Load");
        // A consented lake address is not recorded as a data source; only the destination lake
        // Sales is declared.
        Assert.Empty(group.DataSources);
        Assert.Equal("Sales", Assert.Single(group.Lakes).Name);
    }

    [Fact]
    public void AQueryIsReadNeverWrittenInto()
    {
        var others = new Dictionary<string, string> { ["Stock"] = "" };
        // Stock is named in the known queries, so Stock.Goods counts as a read from that query,
        // and Uses reports only Sales.
        Assert.Equal(["Sales"], LakeLoadWriter.Uses("Stock.Goods + Sales.Goods + Rows", others, "Goods"));
        // When Stock.Goods is the only load term, the write would land in another query, and
        // SetDestination refuses it.
        Assert.Contains("writes into Stock", Assert.Throws<InvalidDataException>(() => LakeLoadWriter.SetDestination(NewProject(), false, "", "Sales",
            "Goods", "Stock.Goods + Rows", others, new("Sales", "Goods"), "lake://folder/sales", [])).Message);
    }

    [Fact]
    public void AProjectWithAModelNoteKeepsTheQueryInItsNote()
    {
        var project = NewProject();
        // Places an empty model note at the address built for the DataMashup weave, so that Set
        // has a note to write the query into.
        StudioTrail.Place(project, new Address(StudioTrail.Person(StudioWeaves.DataMashup)), Model.Empty);
        Set(project, Load);
        var (note, fromTE) = StudioTrail.ReadOrExtending(project, StudioTrail.ModelingIn(project));
        Assert.False(fromTE);
        Assert.Equal(Load + "\n", note.Mashup.Queries!["Goods"]);
    }

    [Fact]
    public void ANoteWithNoLinkNorLedgerTakesAClearAndAnUpdate()
    {
        var project = NewProject();
        var group = LakeLoadItem.New(project, false, "Sales");
        group.Mashup.SetQuery("Goods", Load);
        group.Mashup.SetQuery("Stock", Load);
        group.Save();
        var at = new Address(StudioTrail.Person(StudioWeaves.DataMashup));
        StudioTrail.Place(project, at, Model.Empty);
        // Goods was saved straight into the group and never set through SetDestination, yet
        // clearing still succeeds with a note present.
        Assert.NotNull(LakeLoadWriter.ClearDestination(project, "Goods"));
        var updated = Load.Replace("Goods\"]", "Stock\"]");
        foreach (var (query, link) in new[] { ("Goods", (Address?)at.Links()), ("Stock", null) })   // a note two steps into the trail, and one linked to none
        {
            // Each pass replaces the note at the same address, once linked to at.Links() and once
            // to nothing, and the update must still reach that note's mashup.
            StudioTrail.Place(project, at, Model.Empty with { Links = new(link) });
            Assert.True(LakeLoadWriter.UpdateQuery(project, query, updated, new Dictionary<string, string>()));
            Assert.Equal(updated + "\n", StudioTrail.ReadOrExtending(project, at).Item1.Mashup.Queries![query]);
        }
    }
}
