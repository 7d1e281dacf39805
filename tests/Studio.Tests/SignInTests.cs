/*
 * Tests native server sign-in (discovery, browser authorization, refresh and revocation), the
 * OAuth flow connectors use, and the per-server token store. Every test runs against one sign-in
 * service started on a free port. Tests read its Issued table and seed its Secrets and
 * ServiceAccounts. RedirectFollowingBrowser takes the browser's place by making the requests
 * itself, so the redirect to the loopback callback finishes without a person. Dispose removes the
 * tokens file so each test's store starts empty.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorbeRex.Studio.Core;
using TorbeRex.Studio.Core.Queries;
using TorbeRex.Studio.Core.Server;
using TorbeRex.Stubs;
using Xunit;

namespace Studio.Tests;

/// <summary>Connector OAuth, server sign-in and the sealed token store, against the sign-in stand-in.</summary>
[Collection("home")]
public sealed class SignInTests : IDisposable
{
    /// <summary>
    /// Static, so all tests share the service and what it has issued, registered and revoked.
    /// </summary>
    static readonly SignInService Service = SignInService.Start(0);
    readonly HttpClient http = new();

    /// <summary>
    /// The token store writes under Home, so the folder must exist first.
    /// </summary>
    public SignInTests() => Directory.CreateDirectory(StudioPaths.Home);

    public void Dispose()
    {
        http.Dispose();
        File.Delete(StudioPaths.TokensFile);
    }

    [Fact]
    public async Task SignInEndsWithTokensTheStoreKeepsSealed()
    {
        var tokens = await SignInAsync(Info("studio"));
        Assert.True(Service.Issued.ContainsKey(tokens.AccessToken));

        var store = new ServerTokenStore();
        // The entry is saved with a trailing slash and read back without one, so server keys are
        // matched loosely.
        store.Put(Entry("https://server.test/", tokens.AccessToken, tokens.Email!));
        var kept = store.Get("https://server.test")!;
        Assert.Equal((tokens.AccessToken, Service.Email), (kept.AccessToken, kept.Account.Email));
        // The store file sits under the profile folder TestHome set, not the real one.
        Assert.StartsWith(TestHome.Folder, store.File);
        // The raw access token text must not appear in the file.
        Assert.DoesNotContain(tokens.AccessToken, File.ReadAllText(store.File));
    }

    [Fact]
    public async Task RefreshKeepsTheRefreshTokenAndRevokeEndsBoth()
    {
        // Discovery yields the token and revocation endpoints the later calls use.
        var oidc = await NativeSignIn.EndpointsAsync(http, Service.Url, default);
        var tokens = await SignInAsync(Info("studio"));
        var fresh = await NativeSignIn.RefreshAsync(http, oidc.Token, "studio", tokens.RefreshToken!, default);
        // A refresh issues a new access token but hands back the same refresh token.
        Assert.Equal(tokens.RefreshToken, fresh.RefreshToken);
        Assert.True(Service.Issued.ContainsKey(fresh.AccessToken));

        // Revoking the access token and then the refresh token removes the access token from
        // Issued and makes a later refresh fail.
        await NativeSignIn.RevokeAsync(http, oidc.Revocation!, "studio", fresh.AccessToken, default);
        await NativeSignIn.RevokeAsync(http, oidc.Revocation!, "studio", tokens.RefreshToken!, default);
        Assert.False(Service.Issued.ContainsKey(fresh.AccessToken));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => NativeSignIn.RefreshAsync(http, oidc.Token, "studio", tokens.RefreshToken!, default));
    }

    [Fact]
    public async Task DiscoveryDownGivesTheDefaultsBelowTheAuthority()
    {
        // FreePort's listener is already closed, so nothing answers discovery, and the shared
        // Default instance comes back. Sign-in still reaches the service because the defaults sit
        // below Info's authority, which is Service.Url.
        var oidc = await NativeSignIn.EndpointsAsync(http, "http://127.0.0.1:" + FreePort(), default);
        Assert.Same(OidcEndpoints.Default, oidc);
        // Sign-in is given 20 seconds to finish.
        var tokens = await NativeSignIn.SignInAsync(http, Info("studio"), oidc, new RedirectFollowingBrowser(), TimeSpan.FromSeconds(20), null, default);
        Assert.True(Service.Issued.ContainsKey(tokens.AccessToken));
    }

    [Fact]
    public async Task ABrowserRefusedByTheServiceEndsTheSignIn()
    {
        // No client id: the authorize endpoint answers 400 rather than redirecting back.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SignInAsync(Info("")));
        // The failure message carries the authorize endpoint's status code.
        Assert.Contains("400", error.Message);
    }

    [Fact]
    public async Task AuthorizeFollowsTheBrowserAndTradesTheCode()
    {
        // The service records the client id "public" against the token it issued.
        var tokens = await OAuthFlow.AuthorizeAsync(Client("public"), Follow(new RedirectFollowingBrowser()), Soon());
        Assert.Equal("public", Service.Issued[tokens.AccessToken].ClientId);
    }

    [Theory]
    [InlineData("state", "invalid state")]
    [InlineData("code", "Token request failed")]
    public async Task AForgedRedirectIsRefused(string forged, string said)
    {
        // Forge changes state or code on the callback request. A changed state is caught by the
        // flow, and a changed code fails at the token exchange.
        var browser = new RedirectFollowingBrowser(new Forge(forged));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => OAuthFlow.AuthorizeAsync(Client("public"), Follow(browser), Soon()));
        Assert.Contains(said, error.Message);
    }

    [Fact]
    public async Task ABrowserGivenAHandlerOpensAgain()
    {
        // Opening twice must work, so a browser given its own handler has to keep that handler
        // usable after the first request.
        var browser = new RedirectFollowingBrowser(new SocketsHttpHandler { AllowAutoRedirect = false });
        await browser.OpenAsync(Service.Url + "/.well-known/openid-configuration", default);
        await browser.OpenAsync(Service.Url + "/.well-known/openid-configuration", default);
    }

    [Fact]
    public async Task ConfidentialClientRefreshesWithItsSecret()
    {
        // Registering a secret for the client makes the service require it. The client copy
        // carries the same secret, and refresh sends it.
        Service.Secrets["confidential"] = "s3cret";
        var client = Client("confidential") with { ClientSecret = "s3cret" };
        var tokens = await OAuthFlow.AuthorizeAsync(client, Follow(new RedirectFollowingBrowser()), Soon());
        var fresh = await OAuthFlow.RefreshAsync(client, tokens.RefreshToken!);
        Assert.True(Service.Issued.ContainsKey(fresh.AccessToken));
    }

    [Fact]
    public async Task ServiceAccountTradesASignedJwt()
    {
        // The public key is registered under the account email. The key JSON carries the email,
        // the token endpoint and the private key as PKCS#8 PEM. ServiceAccountAsync must sign a
        // JWT with it that the service accepts, issuing a token whose subject is that email.
        var rsa = RSA.Create(2048);
        Service.ServiceAccounts["robot@localhost"] = rsa;
        var key = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["client_email"] = "robot@localhost",
            ["token_uri"] = Service.Url + SignInService.TokenPath,
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
        });
        var tokens = await OAuthFlow.ServiceAccountAsync(key, "read");
        Assert.Equal("robot@localhost", Service.Issued[tokens.AccessToken].Subject);
    }

    [Fact]
    public void StoreReplacesPerServerAndForgets()
    {
        // A.test/ replaces a.test, so server keys ignore case and a trailing slash. Forgetting the
        // last server deletes the file.
        var store = new ServerTokenStore();
        store.Put(Entry("https://a.test", "one"));
        store.Put(Entry("https://b.test", "two"));
        store.Put(Entry("https://A.test/", "three"));
        Assert.Equal(["three", "two"], store.All().Select(s => s.AccessToken).Order());

        store.Forget("https://a.test");
        Assert.Equal("two", Assert.Single(store.All()).AccessToken);
        store.Forget("https://b.test");
        Assert.False(File.Exists(store.File));
    }

    /// <summary>
    /// Authority is Service.Url, and the redirect uses port 0.
    /// </summary>
    static ServerInfo Info(string clientId) =>
        new("https://server.test", Service.Url, clientId, "openid email", "http://127.0.0.1:0/signin/done", "1", null);

    async Task<SignInTokens> SignInAsync(ServerInfo info) =>
        await NativeSignIn.SignInAsync(http, info, await NativeSignIn.EndpointsAsync(http, Service.Url, default),
            new RedirectFollowingBrowser(), TimeSpan.FromSeconds(20), null, default);

    static ServerSignIn Entry(string server, string access, string email = "ada@localhost") =>
        new(server, Service.Url, "studio", "", "", access, "refresh", DateTimeOffset.UtcNow, email, null, DateTimeOffset.UtcNow);

    /// <summary>
    /// Each client listens for its callback on a new free loopback port and uses the service's
    /// authorize and token paths.
    /// </summary>
    static OAuthClient Client(string clientId) =>
        new("Stand-in", FreePort(), "/callback", Service.Url + SignInService.AuthorizePath, Service.Url + SignInService.TokenPath, clientId, "read");

    /// <summary>A browser callback that goes to the URL and follows it, returning at once as a launched browser does.</summary>
    static Func<string, Task> Follow(ISignInBrowser browser) => url =>
    {
        // The browser task is discarded so the callback returns before its requests finish, as
        // launching a browser would. Errors from it aren't observed here.
        _ = browser.OpenAsync(url, default);
        return Task.CompletedTask;
    };

    /// <summary>
    /// The 20-second cancellation makes a hung flow fail the test instead of waiting forever.
    /// </summary>
    static CancellationToken Soon() => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    static int FreePort()
    {
        // Port 0 lets the OS pick; disposing the listener frees the port and leaves nothing on it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Forges one query value of the redirect back to the loopback.</summary>
    sealed class Forge(string name) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the callback request is rewritten. The regex replaces the named parameter's
            // value up to the next & with "forged".
            if (request.RequestUri!.AbsolutePath == "/callback")
                request.RequestUri = new Uri(Regex.Replace(request.RequestUri.AbsoluteUri, name + "=[^&]*", name + "=forged"));
            return base.SendAsync(request, ct);
        }
    }
}
