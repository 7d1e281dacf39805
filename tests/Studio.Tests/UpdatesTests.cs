using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TorbeRex.Studio.Core.Updates;

namespace Studio.Tests;

public class UpdatesTests
{
    [Fact]
    public void PointerIsReadStrictlyAndComparedByVersion()
    {
        // A "v" prefix and "-test.1" suffix still parse, and the non-string note 3 is dropped.
        // This pointer names no installer or hash, and Installable is false.
        var release = StudioRelease.Parse("""{"version":"v1.4.0-test.1","download":"https://x/a.zip","notes":["Faster",3]}""")!;
        Assert.Equal(["Faster"], release.Notes);
        Assert.False(release.Installable);
        // 1.4.0 is newer than 1.3.9 and the same as "1.4", since the missing patch part and the
        // suffix don't count. Against 2.0.0 it is a downgrade, and "dev" can't be compared.
        Assert.Equal(UpdateKind.Newer, release.Against("1.3.9"));
        Assert.Equal(UpdateKind.Same, release.Against("1.4"));
        Assert.Equal(UpdateKind.Downgrade, release.Against("2.0.0"));
        Assert.Equal(UpdateKind.Invalid, release.Against("dev"));
        // A pointer without a version is rejected rather than read with a default.
        Assert.Throws<FormatException>(() => StudioRelease.Parse("""{"download":"https://x/a.zip"}"""));
        // A check falls due once 12 hours have passed since the last one, and not at 11.
        Assert.True(StudioRelease.Due(DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddHours(12)));
        Assert.False(StudioRelease.Due(DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddHours(11)));
    }

    [Fact]
    public async Task FetchesThePointerAndDownloadsTheCheckedInstaller()
    {
        var installer = Encoding.UTF8.GetBytes(new string('x', 200_000));
        // The hash is lowercase hex so it matches the form written into the pointer.
        var sha = Convert.ToHexStringLower(SHA256.HashData(installer));
        using var server = Serve((root, path) => path switch
        {
            "/latest.json" => Encoding.UTF8.GetBytes($$"""{"version":"2.0.0","download":"{{root}}setup-2.0.0.exe","installer":"setup","sha256":"{{sha}}","size":{{installer.Length}}}"""),
            "/bad.json" => Encoding.UTF8.GetBytes($$"""{"version":"2.0.1","download":"{{root}}setup-2.0.1.exe","installer":"setup","sha256":"{{new string('0', 64)}}"}"""),
            _ => installer,
        });
        var root = server.Prefixes.Single();

        // The current version and the pointer URL go in, and the parsed release comes out.
        var release = await StudioRelease.FetchAsync("1.0.0", root + "latest.json");
        var seen = new List<double>();
        // The saved file holds exactly the served bytes, Ready finds it again, and the last
        // progress value is 1.0.
        var path = await UpdateDownload.DownloadAsync(release, "1.0.0", new Progress(seen));
        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(path, UpdateDownload.Ready(release));
        Assert.Equal(1.0, seen[^1]);

        var bad = await StudioRelease.FetchAsync("1.0.0", root + "bad.json");
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateDownload.DownloadAsync(bad, "1.0.0"));
        // A failed download leaves neither the final file nor its .partial file behind.
        Assert.False(File.Exists(UpdateDownload.PathFor(bad)) || File.Exists(UpdateDownload.PathFor(bad) + ".partial"));
        // Downloading a release no newer than the current version 2.0.0 throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateDownload.DownloadAsync(release, "2.0.0"));
    }

    sealed class Progress(List<double> seen) : IProgress<double>
    {
        /// <summary>
        /// Records each value on the spot, unlike Progress&lt;T&gt;, which posts to a
        /// synchronization context and could report after the download returns.
        /// </summary>
        public void Report(double value) => seen.Add(value);
    }

    /// <summary>Answers each GET on 127.0.0.1 with the bytes the function gives for its path.</summary>
    static HttpListener Serve(Func<string, string, byte[]> answer)
    {
        // The TCP probe picks a free port and is stopped so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        // The loop answers requests one at a time until the caller stops the listener.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The root goes to the answer function so pointers can give absolute download URLs
                // on this server.
                var body = answer(root, context.Request.Url!.AbsolutePath);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
