/*
 * Tests the record of where a project was published, how that record compares with the server's
 * versions, and pulling a published version back into the project folder. One publishing server,
 * started once on a port the OS chooses, serves every test. Each test instance gets its own
 * temporary home with a project named Sales, and Dispose deletes it along with the settings and
 * tokens files. A pull needs the settings file to name the server (Settings) and a stored session
 * the server still honours (SignIn). Publish uploads zipped files as a new version of item "sales"
 * in a workspace. The "home" collection keeps these tests from running in parallel with others
 * that touch the same files.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using TorbeRex.Studio.Core;
using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Core.Server;
using TorbeRex.Stubs;

namespace Studio.Tests;

/// <summary>Published records, what the server holds, and pulls, against the publishing server stand-in.</summary>
[Collection("home")]
public sealed class ServerTests : IDisposable
{
    /// <summary>
    /// Static, so all tests and instances share one server and its table of issued tokens.
    /// </summary>
    static readonly SignInService Service = PublishingServer.Start(0);
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("server-home").FullName;
    readonly StudioProject project;

    public ServerTests()
    {
        // The settings and tokens files live under Home, so it must exist before tests write them.
        Directory.CreateDirectory(StudioPaths.Home);
        project = StudioProject.Create(Path.Combine(home, "Sales"), "Sales");
    }

    public void Dispose()
    {
        // Removing the settings and tokens files makes the next test start with no known server
        // and no session. File.Delete does nothing when the file is missing.
        Directory.Delete(home, true);
        File.Delete(StudioPaths.SettingsFile);
        File.Delete(StudioPaths.TokensFile);
    }

    [Fact]
    public void PublishedRecordIsWrittenAndReadBack()
    {
        Write("reports/Overview/definition.json", "{}");
        // PagesOf scans the reports folder, where the Overview definition just written makes one
        // page.
        var pages = PublishedTo.PagesOf(Path.Combine(project.State.Folder, "reports"));
        // The arguments are server, workspace, item, version, time, pages and shown name; Write
        // stores the record in the project.
        new PublishedTo(Service.Url, "finance", "sales", 3, DateTimeOffset.UtcNow, pages, "Sales board").Write(project);

        var read = PublishedTo.Read(project)!;
        Assert.Equal(("finance", 3, "Sales board"), (read.Workspace, read.Version, read.Shown));
        Assert.Equal(pages, read.Pages);
    }

    [Theory]
    [InlineData(2, 3, "newer than version 2")]
    [InlineData(3, 3, "up to date with version 3")]
    [InlineData(null, 0, "Not published")]
    public void NewerSaysWhereTheRecordStands(int? published, int latest, string said)
    {
        // A null version means no record. For example, published 2 with latest 3 gives versions 1
        // to 3, and Says reports the server as newer than version 2.
        var record = published is { } n ? new PublishedTo(Service.Url, "finance", "sales", n, DateTimeOffset.UtcNow, []) : null;
        var versions = Enumerable.Range(1, latest)
            .Select(n => new ServerItemVersion(n, null, "ada", 1, "", "", ServerChangeSource.Studio)).ToList();
        Assert.Contains(said, new ServerNewer(record, versions).Says());
    }

    [Fact]
    public async Task PullOfVersion2BringsItsFilesAndSaysWhatChanged()
    {
        Settings(Service.Url);
        var token = SignIn();
        // Version 1 holds a, b and the Overview page. Version 2, published as "webview", changes
        // a, drops b, adds c and torberex-share.json, and repeats Overview unchanged.
        await Publish(token, "pulls", new() { ["a.txt"] = "one", ["b.txt"] = "gone soon", ["reports/Overview/definition.json"] = "{}" });
        await Publish(token, "pulls", new() { ["a.txt"] = "two", ["c.txt"] = "new", ["torberex-share.json"] = "{}", ["reports/Overview/definition.json"] = "{}" }, "webview");
        var record = new PublishedTo(Service.Url, "pulls", "sales", 1, DateTimeOffset.UtcNow, []);
        // Pulling version 1 and writing the record at version 1 gives the second pull a base to
        // compare against.
        ServerPull.PullPages(project, "Sales.openbimodel", record, 1);
        record.Write(project);

        var pulled = ServerPull.PullPages(project, "Sales.openbimodel", record, 2);

        // The lists come in the order added, changed, removed. torberex-share.json and the
        // unchanged Overview definition appear in none of them.
        Assert.Equal(["c.txt", "a.txt", "b.txt"], [.. pulled.Added, .. pulled.Changed, .. pulled.Removed]);
        Assert.Equal("1 new, 1 changed, 1 removed", pulled.Says());
        Assert.Equal("two", File.ReadAllText(Path.Combine(project.State.Folder, "a.txt")));
        // ServerPages is keyed by page folder name under reports.
        Assert.Equal(["Overview"], pulled.ServerPages.Keys);
        Assert.NotNull(PublishedTo.Read(project));
    }

    [Fact]
    public async Task APullKeepsItsFilesInsideTheWorkingFolder()
    {
        Settings(Service.Url);
        // The entry ../notes.txt would resolve above the working folder. The pull must refuse it
        // and write nothing in home.
        await Publish(SignIn(), "outside", new() { ["../notes.txt"] = "one" });
        var record = new PublishedTo(Service.Url, "outside", "sales", 1, DateTimeOffset.UtcNow, []);
        var error = Assert.Throws<InvalidOperationException>(() => ServerPull.PullPages(project, "Sales.openbimodel", record, 1));
        Assert.Contains("outside the working folder", error.Message);
        Assert.False(File.Exists(Path.Combine(home, "notes.txt")));
    }

    [Theory]
    [InlineData("no server", "No server is known")]
    [InlineData("no session", "Not signed in")]
    [InlineData("revoked", "Could not read this server - 401")]
    [InlineData("not held", "could not be downloaded")]
    public async Task APullThatCannotBeDoneSaysWhy(string setup, string said)
    {
        // The setups are: "no server" writes no settings, and "no session" has settings but no
        // stored token. "revoked" keeps the local token but removes it from the server, so the
        // server answers 401. "not held" is signed in, but the record's workspace "empty" holds
        // nothing.
        if (setup != "no server") Settings(Service.Url);
        if (setup is "revoked" or "not held")
        {
            var token = SignIn();
            await Publish(token, "finance", new() { ["a.txt"] = "one" });
            if (setup == "revoked") Service.Issued.TryRemove(token, out _);
        }

        var record = new PublishedTo(Service.Url, "empty", "sales", 1, DateTimeOffset.UtcNow, []);
        var error = Assert.Throws<InvalidOperationException>(() => ServerPull.PullPages(project, "Sales.openbimodel", record, 1));
        Assert.Contains(said, error.Message);
    }

    [Theory]
    [InlineData(true, "Sales")]
    [InlineData(false, null)]
    public void ARecordWithoutANameTakesTheProjectsOnAKnownServer(bool known, string? name)
    {
        // Port 1 stands for a server the settings name that isn't the record's server.
        Settings(known ? Service.Url : "http://127.0.0.1:1");
        new PublishedTo(Service.Url, "finance", null, 1, DateTimeOffset.UtcNow, []).Write(project);
        // Read fills a missing name with the project's name ("Sales") only when the record's
        // server is one the settings name.
        Assert.Equal(name, PublishedTo.Read(project)!.Name);
    }

    [Fact]
    public void SettingsThatNameNoServerKnowNone()
    {
        // Settings with no server list leave the record's name null.
        File.WriteAllText(StudioPaths.SettingsFile, "{}");
        new PublishedTo(Service.Url, "finance", null, 1, DateTimeOffset.UtcNow, []).Write(project);
        Assert.Null(PublishedTo.Read(project)!.Name);
    }

    /// <summary>
    /// Creates the parent folders first so nested names such as reports/Overview can be written.
    /// </summary>
    void Write(string name, string text)
    {
        var path = Path.Combine(project.State.Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Writes a settings file whose "server" list holds just the one URL.
    /// </summary>
    static void Settings(string server) =>
        File.WriteAllText(StudioPaths.SettingsFile, JsonSerializer.Serialize(new { server = new[] { server } }));

    /// <summary>A token the stand-in's sign-in has issued, kept in the token store for its server.</summary>
    static string SignIn()
    {
        // A random hex token is registered with the server as issued to "studio" for one hour. It
        // is then stored locally under the server URL, where pulls look for it.
        var token = Guid.NewGuid().ToString("N");
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        Service.Issued[token] = new("studio", "ada@localhost", "", expires);
        new ServerTokenStore().Put(new(Service.Url, Service.Url, "studio", "", "", token, "", expires, "ada@localhost", null, DateTimeOffset.UtcNow));
        return token;
    }

    static async Task Publish(string token, string workspace, Dictionary<string, string> files, string source = "studio")
    {
        // The archive is opened with leaveOpen so the memory stream survives it. The archive must
        // be disposed before ToArray, since disposing writes the zip's central directory.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Each post adds a version of item "sales"; source tells the server where the change came
        // from. EnsureSuccessStatusCode throws on any failure.
        var response = await http.PostAsync($"{Service.Url}/api/workspaces/{workspace}/items/sales/versions?source={source}",
            new ByteArrayContent(zip.ToArray()));
        response.EnsureSuccessStatusCode();
    }
}
