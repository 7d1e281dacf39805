using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TorbeRex.Studio.Core.Server;

namespace TorbeRex.Studio.Core.UI;

/// <summary>What a server's index says: the highest version it holds and the newest whose archive it serves.</summary>
public sealed record ServerIndex(string HighWaterMark, int? ArchiveVersion);

/// <summary>Reads from the server a session is signed in to.</summary>
public static class Server
{
    /// <summary>
    /// One client serves every call, so its connections are reused.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>Reads the server's index; the error when it cannot, else <c>null</c>.</summary>
    public static string? ReadIndex(ServerSession session, out int status, out ServerIndex report)
    {
        // Stays null when an error is returned; read it only when the result is null.
        report = null!;
        // TrimEnd keeps a server address ending in "/" from giving a double slash.
        using var response = Send(session.Server.TrimEnd('/') + "/api/index", session, out status, out var error);
        if (response is null) return error;
        // Web options match JSON names case-insensitively, so "highWaterMark" fills HighWaterMark.
        report = response.Content.ReadFromJsonAsync<ServerIndex>(JsonSerializerOptions.Web).GetAwaiter().GetResult()!;
        return null;
    }

    /// <summary>
    /// Downloads the archive of a workspace's version, when the catalog (<paramref name="expected"/>,
    /// the newest version with an archive) has it and the bytes hash to the SHA-256 the server states.
    /// </summary>
    public static byte[]? DownloadArchive(ServerSettings settings, ServerSession session, string workspace, int version, int expected,
        out string? error, out string? sha256)
    {
        sha256 = null;
        // An expected of -1, or any version above expected, is refused without a request.
        if (version > expected)
        {
            error = $"the catalog holds archives up to version {expected}";
            return null;
        }

        // Escaping keeps a workspace name containing "/" or spaces in one path segment.
        using var response = Send($"{settings.Server.TrimEnd('/')}/api/workspaces/{Uri.EscapeDataString(workspace)}/versions/{version}/archive",
            session, out _, out error);
        if (response is null) return null;
        var zip = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        sha256 = Convert.ToHexStringLower(SHA256.HashData(zip));
        // A missing X-Sha256 header rejects the archive too, while sha256 still holds the computed
        // hash. The comparison ignores case, so an upper-case stated hash matches.
        if (response.Headers.TryGetValues("X-Sha256", out var stated) && stated.First().Equals(sha256, StringComparison.OrdinalIgnoreCase))
            return zip;
        error = "the archive does not match the SHA-256 the server states";
        return null;
    }

    /// <summary>A GET with the session's bearer token; <c>null</c> and the error when it fails.</summary>
    private static HttpResponseMessage? Send(string url, ServerSession session, out int status, out string? error)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        HttpResponseMessage response;
        try
        {
            response = Http.Send(request);
        }
        catch (HttpRequestException e)
        {
            (status, error) = (0, e.Message);
            // A transport failure reports status 0.
            return null;
        }

        status = (int)response.StatusCode;
        error = null;
        if (response.IsSuccessStatusCode) return response;
        error = $"{status} {response.ReasonPhrase}: {response.Content.ReadAsStringAsync().GetAwaiter().GetResult()}";
        // Disposed here because only a success hands the response to the caller, who disposes it.
        response.Dispose();
        return null;
    }
}
