namespace TorbeRex.Studio.Core.Queries;

using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// OAuth 2.0 for connector sign-in. The PKCE code challenge uses SHA256, as
/// OAuth mandates for PKCE (RFC 7636).
/// </summary>
public static class OAuthFlow
{
    /// <summary>
    /// Browser sign-in via loopback + PKCE: starts a one-shot HTTP listener
    /// on 127.0.0.1, hands the authorize URL to <paramref name="openBrowser"/>,
    /// catches the redirect, and trades the code for tokens.
    /// </summary>
    public static async Task<OAuthTokens> AuthorizeAsync(OAuthClient client,
        Func<string, Task> openBrowser, CancellationToken ct = default)
    {
        // 32 random bytes become 43 base64url characters once the padding is trimmed, which is
        // within PKCE's 43–128 verifier length.
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // S256 challenge: the base64url of the SHA-256 of the verifier's ASCII bytes, also 43
        // characters. The verifier itself goes only to the token endpoint.
        var challenge = Convert.ToBase64String(
            SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // 16 random bytes as 32 hex characters. The redirect must echo them back unchanged.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        // HttpListener prefixes must end in '/'. The redirect_uri sent below drops that slash.
        var prefix = $"http://127.0.0.1:{client.Port}{client.RedirectPath}/";
        var listener = new HttpListener();
        try
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
        }
        catch (HttpListenerException ex) when (ex.ErrorCode == 5)
        {
            // Error 5 is access denied: on Windows, listening on the port needs a URL reservation
            // unless the process runs elevated.
            throw new InvalidOperationException(
                $"OAuth port {client.Port} needs a URL reservation on Windows. As Administrator run: "
                + $"netsh http add urlacl url=http://127.0.0.1:{client.Port}/ user=\"{Environment.UserDomainName}\\{Environment.UserName}\"", ex);
        }

        // This exact string goes in both the authorize URL and the token request, because the
        // endpoint compares the two.
        var redirect = prefix.TrimEnd('/');
        // Adds the parameters with '&' when the authorize URL already carries a query.
        var url = client.AuthorizeUrl + (client.AuthorizeUrl.Contains('?') ? "&" : "?")
            + $"response_type=code&client_id={Uri.EscapeDataString(client.ClientId)}"
            + $"&redirect_uri={Uri.EscapeDataString(redirect)}&scope={Uri.EscapeDataString(client.Scope)}"
            + $"&state={state}&code_challenge={challenge}&code_challenge_method=S256";
        // The finally below does not cover this call, so a failed browser launch has to close the
        // listener here.
        try { await openBrowser(url); }
        catch { listener.Close(); throw; }

        // Hold the loopback listener on a dedicated thread: the catch handler
        // awaits the token exchange below, i.e. there's an await between
        // successive GetContextAsync calls, which strands the redirect.
        var tcs = new TaskCompletionSource<HttpListenerContext>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // GetContext blocks until a request comes or the listener is stopped. Stopping it in the
        // finally makes GetContext throw, which ends the loop. Only the first request sets the
        // result, because later TrySetResult calls do nothing.
        new Thread(() =>
        {
            while (listener.IsListening)
                try { tcs.TrySetResult(listener.GetContext()); } catch (Exception ex) { tcs.TrySetException(ex); break; }
        })
        { IsBackground = true, Name = "torberex-oauth-catch" }.Start();

        CancellationTokenSource? cts = null;
        Task winner = tcs.Task;
        // CancellationToken.None equals default, so with no token the code just waits for the
        // redirect.
        if (ct != default)
        {
            // A linked source, so cancelling it in the finally ends the endless Delay without
            // cancelling the caller's token.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            winner = await Task.WhenAny(tcs.Task, Task.Delay(-1, cts.Token));
        }

        try
        {
            // If the Delay finished first, the caller cancelled before any redirect arrived.
            var context = ReferenceEquals(winner, tcs.Task) ? await tcs.Task : throw new TaskCanceledException();
            var code = context.Request.QueryString["code"];
            // The browser gets a page before any check, so the tab is answered even when sign-in
            // fails.
            Respond(context, string.IsNullOrEmpty(code)
                ? "Sign-in cancelled — you can close this tab."
                : $"{client.Name} connected to TorbeRex — you can close this tab and return to the app.");
            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException($"{client.Name} sign-in did not return an authorization code.");
            // A redirect whose state is not this call's value is rejected, even if it carries a
            // code.
            if (context.Request.QueryString["state"] != state)
                throw new InvalidOperationException($"{client.Name} sign-in hit an invalid state.");

            // ExchangeAsync gets no token here, so WaitAsync(ct) lets the caller stop waiting on
            // the exchange.
            return await ExchangeAsync(client.TokenUrl, new[]
            {
                ("grant_type", "authorization_code"),
                ("code", code),
                ("redirect_uri", redirect),
                ("client_id", client.ClientId),
                ("code_verifier", verifier),
            }.Concat(client.ClientSecret is { Length: > 0 } secret ? [("client_secret", secret)] : []).ToArray()).WaitAsync(ct);
        }
        finally
        {
            // Cancelling ends the Delay task, and stopping the listener ends the catcher thread.
            cts?.Cancel();
            cts?.Dispose();
            listener.Stop();
            listener.Close();
        }
    }

    static void Respond(HttpListenerContext context, string message)
    {
        var body = Encoding.UTF8.GetBytes($"<html><body style=\"font-family:Segoe UI;margin:3em;color:#222\"><h2>TorbeRex</h2><p>{message}</p></body></html>");
        context.Response.ContentType = "text/html";
        // The length counts UTF-8 bytes rather than characters, since the messages hold a
        // non-ASCII dash.
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        // Closing the response sends it and ends the request.
        context.Response.Close();
    }

    /// <summary>
    /// A fresh access token from a refresh token. When <paramref name="client"/>
    /// carries a secret it is a confidential client, so it must be presented —
    /// Azure AD refuses a refresh without it ("credentials in the request are
    /// invalid") even though the original grant also carried it. Public clients
    /// pass no secret and are unchanged.
    /// </summary>
    public static async Task<OAuthTokens> RefreshAsync(OAuthClient client, string refreshToken,
        CancellationToken ct = default)
    {
        var form = new List<(string, string)>
        {
            ("grant_type", "refresh_token"),
            ("refresh_token", refreshToken),
            ("client_id", client.ClientId),
        };
        // The secret is added only when it is present, so public clients send the same form as
        // before.
        if (!string.IsNullOrEmpty(client.ClientSecret))
            form.Add(("client_secret", client.ClientSecret));
        return await ExchangeAsync(client.TokenUrl, form.ToArray(), ct);
    }

    /// <summary>
    /// Two-legged (OAuth 2.0 JWT bearer, RFC 7523) for SERVICE ACCOUNTS — e.g.
    /// Google AI Platform: no user and no browser. The caller supplies the
    /// service-account key JSON; we mint a self-signed JWT (RS256) and trade it at
    /// the key's own token_uri for an access token scoped to <paramref name="scope"/>.
    /// </summary>
    public static async Task<OAuthTokens> ServiceAccountAsync(string keyJson, string scope,
        CancellationToken ct = default)
    {
        // The key must carry client_email, token_uri and private_key. GetProperty throws when one
        // is missing.
        using var doc = JsonDocument.Parse(keyJson);
        var root = doc.RootElement;
        var signer = root.GetProperty("client_email").GetString()!;
        var tokenUri = root.GetProperty("token_uri").GetString()!;
        var pem = root.GetProperty("private_key").GetString()!;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // JWT parts are base64url without padding.
        string b64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var header = b64("{\"alg\":\"RS256\",\"typ\":\"JWT\"}");
        // The token is asked to last one hour: iat 1000 gives exp 4600.
        var claims = b64($"{{\"iss\":\"{signer}\",\"scope\":\"{scope}\",\"aud\":\"{tokenUri}\",\"iat\":{now},\"exp\":{now + 3600}}}");
        var signing = $"{header}.{claims}";

        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        // RS256 is an RSA PKCS#1 v1.5 signature over the SHA-256 of "header.claims".
        var sig = Convert.ToBase64String(rsa.SignData(
                Encoding.UTF8.GetBytes(signing), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        return await ExchangeAsync(tokenUri, new[]
        {
            ("grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer"),
            ("assertion", $"{signing}.{sig}"),
        }, ct);
    }

    /// <summary>POST a form to a token endpoint and read the tokens from its JSON reply.</summary>
    static async Task<OAuthTokens> ExchangeAsync(string url, (string, string)[] form,
        CancellationToken ct = default)
    {
        // Each exchange uses its own client, which is disposed when it ends.
        using var http = new HttpClient();
        using var response = await http.PostAsync(url, new FormUrlEncodedContent(
            form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Token request failed ({response.StatusCode}): {body}");
        // A JSON null body throws. A body without access_token leaves AccessToken as "".
        return JsonSerializer.Deserialize<OAuthTokens>(body)
            ?? throw new InvalidOperationException("Token endpoint returned no tokens.");
    }
}

/// <summary>A connector's OAuth client: its loopback redirect, the service's endpoints, and a secret when it is confidential.</summary>
public sealed record OAuthClient(string Name, int Port, string RedirectPath, string AuthorizeUrl, string TokenUrl,
    string ClientId, string Scope, string? ClientSecret = null);

/// <summary>The tokens a token endpoint answered.</summary>
public sealed class OAuthTokens
{
    [System.Text.Json.Serialization.JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("expires_in")] public int? ExpiresIn { get; init; }
}
