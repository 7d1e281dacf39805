// Stands in for the OIDC sign-in service that Studio's server sign-in and connector OAuth talk to:
// discovery, an authorize endpoint that signs its one user in and redirects back with a code and the
// caller's state, a token endpoint (authorization code checked against its PKCE challenge, refresh,
// JWT bearer for service accounts) and revocation. Start: dotnet run --project stubs/SignInService -- PORT
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorbeRex.Stubs;

public sealed class SignInService : IDisposable
{
    public const string AuthorizePath = "/oauth2/authorize", TokenPath = "/oauth2/token", RevokePath = "/oauth2/revoke";
    const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";

    /// <summary>Whom a token was issued to: its client, its user (or service account) and scope.</summary>
    public sealed record Grant(string ClientId, string Subject, string Scope, DateTimeOffset Expires);

    sealed record Code(string ClientId, string RedirectUri, string Challenge, string Scope);

    /// <summary>The service's address, http://127.0.0.1:PORT.</summary>
    public string Url { get; private set; } = "";
    public WebApplication App { get; }
    /// <summary>The access tokens issued and not revoked: a server that trusts this service checks bearers here.</summary>
    public ConcurrentDictionary<string, Grant> Issued { get; } = new();
    /// <summary>Confidential clients and their secrets; any other client id is a public client.</summary>
    public ConcurrentDictionary<string, string> Secrets { get; } = new();
    /// <summary>Service accounts by e-mail, with the key their JWTs must be signed with.</summary>
    public ConcurrentDictionary<string, RSA> ServiceAccounts { get; } = new();
    /// <summary>The user the authorize endpoint signs in.</summary>
    public string Email { get; set; } = "ada@localhost";
    public string Name { get; set; } = "Ada Lovelace";

    readonly ConcurrentDictionary<string, Code> codes = new();
    readonly ConcurrentDictionary<string, Grant> refreshes = new();
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    SignInService(WebApplication app) => App = app;

    /// <summary>Starts the service on 127.0.0.1:<paramref name="port"/> (0 picks a free one);
    /// <paramref name="more"/> maps further routes on its app before it starts.</summary>
    public static SignInService Start(int port, Action<SignInService>? more = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var service = new SignInService(builder.Build());
        var app = service.App;
        // This discovery document lacks fields OpenID provider metadata requires, among them
        // jwks_uri and response_types_supported.
        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, string>
        {
            ["issuer"] = service.Url,
            ["authorization_endpoint"] = service.Url + AuthorizePath,
            ["token_endpoint"] = service.Url + TokenPath,
            ["revocation_endpoint"] = service.Url + RevokePath,
        }));
        app.MapGet(AuthorizePath, service.Authorize);
        app.MapPost(TokenPath, async (HttpRequest request) => service.Token(await request.ReadFormAsync()));
        app.MapPost(RevokePath, async (HttpRequest request) =>
        {
            // Any client may revoke any token here, with no credentials checked, unlike a standard
            // revocation endpoint, which authenticates confidential clients and revokes only
            // tokens issued to the client asking.
            var token = (string?)(await request.ReadFormAsync())["token"] ?? "";
            service.Issued.TryRemove(token, out _);
            service.refreshes.TryRemove(token, out _);
            return Results.Ok();
        });
        more?.Invoke(service);
        app.StartAsync().GetAwaiter().GetResult();
        service.Url = app.Urls.First().TrimEnd('/');
        return service;
    }

    public static void Main(string[] args)
    {
        using var service = PublishingServer.Start(args.Length > 0 ? int.Parse(args[0]) : 5480);
        Console.WriteLine($"Sign-in and publishing server stand-in on {service.Url}");
        service.App.WaitForShutdown();
    }

    public void Dispose() => App.StopAsync().GetAwaiter().GetResult();

    /// <summary>Signs the user in at once and sends the browser back to the loopback redirect with a code and the caller's state.</summary>
    IResult Authorize(HttpRequest request)
    {
        string Arg(string name) => (string?)request.Query[name] ?? "";
        if (Arg("response_type") != "code" || Arg("client_id") == "")
            return Refuse("unsupported_response_type", "response_type=code and a client_id are required");
        if (!Uri.TryCreate(Arg("redirect_uri"), UriKind.Absolute, out var redirect) || !redirect.IsLoopback)
            return Refuse("invalid_request", "the redirect_uri must be a loopback address");
        if (Arg("code_challenge") == "" || Arg("code_challenge_method") != "S256")
            return Refuse("invalid_request", "a PKCE code_challenge with method S256 is required");
        var code = NewToken();
        // Codes here never expire and stay valid until redeemed, unlike OAuth, where an
        // authorization code must expire shortly after it is issued.
        codes[code] = new(Arg("client_id"), Arg("redirect_uri"), Arg("code_challenge"), Arg("scope"));
        var back = redirect.AbsoluteUri + (redirect.Query == "" ? "?" : "&")
            + $"code={code}&state={Uri.EscapeDataString(Arg("state"))}";
        return Results.Redirect(back);
    }

    IResult Token(IFormCollection form)
    {
        string Arg(string name) => (string?)form[name] ?? "";
        var client = Arg("client_id");
        if (Secrets.TryGetValue(client, out var secret) && Arg("client_secret") != secret)
            return Refuse("invalid_client", "the credentials in the request are invalid");
        switch (Arg("grant_type"))
        {
            case "authorization_code":
                if (!codes.TryRemove(Arg("code"), out var code) || code.ClientId != client || Arg("redirect_uri") != code.RedirectUri)
                    return Refuse("invalid_grant", "the code is unknown, used, or was given to another client or redirect");
                var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Arg("code_verifier"))));
                return challenge == code.Challenge
                    ? Issue(new(client, Email, code.Scope, DateTimeOffset.UtcNow.AddHours(1)), user: true)
                    : Refuse("invalid_grant", "the PKCE code_verifier does not match the code_challenge");
            case "refresh_token":
                if (!refreshes.TryGetValue(Arg("refresh_token"), out var grant) || grant.ClientId != client)
                    return Refuse("invalid_grant", "the refresh token is unknown or revoked");
                return Issue(grant with { Expires = DateTimeOffset.UtcNow.AddHours(1) }, user: false);
            case JwtBearer:
                return Assertion(Arg("assertion")) is { } account
                    ? Issue(account, user: false)
                    : Refuse("invalid_grant", "the assertion is not a valid RS256 JWT from a known service account for this token endpoint");
            default:
                return Refuse("unsupported_grant_type", Arg("grant_type"));
        }
    }

    /// <summary>The grant a service account's JWT asks for, when its signature, audience and expiry hold.</summary>
    Grant? Assertion(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return null;
        using var claims = JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]));
        var root = claims.RootElement;
        var issuer = root.GetProperty("iss").GetString() ?? "";
        var expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
        return ServiceAccounts.TryGetValue(issuer, out var key)
            && key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), System.Buffers.Text.Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            && root.GetProperty("aud").GetString() == Url + TokenPath && expires > DateTimeOffset.UtcNow
            ? new(issuer, issuer, root.GetProperty("scope").GetString() ?? "", DateTimeOffset.UtcNow.AddHours(1))
            : null;
    }

    /// <summary>A fresh access token for the grant; a user's sign-in also gets a refresh token and an id token.</summary>
    IResult Issue(Grant grant, bool user)
    {
        var access = NewToken();
        Issued[access] = grant;
        string? refresh = null, idToken = null;
        if (user)
        {
            refreshes[refresh = NewToken()] = grant;
            var claims = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["iss"] = Url, ["sub"] = grant.Subject, ["aud"] = grant.ClientId, ["email"] = Email, ["name"] = Name,
                ["exp"] = grant.Expires.ToUnixTimeSeconds(),
            });
            idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + Base64Url(claims) + ".";
        }
        return Results.Json(new
        {
            access_token = access, token_type = "Bearer", expires_in = (int)(grant.Expires - DateTimeOffset.UtcNow).TotalSeconds,
            scope = grant.Scope, refresh_token = refresh, id_token = idToken,
        }, Json);
    }

    static IResult Refuse(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
