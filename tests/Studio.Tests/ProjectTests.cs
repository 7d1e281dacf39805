/*
 * Tests Power BI import, copy and share of Studio projects, using files written by hand under a
 * temporary root that Dispose deletes. Pbip and SalesPbix lay out a source, and ImportPbip or
 * PowerBiImport.Import turns it into a project. Later tests copy, share, unpack or import pages
 * from what the import made. Two tests write into QueryCatalogs.UserProjects, the folder the
 * import checks for taken names, and delete what they made there.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using TorbeRex.Reports;
using TorbeRex.Storage;
using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Core.Projects;
using TorbeRex.Studio.Core.Queries;
using Xunit;

namespace Studio.Tests;

public sealed class ProjectTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and tests do not
    /// share files.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("project-tests-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Writes text to a path under root, creating any missing folders, and returns the full file
    /// path.
    /// </summary>
    private string Write(string path, string text)
    {
        var file = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>A .pbip by hand: its TMDL model reading a csv, and a report of two pages, one hidden.</summary>
    private string Pbip()
    {
        // The partition reads a local csv, which the import lists as not imported rather than
        // copying.
        Write("src/Sales.SemanticModel/definition/tables/Sales.tmdl",
            "table Sales\n\tpartition Sales = m\n\t\tsource = Csv.Document(File.Contents(\"C:\\data\\sales.csv\"))\n");
        // The report finds its model through a path relative to the report folder, which the
        // import rewrites to the new model name.
        Write("src/Sales.Report/definition.pbir", """{"datasetReference":{"byPath":{"path":"../Sales.SemanticModel"}}}""");
        // The second section's config holds visibility 1, which makes it the hidden page that a
        // share leaves out.
        Write("src/Sales.Report/report.json",
            """{"sections":[{"name":"ReportSection1","displayName":"Overview","config":"{}"},{"name":"ReportSection2","displayName":"Secret","config":"{\"visibility\":1}"}]}""");
        return Write("src/Sales.pbip", """{"version":"1.0","artifacts":[{"report":{"path":"Sales.Report"}}]}""");
    }

    /// <summary>
    /// Every call rewrites the same source files under root/src before importing them under the
    /// given name.
    /// </summary>
    private ImportResult ImportPbip(string name, ImportFrom? from = null) => PowerBiImport.Import(Pbip(), Path.Combine(root, "projects"), name, from);

    /// <summary>Rows as a Desktop copy holds them: a folder with <paramref name="table"/>'s file.</summary>
    private ImportFrom Rows(string table) => new("Desktop") { Rows = new DesktopCopy(Path.GetDirectoryName(Write($"rows/{table}.parquet", "rows"))!) };

    [Fact]
    public void Import_pbip_copies_model_and_report_and_says_what_stays_outside()
    {
        var result = ImportPbip("Mine");
        var dir = result.Project.Directory!;

        Assert.Equal(Path.Combine(root, "projects", "Mine"), dir);
        Assert.True(File.Exists(Path.Combine(dir, "Mine.SemanticModel", "definition", "tables", "Sales.tmdl")));
        // The report's model path now names Mine instead of Sales.
        Assert.Contains("../Mine.SemanticModel", File.ReadAllText(Path.Combine(dir, "Mine.Report", "definition.pbir")));
        // Both pages are counted, the hidden one included.
        Assert.Equal(2, result.ReportPages);
        // ReportFolder points at the source's report, not at the copy in the project.
        Assert.Equal(Path.Combine(root, "src", "Sales.Report"), result.ReportFolder);
        Assert.Equal([@"Sales: C:\data\sales.csv"], result.NotImported);
        Assert.Equal("Mine", StudioProject.Open(dir).Name);
    }

    [Fact]
    public void Import_from_a_desktop_copy_records_its_rows_and_the_chosen_sources()
    {
        var project = ImportPbip("Rows", Rows("Sales") with { TableSources = [("Extra", "https://host/extra.csv")] }).Project;

        Assert.True(File.Exists(Path.Combine(project.Directory!, "data", "Sales.parquet")));
        // Sources list the extra table's URL as given and the copied table as '<project>/data',
        // here Rows/data.
        Assert.Equal([("Extra", "https://host/extra.csv"), ("Sales", "Rows/data")], project.Sources);
        // Only the URL source counts as a file source.
        Assert.Equal(["https://host/extra.csv"], ProjectShare.FileSources(project));
    }

    [Fact]
    public void Import_pbix_reads_its_utf16_layout_and_the_model_its_pbir_names()
    {
        var pbix = SalesPbix();

        // The default name is the file name without its extension.
        Assert.Equal("Sales", PowerBiImport.DefaultNameOf(pbix));
        var result = PowerBiImport.Import(pbix, Path.Combine(root, "projects"), "FromPbix");

        Assert.Equal(3, result.ReportPages);
        // The copied layout is the UTF-16 entry decoded to plain JSON text.
        Assert.Equal("""{"sections":[{},{},{}]}""", File.ReadAllText(result.ReportFile!));
        // The model comes from the .pbir beside the .pbix, whose byPath names Sales.SemanticModel,
        // and is copied under the new name.
        Assert.True(File.Exists(Path.Combine(result.Project.Directory!, "FromPbix.SemanticModel", "model.bim")));
        // Table T's Sql.Database source is reported by table and server.
        Assert.Equal(["T: srv"], result.NotImported);
    }

    /// <summary>A .pbix of three pages, and the .pbir beside it naming its model: a model.bim reading a database.</summary>
    private string SalesPbix()
    {
        Write("pbix/Sales.SemanticModel/model.bim",
            """{"model":{"tables":[{"name":"T","partitions":[{"source":{"expression":["let","S = Sql.Database(\"srv\", \"db\")","in S"]}}]}]}}""");
        Write("pbix/Sales.pbir", """{"datasetReference":{"byPath":{"path":"Sales.SemanticModel"}}}""");
        return Pbix("pbix/Sales.pbix", """{"sections":[{},{},{}]}""");
    }

    private string Pbix(string path, string layout)
    {
        // Write makes the folders and an empty file, which is deleted because ZipFile.Open in
        // Create mode fails on a file that already exists.
        var pbix = Write(path, "");
        File.Delete(pbix);
        using var zip = ZipFile.Open(pbix, ZipArchiveMode.Create);
        using var entry = zip.CreateEntry("Report/Layout").Open();
        entry.Write(Encoding.Unicode.GetBytes(layout));
        return pbix;
    }

    [Theory]
    [InlineData(false, "is not a Power BI item")]
    [InlineData(true, "names no model")]
    public void Import_refuses_what_it_cannot_import(bool pbix, string message)
    {
        var source = pbix ? Pbix("nomodel/Report.pbix", "{}") : Write("plain/notes.txt", "x");
        // Both cases share a .pbir with no datasetReference, so the .pbix case fails for naming no
        // model while the text file fails on its kind.
        Write("nomodel/Report.pbir", """{"version":"1.0"}""");

        var error = Assert.Throws<ArgumentException>(() => PowerBiImport.Import(source, Path.Combine(root, "projects")));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Import_tmsl_keeps_it_and_a_rename_reaches_inside_it()
    {
        var tmsl = Write("tm/Sales.model.tmsl", """{"createOrReplace":{"database":{"name":"Sales","model":{"tables":[]}}}}""");

        var result = PowerBiImport.Import(tmsl, Path.Combine(root, "projects"), "Tm");
        var kept = Path.Combine(result.Project.Directory!, "Tm.model.tmsl");

        // The rename rewrites the database name inside the kept TMSL, not just the file name.
        ProjectCopy.Renamed(kept, "Sales", "Big Sales");
        Assert.Contains("""{"name":"Big Sales","model":""", File.ReadAllText(kept));
    }

    [Fact]
    public void A_name_already_taken_gets_a_number()
    {
        // A GUID keeps the name clear of any real project in the user's folder.
        var name = "taken-" + Guid.NewGuid().ToString("N");
        var marker = Path.Combine(QueryCatalogs.UserProjects, name, TorbeRexProject.FileName);
        // A folder at the project marker's path is enough for the name to count as taken.
        Directory.CreateDirectory(marker);
        try
        {
            Assert.Equal(name + " 2", PowerBiImport.ProjectName(name));
        }
        finally
        {
            Directory.Delete(Path.Combine(QueryCatalogs.UserProjects, name), recursive: true);
        }
    }

    [Fact]
    public void Copy_renames_the_model_and_report_after_the_copy_and_points_at_its_own_rows()
    {
        // The source project holds copied rows, so the copy has data to carry.
        var project = ImportPbip("Orig", Rows("Sales")).Project;

        var copy = ProjectCopy.Copy(project, Path.Combine(root, "copies"), "Twin");
        var twin = StudioProject.Open(copy.Folder);

        Assert.Contains("\"Twin.Report\"", File.ReadAllText(Path.Combine(copy.Folder, "Twin.pbip")));
        Assert.Contains("../Twin.SemanticModel", File.ReadAllText(Path.Combine(copy.Folder, "Twin.Report", "definition.pbir")));
        Assert.Equal(("Twin", true), (twin.Name, copy.Data));
        // The copied source points at Twin's own data folder, not at Orig's.
        Assert.Equal([("Sales", "Twin/data")], twin.Sources);
    }

    [Fact]
    public async Task Share_of_a_pbix_project_with_its_rows_unpacks_them_under_the_name_the_import_makes()
    {
        // Made among the user's projects, so that "Shared" is taken when it comes back.
        var project = PowerBiImport.Import(SalesPbix(), QueryCatalogs.UserProjects, "Shared", Rows("t")).Project;
        // Two real rows replace the placeholder file, so the data item's label can count them.
        await Parquet.Serialization.ParquetSerializer.SerializeAsync(new[] { new Row(1), new Row(2) }, Path.Combine(project.Directory!, "data", "t.parquet"));
        var file = Path.Combine(root, "Shared.openbimodel");

        Assert.Equal("data (2 rows)", ProjectShare.Items(project).Single(item => item.Name == "data").Label);
        // Shares only the data item, with its rows, into the .openbimodel file.
        ProjectShare.Write(project, ["data"], data: true, file, "me", "Studio 1", null);
        Assert.Equal("me", ProjectShare.ReadManifest(file).SharedBy);

        var name = ProjectShare.Unpack(file, Path.Combine(root, "unpacked"));
        // The original is deleted only after unpacking, so Shared was still taken when the unpack
        // picked its name.
        Directory.Delete(project.Directory!, recursive: true);
        var unpacked = StudioProject.Open(Path.Combine(root, "unpacked", name));

        Assert.Equal(("Shared 2", "Shared 2"), (name, unpacked.Name));
        Assert.Equal(2, ParquetReader.Rows(Path.Combine(unpacked.Directory!, "data", "t.parquet")));
        // The source is rewritten for the unpacked name.
        Assert.Equal([("t", "Shared 2/data")], unpacked.Sources);
    }

    [Fact]
    public void Share_leaves_hidden_pages_out()
    {
        var project = ImportPbip("Hidden").Project;
        var file = Path.Combine(root, "Hidden.openbimodel");

        // Write returns the display names of the hidden pages it dropped, and the shared
        // report.json keeps only one section.
        Assert.Equal(["Secret"], ProjectShare.Write(project, ["Hidden.Report"], data: false, file, "me", "Studio 1", null).HiddenPagesLeftOut);
        using var zip = ZipFile.OpenRead(file);
        using var report = zip.GetEntry("Hidden.Report/report.json")!.Open();
        Assert.Single(JsonNode.Parse(report)!["sections"]!.AsArray());
    }

    private sealed record Row(int Id);

    [Fact]
    public void Pages_copy_out_of_one_report_and_into_another_under_a_free_name()
    {
        Write("a/A.Report/definition/pages/p1/page.json", """{"name":"p1","displayName":"Intro"}""");
        // The data-open attribute is how a page names another page it links to, which LinkedPages
        // collects.
        Write("a/A.Report/definition/pages/p1/page.html", """<html><body>Intro <div data-open="Details">x</div></body></html>""");
        Write("a/A.Report/definition/pages/p1/visuals/v1/visual.json", """{"name":"v1"}""");
        Write("b/B.Report/definition/pages/p1/page.json", """{"name":"p1","displayName":"Theirs"}""");

        var page = PageImport.Of(new ReportFolder(Path.Combine(root, "a")), "A", "p1")!;
        Assert.Equal("Intro", page.Title);
        Assert.Equal(["Details"], PageImport.LinkedPages(page.Html!));

        // The page goes through a round trip of CopiedPages JSON before it is imported.
        var pasted = CopiedPages.FromJson(new CopiedPages([page]).ToJson())!;
        // B already has p1, so the page comes in under the folder name A, placed after p1 in
        // pages.json.
        var result = PageImport.Import(pasted.Pages, new ReportFolder(Path.Combine(root, "b")), after: "p1");

        Assert.Equal("Intro", result.Pages.Single().Title);
        var pages = Path.Combine(root, "b", "B.Report", "definition", "pages");
        Assert.Contains("\"Intro\"", File.ReadAllText(Path.Combine(pages, "A", "page.json")));
        Assert.True(File.Exists(Path.Combine(pages, "A", "visuals", "v1", "visual.json")));
        Assert.Contains("[\"p1\",\"A\"]", File.ReadAllText(Path.Combine(pages, "pages.json")));

        // A body that does not begin with its title is kept whole; a config stored as text still hides its page.
        Write("a/A.Report/definition/pages/ReportSection0/page.json", """{"displayName":"Notes"}""");
        Write("a/A.Report/definition/pages/ReportSection0/page.html", "<html><body>Hidden notes</body></html>");
        // The visibility expression is stored as a JSON string inside config, with the literal
        // 'HideInBoth'.
        using (var zip = ZipFile.Open(Path.Combine(root, "a", "A.pbix"), ZipArchiveMode.Create))
        using (var schema = zip.CreateEntry("DataModelSchema").Open())
            schema.Write(Encoding.UTF8.GetBytes("""{"sections":[{"config":"{\"objects\":{\"displayPreference\":[{\"properties\":{\"visibility\":{\"expr\":{\"Literal\":{\"Value\":\"'HideInBoth'\"}}}}}]}}"}]}"""));
        var notes = PageImport.Of(new ReportFolder(Path.Combine(root, "a")), "A", "ReportSection0")!;
        // That config string in A.pbix is enough to mark the page hidden.
        Assert.True(notes.Hidden);
        Assert.Contains("Hidden notes", notes.Html);

        // Two pages whose names are both taken come in under two free names.
        Write("b/B.Report/definition/pages/ReportSection0/page.json", "{}");
        PageImport.Import([page, notes], new ReportFolder(Path.Combine(root, "b")));
        // A and ReportSection0 are now taken in B, so the two pages come in as A 2 and A 3, after
        // the entries already listed.
        Assert.Contains("[\"p1\",\"A\",\"ReportSection0\",\"A 2\",\"A 3\"]", File.ReadAllText(Path.Combine(pages, "pages.json")));
    }
}
