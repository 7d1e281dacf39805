// Stands in for the TorbeRex publishing server, on the sign-in stand-in's own address: it accepts only the bearer
// tokens that sign-in issued, keeps the archives published to it as versions of a workspace's items (number, time,
// author, size, SHA-256, and whether the version came from the web view), answers the index and serves a version's
// archive. Start it with the sign-in: dotnet run --project stubs/SignInService -- PORT
using System.Security.Cryptography;

namespace TorbeRex.Stubs;

public static class PublishingServer
{
    /// <summary>A published version of an item: its number in its workspace, who sent it and the archive.</summary>
    public sealed record Version(string Workspace, string Item, int N, DateTimeOffset PublishedAt, string PublishedBy,
        long Bytes, string Sha256, string Message, string By, byte[] Archive);

    /// <summary>Starts the sign-in service with the server's routes on it.</summary>
    public static SignInService Start(int port) => SignInService.Start(port, Map);

    /// <summary>Maps the server's routes on the sign-in service's app.</summary>
    public static void Map(SignInService service)
    {
        var versions = new List<Version>();
        var app = service.App;

        // POST an archive as the next version of the workspace; ?source=webview marks a version made in the browser.
        app.MapPost("/api/workspaces/{workspace}/items/{item}/versions", async (string workspace, string item, HttpRequest request) =>
        {
            if (Who(service, request) is not { } who) return Results.Unauthorized();
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var archive = body.ToArray();
            lock (versions)
            {
                var n = versions.Count(v => v.Workspace == workspace) + 1;
                var version = new Version(workspace, item, n, DateTimeOffset.UtcNow, who, archive.Length,
                    Convert.ToHexStringLower(SHA256.HashData(archive)), (string?)request.Query["message"] ?? "",
                    request.Query["source"] == "webview" ? "WebView" : "Studio", archive);
                versions.Add(version);
                return Results.Json(version with { Archive = [] });
            }
        });

        // The highest version number held, and the newest version whose archive is served (none: null).
        app.MapGet("/api/index", (HttpRequest request) =>
        {
            if (Who(service, request) is null) return Results.Unauthorized();
            lock (versions)
            {
                var newest = versions.Count == 0 ? (int?)null : versions.Max(v => v.N);
                return Results.Json(new { highWaterMark = (newest ?? 0).ToString(), archiveVersion = newest });
            }
        });

        app.MapGet("/api/workspaces/{workspace}/versions/{n:int}/archive", (string workspace, int n, HttpRequest request, HttpResponse response) =>
        {
            if (Who(service, request) is null) return Results.Unauthorized();
            Version? version;
            lock (versions) version = versions.FirstOrDefault(v => v.Workspace == workspace && v.N == n);
            if (version is null) return Results.NotFound($"{workspace} holds no version {n}");
            response.Headers["X-Sha256"] = version.Sha256;
            return Results.Bytes(version.Archive, "application/zip");
        });
    }

    /// <summary>Whom the request's bearer token was issued to by this sign-in service, while it holds.</summary>
    static string? Who(SignInService service, HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && service.Issued.TryGetValue(header[7..], out var grant) && grant.Expires > DateTimeOffset.UtcNow
            ? grant.Subject : null;
    }
}
