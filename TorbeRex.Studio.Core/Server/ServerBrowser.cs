using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace TorbeRex.Studio.Core.Server;

/// <summary>Opens the URL in the system browser.</summary>
public sealed class SystemBrowser : ISignInBrowser
{
    public Task OpenAsync(string url, CancellationToken ct)
    {
        // UseShellExecute hands the URL to the operating system's default handler; without it the
        // URL would be started as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}

/// <summary>
/// Follows every redirect (3xx + <c>Location</c>-header) itself instead of a system browser. The transport
/// is pluggable through the handler, for tests or for another facade with the same interface.
/// </summary>
public sealed class RedirectFollowingBrowser(HttpMessageHandler? handler = null) : ISignInBrowser
{
    /// <summary>The last URL requested while following the redirects.</summary>
    public string LastPage { get; private set; } = "";

    public async Task OpenAsync(string url, CancellationToken ct)
    {
        // Automatic redirects are off so each hop is seen here. A handler passed in is left to its
        // owner; only the one made here is disposed with the client.
        using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, disposeHandler: handler is null);
        for (var hop = 0; hop < Hops; hop++)
        {
            using var response = await http.GetAsync(url, ct);
            // Set before the status is checked, so after a failure LastPage names the URL that
            // failed.
            var here = LastPage = url;
            if (RedirectCodes.Contains(response.StatusCode) && response.Headers.Location is { } location)
            {
                // A relative Location resolves against the URL just requested.
                url = new Uri(new Uri(here), location).AbsoluteUri;
                continue;
            }
            if (RedirectCodes.Contains(response.StatusCode))
                throw new InvalidOperationException($"Loggg redirected in {url}, but answered {(int)response.StatusCode} without a location-header to follow.");
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Loggg answered {(int)response.StatusCode} in {url}.");
            return;
        }
        throw new InvalidOperationException($"Loggg redirected more than {Hops} times — stopped.");
    }

    const int Hops = 15;
    /// <summary>
    /// 300 and 304 are not followed; they fail as unsuccessful answers.
    /// </summary>
    static readonly HttpStatusCode[] RedirectCodes = [HttpStatusCode.MovedPermanently, HttpStatusCode.Found, HttpStatusCode.SeeOther, HttpStatusCode.TemporaryRedirect, HttpStatusCode.PermanentRedirect];
}

/// <summary>
/// "<c>URL file</c>" transport: writes the sign-in URL to a file instead of opening a browser.
/// </summary>
public sealed class UrlFileBrowser(string path) : ISignInBrowser
{
    public async Task OpenAsync(string url, CancellationToken ct)
    {
        await File.WriteAllTextAsync(path, url, ct);
    }
}
