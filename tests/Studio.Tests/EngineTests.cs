/*
 * Exercises EngineClient against the engine started by the shared EngineFixture. It covers DAX and
 * DuckDB queries, M previews, DAX formatting and checks, sources and credentials, comments, map
 * tiles, PDF rendering, reloads and their cancellation, and the exceptions engine errors become.
 * All tests use one engine and folder, so connected sources, cached results and comments can carry
 * from test to test; the reload tests end by closing the live workspace. The last few tests need
 * no engine and parse timing, relationship-error and scores-link data directly.
 */
using Xunit;
using System.Text.Json;
using TorbeRex.StandIn;
using TorbeRex.Studio.Core.Dax;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Prediction;

namespace Studio.Tests;

public sealed class EngineTests(EngineFixture f) : IClassFixture<EngineFixture>
{
    private readonly EngineClient engine = f.Client;

    [Fact]
    public async Task DaxQueryReadsRowsTypesNotesTraceAndPlan()
    {
        // Every optional flag is on here. The same query asked again below with none of them
        // reports result cache as its backend.
        var r = await engine.DaxAsync("EVALUATE TOPN(2, 'Customer')", new ViewAs(), timings: true, plan: true, fresh: true, drafts: true);
        Assert.Equal(["Int64", "String", "String"], r.EngineTypes);
        Assert.Equal(["Ann", "Bob"], r.Rows.Select(row => row[1].GetString()));
        // Details keeps its order: the drafts note, then a scan of all three Customer rows, then
        // the two-row result.
        Assert.Equal(["drafts included", "SCAN 'Customer': 3 rows", "RESULT: 2 rows"], r.Details);
        Assert.Equal("Customer", r.Trace!.Events.Single().ObjectName);
        Assert.NotNull(r.Plan);
        Assert.Equal("result cache", (await engine.DaxAsync("EVALUATE TOPN(2, 'Customer')")).Backend);
    }

    [Fact]
    public async Task ModelSchemaAlsoAsRole()
    {
        var model = await engine.GetModelAsync();
        Assert.Equal(["Customer", "Sales"], model.Tables.Select(t => t.Name));
        Assert.True(model.Tables[1].IsFact);
        Assert.Equal(["Total"], model.Tables[1].Measures);
        Assert.Equal(2, model.Tables[0].Columns[2].Cardinality);
        Assert.Equal("Customer", model.Relationships!.Single().ToTable);
        // Viewed as the Reader role, the model shows only Sales.
        Assert.Equal(["Sales"], (await engine.GetModelAsync(new ViewAs("Reader"))).Tables.Select(t => t.Name));
    }

    [Fact]
    public async Task DuckDbOverModelAndFilesAndMPreview()
    {
        // With model: true the query can read model tables such as Customer. The second query
        // reads the CSV from the engine's folder by file name.
        var byCountry = await engine.DuckDbAsync("SELECT country, count(*) FROM Customer GROUP BY 1 ORDER BY 1", 10, model: true);
        Assert.Equal(["DE:2", "FR:1"], byCountry.Rows.Select(r => $"{r[0].GetString()}:{r[1]}"));
        Assert.Equal(42, (await engine.DuckDbAsync("SELECT sum(visits) FROM 'visits.csv'")).Rows[0][0].GetInt64());

        var m = "let\n Source = Customer,\n Top = Table.FirstN(Source, 2),\n Names = Table.SelectColumns(Top, {\"name\"})\nin\n Names";
        // The second argument picks the step to show. The rows come from Top, OutputStep still
        // names the final step, and Rendered ends with an in clause pointing at Top.
        var preview = await engine.MPreviewAsync(m, "Top");
        Assert.Equal((2, "Names", 3), (preview.Rows.Count, preview.OutputStep, preview.Steps.Count));
        Assert.EndsWith("in\n    Top", preview.Rendered);
        // Replacing the last step's function with an unknown one stops evaluation, and
        // StoppedAfter names the last step that ran.
        var stopped = await engine.MPreviewAsync(m.Replace("Table.SelectColumns", "Table.Nope"), "Names");
        Assert.Equal("Top", stopped.StoppedAfter);
    }

    [Fact]
    public async Task FormatAndCheckDaxAndListFunctions()
    {
        Assert.Equal("TOPN(2, 'Customer')", await engine.FormatDaxAsync("topn( 2,  'Customer')"));
        // With DaxStyle(2, 10) the same call comes back split over separate lines with two-space
        // indents.
        Assert.Equal("TOPN(\n  2,\n  'Customer'\n)", await engine.FormatDaxAsync("topn(2, 'Customer')", new DaxStyle(2, 10)));
        const string dax = "COUNTROWS(Customer)\n+ [Nope]";
        var issue = await engine.CheckDaxAsync(dax);
        Assert.Equal(("unknown-name", 2, 3, 22), (issue!.Code, issue.Line, issue.Col, issue.OffsetIn(dax)));
        Assert.Equal("unknown-name", (await engine.CheckDaxAsync("[nope]", "column", "Customer"))!.Code);
        // A valid expression gives null rather than an issue.
        Assert.Null(await engine.CheckDaxAsync("[Total] + COUNTROWS('Customer')"));
        Assert.Contains(await engine.DaxFunctionsAsync(), d => d.Name == "TOPN" && d.Syntax.Contains("<table>"));
        Assert.Contains(await engine.MFunctionsAsync(), m => m.Name == "Table.FirstN");
    }

    [Fact]
    public async Task SourcesCredentialsTokensAndDrivers()
    {
        // SetCredentialAsync returns the key the credential is stored under; the next line shows
        // an empty source being rejected.
        var key = await engine.SetCredentialAsync("https://crm.example/api", "basic", "ann", "s3cret");
        await Assert.ThrowsAsync<EngineException>(() => engine.SetCredentialAsync("", "basic", "ann", "s3cret"));
        Assert.Contains("connected", await engine.ConnectSourceAsync("crm", "https://crm.example/api"));
        Assert.Contains(await engine.GetCredentialsAsync(), c => c.SourceKey == key && c.User == "ann" && c.HasSecret);
        // A token can be passed at connect time, and SetTokenAsync later passes a newer one for
        // the same URL.
        await engine.ConnectSourceAsync("graph", "https://graph.example/v1", new EntraToken("t1", DateTimeOffset.UtcNow.AddHours(1)));
        await engine.SetTokenAsync("https://graph.example/v1", new EntraToken("t2", DateTimeOffset.UtcNow.AddHours(2)));
        var (modelText, sources) = await engine.GetSourcesAsync();
        Assert.Contains("\"Shop\"", modelText);
        Assert.All(sources, s => Assert.Equal("loaded", s.Status));
        await engine.RemoveCredentialAsync(key);
        Assert.DoesNotContain(await engine.GetCredentialsAsync(), c => c.SourceKey == key);

        var machine = await engine.MachineAsync();
        Assert.NotEmpty(machine.Drivers);
        // The first driver the machine reports must load; its message is shown if it does not.
        var (loaded, message) = await engine.DriverAsync(machine.Drivers[0].Name);
        Assert.True(loaded, message);
    }

    [Fact]
    public async Task CommentsStoreReadRemove()
    {
        // Two comments on the same target leave a single comment whose text is the second one and
        // whose id is the first one's.
        var stored = await engine.CommentAsync("Sales", "B2", "check this");
        await engine.CommentAsync("Sales", "B2", "checked");
        var comment = Assert.Single(await engine.CommentsAsync("Sales"));
        Assert.Equal(("checked", stored["id"]!.GetValue<string>()), (comment!["text"]!.GetValue<string>(), comment["id"]!.GetValue<string>()));
        await engine.RemoveCommentAsync("Sales", comment["id"]!.GetValue<string>());
        Assert.Empty(await engine.CommentsAsync(null));
    }

    [Fact]
    public async Task MapTilesFromTemplateAnd404IsEmpty()
    {
        // The template is relative, so it resolves against the engine's folder, where the fixture
        // wrote its one tile.
        await engine.SetTilesAsync("tiles/{z}/{x}/{y}.png", "test map");
        Assert.Equal("test map", (await engine.TilesInfoAsync())["attribution"]!.GetValue<string>());
        Assert.Equal([137, 80, 78, 71], await engine.TileAsync(1, 0, 0));
        // A tile missing from the folder comes back as an empty array rather than an error.
        Assert.Empty(await engine.TileAsync(1, 1, 1));
    }

    [Fact]
    public async Task TypstRendersToPdf()
    {
        // The Typst source refers to logo.svg, which is supplied in memory under that name. The
        // result must start with the PDF header.
        var pdf = await engine.PdfAsync("#image(\"logo.svg\", width: 2cm)\nHello", new Dictionary<string, byte[]>
        {
            ["logo.svg"] = "<svg xmlns='http://www.w3.org/2000/svg' width='10' height='10'><rect width='10' height='10'/></svg>"u8.ToArray(),
        });
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // Asking for PDF/A fails here with an EngineException whose Details say so.
        Assert.Contains("cannot write PDF/A", (await Assert.ThrowsAsync<EngineException>(() => engine.PdfAsync("Hello", pdfa: true))).Details);
    }

    [Fact]
    public async Task LifecycleCallsReachTheEngine()
    {
        // Closes any live workspace left by earlier tests before connecting new sources.
        await engine.CloseLiveAsync();
        await engine.ConnectSourceAsync("visits", "visits.csv");
        await engine.AllowScriptsAsync(true);
        await engine.ConnectSourceAsync("prep", "script:prepare");
        var reload = await engine.ReloadKeepingGoingAsync(refresh: true, keepGoing: true);
        // With refresh on, the reload reads the whole CSV, so SourceIoBytes equals the file's size
        // on disk.
        Assert.Equal((true, new FileInfo(Path.Combine(f.Folder, "visits.csv")).Length), (reload.Connected, reload.SourceIoBytes));
        // Each reload raises WorkspaceEpoch by one, even without refresh.
        Assert.Equal(reload.WorkspaceEpoch + 1, (await engine.ReloadKeepingGoingAsync(false, false)).WorkspaceEpoch);
        var cache = await engine.LiveCacheAsync(seconds: 0, clear: true);
        Assert.True(cache.Fresh);
        Assert.Contains("\"Customer\"", await engine.StorageJsonAsync());
        Assert.Equal(11, (await engine.OptimizeAsync("Sales", new Dictionary<string, double> { ["amount"] = 1 }))["best"]!["id"]!.GetValue<int>());
        // The page name is URL-encoded into the report link, so the space becomes %20.
        Assert.EndsWith("/report?page=Page%201", await engine.ReportViewUrlAsync("Page 1"));
        Assert.Equal("Shop.bundle.json", (await engine.ExcelPassAsync()).FileName);
        // The engine log records each request, including the reload made above.
        Assert.Contains("POST /engine/reload", await engine.GetTextAsync("/engine/log"));
        await engine.InterruptAsync();
        await engine.CloseLiveAsync();
        // After the interrupt and close, the engine lists no sources.
        Assert.Empty((await engine.GetSourcesAsync()).Sources);
    }

    [Fact]
    public async Task CancelStopsARunningReload()
    {
        // Ten sources on one file, connected while it is empty; it then grows to the 1,000,000 lines a refresh reads.
        var large = Path.Combine(f.Folder, "large.csv");
        File.WriteAllText(large, "");
        foreach (var n in Enumerable.Range(1, 10)) await engine.ConnectSourceAsync($"large{n}", "large.csv");
        File.WriteAllLines(large, Enumerable.Repeat("2024-01-01,Ann,DE,some product,12.50", 1_000_000));
        // Not awaited: the reload keeps running while the test waits 200 ms and then asks the
        // engine to cancel it.
        var reload = engine.ReloadAsync(refresh: true);
        await Task.Delay(200);
        await engine.CancelReloadAsync();
        // The cancelled reload's task fails with an EngineException whose Details mention the
        // cancellation. The workspace is closed afterwards for later tests.
        Assert.Contains("cancelled", (await Assert.ThrowsAsync<EngineException>(() => reload)).Details);
        await engine.CloseLiveAsync();
    }

    [Fact]
    public async Task EngineErrorsBecomeTheirExceptions()
    {
        var error = await Assert.ThrowsAsync<EngineException>(() => engine.DaxAsync("EVALUATE SUMMARIZE(Sales)"));
        Assert.Contains("this engine evaluates", error.Details);
        // A web source with no stored credential throws NeedsCredentialsException, whose SourceKey
        // is just the host.
        var needs = await Assert.ThrowsAsync<NeedsCredentialsException>(() => engine.ConnectSourceAsync("erp", "https://erp.example/odata"));
        Assert.Equal("erp.example", needs.SourceKey);

        // Puts a Sales-to-Sales relationship at the head of the sample's list, so Sales' customer
        // column is tied to two tables and the engine refuses the model. The bad model runs on an
        // engine of its own, leaving the shared one usable.
        var model = File.ReadAllText(EngineFixture.Sample("model.json")).Replace("\"relationships\": [",
            "\"relationships\": [{ \"name\": \"Sales-Sales\", \"fromTable\": \"Sales\", \"fromColumn\": \"customer\", \"toTable\": \"Sales\", \"toColumn\": \"id\" },");
        var path = Path.Combine(f.Folder, "bad-model.json");
        File.WriteAllText(path, model);
        await using var bad = await EngineStandIn.StartAsync(0, "k", path);
        using var client = new EngineClient(bad.Address, "k");
        var refused = await Assert.ThrowsAsync<RelationshipsRefusedException>(() => client.DaxAsync("EVALUATE Sales"));
        Assert.Equal(["Sales-Sales", "Sales-Customer"], refused.Problem.Relationships.Select(r => r.Name));
        // With the two relationships named in that order, the fix button offers to delete the
        // sample's own Sales-Customer relationship.
        Assert.Equal("&Delete Sales-Customer and publish", refused.Problem.FixButton);
    }

    [Fact]
    public void ServerTimingsReadAndGroup()
    {
        var payload = JsonDocument.Parse("""
            {"ms": 9, "timings": {"seMs": 6, "seQueries": 2, "events": [
              {"line": 1, "job": 7, "operation": "Scan", "objectName": "Sales", "durationMs": 2, "cpuMs": 1},
              {"line": 2, "job": 7, "operation": "Scan", "objectName": "Sales", "durationMs": 3, "cpuMs": 3, "waitMs": 1},
              {"line": 3, "job": 8, "operation": "Scan", "objectName": "Sales", "durationMs": 1}]}}
            """).RootElement;
        var timings = ServerTimings.From(payload);
        // TotalMs comes from the top-level ms; SeMs and SeQueries come from the timings object.
        Assert.Equal((9, 6, 2), (timings.TotalMs, timings.SeMs, timings.SeQueries));
        var groups = ServerTimingGroup.Of(timings.Events);
        Assert.Equal([(2, 2, 5.0, 4.0, 1.0, 3.0), (1, 3, 1.0, 0.0, 0.0, 1.0)],
            groups.Select(g => (g.Count, g.LastLine, g.DurationMs, g.CpuMs, g.WaitMs, g.MaxMs)));
    }

    [Fact]
    public void RelationshipCheckFromJsonAndLog()
    {
        const string error = """{"code":"relationships","message":"'Sales'[customer] is written against 2 tables.","from":"'Sales'[customer]","relationships":[{"name":"A"},{"name":"B"}],"fix":{"text":"Delete B.","deletable":["B"]}}""";
        // Parse skips the line that is not JSON and the ok status, and reads the error object from
        // the fail line.
        var problem = RelationshipProblem.Parse("not json\n{\"status\":\"ok\"}\n{\"status\":\"fail\",\"error\":" + error + "}")!;
        Assert.Equal(("'Sales'[customer]", 2), (problem.From, problem.Relationships.Count));
        // DialogText joins the message and the fix text with a blank line.
        Assert.Equal("'Sales'[customer] is written against 2 tables.\n\nDelete B.", problem.DialogText);
        // The button names the one deletable relationship, B.
        Assert.Equal("&Delete B and publish", problem.FixButton);
        // With the deletable list emptied, the button offers to switch settings instead. FromLog
        // finds the JSON after the "relationships: " prefix of a log line.
        var logged = RelationshipProblem.FromLog(["started", "12:00 relationships: " + error.Replace("[\"B\"]", "[]")])!;
        Assert.Equal("&Switch ESP, write-back or default off and publish", logged.FixButton);
        // A relationships log line whose code is something else gives null.
        Assert.Null(RelationshipProblem.FromLog(["relationships: {\"code\":\"other\"}"]));
    }

    [Fact]
    public void ScoresLinkResolvesCountsAndDecides()
    {
        // Customer carries the key column customer_id, and Sales is marked as the fact table.
        var model = new ModelInfo("m", "en", [
            new TableInfo("Customer", false, 3, [new ColumnInfo("customer_id", "Int64", false, false, 3) { IsKey = true }], []),
            new TableInfo("Sales", false, 4, [new ColumnInfo("id", "Int64", false, false, 4)], []) { IsFact = true }]);
        // Scores for keys 1 and 2, plus one under the missing-key entry.
        var def = new PredictionDefinition([new("1", 0.5), new("2", 0.7), new(PredictionDefinition.MissingKey, 0.1)]);
        // With no scores_table given, Resolve picks Customer's key column because it covers the
        // scored keys. A table-and-column reference or a bare table name selects Sales' id
        // instead, and an unknown table gives null with a reason that names it.
        var covers = ScoresLink.Resolve(model, "", "customer", "customer", def, out _)!;
        Assert.Equal(("Customer", "customer_id", "covers the scored"), (covers.Table, covers.Column, covers.How));
        var named = ScoresLink.Resolve(model, "'Sales'[id]", "customer", "customer", def, out _)!;
        Assert.Equal(("Sales", "id", "by scores_table"), (named.Table, named.Column, named.How));
        Assert.Equal("id", ScoresLink.Resolve(model, "Sales", "customer", "customer", def, out _)!.Column);
        Assert.Null(ScoresLink.Resolve(model, "Nowhere", "customer", "customer", def, out var why));
        Assert.Contains("'Nowhere'", why);
        Assert.Contains("COUNTROWS(VALUES('Score'[customer]))", ScoresLink.CountQuery("Score", "customer", covers));
        // Matching counts with a zero last figure make the link one-to-one. In the next case, a
        // last figure of 1 makes Why read "unmatched".
        Assert.True(ScoresLink.Decide(named, new ScoresCounts(3, 3, 3, 3, 0)).OneToOne);
        Assert.Equal("unmatched", ScoresLink.Decide(covers, new ScoresCounts(3, 3, 4, 3, 1)).Why);
        // Name strips the quotes, dots and brackets and joins the two table names with an arrow.
        Assert.Equal("Sales -> Customer", new ScoresRelationship("ok", "") { From = "'Sales'.[id]", To = "Customer.[customer_id]" }.Name);
    }
}
